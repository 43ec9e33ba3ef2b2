/*
 * Receives mail for alice from the loopback POP3 and IMAP servers, the way the main window's
 * commands start it. StartWithMail resets the program, refills alice's Maildir with two messages,
 * writes her account and opens a ReceiveMailWindow. CheckMail runs a Downloader, takes the status
 * window's text and closes the windows it opened. The tests cover the delete flag, a wrong
 * password, rules, headers-only fetching with later download or delete, broken connections and the
 * tray scan.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> Receiving from Dovecot on loopback, as the main window's File menu starts it. </summary>
	public class ReceiveTests
	{
		/// <summary>
		/// Fills the server first, then writes the account, then creates the window over the
		/// freshly reset store.
		/// </summary>
		static ReceiveMailWindow StartWithMail(bool imap, bool deleteMailFromServer, string password)
		{
			Program.Start();
			Server.Clear("alice");
			Server.Drop("alice", Program.Plain("carol@example.test", "First", "Line one of the first."));
			// Forty blank lines put "Line forty-two." far below the headers, so a headers-only
			// fetch leaves it out (checked later) while a full download keeps it.
			Server.Drop("alice", Program.Plain("dave@example.test", "Second", "Line one of the second.\n" + new string('\n', 40) + "Line forty-two."));
			Program.UseAccount(imap, deleteMailFromServer, password);
			return new ReceiveMailWindow();
		}

		static string CheckMail()
		{
			// CheckMail closes the status window before returning, so the next test starts with no
			// open forms.
			new Downloader(0, true, false).Run();
			string status = Program.StatusText();
			Program.CloseForms();
			return status;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CheckMailBringsTheMessagesIntoTheInboxUnreadAndDeletesThemOnTheServer(bool imap)
		{
			ReceiveMailWindow window = StartWithMail(imap, true, "secret");
			// InlineData false uses POP and true uses IMAP.
			Assert.Contains("New messages: 2", CheckMail());

			string inbox = Program.Folder("inbox");
			Assert.Equal(2, Base.mailDirManager.CountFiles(inbox));
			// New messages are stored with an X-DMRead: FALSE header at the top of the file, which
			// marks them unread.
			Assert.StartsWith("X-DMRead: FALSE", File.ReadAllText(inbox + "/mm1.eml"));
			// The two files are joined because the test does not fix which one holds the long
			// message.
			Assert.Contains("Line forty-two.", File.ReadAllText(inbox + "/mm1.eml") + File.ReadAllText(inbox + "/mm2.eml"));
			Assert.Equal(2, Program.Get<ListView>(window, "messageList").Items.Count);
			Assert.Empty(Server.Messages("alice"));
		}

		[Fact]
		public void CheckMailFromTheMainWindowBringsMoreMessagesThanTheStatusWindowShowsAtOnce()
		{
			// Runs on a separate STA thread with a time limit because a shown window can hang.
			// Twelve messages are more than the status window shows at once.
			Program.WithinAMinute(() =>
			{
				ReceiveMailWindow window = StartWithMail(false, true, "secret");
				for (int i = 3; i <= 12; i++) Server.Drop("alice", Program.Plain("carol@example.test", "Number " + i, "x"));
				window.Show();
				Program.Call(window, "CheckMailClick");
				ListView list = Program.Get<ListView>(window, "messageList");
				// WaitFor pumps messages, so updates that the download thread sends to the shown
				// window are handled while the test waits.
				Assert.True(Program.WaitFor(() => list.Items.Count == 12));
				Assert.True(Program.WaitFor(() => Program.StatusText().Contains("New messages: 12")));
				Program.CloseForms();
				window.Close();
			});
		}

		[Fact]
		public void WithoutTheDeleteFlagTheMessagesStayOnTheServer()
		{
			StartWithMail(false, false, "secret");
			Assert.Contains("New messages: 2", CheckMail());
			Assert.Equal(2, Server.Messages("alice").Length);
		}

		[Fact]
		public void AWrongPasswordShowsTheServersErrorAndBringsNothing()
		{
			StartWithMail(false, true, "wrong");
			string status = CheckMail();
			// The server's -ERR reply appears in the status text, and the run counts one error.
			Assert.Contains("-ERR", status);
			Assert.Contains("Errors: 1", status);
			Assert.Equal(0, Base.mailDirManager.CountFiles(Program.Folder("inbox")));
		}

		[Fact]
		public void ARuleMovesAMatchingNewMessageIntoItsFolderAndTheNextRulesGoOnWithTheOthers()
		{
			ReceiveMailWindow window = StartWithMail(false, true, "secret");
			Base.mailDirManager.AddFolder(Program.Folder("work"));
			Base.mailDirManager.AddFolder(Program.Folder("copies"));
			// No message has a Cc, so the first rule never matches. "First" is moved to work and
			// later rules skip it. "Second" stays in the inbox and is the only message copied to
			// copies, as the counts below show.
			File.WriteAllText(Base.basePath + "/rules.txt", "Cc\tx\tCopyFileToFolder\tcopies\r\nSubject\tFirst\tMoveFileToFolder\twork\r\n" +
				"Subject\tSecond\tRule3\r\nFrom\texample\tCopyFileToFolder\tcopies\r\n");
			Assert.DoesNotContain("Exception", CheckMail());
			Assert.Equal(1, Base.mailDirManager.CountFiles(Program.Folder("inbox")));
			Assert.Contains("First", File.ReadAllText(Program.Folder("work") + "/mm1.eml"));
			Assert.Contains("Second", File.ReadAllText(Program.Folder("copies") + "/mm1.eml"));
			Assert.Equal(1, Base.mailDirManager.CountFiles(Program.Folder("copies")));
			// SubItems[2] is the subject column, as in the other tests.
			Assert.Equal("Second", Program.Get<ListView>(window, "messageList").Items.Cast<ListViewItem>().Single().SubItems[2].Text);
		}

		[Fact]
		public void HeadersOnlyThenDownloadOneAndDeleteAnotherOnTheServer()
		{
			ReceiveMailWindow window = StartWithMail(false, true, "secret");
			window.Show();
			Program.Call(window, "GetHeadersClick");
			ListView list = Program.Get<ListView>(window, "messageList");
			Assert.True(Program.WaitFor(() => Program.StatusText().Contains("New messages: 2") && list.Items.Count == 2));
			Program.CloseForms();
			// Headers-only fetching puts the headers in the temp folder, and the list shows that
			// folder.
			Assert.Equal(Base.tempDirPath, ReceiveMailWindow.currentFolderPath);
			Assert.DoesNotContain("Line forty-two.", File.ReadAllText(Base.tempDirPath + "/mm1.eml") + File.ReadAllText(Base.tempDirPath + "/mm2.eml"));
			Assert.Equal(2, Server.Messages("alice").Length);

			list.Items[0].Selected = true;
			// Fully downloads the selected message into the inbox as mm1.
			new ServerOperation(0, ServerOperation.DOWNLOAD_OPERATION, list.SelectedIndices).Run();
			string first = list.Items[0].SubItems[2].Text;
			Assert.Contains("Subject: " + first, File.ReadAllText(Program.Folder("inbox") + "/mm1.eml"));

			list.Items[0].Selected = false;
			list.Items[1].Selected = true;
			// Deletes the other message on the server. The one still on the server is the message
			// already downloaded.
			new ServerOperation(0, ServerOperation.DELETE_OPERATION, list.SelectedIndices).Run();
			Assert.Single(Server.Messages("alice"));
			Assert.Contains("Subject: " + first, File.ReadAllText(Server.Messages("alice")[0]));
			Program.CloseForms();
			window.Close();
		}

		[Fact]
		public void ARefusedConnectionFailsAtOnceAndAMessageCutShortFailsItsDownload()
		{
			Program.Start();
			// Binding to port 0 gets a free port. Stopping the listener then makes the connection
			// be refused, and Connect must fail within ten seconds.
			TcpListener server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			Pop pop = new Pop(new StatusWindow(null));
			pop.port = ((IPEndPoint)server.LocalEndpoint).Port;
			server.Stop();
			Stopwatch watch = Stopwatch.StartNew();
			Assert.False(pop.Connect("localhost"));
			Assert.True(watch.Elapsed.TotalSeconds < 10, "slow");

			server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			// A fake IMAP server sends a greeting and reads one line from the client. It then
			// announces a 500-byte literal, sends far less and closes the connection, so
			// DownloadMessage must throw rather than wait.
			new Thread(() =>
			{
				using (TcpClient client = server.AcceptTcpClient())
				{
					StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
					writer.Write("* OK ready\r\n");
					new StreamReader(client.GetStream()).ReadLine();
					writer.Write("* 1 FETCH (RFC822 {500}\r\nFrom: cut\r\n");
				}
			}).Start();
			Imap imap = new Imap(new StatusWindow(null));
			imap.port = ((IPEndPoint)server.LocalEndpoint).Port;
			Assert.True(imap.Connect("localhost"), "imap");
			Program.WithinAMinute(() => Assert.ThrowsAny<System.Exception>(() => imap.DownloadMessage(Base.GetTempFilePath(), 1, false)));
			server.Stop();
		}

		[Fact]
		public void TheTrayScanSwitchesToTheNewMailIconWhileMailWaits()
		{
			StartWithMail(false, false, "wrong");
			// Builds an account file whose first account has the wrong password and whose second
			// has the right one. AccountManager is recreated so it reads both.
			string[] wrong = File.ReadAllLines(Base.basePath + "/account_data.cfg");
			Program.UseAccount(false, false, "secret");
			File.WriteAllLines(Base.basePath + "/account_data.cfg", wrong.Concat(File.ReadAllLines(Base.basePath + "/account_data.cfg")));
			Base.accountManager = new AccountManager(Base.basePath);
			NotifyIcon notifyIcon = new NotifyIcon();
			notifyIcon.Icon = Base.icon;
			// The scan runs on its own thread, and the icon changes once it finds alice's mail,
			// which stays on the server. StopCommunicator ends the scan.
			ServerOperation scan = new ServerOperation(ServerOperation.SCAN_OPERATION, notifyIcon);
			new Thread(scan.Run).Start();
			Assert.True(Program.WaitFor(() => notifyIcon.Icon != Base.icon));
			scan.StopCommunicator();
			notifyIcon.Dispose();
		}
	}
}
