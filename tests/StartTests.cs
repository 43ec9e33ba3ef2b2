/*
 * Checks that Initialise deletes leftover temp files and search folders, that a new main window
 * lists exactly the five standard folders and the inbox message, and that the config password
 * survives repeated writes.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartMakesTheFoldersEmptiesTempAndShowsTheInbox()
		{
			Program.Start();
			File.WriteAllText(Base.tempDirPath + "/left.tmp", "x");
			Directory.CreateDirectory(Program.Folder("search1"));
			Program.AddMessage("inbox", Program.Plain("alice@example.test", "Hello", "Hi"));
			new Base().Initialise();

			Assert.False(File.Exists(Base.tempDirPath + "/left.tmp"));
			Assert.False(Directory.Exists(Program.Folder("search1")));
			ReceiveMailWindow window = new ReceiveMailWindow();
			TreeView tree = Program.Get<TreeView>(window, "folderTree");
			Assert.Equal(new[] { "deleted items", "drafts", "inbox", "outbox", "sent items" },
				System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<TreeNode>(tree.Nodes), n => n.Text), s => s));
			ListView list = Program.Get<ListView>(window, "messageList");
			// SubItems[2] holds the subject column of the first row.
			Assert.Equal("Hello", list.Items[0].SubItems[2].Text);

			Base.config.password = "door";
			Config.Write(Base.config);
			// The second write checks that repeating a write leaves both the in-memory password
			// and the one read back from disk unchanged.
			Config.Write(Base.config);
			Assert.Equal("door", Base.config.password);
			Assert.Equal("door", Config.Read().password);
			window.Dispose();
		}
	}
}
