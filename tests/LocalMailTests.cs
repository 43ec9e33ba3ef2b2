/*
 * Exercises the main window on the local folders: reading, marking, deleting, copying, searching
 * and folder handling, plus the compose Edit menu and the settings round trip. The static window
 * and list are set by StartWindow and shared with Select and ShowFolder, so each test calls
 * StartWindow before using them. Handlers are invoked directly by name rather than through clicks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> The jobs of the main window on the local folders. </summary>
	public class LocalMailTests
	{
		static ReceiveMailWindow window;
		static ListView list;

		static void StartWindow()
		{
			window = new ReceiveMailWindow();
			list = Program.Get<ListView>(window, "messageList");
			// Reading Handle forces the list's native window to exist, which the ListView needs
			// for item selection to take effect while the form is not shown.
			list.Handle.ToString();
		}

		static void Select(int index)
		{
			foreach (ListViewItem item in list.Items) item.Selected = false;
			list.Items[index].Selected = true;
			// The selection handler is called directly, so the message is shown at once.
			Program.Call(window, "MessageListSelectedIndexChanged");
		}

		static void ShowFolder(string name)
		{
			TreeNode node = Program.Get<TreeView>(window, "folderTree").Nodes.Cast<TreeNode>().First(n => n.Text == name);
			// Only top-level nodes are searched, and the AfterSelect handler is raised by hand
			// with the chosen node.
			Program.Call(window, "FolderTreeAfterSelect", window, new TreeViewEventArgs(node));
		}

		static string Base64(byte[] bytes)
		{
			// InsertLineBreaks wraps the output at 76 characters with CRLF. Replacing CRLF with LF
			// matches the LF line ends of the test messages.
			return Convert.ToBase64String(bytes, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n");
		}

		[Fact]
		public void ReadingMarksReadAndShowsTextImageAndAttachments()
		{
			Program.Start();
			MemoryStream png = new MemoryStream();
			new Bitmap(4, 3).Save(png, ImageFormat.Png);
			byte[] data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
			// One multipart message holds a text part, a PNG, a named binary attachment and a
			// nameless text attachment. X-DMRead: FALSE marks it unread, so it shows in blue.
			string path = Program.AddMessage("inbox", "X-DMRead: FALSE\nFrom: carol@example.test\nTo: bob@example.test\nSubject: Photo\n" +
				"Date: Mon, 14 Dec 2026 10:00:00 +0000\nContent-Type: multipart/mixed; boundary=\"XYZ\"\n\n--XYZ\n" +
				"Content-Type: text/plain\nContent-Transfer-Encoding: base64\n\n" + Base64(System.Text.Encoding.ASCII.GetBytes("Look at this.")) +
				"\n--XYZ\nContent-Type: image/png\nContent-Transfer-Encoding: base64\n\n" + Base64(png.ToArray()) +
				"\n--XYZ\nContent-Type: application/octet-stream\nContent-Transfer-Encoding: base64\nContent-Disposition: attachment; filename=\"data.bin\"\n\n" +
				Base64(data) + "\n--XYZ\nContent-Type: text/plain\nContent-Disposition: attachment\n\nnameless\n--XYZ--\n");
			Program.AddMessage("inbox", Program.Plain("dave@example.test", "Quoted", "Caf=C3=A9 at 10=2E30=\nsoft").Replace("text/plain", "text/plain\nContent-Transfer-Encoding: quoted-printable"));
			StartWindow();
			Assert.Equal(Color.Blue, list.Items[0].ForeColor);

			Select(0);
			Assert.Equal(SystemColors.WindowText, list.Items[0].ForeColor);
			// Reading the message takes X-DMRead out of the file itself and restores the normal
			// colour.
			Assert.DoesNotContain("X-DMRead", File.ReadAllText(path));
			Assert.Equal("Look at this.", Program.Get<RichTextBox>(window, "messageText").Text.Trim());
			Assert.Equal(new Size(4, 3), Program.Get<PictureBox>(window, "messagePicture").Image.Size);
			ListViewItem attachment = Program.Get<ListView>(window, "attachmentList").Items[0];
			// The image is shown, not listed, and the nameless attachment is listed with an empty
			// name. data.bin decodes back to all 256 byte values.
			Assert.Equal(new[] { "data.bin", "" }, Program.Get<ListView>(window, "attachmentList").Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Equal(data, File.ReadAllBytes(((Email)attachment.Tag).DecodeToFile()));
			Program.Call(window, "RefreshList");
			Assert.Equal("2", list.Items[0].SubItems[4].Text);

			Select(1);
			// In the quoted-printable message, =C3=A9 is the UTF-8 pair for é and =2E is a dot.
			// The soft break "=\n" joins "10=2E30" and "soft", giving "10.30soft".
			Assert.Equal("Caf\u00e9 at 10.30soft", Program.Get<RichTextBox>(window, "messageText").Text.Trim());
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void AnHtmlPartGoesToTheBrowserWhenTheSettingsAllowIt(bool allowHtml)
		{
			Program.Start();
			Base.config.allowHtml = allowHtml;
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "News", "<p>News</p>").Replace("text/plain", "text/html"));
			StartWindow();
			// The form is shown because Visible reads false for any control whose form is hidden.
			window.Show();
			Select(0);
			Assert.Equal(allowHtml, Program.Get<WebBrowser>(window, "messageBrowser").Visible);
			window.Close();
		}

		[Fact]
		public void DeleteMovesToDeletedItemsAndDeletingThereRemoves()
		{
			Program.Start();
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "Old", "x"));
			StartWindow();
			list.Items[0].Selected = true;
			// The first delete moves the message to deleted items, and a delete there takes it out
			// of that folder too.
			Program.Call(window, "DeleteClick");
			Assert.Empty(list.Items);
			Assert.Equal(0, Base.mailDirManager.CountFiles(Program.Folder("inbox")));
			ShowFolder("deleted items");
			list.Items[0].Selected = true;
			Program.Call(window, "DeleteClick");
			Assert.Equal(0, Base.mailDirManager.CountFiles(Program.Folder("deleted items")));
		}

		[Fact]
		public void MarkAddsTheMarkFieldAndShowsRedAndMarkAgainRemovesIt()
		{
			Program.Start();
			string path = Program.AddMessage("inbox", Program.Plain("carol@example.test", "Keep", "x"));
			StartWindow();
			list.Items[0].Selected = true;
			// Mark writes X-DMMark: TRUE at the start of the file and colours the row red. A
			// second Mark undoes both, and no notes appear.
			Program.Call(window, "MarkClick");
			Assert.StartsWith("X-DMMark: TRUE", File.ReadAllText(path));
			Assert.Equal(Color.Red, list.Items[0].ForeColor);
			Program.Call(window, "MarkClick");
			Assert.DoesNotContain("X-DMMark", File.ReadAllText(path));
			Assert.Equal(SystemColors.WindowText, list.Items[0].ForeColor);
			Assert.Empty(Program.Notes.Texts);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CopyAndMoveThroughTheFolderDialog(bool move)
		{
			Program.Start();
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "File me", "x"));
			StartWindow();
			// The dialog takes the file path from the row's tag. Its Load handler is called by
			// hand to fill the folder tree.
			CopyFileWindow dialog = new CopyFileWindow(new[] { ((ListViewItemData)list.Items[0].Tag).filePath }, move);
			Program.Call(dialog, "CopyFileWindow_Load");
			TreeView tree = Program.Get<TreeView>(dialog, "folderTree");
			tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "drafts");
			Program.Call(dialog, "OKClick");
			Assert.Equal(1, Base.mailDirManager.CountFiles(Program.Folder("drafts")));
			// Copy leaves the inbox file in place, while move takes it out.
			Assert.Equal(move ? 0 : 1, Base.mailDirManager.CountFiles(Program.Folder("inbox")));
		}

		[Theory]
		[InlineData(0, true, 2)]
		[InlineData(2, false, 1)]
		public void SearchCopiesTheMatchesIntoANewSearchFolder(int field, bool contains, int found)
		{
			Program.Start();
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "Lunch", "x"));
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "Dinner", "x"));
			Program.AddMessage("inbox", Program.Plain("dave@example.test", "Lunch again", "x"));
			StartWindow();
			SearchWindow search = new SearchWindow(window);
			search.Show();
			if (field > 0)
			{
				Program.Get<ComboBox>(search, "field").SelectedIndex = field;
				Program.Get<ComboBox>(search, "contains").SelectedIndex = contains ? 0 : 1;
			}
			// Field 0 with "carol" matches the two messages from that sender. Field 2 with
			// contains false and "Lunch" finds only "Dinner". The matches are copied into a new
			// folder, search1.
			Program.Get<TextBox>(search, "searchString").Text = field == 0 ? "carol" : "Lunch";
			Program.Call(search, "OkClick");
			Assert.Equal("Found " + found + " files.", Program.Notes.Texts.Last());
			Assert.Equal(found, Base.mailDirManager.CountFiles(Program.Folder("search1")));
		}

		[Fact]
		public void FoldersAreMadeSwitchedWithTheListCacheAndDeleted()
		{
			Program.Start();
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "Cached", "x"));
			StartWindow();
			Base.mailDirManager.AddFolder(ReceiveMailWindow.currentFolderPath + "\\" + "trips");
			ReceiveMailWindow.CreateTree(Program.Get<TreeView>(window, "folderTree"));
			string cache = Program.Folder("inbox") + "/" + MailDirManager.SERIALIZED_FILENAME;

			ShowFolder("drafts");
			// Leaving inbox writes its list cache file. Coming back fills the list from that cache
			// and deletes it.
			Assert.True(File.Exists(cache));
			ShowFolder("inbox");
			Assert.Equal("Cached", list.Items[0].SubItems[2].Text);
			Assert.False(File.Exists(cache));

			ShowFolder("drafts");
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "New", "x"));
			// Adding a message while the folder is not shown also removes its cache.
			Assert.False(File.Exists(cache));

			TreeView tree = Program.Get<TreeView>(window, "folderTree");
			TreeNode trips = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "inbox").Nodes[0];
			tree.SelectedNode = trips;
			Program.Call(window, "FolderTreeAfterSelect", window, new TreeViewEventArgs(trips));
			// Deleting the selected subfolder removes both its directory and its tree node, and
			// the list goes back to the two inbox messages.
			Program.Call(window, "DeleteFolderClick");
			Assert.False(Directory.Exists(Program.Folder("inbox") + "/trips"));
			Assert.Empty(tree.Nodes.Cast<TreeNode>().First(n => n.Text == "inbox").Nodes);
			Assert.Equal(2, list.Items.Count);

			ShowFolder("drafts");
			File.Copy(Program.Folder("inbox") + "/mm1.eml", Program.Folder("inbox") + "/mm9.eml");
			MailDirManager manager = (MailDirManager)Base.mailDirManager;
			// The copied file is added without the manager knowing. The first Refresh is expected
			// to throw and a second one to succeed, leaving three rows.
			Assert.ThrowsAny<Exception>(() => manager.Refresh(Program.Folder("inbox")));
			manager.Refresh(Program.Folder("inbox"));
			Assert.Equal(3, list.Items.Count);
		}

		[Fact]
		public void NewFolderKeepsTheListOnTheShownFolder()
		{
			Program.Start();
			Program.AddMessage("drafts", Program.Plain("carol@example.test", "Draft", "x"));
			StartWindow();
			window.Show();
			TreeView tree = Program.Get<TreeView>(window, "folderTree");
			tree.SelectedNode = tree.Nodes.Cast<TreeNode>().First(n => n.Text == "drafts");
			Program.Answer("trips");
			Program.Call(window, "NewFolderClick");
			Assert.True(Directory.Exists(Program.Folder("drafts") + "/trips"));
			// The new folder is made under the selected drafts node, and the list keeps showing
			// drafts.
			Assert.Equal(Program.Folder("drafts"), ReceiveMailWindow.currentFolderPath);
			Assert.Equal("Draft", list.Items.Cast<ListViewItem>().Single().SubItems[2].Text);
			window.Close();
		}

		[Fact]
		public void EditMenuWorksOnTheFocusedTextBox()
		{
			Program.Start();
			SendMailWindow compose = new SendMailWindow("", (int)MailType.Undefined);
			compose.Show();
			TextBox subject = Program.Get<TextBox>(compose, "subjectText");
			subject.Text = "Words";
			subject.Focus();
			// ActiveControl is set by hand because the Edit handlers act on it.
			compose.ActiveControl = subject;
			Program.Call(compose, "SelectAllClick");
			Assert.Equal("Words", subject.SelectedText);
			Program.Call(compose, "CutClick");
			Assert.Equal("", subject.Text);
			Program.Call(compose, "PasteClick");
			Program.Call(compose, "PasteClick");
			// Cut empties the box, and each paste inserts the clipboard text, so two pastes give
			// "WordsWords".
			Assert.Equal("WordsWords", subject.Text);
			compose.Close();
		}

		[Fact]
		public void SettingsAreKeptAcrossARestartWithThePasswordEncrypted()
		{
			Program.Start();
			ConfigWindow settings = new ConfigWindow(Base.config);
			Program.Call(settings, "ConfigWindow_Load");
			Program.Get<CheckBox>(settings, "useDeletedItemsFolder").Checked = false;
			Program.Get<CheckBox>(settings, "allowHtml").Checked = false;
			Program.Get<RadioButton>(settings, "sevenBit").Checked = true;
			Program.Get<TextBox>(settings, "password").Text = "door";
			// OkClick copies the controls into Base.config, which Config.Write then stores. The
			// 7-bit button turns useQuotedPrintable off, and that is the setting SendMailWindow
			// uses to pick 7bit encoding.
			Program.Call(settings, "OkClick");
			Config.Write(Base.config);

			// The password must not appear as text in config.dat, yet Config.Read gives it back.
			Assert.DoesNotContain("door", File.ReadAllText(Base.basePath + "/config.dat"));
			Config config = Config.Read();
			Assert.False(config.useDeletedItemsFolder);
			Assert.False(config.allowHtml);
			Assert.False(config.useQuotedPrintable);
			Assert.Equal("door", config.password);
		}

		[Fact]
		public void AboutShowsTheAboutText()
		{
			Program.Start();
			StartWindow();
			Program.Call(window, "AboutClick");
			Assert.Equal(new[] { Base.ABOUT_TEXT }, Program.Notes.Texts);
		}
	}
}
