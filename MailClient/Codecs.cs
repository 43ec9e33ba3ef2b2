/*
 * Converts files between raw bytes and the Base64, quoted-printable and seven-bit transfer forms
 * used for mail, and encrypts strings and files with Rijndael. The transfer-encoding methods are
 * static. Each streams one file into another in fixed-size chunks or line by line, and each
 * encoder writes lines its matching decoder reads back one at a time. The cryptographic part
 * belongs to the instance. The constructor loads a key and IV from a key file, or generates and
 * saves them, and builds one encryptor and one decryptor that every string and file method of that
 * instance shares.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Security.Cryptography;

namespace MailClient
{
	/*
		Description: 
			Encoding and decoding methods. 
            Recovers encoded file to original content type.
	*/

	public class Codecs
	{
		/// <summary>
		/// Hard cap on characters between breaks in BreakStringIntoLines, applied even when no
		/// space is found.
		/// </summary>
		const int SMTP_MAX_LINE_LENGTH = 1000;

		// Seven bit content encoding.
		const int SEVEN_BIT_ENCODING_UNIT = 1024;
		/// <summary>
		/// Highest byte value IsFile7BitCompatible accepts; any byte above it fails the check.
		/// </summary>
		const int SEVEN_BIT_MAX_CHAR = 127;
		const int SEVEN_BIT_LINE_LENGTH = 76;

		// Quoted printable content encoding.
		const int QUOTED_PRINTABLE_ENCODING_UNIT = 1024;
		/// <summary>
		/// Bytes above this value are escaped as =XX by EncodeFileQuotedPrintable.
		/// </summary>
		const int QUOTED_PRINTABLE_MAX_CHAR = 127;
		const int QUOTED_PRINTABLE_LINE_LENGTH = 76;

		// Rijndael encryption algorithm
		const int RIJNDAEL_ENCODING_UNIT = 1024;

		// Base64 content encoding.
		const int BASE64_LINE_LENGTH = 76;
		/// <summary>
		/// A multiple of 3, so a full chunk encodes without Base64 padding and chunks join into one
		/// continuous stream: 570 bytes give 760 characters, which InsertLineBreaks splits into ten
		/// lines of 76.
		/// </summary>
		const int BASE64_ENCODING_UNIT = 570;
		const int BASE64_DECODING_UNIT = 4096;


		/// <summary>
		/// The key file holds a KEY_LENGTH-byte key followed by an
		/// INITIALISATION_VECTOR_LENGTH-byte IV, as WriteKeyAndVector writes it and ReadKey and
		/// ReadInitialisationVector read it back.
		/// </summary>
		const string KEY_FILENAME = "rijndael.dat";
		const int KEY_LENGTH = 32;
		const int INITIALISATION_VECTOR_LENGTH = 16;

		/// <summary>
		/// Set by InitialiseCryptography; its Key and IV are what WriteKeyAndVector saves.
		/// </summary>
		RijndaelManaged rijndaelManaged;
		/// <summary>
		/// Shared by EncryptBytes and EncryptFile, so every string and file this instance encrypts
		/// uses the same key and IV.
		/// </summary>
		ICryptoTransform rijndaelEncryptor;
		/// <summary>
		/// Shared by DecryptBytes and DecryptFile, built from the same key and IV as the encryptor.
		/// </summary>
		ICryptoTransform rijndaelDecryptor;

		/// <summary>
		/// Building an instance reads the key file, or creates it if it is absent.
		/// </summary>
		public Codecs()
		{
			// Rijndael Initialisation
			InitialiseCryptography();
		}

		// Breaks line to line with maximum length (used with 7bit transfer encoding)
		static string BreakStringIntoLines(string source, int length)
		{
			// i counts characters since the last break; once it reaches length, the next space is
			// replaced by CRLF instead of being kept. Example with length 76: after 80 letters,
			// the space at position 80 becomes CRLF and counting restarts.
			string resString = "";

			int i = 0;
			for (int j = 0; j < source.Length; j++)
			{
				if (i >= length && source[j] == ' ')
				{
					resString = resString + "\r\n";
					i = 0;
				}
				else
				{
					resString = resString + source[j];
					i++;
					// An existing CR or LF in the source also restarts the count.
					if (source[j] == '\r' || source[j] == '\n')
					{
						i = 0;
					}

					// A run with no usable space is cut after SMTP_MAX_LINE_LENGTH characters.
					if (i >= SMTP_MAX_LINE_LENGTH)
					{
						resString = resString + "\r\n";
						i = 0;
					}
				}
			}

			return resString;
		}



		#region "Base64"

		// Base64 encode
		public static void EncodeFileBase64(string sourceFilePath, string destFilePath)
		{
			FileStream inReader = null;
			StreamWriter outWriter = null;

			try
			{
				inReader = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
				outWriter = new StreamWriter(destFilePath);

				int bytesRead = 0;
				Byte[] buffer = new Byte[BASE64_ENCODING_UNIT];
				// A full 570-byte chunk yields ten 76-character lines with no padding; only a
				// shorter chunk can end with '=' padding.
				while ((bytesRead = inReader.Read(buffer, 0, BASE64_ENCODING_UNIT)) != 0)
				{
					string encodedBase64String = Convert.ToBase64String(buffer, 0, bytesRead, Base64FormattingOptions.InsertLineBreaks);
					// WriteLine ends each chunk's last line, so no line spans two chunks.
					outWriter.WriteLine(encodedBase64String);
				}
			}
			finally
			{
				if (inReader != null) { inReader.Close(); }
				if (outWriter != null) { outWriter.Close(); }
			}
		}


		// Base64 decode
		public static void DecodeFileBase64(string sourceFilePath, string destFilePath)
		{
			StreamReader inReader = null;
			StreamWriter outWriter = null;

			try
			{
				inReader = new StreamReader(sourceFilePath);
				outWriter = new StreamWriter(destFilePath);

				string line;
				// Each line is decoded on its own, which suits the encoder's output because a full
				// line of 76 characters is a whole number of 4-character groups.
				while ((line = inReader.ReadLine()) != null)
				{
					Byte[] decodedBytes = Convert.FromBase64String(line);
					// Bytes go straight to the underlying stream so the writer's text encoding
					// does not alter them; nothing is written through the writer itself.
					outWriter.BaseStream.Write(decodedBytes, 0, decodedBytes.Length);
				}
			}
			finally
			{
				if (inReader != null) { inReader.Close(); }
				if (outWriter != null) { outWriter.Close(); }
			}
		}

		#endregion


		#region "Quoted printable"

		// Quoted Printable encode
		public static void EncodeFileQuotedPrintable(string sourceFilePath, string destFilePath)
		{
			FileStream inReader = null;
			StreamWriter outWriter = null;

			try
			{
				inReader = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
				outWriter = new StreamWriter(destFilePath);

				int bytesRead = 0;
				Byte[] buffer = new Byte[QUOTED_PRINTABLE_ENCODING_UNIT];
				// Holds the current output line until a LF ends it or it reaches the soft-break
				// length.
				string lineBuffer = "";

				while ((bytesRead = inReader.Read(buffer, 0, QUOTED_PRINTABLE_ENCODING_UNIT)) != 0)
				{
					for (int i = 0; i < bytesRead; i++)
					{
						// Besides bytes above 127, '.' (0x2e) and '=' (0x3d) are escaped; none of
						// these is below 0x10, so "X" formatting gives two hex digits, e.g. '='
						// becomes =3D.
						if (buffer[i] > QUOTED_PRINTABLE_MAX_CHAR || buffer[i] == 0x2e || buffer[i] == 0x3d)
						{
							lineBuffer += ("=" + ((int)buffer[i]).ToString("X"));
						}
						else
						{
							lineBuffer += (char)buffer[i];
						}

						// If newline character
						if (buffer[i] == '\n')
						{
							// The buffered line already holds the original CR/LF, so Write rather
							// than WriteLine keeps the line ending as it was.
							outWriter.Write(lineBuffer);
							lineBuffer = "";
						}
							// Else if exceeding maximum line buffer length
						else if (lineBuffer.Length >= QUOTED_PRINTABLE_LINE_LENGTH && buffer[i] != '\r')
						{
							// A soft break: '=' then a newline, which DecodeFileQuotedPrintable
							// joins without a CRLF. The break is not taken right after a CR, so a
							// CRLF pair is not split.
							lineBuffer += '=';
							outWriter.WriteLine(lineBuffer);
							lineBuffer = "";
						}
					}
				}
				// Writes whatever follows the last LF or soft break.
				outWriter.Write(lineBuffer);
			}
			finally
			{
				if (inReader != null) { inReader.Close(); }
				if (outWriter != null) { outWriter.Close(); }
			}
		}


		// Returns ASCII string from hex character code
        private static string GetStringFromHexCode(string hexCode)
        {
            // Convert hex to int
            if (hexCode.Length > 0)
            {
                string result = "";
                byte hexByte;
                try
                {
                    // A code that is not hex, such as "G1", throws here and becomes a space; "3D"
                    // parses to 61 and yields "=".
                    hexByte = (byte)int.Parse(hexCode, System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    hexByte = 32; //space char
                }

                result += ((char)hexByte);

                return result;
            }
            else
            {
                // An empty code, left by a trailing "=", yields no character.
                return "";
            }
        }


		// Decode quoted-printable-encoded file
		public static void DecodeFileQuotedPrintable(string sourceFilePath, string destFilePath)
		{
			StreamReader inReader = null;
			StreamWriter outWriter = null;

			try
			{
				inReader = new StreamReader(sourceFilePath);
				outWriter = new StreamWriter(destFilePath);

				string line;
				while ((line = inReader.ReadLine()) != null)
				{
					// Allocate memory for decoded data
					Byte[] decodedBytes = new Byte[line.Length];
					// Counts decoded bytes; each input character yields at most one byte, so an
					// array of line.Length is enough.
					int byteCounter = 0;

					// Decode line
					string hexCodeBuffer = "";
					for (int i = 0; i < line.Length; i++)
					{
						// A whole hex code is written out before the next character, which may
						// start another code
						if (hexCodeBuffer.Length == 3)
						{
							// Convert hex to int
							string hexByte = GetStringFromHexCode(hexCodeBuffer.Substring(1));
							if(hexByte.Length > 0)
							{
								decodedBytes[byteCounter] = (byte)hexByte[0];
								byteCounter++;
							}

							hexCodeBuffer = "";
						}
						// Quote character
						if (line[i] == '=')
						{
							// An '=' starts a new code, replacing any shorter code still pending.
							hexCodeBuffer = "=";
						}
						// Hex Code (first and second hex character)
						else if (hexCodeBuffer.Length > 0)
						{
							hexCodeBuffer += line[i];
						}
						else
						{
							// The new array holds zeros, so += stores the character's low byte.
							decodedBytes[byteCounter] += (byte)line[i];
							byteCounter++;
						}
					}

					// Dispose last hex character
					if (hexCodeBuffer.Length > 0)
					{
						// A pending code is flushed after the loop: "=3D" at line end gives '=',
						// while a lone trailing "=" gives nothing.
						string hexByte = GetStringFromHexCode(hexCodeBuffer.Substring(1));
						if(hexByte.Length > 0)
						{
							decodedBytes[byteCounter] = (byte)hexByte[0];
							byteCounter++;
						}
					}

					outWriter.BaseStream.Write(decodedBytes, 0, byteCounter);
					// Lines ending in '=' are soft breaks and join the next line; every other
					// line, the last included, gets CRLF.
					if (!line.EndsWith("="))
					{
						outWriter.BaseStream.WriteByte(13);
						outWriter.BaseStream.WriteByte(10);
					}
				}
			}
			finally
			{
				if (inReader != null) { inReader.Close(); }
				if (outWriter != null) { outWriter.Close(); }
			}
		}

		#endregion


		#region "7bit"

		// 7 bit encoded file
		static bool IsFile7BitCompatible(string filePath)
		{
			bool isCompatible = true;

			// An empty file passes. The whole file is read even after a high byte is found, and
			// the result is false if any byte exceeds 127.
			FileStream inReader = new FileStream(filePath, FileMode.Open, FileAccess.Read);
			try
			{
				int bytesRead = 0;
				Byte[] buffer = new Byte[SEVEN_BIT_ENCODING_UNIT];
				while ((bytesRead = inReader.Read(buffer, 0, SEVEN_BIT_ENCODING_UNIT)) != 0)
				{
					for (int i = 0; i < bytesRead; i++)
					{
						if (buffer[i] > SEVEN_BIT_MAX_CHAR)
						{
							isCompatible = false;
						}
					}
				}
			}
			finally
			{
				inReader.Close();
			}

			return isCompatible;
		}


		// Seven bit encoding
		public static void EncodeFile7Bit(string sourceFilePath, string destFilePath)
		{
			StreamReader inReader = null;
			StreamWriter outWriter = null;

			// Check whether text is 7 bit compatible
			if (!IsFile7BitCompatible(sourceFilePath))
			{
				// The check runs before any stream is opened, so a failing source leaves no
				// destination file.
				throw new Exception("Text is not seven bit compatible.");
			}

			try
			{
				inReader = new StreamReader(sourceFilePath);
				outWriter = new StreamWriter(destFilePath);

				string line;
				while ((line = inReader.ReadLine()) != null)
				{
					// ReadLine strips the line ending and WriteLine adds the writer's newline, so
					// each source line is broken at spaces past 76 characters and ended afresh.
					string outLine = BreakStringIntoLines(line, SEVEN_BIT_LINE_LENGTH);
					outWriter.WriteLine(outLine);
				}
			}
			finally
			{
				if (inReader != null) { inReader.Close(); }
				if (outWriter != null) { outWriter.Close(); }
			}
		}

		#endregion

        // Read Rijndael Key from File.
        private byte[] ReadKey()
        {
            Byte[] key = new Byte[KEY_LENGTH];
            // Reads the first KEY_LENGTH bytes of the key file.
            FileStream inReader = new FileStream(Base.basePath + "\\" + KEY_FILENAME, FileMode.Open, FileAccess.Read);
            inReader.Read(key, 0, KEY_LENGTH);
            inReader.Close();
            return key;
        }

        // Read Rijndael initialisation vector from File.
        private byte[] ReadInitialisationVector()
        {
            Byte[] key = new Byte[KEY_LENGTH];
            Byte[] initialisationVector = new Byte[INITIALISATION_VECTOR_LENGTH];
            FileStream inReader = new FileStream(Base.basePath + "\\" + KEY_FILENAME, FileMode.Open, FileAccess.Read);
            // The key bytes are read only to move past them, since the IV follows them.
            inReader.Read(key, 0, KEY_LENGTH);
            initialisationVector.Initialize();
            inReader.Read(initialisationVector, 0, INITIALISATION_VECTOR_LENGTH);
            inReader.Close();
            return initialisationVector;
        }

        // Get the Rijndael encryption key and initialization vector 
        // from file or generate new (when not exist) and store to file.
        public void InitialiseCryptography()
        {
            // Initialise Rijndael encryption key and initialisation vector
            rijndaelManaged = new RijndaelManaged();
            // ISO 10126 padding fills the last block with random bytes and stores the pad length
            // in its final byte.
            rijndaelManaged.Padding = PaddingMode.ISO10126;
            Byte[] key;
            Byte[] initialisationVector;

            // Get key from file
            if (System.IO.File.Exists(Base.basePath + "\\" + KEY_FILENAME))
            {
                // Whenever the key file exists, its key and IV replace the ones RijndaelManaged
                // created.
                key = ReadKey();
                initialisationVector = ReadInitialisationVector();
                rijndaelManaged.Key = key;
                rijndaelManaged.IV = initialisationVector;
            }
            // Or generate key and initialisation vector
            else
            {
                // With the default 256-bit key and 128-bit block sizes these are 32 and 16 bytes,
                // matching KEY_LENGTH and INITIALISATION_VECTOR_LENGTH.
                rijndaelManaged.GenerateKey();
                rijndaelManaged.GenerateIV();
                key = rijndaelManaged.Key;
                initialisationVector = rijndaelManaged.IV;
                // Saved so that later instances decrypt what this one encrypts.
                WriteKeyAndVector();
            }

            rijndaelEncryptor = rijndaelManaged.CreateEncryptor(key, initialisationVector);
            rijndaelDecryptor = rijndaelManaged.CreateDecryptor(key, initialisationVector);
        }


        #region "Local encryption"

        // Creates Base64 encoded string from unencrypted string
        public string EncodePasswordString(string unencodedString)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            // The ciphertext is Base64 encoded so it can be kept as text; a 5-byte password pads
            // to one 16-byte block, giving 24 Base64 characters.
            Byte[] encryptedBytes = EncryptBytes(utf8.GetBytes(unencodedString));
            string encodedString = Convert.ToBase64String(encryptedBytes);

            return encodedString;
        }

        // Creates clear text string from Base64 encoded string
        public string DecodePasswordString(string encodedString)
        {
            UTF8Encoding utf8 = new UTF8Encoding();
            Byte[] encryptedBytes = Convert.FromBase64String(encodedString);
            Byte[] unEncryptedBytes = DecryptBytes(encryptedBytes);

            string unEncodedString = utf8.GetString(unEncryptedBytes);
            // DecryptBytes returns a buffer as long as the ciphertext, with zeros after the
            // plaintext; trimming them recovers the text. A 16-byte ciphertext for a 5-byte
            // password leaves 11 zero bytes.
            return unEncodedString.TrimEnd('\0');
        }

        // Encrypt Byte [] to Byte[]
        private Byte[] EncryptBytes(Byte[] unencrypted)
        {
            MemoryStream encryptedStream = new MemoryStream();
            CryptoStream cryptoStreamEncryptor = new CryptoStream(encryptedStream, rijndaelEncryptor, CryptoStreamMode.Write);
            cryptoStreamEncryptor.Write(unencrypted, 0, unencrypted.Length);
            // FlushFinalBlock pads and writes the last block; without it the tail of the input
            // would be missing from the array.
            cryptoStreamEncryptor.FlushFinalBlock();
            Byte[] encrypted = encryptedStream.ToArray();
            return encrypted;
        }

        // Decrypt Byte [] to Byte[]
        private Byte[] DecryptBytes(Byte[] encrypted)
        {
            MemoryStream encryptedStream = new MemoryStream(encrypted);
            CryptoStream cryptoStreamDecryptor = new CryptoStream(encryptedStream, rijndaelDecryptor, CryptoStreamMode.Read);
            // Padding makes the plaintext shorter than the ciphertext, so this buffer holds it and
            // its unused tail stays zero.
            Byte[] unencrypted = new Byte[encrypted.Length];
            // A read may return fewer bytes than asked for, so reading goes on until the end.
            int total = 0, bytesRead;
            while ((bytesRead = cryptoStreamDecryptor.Read(unencrypted, total, unencrypted.Length - total)) > 0)
                total += bytesRead;
            return unencrypted;
        }
        #endregion

        // Write Rijndael encryption key and initialisation vector to file.
        private void WriteKeyAndVector()
        {
            // Writes the key and then the IV, the layout ReadKey and ReadInitialisationVector
            // expect.
            FileStream outWriter = new FileStream(Base.basePath + "\\" + KEY_FILENAME, FileMode.OpenOrCreate, FileAccess.Write);
            outWriter.Write(rijndaelManaged.Key, 0, rijndaelManaged.Key.Length);
            outWriter.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);
            outWriter.Close();
        }

        // Rijndael file encryption
        public void EncryptFile(string sourceFilePath, string destFilePath)
        {
            // Allocate memory for variables
            FileStream inReader = null;
            FileStream outWriter = null;

            try
            {
                // Initialise read / write files
                inReader = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
                // FileMode.Create truncates an existing destination.
                outWriter = new FileStream(destFilePath, FileMode.Create, FileAccess.Write);

                // Initialise cryptostream and set to Write
                CryptoStream cryptoStreamEncryptor = new CryptoStream(outWriter, rijndaelEncryptor, CryptoStreamMode.Write);

                int bytesRead = 0;
                Byte[] unencryptedBytes = new Byte[RIJNDAEL_ENCODING_UNIT];

                while ((bytesRead = inReader.Read(unencryptedBytes, 0, RIJNDAEL_ENCODING_UNIT)) != 0)
                {
                    cryptoStreamEncryptor.Write(unencryptedBytes, 0, bytesRead);
                }

                // Closing the crypto stream writes the final padded block; if an exception comes
                // first, the finally block closes only the file streams.
                cryptoStreamEncryptor.Close();
            }
            finally
            {
                if (inReader != null) { inReader.Close(); }
                if (outWriter != null) { outWriter.Close(); }
            }
        }

        // Rijndael file decryption
        public void DecryptFile(string sourceFilePath, string destFilePath)
        {
            // Allocate memory for variables
            FileStream inReader = null;
            FileStream outWriter = null;

            try
            {
                // Initialise read / write files
                inReader = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
                outWriter = new FileStream(destFilePath, FileMode.Create, FileAccess.Write);

                // Initialise cryptostream and set to Read
                CryptoStream cryptoStreamDecryptor = new CryptoStream(inReader, rijndaelDecryptor, CryptoStreamMode.Read);

                int bytesRead = 0;
                Byte[] unencryptedBytes = new Byte[RIJNDAEL_ENCODING_UNIT];

                // Reading through the decrypting stream strips the padding, so the output is as
                // long as the original file.
                while ((bytesRead = cryptoStreamDecryptor.Read(unencryptedBytes, 0, RIJNDAEL_ENCODING_UNIT)) != 0)
                {
                    outWriter.Write(unencryptedBytes, 0, bytesRead);
                }

                cryptoStreamDecryptor.Close();
            }
            finally
            {
                if (inReader != null) { inReader.Close(); }
                if (outWriter != null) { outWriter.Close(); }
            }
        }
    }
}
