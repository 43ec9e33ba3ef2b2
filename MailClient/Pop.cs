/*
 * POP3 over port 110 on the shared Communication base: login sends USER and PASS, then counts the
 * messages from a LIST reply. Each message is fetched with RETR, or with TOP limited to 32 lines
 * for headers only, and then saved until the "\r\n.\r\n" terminator. Sending files is not
 * supported.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MailClient
{
	public class Pop : Communication
	{
		private const string PROTOCOL = "POP3";
		private const int MAX_UID = 999;
		private const int PORT = 110;
		private const string STANDARD_ERROR = "-ERR";
		private const string listString = "LIST\r\n";
		private const string logoutString = "QUIT\r\n";
		private const int TOP_LINES = 32;
		private string uid;
		
		public Pop(CommunicationStatusListener messageListener)
		{
			this.messageListener = messageListener;
			Random rand = new Random();
			this.uid = rand.Next(MAX_UID).ToString();
			base.port = PORT;
			base.protocol = PROTOCOL;
			// A reply counts as complete once it ends with a line break.
			terminationCriterion = new Regex("\r\n$");
			base.standardError = STANDARD_ERROR;
		}
		
		public override void DeleteMessage(int index)
		{
			SendToServer("DELE " + index.ToString() + CRLF, standardError);
		}
		
		public override void DownloadMessage(string filePath, int index, bool onlyRetrieveHeaders)
		{
			string response = "";
			if (onlyRetrieveHeaders)
			{
				response = SendToServer("TOP " + index.ToString() + " " + TOP_LINES + CRLF, standardError);
			}
			else
			{
				response = SendToServer("RETR " + index.ToString() + CRLF, standardError);
			}
			// A reply such as "+OK 1234 bytes\r\n" splits into three parts, giving a size of 1234
			// and the display "(1.2 KB)".
			string[] responseArray = response.Split(' ');
			messageListener.Message("#" + index + " ");
			if (responseArray.Length == 3 && responseArray[2] == "bytes\r\n")
			{
				int size = 0;
				try
				{
					size = Int32.Parse(responseArray[1]);
				}
				catch
				{
					// If the size will not parse, the message is read until the terminator alone,
					// as it is for replies in other formats.
					DownloadFile(filePath, "\r\n.\r\n");
					return;
				}
				messageListener.Message("(" + (size / 1024.0).ToString("F1") + " KB)");
				DownloadFile(filePath, size, "\r\n.\r\n");
			}
			else
			{
				DownloadFile(filePath, "\r\n.\r\n");
			}
		}
		
		public override int Login(string username, string password)
		{
			password = CheckPassword(password);
			SendToServer("USER " + username + CRLF, standardError);
			SendToServer("PASS " + password + CRLF, standardError);
			return CountMessages();
		}
		
		public override void Logout()
		{
			SendToServer(logoutString, standardError);
			Disconnect();
		}
		
		private int CountMessages()
		{
			int count = 0;
			Regex regex = new Regex(@"^.\r\n");
			
			/* If there are any messages in the user's box we get the
				count... if not, we just return 0. */
			string response = SendToServer(listString, regex, standardError);
			if (response != "")
			{
				// Starts at -2 so that the status line and the closing "." line are not counted;
				// for example, "+OK\r\n1 120\r\n2 200\r\n.\r\n" has 4 line breaks, giving 2.
				int nLines = -2;
				foreach (char c in response)
				{
					if (c == '\n')
					{
						nLines++;
					}
				}
				count = nLines;
			}
			return count;
		}
		
		public override bool SendFile(string filePath, string server, string from, string[] to, string username, string password)
		{
			throw new ProtocolException("The method or operation is not implemented.");
		}
	}
}
