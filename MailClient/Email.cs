/*
 * Represents a MIME message as a Header plus either a single-part or a multipart body, built by
 * parsing a file or from given fields and a content file. The constructor that parses a file reads
 * the header first, because a boundary attribute on Content-Type decides which body kind is built.
 * Multipart bodies hold nested Email parts, so the search and listing methods first test this
 * message and otherwise pass the query down to the MultiPartBody. AddAttachment turns a
 * single-part message into multipart/mixed the first time it is called. Static helpers rewrite
 * header lines inside files, format a Date value and split address lines.
 */
using System;
using System.Collections;
using System.IO;
using System.Globalization;

using System.Text.RegularExpressions;
using System.IO.Compression;

namespace MailClient
{
	public class Email
	{
		public const string CONTENT_TYPE_FIELD = "Content-Type";
		public const string CRLF = "\r\n";
		private Header header;
		/// <summary>
		/// Replaced by a MultiPartBody when the first attachment is added to a single-part message.
		/// </summary>
		private Body body;
		/// <summary>
		/// Indexed by the DayOfWeek enum value, where Sunday is 0, so the order must stay Sunday
		/// first.
		/// </summary>
		public static string[] days =
			{"Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"};
		/// <summary>
		/// Indexed by month minus one, January first.
		/// </summary>
		public static string[] months =
			{"Jan", "Feb", "Mar", "Apr", "May", "Jun",
			 "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"};
		/// <summary>
		/// Address lines may carry addresses before this character and display names after it;
		/// GetEmailAddresses takes the left side and GetEmailNames the right.
		/// </summary>
		private const char TO_SEPARATION_CHAR = '|';
		/// <summary>
		/// Number of random digits in a generated multipart boundary.
		/// </summary>
		private const int BOUNDARY_LENGTH = 20;

		public Header EmailHeader
		{
			get {return header;}
		}

		public Body EmailBody
		{
			get {return body;}
		}

		public Email(string filePath)
		{
			string boundary = "";
			header = new Header();
			header.Parse(filePath);
			Header.Field contentType = header.GetField(Email.CONTENT_TYPE_FIELD);
			if(contentType != null)
			{
				Header.Field.Attribute boundaryField = 
					contentType.GetAttribute("boundary");
				if(boundaryField != null)
				{
					boundary = boundaryField.GetValue();
				}
			}			
			// A boundary attribute whose value is empty also leads to a single-part body.
			if(boundary.Length > 0)
			{
				body = new MultiPartBody(boundary);
				((MultiPartBody)body).Parse(filePath);
			}
			else
			{
				body = new SinglePartBody();
				body.Parse(filePath);
			}
		}
		
		/// <summary>
		/// Keeps references to the given objects, so later changes to them show through this Email.
		/// </summary>
		public Email(Header header, Body body)
		{
			this.header = header;
			this.body = body;
		}

		public Email(Header.Field[] fields, string messageFilePath) :
			this(fields, messageFilePath, "quoted-printable"){}

		/// <summary>
		/// The content is read from messageFilePath and stored with the given transfer encoding;
		/// the two-argument form uses quoted-printable.
		/// </summary>
		public Email(Header.Field[] fields, string messageFilePath, 
			string encoding)
		{
			header = new Header(fields);
			body = new SinglePartBody(messageFilePath, encoding);
		}

		/// <summary>
		/// Returns the first message whose Content-Type carries the attribute, in the order the
		/// search returns them, or null when there is none.
		/// </summary>
		public Email FindFirstMessage(string attributeName)
		{
			Email[] message = SearchByFieldAttribute(CONTENT_TYPE_FIELD, 
				attributeName);
			if(message.Length > 0)
			{
				return message[0];
			}
			return null;
		}

		/// <summary>
		/// Matching is exact, case-sensitive string equality; when this message matches, its nested
		/// parts are not examined.
		/// </summary>
		public Email[] SearchByField(string fieldName, string requiredValue)
		{
			ArrayList matches = new ArrayList();
			if(header.GetFieldValue(fieldName) == requiredValue)
			{
				matches.Add(this);
			}
			else if(body is MultiPartBody)
			{
				matches = ((MultiPartBody)body).SearchByField(fieldName, 
					requiredValue);
			}
			Email[] emails = new Email[matches.Count];
			matches.CopyTo(emails);
			return emails;
		}

