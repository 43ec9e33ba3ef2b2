/*
 * Drives AccountsWindow through its private click handlers and checks the account file it writes,
 * both as raw text and as read back by AccountManager. Two further tests take over the old
 * accountdata.cfg layout, once with the native libmime copied beside the data and once without it,
 * and check what lands in the new file.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> The account file, AccountsWindow and the old account file with and without libmime. </summary>
	public class AccountTests
	{
		/// <summary>
		/// A template for the old file layout, where string.Format puts the encoded password into
		/// the sixth line.
		/// </summary>
		const string OLD_FILE = "Old\r\nlocalhost\r\nalice@example.test\r\nlocalhost\r\nalice@example.test\r\n{0}\r\n\r\n0\r\n";

		/// <summary>
		/// Sets the fields by control name. Nothing changes until the test calls AddClick or
		/// ReplaceClick.
		/// </summary>
		static void Fill(AccountsWindow window, string name, string password, bool imap)
		{
			Program.Get<TextBox>(window, "accountName").Text = name;
			Program.Get<TextBox>(window, "incomingServer").Text = "localhost";
			Program.Get<TextBox>(window, "password").Text = password;
			Program.Get<CheckBox>(window, "imap").Checked = imap;
		}

		[Fact]
		public void AccountsWindowAddsReplacesRemovesAndWritesEncryptedPasswords()
		{
			Program.Start();
			AccountsWindow window = new AccountsWindow();
			ComboBox box = Program.Get<ComboBox>(window, "accountsBox");
			Fill(window, "home", "pass-home", false);
			Program.Call(window, "AddClick");
			Fill(window, "work", "pass-work", false);
			Program.Call(window, "AddClick");
			Fill(window, "spare", "pass-spare", false);
			Program.Call(window, "AddClick");
			box.SelectedIndex = 1;
			// Selecting an account loads its fields, so the password box now shows the second
			// account's password.
			Assert.Equal("pass-work", Program.Get<TextBox>(window, "password").Text);
			Fill(window, "office", "pass-office", true);
			Program.Call(window, "ReplaceClick");
			box.SelectedIndex = 0;
			Program.Call(window, "RemoveClick");
			Program.Call(window, "OKClick");

			string[] lines = File.ReadAllLines(Base.basePath + "/account_data.cfg");
			Assert.Equal(16, lines.Length);
			Assert.Equal(new[] { "spare", "office" }, new[] { lines[0], lines[8] });
			Assert.DoesNotContain(lines, l => l.Contains("pass-"));
			Assert.Equal("64", lines[15]);
			AccountManager read = new AccountManager(Base.basePath);
			Assert.Equal("pass-office", read.GetAccountAt(1).password);
			Assert.True(read.IsImapAccount(1));
			// The compose window lists the same accounts, in file order.
			Assert.Equal(new object[] { "spare", "office" }, Program.Get<ComboBox>(new SendMailWindow("", 0), "accountsBox").Items.Cast<object>());
		}

		[Fact]
		public void CancelWritesBackTheAccountsAsTheyWere()
		{
			Program.Start();
			Program.UseAccount(false, false, "secret");
			string[] lines = File.ReadAllLines(Base.basePath + "/account_data.cfg");
			lines[6] = "/home/alice/inbox";
			File.WriteAllLines(Base.basePath + "/account_data.cfg", lines);
			Base.accountManager = new AccountManager(Base.basePath);
			AccountsWindow window = new AccountsWindow();
			Program.Get<ComboBox>(window, "accountsBox").SelectedIndex = 0;
			Program.Call(window, "RemoveClick");
			Program.Call(window, "CancelClick");
			Assert.Equal("alice", new AccountManager(Base.basePath).GetAccountAt(0).accountName);
			Assert.Equal("/home/alice/inbox", File.ReadAllLines(Base.basePath + "/account_data.cfg")[6]);
		}

		[Fact]
		public void AnOldAccountFileIsTakenOverThroughLibmimeAndItsAccountLogsIn()
		{
			Program.Start();
			string libmime = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/libmime/" + Base.LIBMIME_FILENAME));
			File.Copy(libmime, Base.basePath + "/" + Base.LIBMIME_FILENAME, true);
			// The password "secret", zero-padded, encrypted with Blowfish under the stand-in's key, in hex.
			File.Delete(Base.basePath + "/account_data.cfg");
			File.WriteAllText(Base.basePath + "/accountdata.cfg", string.Format(OLD_FILE, "a313b315f3711a2f"));
			// libMimeExists is set only while AccountManager loads, so only the takeover goes
			// through the native library.
			Base.libMimeExists = true;
			Wrappers.Initialise();
			Base.accountManager = new AccountManager(Base.basePath);
			Base.libMimeExists = false;

			Assert.Empty(Program.Notes.Texts);
			Assert.Equal("secret", Base.accountManager.GetAccountAt(0).password);
			string passwordLine = File.ReadAllLines(Base.basePath + "/account_data.cfg")[5];
			Assert.Equal("secret", Base.codecs.DecodePasswordString(passwordLine));
			Server.Clear("alice");
			// With the mailbox cleared, a download through the taken-over account must return 0.
			Assert.Equal(0, new Downloader(0, false, false).Download(new StatusWindow(null), 0));
		}

		[Fact]
		public void WithoutLibmimeAnOldPasswordComesOutEmpty()
		{
			Program.Start();
			File.Delete(Base.basePath + "/account_data.cfg");
			File.WriteAllText(Base.basePath + "/accountdata.cfg", string.Format(OLD_FILE, "a313b315f3711a2f"));
			Base.accountManager = new AccountManager(Base.basePath);
			Assert.Equal("", Base.accountManager.GetAccountAt(0).password);
			Assert.Equal("alice@example.test", File.ReadAllLines(Base.basePath + "/account_data.cfg")[4]);
		}
	}
}
