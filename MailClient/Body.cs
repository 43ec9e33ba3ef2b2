using System;
using System.IO;

namespace MailClient
{
	/// <summary> Class that encodes and decodes email message bodies. </summary>
	public abstract class Body
	{
		/// <summary> Parses the file at the file at filePath.</summary>
		/// <exception cref="IOException"> Thrown if there is a problem accessing the disk.</exception>
		public void Parse(string filePath)
		{
			StreamWriter outputStream = null;
			StreamReader inputStream = null;
			try
			{
				outputStream = new StreamWriter(contentsFilePath);
				outputStream.NewLine = Base.CRLF;
				inputStream = new StreamReader(filePath);
				string line;
				bool inBodyArea=false;
				while( (line = inputStream.ReadLine())!=null)
				{
					// The first empty line ends the headers; it is dropped and everything after it
					// is copied as the body.
					if(!inBodyArea && line.Length == 0)
					{
						inBodyArea = true;
						continue;
					}
					if(inBodyArea)
					{
						// WriteLine ends each line with CRLF, so lone LF endings become CRLF.
						outputStream.WriteLine(line);
					}
				}
			}
			finally
			{
				if(inputStream!=null)
				{
					inputStream.Close();
				}
				if(outputStream!=null)
				{
					outputStream.Close();
				}
			}
		}

		/// <summary> Returns the contentsFilePath. </summary>
		public string GetContentsFilePath()
		{
			return contentsFilePath;
		}
		
		/// <summary> Appends the body to the file specified by filePath. </summary>
		public void AppendToFile(string filePath)
		{
			// Append mode adds the body after what is already in the file, such as written
			// headers.
			FileStream outputFile = new FileStream(filePath, FileMode.Append);
			StreamWriter outputStream = null;
			StreamReader inputStream = null;
			try
			{
				outputStream = new StreamWriter(outputFile);
				outputStream.NewLine = Base.CRLF;
				inputStream = new StreamReader(contentsFilePath);
				string line;
				while((line = inputStream.ReadLine())!=null)
				{
					outputStream.WriteLine(line);
				}
			}
			finally
			{
				if(inputStream!=null)
				{
					inputStream.Close();
				}
				if(outputStream!=null)
				{
					outputStream.Close();
				}
			}
		}

		/// <summary> File path of the temporary file used to store the message body. </summary>
		protected readonly string contentsFilePath = Base.GetTempFilePath();
		
		/// <summary> Buffer size for reading and writing to streams. </summary>
		private const int BUFFER_SIZE = 1024;
	}
	
	/// <summary> Class that encodes and decodes single part email message bodies. </summary>
	public class SinglePartBody : Body
	{
		/// <summary> Creates an empty SinglePartBody. </summary>
		public SinglePartBody()
		{
		}
		
		/// <summary> Builds the body from the filepath using the "quoted-printable" format. </summary>
		/// <exception cref="IOException"> Thrown if there is a problem accessing the disk.</exception>
		public SinglePartBody(string messageFilePath):this(messageFilePath,
		                                                   "quoted-printable")
		{
		}
		
		/// <summary> Builds the body from the filepath using the specified encoding. </summary>
		/// <exception cref="IOException"> Thrown if there is a problem accessing the disk.</exception>
		public SinglePartBody(string messageFilePath, string encoding)
		{
			if(encoding == "quoted-printable")
			{
				Codecs.EncodeFileQuotedPrintable(messageFilePath, contentsFilePath);
			}
			else if(encoding == "base64")
			{
				Codecs.EncodeFileBase64 (messageFilePath, contentsFilePath);
			}
			else if(encoding == "7bit")
			{
				Codecs.EncodeFile7Bit (messageFilePath, contentsFilePath);
			}
			else if(encoding=="")
			{
				// An empty encoding copies the file unchanged and overwrites any existing contents
				// file.
				File.Copy(messageFilePath, contentsFilePath, true);
			}
			else
			{
				throw new Exception("Encoding not supported.");
			}
		}
	}
}