		/// <summary>
		/// A single-part message is its own only part; a multipart one takes its list from
		/// MultiPartBody.GetAllParts.
		/// </summary>
		public Email[] GetAllParts()
		{
			ArrayList emails = new ArrayList();
			if(body is SinglePartBody)
			{
				emails.Add(this);
			}
			else
			{
				emails = ((MultiPartBody)body).GetAllParts();
			}
			Email[] emailArray = new Email[emails.Count];
			emails.CopyTo(emailArray); 
			return emailArray;
		}
		
		/// <summary>
		/// A message whose own header matches counts as one, and its nested parts are then not
		/// counted.
		/// </summary>
		public int GetAttachmentCount()
		{
			Email[] attachments = SearchByFieldAttribute("Content-Disposition", "attachment");
			return attachments.Length;
		}
		
		public Email[] SearchByFieldAttribute(string fieldName, string attributeName)
		{
			ArrayList matches = new ArrayList();
			if(header.GetFieldAttribute(fieldName, attributeName) != null)
			{
				matches.Add(this);
			}
			else if(body is MultiPartBody)
			{
				matches = ((MultiPartBody)body).SearchByFieldAttribute
					(fieldName, attributeName);
			}
			Email[] emails = new Email[matches.Count];
			matches.CopyTo(emails);
			return emails;
		}
		
		/// <summary>
		/// Returns this message or the nested part whose content file is exactly filePath, or null.
		/// </summary>
		public Email SearchByFilePath(string filePath)
		{
			if(body.GetContentsFilePath() == filePath)
			{
				return this;
			}
			else if(body is MultiPartBody)
			{
				return ((MultiPartBody)body).SearchByFilePath(filePath);
			}
			else
			{
				return null;
			}
		}	


		/// <summary>
		/// Writes the decoded content into a new temporary file and returns its path. The encoding
		/// name must match exactly, so any other or missing value copies the raw bytes.
		/// </summary>
		public string DecodeToFile()
		{
			string encoding = header.GetFieldValue("Content-Transfer-Encoding");
			string tempFilePath = Base.GetTempFilePath();
			if(encoding == "quoted-printable")
			{
				Codecs.DecodeFileQuotedPrintable(
					body.GetContentsFilePath(), tempFilePath);
			}
			else if(encoding == "base64")
			{
				Codecs.DecodeFileBase64(body.GetContentsFilePath(), tempFilePath);
			}
			else
			{
				File.Copy((body.GetContentsFilePath()), tempFilePath);
			}
			return tempFilePath;
		}

		/// <summary>
		/// Builds the boundary from BOUNDARY_LENGTH calls to Random.Next(9), each adding one digit
		/// from 0 to 8.
		/// </summary>
		private string GetBoundary()
		{
			string boundary = "";
			Random random = new Random();
			for(int i= 0; i < BOUNDARY_LENGTH; i++)
			{
				boundary = boundary + random.Next(9);
			}
			return boundary;
		}

		/// <summary>
		/// The file name goes into both the name and filename attributes in quotes, as given;
		/// base64 is passed to the body so the content is stored encoded.
		/// </summary>
		public static Email CreateAttachment(string filePath)
		{
			Header.Field[] fields = new Header.Field[3];
			string fileName = Path.GetFileName(filePath);
			fields[0] = new Header.Field(Email.CONTENT_TYPE_FIELD,
				"application/octet-stream; name=\"" + 
				fileName + "\"");
			fields[1] = new Header.Field("Content-Transfer-Encoding",
				"base64");
			fields[2] = new Header.Field("Content-Disposition",
				"attachment; filename=\"" + 
				fileName + "\"");					
			Email attachment =
				new Email(fields, filePath, "base64");
			return attachment;
		}

