using System;
using System.IO;
using System.Windows.Forms;
using Account = MailClient.AccountManager.Account;

namespace MailClient
{
	/// <summary> Class that uploads email messages in separate threads. </summary>
	public class Uploader : Communicator
	{
		/// <summary> Creates a new Uploader object.</summary>
		public Uploader(string filePath, bool sendQueued)
		{
			this.filePath = filePath;
			this.sendQueued=sendQueued;
		}
		
		/// <summary> The main body of an uploader thread. </summary>
		public void Run()
		{
			// The string name of the status window class
			string statusWindowClass = "MailClient.StatusWindow";
			// The status window runs on its own STA thread with its own message loop, so messages
			// go there while this thread works.
			StatusWindow statusWindow = (StatusWindow)FormStarter.CreateForm(statusWindowClass, new object[]{this});
			try{
				if(sendQueued)
				{
					SendQueued(statusWindow);
				}
				else
				{
					Header header = new Header(filePath);
					string server = header.GetFieldValue("X-DMServer");
					string from = header.GetFieldValue("X-DMOriginalFrom");
					string to = header.GetFieldValue("X-DMOriginalTo");
					int accountIndex = int.Parse(header.GetFieldValue("X-DMAccountIndex"));
					Account account = Base.accountManager.GetAccountAt(accountIndex);
					SendFile(filePath, server, from, to, statusWindow,
					         account.username, account.password);
					statusWindow.Message("Done.\r\n");
				}
			}
			catch(Exception e)
			{
				// After a stop, the exception comes from the closed connection and is expected, so
				// it is not shown.
				if(!stopRequested)
					statusWindow.Message(e.ToString());
			}
			if(stopRequested)
			{
				statusWindow.Message("Communication stopped.");
			}
			// Set last so Stop reports true only after all status messages have been written.
			stopped = true;
		}

		/// <summary> Function that sends queued mail.</summary>
		private void SendQueued(StatusWindow statusWindow)
		{
			int currentFileNo = 1;
			int numberOfFiles = Base.mailDirManager.CountFiles(Base.mailDirPath + "\\" + Base.OUTBOX);
			if(numberOfFiles==0)
			{
				statusWindow.Message("No messages.");
				return;
			}
			
			int lastFileNo = ((MailDirManager)Base.mailDirManager).HighestIndexInFolder(Base.mailDirPath + "\\" + Base.OUTBOX);
			string queuedFilePath;
			// The count is taken once; files are found by number, with gaps skipped, so numbering
			// need not be contiguous.
			for(int i=0; i<numberOfFiles; i++)
			{
				queuedFilePath = Base.mailDirPath + "\\" + Base.OUTBOX + "\\" + Base.FILE_PREFIX + currentFileNo + Base.FILE_SUFFIX;
				// The search stops at the highest number counted, so a file removed after counting
				// ends the run.
				while(!File.Exists(queuedFilePath) && currentFileNo <= lastFileNo)
				{
					currentFileNo++;
					queuedFilePath = Base.mailDirPath + "\\" + Base.OUTBOX + "\\" + Base.FILE_PREFIX + currentFileNo + Base.FILE_SUFFIX;
				}
				if(!File.Exists(queuedFilePath))
					break;
				Header header = new Header(queuedFilePath);
				string server = header.GetFieldValue("X-DMServer");
				string from = header.GetFieldValue("X-DMOriginalFrom");
				string to = header.GetFieldValue("X-DMOriginalTo");
				int accountIndex = int.Parse(header.GetFieldValue("X-DMAccountIndex"));
				Account account = Base.accountManager.GetAccountAt(accountIndex);
				
				if(SendFile(queuedFilePath, server, from, to, statusWindow,
				            account.username, account.password))
				{
					// Only files that were sent are removed, so failed ones stay queued for the
					// next run.
					((MailDirManager)Base.mailDirManager).DeleteFile(queuedFilePath);
				}
				// The next file is looked for above this one, so a file that stays is tried once.
				currentFileNo++;
				if(stopRequested)
					break;
			}
			statusWindow.Message("Done.");
		}

		/// <summary> Uploads a file via smtp. </summary>
		public bool SendFile(string filePath, string server, string from, string to, CommunicationStatusListener messageListener,
		                     string username, string password)
		{
			communication = new Smtp(messageListener);
			string toAddress = Email.GetEmailAddresses(to);
			string fromAddress = Email.GetEmailAddresses(from);
			string sentItemsPath = Base.mailDirPath + "\\" + Base.SENT_ITEMS;
			
			// The X-DM routing headers are stripped from a copy, so a queued file that fails keeps
			// them for the next run.
			string sendFilePath = Base.GetTempFilePath();
			File.Copy(filePath, sendFilePath);
			Email.StripSingleLineField(sendFilePath, "X-DM", true);
			if(communication.SendFile(sendFilePath, server, fromAddress, toAddress.Split(','), username, password))
			{
				if(Base.config.saveSentItems)
				{
					Base.mailDirManager.AddFile(sentItemsPath, sendFilePath);
				}
				return true;
			}
			return false;
		}

		/// <summary> Path to email file to send. </summary>
		private string filePath = "";
		
		/// <summary> True is queued files are to be sent. </summary>
		private bool sendQueued;
	}
}
