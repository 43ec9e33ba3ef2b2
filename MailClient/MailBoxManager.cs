/*
 * Stores mail folders as mbox-style files, mapping each folder path to a file with the .mbx
 * extension that holds messages one after another. Each message is opened by a separator line
 * starting with "From ". AddFile writes that line from the message's From and Date fields, then
 * the message text with its own From-lines quoted. DeleteItem and CountFiles find messages by
 * those separator lines.
 */
using System;
using System.Data;
using System.IO;

namespace MailClient
{
	public class MailBoxManager : MailStore
	{
		private const string MAILBOX_EXTENSION = ".mbx";
		private const string FILE_PREFIX = "From ";
		private string rootFolderPath;

		public MailBoxManager(string folderPath)
		{
			this.rootFolderPath = folderPath;
		}

		public string GetRootFolderPath()
		{
			return rootFolderPath;
		}

		/// <summary>
		/// Maps "C:\mail\Inbox" to "C:\mail\Inbox.mbx"; a path ending in a separator yields an
		/// empty folder name.
		/// </summary>
		private string GetMailBoxFilePath(string folderPath)
		{
			string folderName = Path.GetFileName(folderPath);
			string folderLocation = Path.GetDirectoryName(folderPath);
			return folderLocation + @"\" + folderName + MAILBOX_EXTENSION;
		}

		/// <summary>
		/// Produces "From " followed by the comma-joined bare addresses, a space and the raw Date
		/// field value.
		/// </summary>
		private string GetFromString(string filePath)
		{
			string from = Header.GetFieldValue(filePath,"From");
			string date = Header.GetFieldValue(filePath,"Date");
			string addresses = Email.GetEmailAddresses(from);
			return FILE_PREFIX + addresses + " " + date;
		}

		/// <summary>
		/// A line that starts with "From " after any number of '&gt;' gains one more '&gt;', so
		/// "&gt;From x" becomes "&gt;&gt;From x" and no message line looks like a separator. A line
		/// that only contains the prefix elsewhere is kept as is. Every line ends with CRLF.
		/// </summary>
		private string GetFormattedFileText(string filePath)
		{
			StreamReader reader = new StreamReader(filePath);
			string formattedText = "";
			try
			{
				string line = "";
				while((line = reader.ReadLine()) != null)
				{
					if(line.Contains(FILE_PREFIX))
					{
						if(line.TrimStart('>').StartsWith(FILE_PREFIX))
						{
							formattedText = formattedText + '>' + line;
						}
						else
						{
							formattedText = formattedText + line;
						}
					}
					else
					{
						formattedText = formattedText + line;
					}
					formattedText += Email.CRLF;
				}
			}
			finally
			{
				reader.Close();
			}
			return formattedText;
		}

		/// <summary>
		/// Write failures return false; errors while opening the mailbox file happen before the try
		/// and propagate.
		/// </summary>
		public bool AddFile(string folderPath, string filePath)
		{
			string mailBoxPath = GetMailBoxFilePath(folderPath);
			FileStream stream = new FileStream(mailBoxPath, FileMode.Append);
			StreamWriter writer = new StreamWriter(stream);
			try
			{
				writer.WriteLine(GetFromString(filePath)); 
				writer.Write(GetFormattedFileText(filePath));
			}
			catch
			{
				return false;
			}
			finally
			{
				writer.Close();
			}
			return true;
		}

		public void DeleteFile(string folderPath, int index)
		{
		}

		public void RenameFolder(string folderPath)
		{
		}

		/// <summary>
		/// fileIdentifier must equal a whole separator line. Lines before it are copied, then it
		/// and the lines up to the next "From " line are dropped, and that next separator and the
		/// rest are kept. If the identifier is absent, the whole file is copied back unchanged.
		/// </summary>
		public void DeleteItem(string folderPath, string fileIdentifier)
		{
			string mailBoxPath = GetMailBoxFilePath(folderPath);
			string tempFilePath = Base.GetTempFilePath();
			StreamReader reader = null;
			StreamWriter writer = null;
			try
			{
				reader = new StreamReader(mailBoxPath);
				writer = new StreamWriter(tempFilePath);
				string line;
				do
				{
					line = reader.ReadLine();
					if(line != null && line != fileIdentifier)
					{
						writer.WriteLine(line);
					}
				}while(line != null && line != fileIdentifier);
				do
				{
					line = reader.ReadLine();
					if(line != null && line.StartsWith(FILE_PREFIX))
					{
						writer.WriteLine(line);
					}
				}while(line != null && !line.StartsWith(FILE_PREFIX));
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
			File.Copy(tempFilePath, mailBoxPath, true);
		}

		public void AddFolder(string folderPath)
		{
			string folderFile = folderPath + MAILBOX_EXTENSION;
			string folderLocation = Path.GetDirectoryName(folderPath);
			if(!Directory.Exists(folderLocation))
			{
				Directory.CreateDirectory(folderLocation);
			}
			if(!File.Exists(folderFile))
			{
				FileStream stream = File.Create(folderFile);
				stream.Close();
			}
			
		}

		/// <summary>
		/// The .mbx file is removed if it exists; otherwise a directory of that name is deleted,
		/// which fails when the directory is not empty.
		/// </summary>
		public void DeleteFolder(string folderPath)
		{
			string folderFile = folderPath + MAILBOX_EXTENSION;
			if(File.Exists(folderFile))
			{
				File.Delete(folderFile);
			}
			else if(Directory.Exists(folderPath))
			{
				Directory.Delete(folderPath);
			}
			return;
		}

		/// <summary>
		/// Counts separator lines, which works because AddFile quotes From-lines inside messages; a
		/// missing mailbox file throws.
		/// </summary>
		public int CountFiles(string folderPath)
		{
			string mailBoxPath = GetMailBoxFilePath(folderPath);
			StreamReader stream = new StreamReader(mailBoxPath);
			int count = 0;
			try
			{
				string contents = "";
				while((contents = stream.ReadLine()) != null)
				{
					if(contents.StartsWith(FILE_PREFIX))
					{
						count++;
					}
				}
			}
			finally
			{
				stream.Close();
			}
			return count;
		}

		
		public string GetFileList(string folderPath)
		{
			string result;
			lock(this)
			{
				result = "";
			}
			return result;
		}

		public int HighestIndexInFolder(string folderPath)
		{
			return 1;
		}
	

		public DataTable GetFileData(string folderPath, string[] fields)
		{
			DataTable dataTable = new DataTable();
			return dataTable;
		}

		public string GetFilePath(string folderPath, int index)
		{
			return "";
		}

		public object GetFolderTree()
		{
			return "";
		}

		public int GetFolderId(string folderPath)
		{
			return 0;
		}
	}
}