		/// <summary>
		/// Counts non-overlapping occurrences of text by comparing each file byte with a char code,
		/// so only characters below 256 can match; an empty text throws on the first byte read.
		/// Trace for "aab" in "aaab": bytes 0 and 1 match, byte 2 fails, the seek returns to byte
		/// 1, and bytes 1 to 3 then give one match.
		/// </summary>
		public static int Search(string filePath, string text)
		{
			FileStream fileStream = new FileStream(filePath, FileMode.Open);
			int matches =0;
			try
			{
				int textIndex = 0;
				int readResult = 0;
				while((readResult = fileStream.ReadByte()) != -1)
				{
					if(readResult == text[textIndex])
					{
						if(textIndex == text.Length - 1)
						{
							matches++;
							// After a full match the search restarts at the next byte, so matches
							// never overlap.
							textIndex = 0;
						}
						else
						{
							textIndex++;
						}
					}
					else
					{
						// A partial match is read again from its second byte, so a match that
						// starts inside it is found.
						fileStream.Seek(-textIndex, SeekOrigin.Current);
						textIndex = 0;
					}
				}
			}
			finally
			{
				fileStream.Close();
			}
			return matches;
		}

		/// <summary>
		/// On the first call the current content becomes the first part, keeping the old
		/// Content-Type and Content-Transfer-Encoding and passing an empty encoding. The top header
		/// is then rewritten to multipart/mixed with a fresh boundary. Later calls only append
		/// parts.
		/// </summary>
		public void AddAttachment(Email attachment)
		{
			if(body is SinglePartBody)
			{
				string boundary = GetBoundary();
				Header.Field[] fields = new Header.Field[2];
				fields[0] = new Header.Field(CONTENT_TYPE_FIELD, 
					header.GetFieldValue(CONTENT_TYPE_FIELD));
				fields[1] = new Header.Field("Content-Transfer-Encoding",
					header.GetFieldValue("Content-Transfer-Encoding"));
				Email messageFile = new Email(fields, 
					body.GetContentsFilePath(), "");
				// Needs an existing Content-Type field, because the result of GetField is used
				// directly.
				header.GetField(Email.CONTENT_TYPE_FIELD).
					SetValue("multipart/mixed; boundary=\"" + boundary + "\"");
				// The transfer encoding now belongs to the inner part, not to the multipart
				// container.
				header.RemoveField(header.GetField("Content-Transfer-Encoding"));
				body = new MultiPartBody(boundary);
				((MultiPartBody)body).AddPart(messageFile);
				
			}
			((MultiPartBody)body).AddPart(attachment);
		}
		
		/// <summary>
		/// Overwrites the file with the header and a blank line. The writer is closed before the
		/// body appends, so the header is flushed ahead of the body bytes.
		/// </summary>
		public void Write(string filePath)
		{
			StreamWriter streamWriter = new StreamWriter(filePath);
			try
			{
				streamWriter.Write(header.ToString() + Email.CRLF); 
			}
			finally
			{
				streamWriter.Close();
			}
			body.AppendToFile(filePath);
		}
		
		/// <summary>
		/// Same layout as Write but appends to an existing file instead of replacing it.
		/// </summary>
		public void AppendToFile(string filePath)
		{
			FileStream fileStream = new FileStream(filePath, FileMode.Append);
			StreamWriter streamWriter = null;
			try
			{
				streamWriter = new StreamWriter(fileStream);
				streamWriter.Write (header.ToString() + Email.CRLF);
			}
			finally
			{
				if(streamWriter != null)
				{
					streamWriter.Close();
				}
			}
			body.AppendToFile(filePath);
		}

		/// <summary>
		/// Uses local time, with an unpadded day and the UTC offset taken from TimeSpan.ToString.
		/// An offset of 01:00:00 splits into "01" and "00", giving "+0100"; "-05:00:00" gives
		/// "-0500".
		/// </summary>
		public static string GetDate()
		{
			DateTime dateTime = DateTime.Now;
			TimeSpan zone = TimeZone.CurrentTimeZone.GetUtcOffset(dateTime);
			string[] zoneQuantities = zone.ToString().Split(':');
			string timeZone = "";
			if(zoneQuantities.Length >= 2)
			{
				timeZone = zoneQuantities[0] + zoneQuantities[1];
				if(!timeZone.StartsWith("-"))
				{
					timeZone = "+" + timeZone;
				}
			}
			string dateString = days[(int)dateTime.DayOfWeek] + ", " 
				+ dateTime.Day + " " + months[dateTime.Month - 1]
				+ " " + dateTime.Year + " " + dateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " "
				+ timeZone;
			return dateString;
		}

