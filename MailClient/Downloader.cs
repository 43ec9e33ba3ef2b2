/*
 * Fetches new mail for one account or for every account, choosing IMAP or POP for each one. Run
 * opens a status window, which also receives progress messages. It notes the next free inbox
 * index, downloads, and then applies the rules to the newly numbered inbox files. At the end it
 * reports the totals and sets the shared stopped flag.
 */
using System;

namespace MailClient
{
	public class Downloader : Communicator
	{
		/// <summary>
		/// Download returns this on failure, and Run counts it as an error instead of a message
		/// count.
		/// </summary>
		public const int ERROR = -1;
		private int accountIndex;
		private bool checkAllAccounts;
		private bool onlyRetrieveHeaders;

		
		public Downloader(int accountIndex, bool checkAllAccounts, bool onlyRetrieveHeaders) : base()
		{
			this.accountIndex = accountIndex;
			this.checkAllAccounts = checkAllAccounts;
			this.onlyRetrieveHeaders = onlyRetrieveHeaders;
		}
		/// <summary>
		/// Uses the account index it is given, not the field, so Run can loop over every account.
		/// </summary>
		public int Download(CommunicationStatusListener messageListener, int accountIndex)
		{
			AccountManager.Account account = Base.accountManager.GetAccountAt(accountIndex);
			int result = 0;
			bool deleteMailFromServer = account.deleteMailFromServer;
			string localPath;
			if (onlyRetrieveHeaders)
			{
				localPath = Base.tempDirPath;
				// A headers-only fetch goes to the temp folder and never deletes mail from the
				// server, whatever the account's setting is.
				deleteMailFromServer = false;
			}
			else
			{
				localPath = Base.mailDirPath + "\\" + Base.INBOX;
			}
            try
			{
				if (Base.accountManager.IsImapAccount(accountIndex))
				{
					communication = new Imap(messageListener);
					result = communication.DownloadAllMessages(localPath, account.incomingServerName, account.username, account.password, onlyRetrieveHeaders, deleteMailFromServer);
				}
				else
				{
					communication = new Pop(messageListener);
					result = communication.DownloadAllMessages(localPath, account.incomingServerName, account.username, account.password, onlyRetrieveHeaders, deleteMailFromServer);
				}
			}
			catch (Exception e)
			{
				// After a stop request, the exception is expected and is not shown.
				if (!stopRequested)
				{
					messageListener.Message(e.ToString());
				}
				return ERROR;
			}
			return result;
		}
		
		/// <summary>
		/// Assumes that new messages took consecutive inbox numbers from initialCount on; for
		/// example, with initialCount 42 and 3 downloaded, files 42, 43 and 44 are processed.
		/// </summary>
		private void ApplyRules(StatusWindow statusWindow, int initialCount, int totalDownloaded)
		{
			try
			{
				Rules rules = new Rules();
				// Apply rules
				if (rules.Length() > 0)
				{
					for (int i = initialCount; i < initialCount + totalDownloaded; i++)
					{
						string filePath = Base.mailDirPath + @"\" + Base.INBOX + @"\" + Base.FILE_PREFIX + i + Base.FILE_SUFFIX;
						rules.Apply(filePath);
					}
				}
			}
			catch (Exception e)
			{
                statusWindow.Message(e.ToString());
			}
		}
		
		public void Run()
		{
            StatusWindow statusWindow = (StatusWindow)FormStarter.CreateForm("MailClient.StatusWindow", new object[] {this});
			// One past the highest index already in the inbox, read before any download adds
			// files.
			int initialCount = ((MailDirManager)Base.mailDirManager).HighestIndexInFolder(Base.mailDirPath + @"\" + Base.INBOX) + 1;
			int totalDownloaded = 0;
			int errors = 0;

			if (checkAllAccounts)
			{
				int numAccounts = Base.accountManager.GetNumberOfAccounts();
				for (int i = 0; i < numAccounts; i++)
				{
					int downloaded = Download(statusWindow, i);
					if (downloaded >= 0)
					{
						totalDownloaded += downloaded;
					}
					else
					{
						errors++;
					}
					// The stop flag is checked only between accounts, so the account in progress
					// finishes or fails first.
					if (stopRequested)
					{
						break;
					}
				}
			}
			else
			{
				int downloaded = Download(statusWindow, this.accountIndex);
				if (downloaded >= 0)
				{
					totalDownloaded += downloaded;
				}
				else
				{
					errors++;
				}
			}
			ApplyRules(statusWindow, initialCount, totalDownloaded);
            statusWindow.Message("\r\nNew messages: " + totalDownloaded + "\r\nErrors: " + errors + "\r\n");
			if (stopRequested)
			{
				statusWindow.Message("Communication stopped.");
			}
            // Set last, after every message has been written to the status window.
            stopped = true;
		}
	}
}
