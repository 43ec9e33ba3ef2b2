using System;
using System.Text.RegularExpressions;
using System.Collections;

namespace MailClient
{
	/// <summary> Communication Class for the Internet Message Access Protocol. </summary>
	public class Imap : Communication
	{
		/// <summary> Constructor. Sets up a tcpClient with the mail server. </summary>
		public Imap(CommunicationStatusListener messageListener)
		{
			this.messageListener = messageListener;
			
			// Generate a random UID
			Random randomNumbers = new Random();
			// The tag is a random number from 0 to 998, fixed for this object and used to prefix
			// every command.
			uid = randomNumbers.Next(MAX_UID).ToString();
			
			// Change standard error to include UID
			standardError = uid + " BAD";
			
			// The logout string to use
			logoutString = uid + " CLOSE\r\n";
			
			// Assign values to all inherited variables
			base.port = PORT;
			base.protocol = PROTOCOL;
			this.terminationCriterion = new Regex("^"+uid);
		}
		
		/// <summary> Gets all of the folder names on the IMAP server. </summary>
		public string[] GetFolderNames()
		{
			ArrayList names = new ArrayList();
			string response = SendToServer(uid + " LIST \"\" \"*\"\r\n", standardError);
			// Parse single lines
			foreach(string line in response.Split('\n'))
			{	
				// Get second from last one.
				string[] words = line.Split('"');
				// A LIST line ends with the name: a quoted name is the next-to-last piece after
				// splitting on quotes, a name without quotes the last; lines with no quotes are
				// skipped.
				if(words.Length>1)
				{
					string lastWord = words[words.Length-1].Trim();
					names.Add(lastWord.Length > 0 ? lastWord : words[words.Length-2]);
				}
			}
			return (string[])names.ToArray(typeof(string));
		}
		
		/// <summary> UID property. </summary>
		public string Uid
		{
			get{return uid;}
		}
		
		/// <summary> Deletes the message at index. </summary>
		public override void DeleteMessage(int index)
		{
			SendToServer(uid + " STORE " + index + " +FLAGS (\\Deleted)\r\n", standardError);
		}
		
		/// <summary> Downloads a message from the Imap server to the specified file path.</summary>
		public override void DownloadMessage(string filePath, int index, bool onlyRetrieveHeaders)
		{
			// Download one message and save it as filename in current directory
			string response;
			if(onlyRetrieveHeaders)
			{
				// Reading stops at the first CRLF, which is the FETCH line that ends with the
				// literal size in braces.
				response = SendToServer(uid + " FETCH " + index + " rfc822.header\r\n", new Regex(CRLF), standardError);
			}
			else
			{
				response = SendToServer(uid + " FETCH " + index + " rfc822\r\n", new Regex(CRLF), standardError);
			}
			double length = 0;
			int sizeBegin = -1;
			int sizeEnd = -1;
			if((sizeBegin = response.LastIndexOf('{'))!=-1)
			{
				if(((sizeEnd = response.LastIndexOf('}'))!=-1)&&sizeEnd > sizeBegin)
				{
					// Example: "* 1 FETCH (RFC822 {2048}" gives a length of 2048. With no braces
					// the length stays 0 and nothing is read.
					length = int.Parse(response.Substring(sizeBegin+1, sizeEnd-sizeBegin-1));
				}
			}
			
			messageListener.Message("#" + index + " (" + (length/1024).ToString("F1") + " KB)\t");
			
			// Reads exactly the literal length, leaving the closing ")" and the tagged OK on the
			// stream.
			DownloadFile(filePath, length);
			
			// Read trailing ")\r\n".
			do
			{
				response = "";
				while(!response.EndsWith(CRLF))
				{
					response += (char)ReadByte();
				}
			}while(!response.StartsWith(uid));
		}
		
		/// <summary> Expunges messages. </summary>
		public bool Expunge()
		{
			// Any non-error response, even a failure, gives true; a tagged NO throws a
			// ProtocolException.
			if( SendToServer( uid + " EXPUNGE\r\n", uid + " NO" ) != "" )
				return true;
			return false;
		}
		
		/// <summary> Selects a specified folder, and returns the number of file in it. </summary>
		public int SelectFolder(string folderPath)
		{
			// Names with spaces must be quoted to be a single IMAP argument.
			if(folderPath.Contains(" "))
			{
				folderPath = "\"" + folderPath + "\"";
			}
			string response;
			if((response = SendToServer(uid + " SELECT " + folderPath + CRLF, uid + " NO" )) != "")
			{
				// Regex for command.
				Regex regex = new Regex(@"^\* (\d+) EXISTS\r\n", RegexOptions.Multiline);
				Match match = regex.Match(response);
				// If no EXISTS line is found, the empty group makes int.Parse throw.
				return int.Parse(match.Groups[1].Value);
			}
			else
			{
				return 0;
			}
		}
			
		/// <summary> Sends a login command to the IMAP server.</summary>
		public override int Login(string username, string password)
		{
			password = CheckPassword(password);
			
			if( SendToServer( uid + " LOGIN " + QuoteString(username) + " " + QuoteString(password) + CRLF, uid + " NO" ) == "" )
				return 0; // No mailbox
			return SelectFolder("Inbox");
		}
		
		/// <summary> Returns the text as an IMAP quoted string. </summary>
		private static string QuoteString(string text)
		{
			if(text == null)
				text = "";
			// Backslashes are escaped before quotes so the escapes added for quotes are not
			// escaped again. CR and LF are removed because they would end the command early.
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "") + "\"";
		}
		
		/// <summary> Sends a logout command to the IMAP server. </summary>
		public override void Logout()
		{
			// CLOSE expunges the messages marked deleted; LOGOUT then ends the session.
			SendToServer(logoutString, standardError);
			SendToServer(uid + " LOGOUT\r\n", standardError);
			Disconnect();
		}
		
		/// <summary> Uploads a file via smtp. (not implemented for IMAP).</summary>
		public override bool SendFile(string filePath, string server, string from, string[] to, string username, string password)
		{
			throw new ProtocolException("The method or operation is not implemented.");
		}
		
		/// <summary> The string used to log out of the server. </summary>
		private string logoutString;
		
		/// <summary> The tag used to identify the client's commands. </summary>
		private string uid;
		
		/// <summary> The maximum UID. </summary>
		private const int MAX_UID = 999;
		
		/// <summary> Well known port number for IMAP. </summary>
		private const int PORT = 143;
		
		/// <summary> The name of the message protocol. </summary>
		private const string PROTOCOL = "IMAP";
	}
}