		/// <summary>
		/// Copies through a temporary file. Every line, the new first one included, is rewritten to
		/// end with CRLF.
		/// </summary>
		public static void PrependText(string filePath, string text)
		{
			string tempFilePath = Base.GetTempFilePath();
			StreamReader reader = null;
			StreamWriter writer = null;
			try
			{
				reader = new StreamReader(filePath);
				writer = new StreamWriter(tempFilePath);
				writer.NewLine = CRLF;
				writer.WriteLine(text);
				string line;
				while((line = reader.ReadLine()) != null)
				{
					writer.WriteLine(line);
				}

			}
			finally
			{
				if(reader != null)
				{
					reader.Close();
				}
				if(writer != null)
				{
					writer.Close();
				}
			}
			File.Copy(tempFilePath, filePath, true);
		}
	
		/// <summary>
		/// Drops header lines starting with fieldPrefix and returns whether any was seen. With
		/// stripAll false, only the first such line goes and everything after it is copied
		/// unchanged. Only the matching line itself is removed.
		/// </summary>
		public static bool StripSingleLineField
			(string filePath, string fieldPrefix, bool stripAll)
		{
			string tempFilePath = Base.GetTempFilePath();
			StreamReader reader = null;
			StreamWriter writer = null;
			string line;
			bool fieldFound = false;
			try
			{
				reader = new StreamReader(filePath);
				writer = new StreamWriter(tempFilePath);
				writer.NewLine = CRLF;
				while((line = reader.ReadLine()) != null)
				{
					if(line.StartsWith(fieldPrefix))
					{
						fieldFound = true;
						if(stripAll)
						continue;
						else break;
					}
					writer.WriteLine(line);	
					// The first empty line ends the header, so body lines with the prefix are
					// kept.
					if(line.Length == 0) break;
				}
				while((line = reader.ReadLine()) != null)
				{
					writer.WriteLine(line);
				}
			}
			finally
			{
				if(reader != null)
				{
					reader.Close();
				}
				if(writer != null)
				{
					writer.Close();
				}
			}
			File.Copy(tempFilePath, filePath, true);
			return fieldFound;
		}

		/// <summary>
		/// Accepts word characters, hyphens and dots around a single @, with nothing else allowed,
		/// so surrounding spaces make an address fail.
		/// </summary>
		public static bool IsEmailAddressValid(string address)
		{
			Regex regex = new Regex(@"^[\w-\.]+@[\w-\.]+$");
			Match match = regex.Match(address);
			return (match.Success);
		}

		/// <summary>
		/// An empty line splits into one empty address, which fails the pattern, so the result is
		/// false.
		/// </summary>
		public static bool IsAddressLineValid(string addressLine)
		{
			string extractedAddresses =
				GetEmailAddresses(addressLine);
			string[] addresses = extractedAddresses.Split(',');
			foreach(string address in addresses)
			{
				if(IsEmailAddressValid(address) == false)
				{
					return false;
				}
			}
			return true;
		}

		public static string GetEmailNameOnly(string originalText)
		{
			string[] array = originalText.Split(' ');
			if(array.Length > 1 && array[0].IndexOf('@') != -1)
			{
				return array[1];
			}
			return "none";
		}

		public static string GetEmailNames(string originalText)
		{
			string result;
			int index;
			if((index = originalText.IndexOf(TO_SEPARATION_CHAR)) != -1)
			{
				result = originalText.Substring(index + 1);
			}
			else
			{
				result = originalText;
			}
			return result.Trim();
		}

		public static string GetEmailAddresses(string originalText)
		{
			string result;
			int index;
			if((index = originalText.IndexOf(TO_SEPARATION_CHAR)) != -1)
			{
				result = originalText.Substring(0, index);
			}
			else
			{
				result = originalText;
			}
			string[] addresses = result.Split(',');
			string formattedAddresses = "";
			foreach(string address in addresses)
			{
				if(formattedAddresses.Length > 0)
				{
					formattedAddresses += ",";
				}
				int leftBracket = address.IndexOf('<');
				int rightBracket = address.IndexOf('>');
				string formattedAddress = "";
				if(leftBracket != -1 && rightBracket > leftBracket)
				{
					formattedAddress = address.Substring(leftBracket + 1,
						rightBracket - leftBracket - 1).Trim();
				}
				else
				{
					formattedAddress = address.Trim();
				}
				formattedAddresses += formattedAddress;
			}
			return formattedAddresses;
		}
	}
}
