/*
 * Runs one mail-server job: deleting or downloading the list-view messages selected on one
 * account, or scanning every account repeatedly for waiting messages. Run chooses the path from
 * the operation string, opens an Imap or Pop connection by account kind and reports to a
 * StatusWindow. The inherited stopRequested flag is polled between messages and sleep steps, and
 * stopped is set at the end so StopCommunicator can wait for it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MailClient
{
	public class ServerOperation : Communicator
	{
		public const string DELETE_OPERATION = "delete";
		public const string DOWNLOAD_OPERATION = "download";
		public const string SCAN_OPERATION = "scan";
		private const int SCAN_SLEEP_UNIT_TIME = 1000;
		private const int SCAN_SLEEP_TOTAL_TIME = 10000;
		private StatusWindow statusWindow;
		private int accountIndex;
		private string operation;
		private NotifyIcon notifyIcon;
		private int[] listIndices;
		
		/// <summary>
		/// The selection is copied, so later changes in the list view do not alter this job.
		/// </summary>
		public ServerOperation(int accountIndex, string operation, 
			ListView.SelectedIndexCollection listIndices)
		{
			this.accountIndex = accountIndex;
			this.operation = operation;
			this.listIndices = new int[listIndices.Count];
			listIndices.CopyTo(this.listIndices, 0);
		}

		/// <summary>
		/// Used for scanning, so no account or message indices are set.
		/// </summary>
		public ServerOperation(string operation, 
			NotifyIcon notifyIcon)
		{
			this.operation = operation;
			this.notifyIcon = notifyIcon;
		}

		public void Run()
		{
			try
			{
				if(operation == SCAN_OPERATION)
				{
					statusWindow = new StatusWindow(this, true);
					Scan(statusWindow);
				}
				else
				{
					statusWindow = (StatusWindow)FormStarter.CreateForm("MailClient.StatusWindow", new object[] {this});
					AccountManager.Account account =
						Base.accountManager.GetAccountAt(accountIndex);
					if(Base.accountManager.IsImapAccount(accountIndex))
					{
						communication = new Imap(statusWindow);
					}
					else
					{
						communication = new Pop(statusWindow);
					}
					if (communication.Connect(account.incomingServerName))
					{
						string folderPath = Base.mailDirPath + @"\" + Base.INBOX;
						communication.Login(account.username, 
							account.password);
						// The stop flag is checked after each message, so the current message
						// always finishes first.
						foreach(int index in listIndices)
						{
							if(operation == DELETE_OPERATION)
							{
								// List indices start at 0 while server message numbers start at 1.
								communication.DeleteMessage(index + 1);
							}
							else if(operation == DOWNLOAD_OPERATION)
							{
								communication.DownloadToFolder(folderPath, index + 1, false);
							}
							if(stopRequested)
							{
								break;
							}
						}
						communication.Logout();
					}
					else
					{
						communication.Disconnect();
					}
					statusWindow.Message("Done.");
				}
			}
			catch (Exception e) 
			{
				// The connection is closed also when the server failed a command after the connect.
				if(communication != null)
				{
					communication.Disconnect();
				}
				if(!stopRequested)
				{
					statusWindow.Message(e.ToString());
				}
			}
			if(stopRequested)
			{
				statusWindow.Message("Communication stopped.");
			}
			stopped = true;
			// Only the delete job closes its status window; the others leave it open with the
			// result.
			if(operation == DELETE_OPERATION)
			{
				statusWindow.CloseWindow();
			}
		}

		/// <summary>
		/// Returns -1 when no connection or login succeeds; otherwise it returns the count that
		/// Login gives back.
		/// </summary>
		private int CountMessages(Communication communication, string server, 
			string username, string password)
		{
			int count = -1;
			if (communication.Connect(server))
			{
				// A login that fails, as with a wrong password, counts as no answer from this
				// account, and the scan goes on with the others.
				try
				{
					count = communication.Login(username, password);
					communication.Logout();
				}
				catch
				{
					communication.Disconnect();
				}
			}
			return count;
		}

		/// <summary>
		/// Each round tries every account, then sleeps ten seconds in one-second steps so a stop
		/// request is seen within about a second. The status window shows only the last round's
		/// text, after the loop ends.
		/// </summary>
		private void Scan(StatusWindow statusWindow)
		{
			int numberOfAccounts = Base.accountManager.GetNumberOfAccounts();
			string displayText = "";
			while(!stopRequested)
			{
				displayText = "";
				for(int i= 0; i < numberOfAccounts; i++)
				{
					AccountManager.Account account =
						Base.accountManager.GetAccountAt(i);
					int count = 0;
					if(Base.accountManager.IsImapAccount(i))
					{
						communication = new Imap(statusWindow);
					}
					else
					{
						communication = new Pop(statusWindow);
					}
					count = CountMessages(communication, account.incomingServerName,
						account.username, account.password);
					if(count < 0)
					{
						displayText += "Could not connect to server.\n";
					}
					else
					{	
						displayText += "Found " + count + ".\n";
						if(count > 0)
						{
							// Any account with messages switches the tray icon.
							notifyIcon.Icon = Base.LoadIconFromFile
								("systemTray2.ico");
						}
					}
					if(stopRequested)
					{
						break;
					}
				}
				for(int i = 0; i < SCAN_SLEEP_TOTAL_TIME; i += SCAN_SLEEP_UNIT_TIME)
				{
					Thread.Sleep(SCAN_SLEEP_UNIT_TIME);
					if(stopRequested)
					{
						break;
					}
				}
			}
			statusWindow.Message(displayText);
		}

		/// <summary>
		/// Blocks the caller, retrying Stop once a second until it reports success.
		/// </summary>
		public void StopCommunicator()
		{
			while(Stop() == false)
			{
				Thread.Sleep(SCAN_SLEEP_UNIT_TIME);
			}
		}
	}
}
