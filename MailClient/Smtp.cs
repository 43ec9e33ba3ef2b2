/*
 * Sends a prepared message file through an SMTP server on port 25, as a Communication subclass
 * whose base methods connect, send commands and read replies. SendFile runs connect, login with
 * EHLO and AUTH PLAIN or plain HELO, MAIL FROM, one RCPT TO per recipient, then DATA with the file
 * upload and the closing dot line, and ends with QUIT. Each command passes standardError, set to
 * "5", to SendToServer.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MailClient
{
	public class Smtp : Communication
	{
		private const string logoutString = "QUIT\r\n";
		private const string STANDARD_ERROR = "5";
		private const string PROTOCOL = "SMTP";
		/// <summary>
		/// The random identifier, from 0 to 998, is sent as the EHLO or HELO name.
		/// </summary>
		private const int MAX_UID = 999;
		private const int PORT = 25;
		private string uid;
		private bool useAuth = true;

		public bool UseAuthentication
		{
			get {return useAuth;}
			set {useAuth = value;}
		}

		public Smtp(CommunicationStatusListener messageListener)
		{
			this.messageListener = messageListener;
			Random random = new Random();
			uid = random.Next(MAX_UID).ToString();
			base.port = PORT;
			base.protocol = PROTOCOL;
			// A reply counts as complete when the received text ends in CRLF.
			terminationCriterion = new Regex("\r\n$");
			base.standardError = STANDARD_ERROR;
		}

		/// <summary>
		/// Removing CR and LF keeps an address from ending the MAIL FROM or RCPT TO line early and
		/// starting another command.
		/// </summary>
		private static string StripLineBreaks(string value)
		{
			if(value == null)
			{
				return null;
			}
			return value.Replace("\r", "").Replace("\n", "");
		}

		public override bool SendFile(string filePath, string server, string from, 
			string[] to, string username, string password)
		{
			if(Connect(server))
			{
				messageListener.Message("Connected to SMTP server.\r\n");
				try
				{
					if(Login(username, password) == 0)
					{
						messageListener.Message("Logged in.\r\n");
						SendToServer("MAIL FROM: <" + StripLineBreaks(from) + ">\r\n", 
							standardError);
						foreach(string recipient in to)
						{
							SendToServer("RCPT TO: <" + StripLineBreaks(recipient) + ">\r\n", 
								standardError);
						}
						FileInfo fileInfo = new FileInfo(filePath);
						messageListener.Message("Sending " + fileInfo.Length + " bytes to " 
							+ to.Length + " recipients.\r\n");
						SendToServer("DATA\r\n", standardError);
						UploadFile(filePath);
						// The leading CRLF ends the file's last line if it lacks one; the lone dot
						// then ends the DATA section.
						SendToServer("\r\n.\r\n", standardError);
					}
					Logout();
				}
				finally
				{
					// Closes the connection also when the server refused a command.
					Disconnect();
				}
				// True means the connection was made; a failing command throws out of the method
				// after the finally block runs.
				return true;
			}
			messageListener.Message("Could not connect to SMTP server.\r\n");
			return false;
		}

		/// <summary>
		/// Returns 0 or throws, so SendFile's check passes whenever no exception occurs.
		/// </summary>
		public override int Login(string username, string password)
		{
			if(useAuth)
			{
				// Reads the multi-line EHLO reply up to the line where the code is followed by a
				// space, which is its last line.
				Regex replyEnd = new Regex("^\\d+ ");
				string reply = SendToServer("EHLO " + uid + CRLF, replyEnd, standardError);
				if(reply.Contains("PLAIN"))
				{
					ASCIIEncoding encoding = new ASCIIEncoding();
					// AUTH PLAIN form: an empty authorization name, then username and password,
					// each preceded by NUL. For user "u" and password "p" the bytes 00 75 00 70
					// encode to "AHUAcA=="; characters outside ASCII become '?'.
					string credentials = "\0" + username + "\0" + password;
					SendToServer("AUTH PLAIN\r\n", standardError);
					byte[] bytes = encoding.GetBytes(credentials);
					credentials = Convert.ToBase64String(bytes);
					SendToServer(credentials + CRLF, standardError);
				}
				else
				{
					throw new Exception("Server does not support required form of authentication.");
				}
			}
			else
			{
				SendToServer("HELO " + uid + CRLF, standardError);
			}
			return 0;
		}

		public override void Logout()
		{
			SendToServer(logoutString, standardError);
			Disconnect();
		}

		public override void DownloadMessage(string folderPath, int index, 
			bool onlyRetrieveHeaders)
		{
			throw new ProtocolException("The method or operation is not implemented.");
		}

		public override void DeleteMessage(int index)
		{
			throw new ProtocolException("The method or operation is not implemented.");
		}
	}
}
