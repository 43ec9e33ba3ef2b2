/*
 * Main window that ties the folder tree, the message list and the message view to
 * Base.mailDirManager. The constructor hands the list and tree to that manager, builds the tree
 * and lists currentFolderPath, a static path other code can read. Changing folder first serializes
 * the list of the folder being left into its cache file, then refreshes for the new path.
 * Selecting a message marks it read and shows its text, HTML, first image part and attachments.
 * Mail checks, uploads and server operations each run on a new thread. In tray mode the window
 * stays hidden until the notify icon is double-clicked, while a scan operation runs in the
 * background.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary>
	/// The main window: the folder tree, the message list of the current folder and the view of
	/// the selected message.
	/// </summary>
	public class ReceiveMailWindow : System.Windows.Forms.Form
	{
		/// <summary> The folder whose messages the list shows. </summary>
		public static string currentFolderPath;

		/// <summary>
		/// Used by ShowEmail to put decoded parts into the view controls and to build the
		/// attachment rows.
		/// </summary>
		private MessageManager messageManager = new MessageManager(Base.GetUniqueID());
		private PrintWindow printWindow;
		private NotifyIcon notifyIcon;
		private ServerOperation scanOperation;
		/// <summary>
		/// While true, SetVisibleCore refuses to show the window; it is set only in tray mode and
		/// cleared by a double-click on the notify icon.
		/// </summary>
		private bool hiddenInTray;

		private System.Windows.Forms.Panel accountPanel;
		private System.Windows.Forms.Label accountLabel;
		private System.Windows.Forms.ComboBox accountsBox;
		private System.Windows.Forms.TreeView folderTree;
		private System.Windows.Forms.Splitter treeSplitter;
		private System.Windows.Forms.Panel mailPanel;
		private System.Windows.Forms.ListView messageList;
		private System.Windows.Forms.Splitter listSplitter;
		private System.Windows.Forms.Panel viewPanel;
		private System.Windows.Forms.RichTextBox messageText;
		private System.Windows.Forms.PictureBox messagePicture;
		private System.Windows.Forms.WebBrowser messageBrowser;
		private System.Windows.Forms.ListView attachmentList;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileMenu;
		private System.Windows.Forms.MenuItem editMenu;
		private System.Windows.Forms.MenuItem messageMenu;
		private System.Windows.Forms.MenuItem folderMenu;
		private System.Windows.Forms.MenuItem helpMenu;
		private System.ComponentModel.Container components = null;

		public ReceiveMailWindow()
		{
			InitializeComponent();
			// Set before CreateSendMailWindow below can open a form through FormStarter.
			FormStarter.mainWindow = this;
			Icon = Base.icon;
			currentFolderPath = Base.startInTempDir ? Base.tempDirPath : Base.mailDirPath + "\\" + Base.INBOX;
			MailDirManager mailDirManager = (MailDirManager)Base.mailDirManager;
			// The window never adds rows to messageList itself; the manager does, through the
			// controls registered here, so this comes before RefreshList.
			mailDirManager.SetListView(messageList);
			mailDirManager.SetTreeView(folderTree);
			folderTree.ImageList = Base.folderImageList;
			CreateTree(folderTree);
			FillAccountsBox();
			RefreshList();
			CenterToScreen();

			// A non-empty Base.mailTo opens a compose window with that text right away.
			if (Base.mailTo != "")
			{
				CreateSendMailWindow(Base.mailTo, (int)MailType.Undefined);
			}
			if (Base.systemTrayMode)
			{
				// Set before the window is first shown, so SetVisibleCore keeps it hidden; the
				// scan then runs on its own thread and is given notifyIcon.
				hiddenInTray = true;
				notifyIcon = new NotifyIcon();
				notifyIcon.Icon = Base.icon;
				notifyIcon.Text = Base.MESSAGE_BOX_TITLE;
				notifyIcon.DoubleClick += new EventHandler(NotifyIconDoubleClick);
				notifyIcon.Visible = true;
				scanOperation = new ServerOperation(ServerOperation.SCAN_OPERATION, notifyIcon);
				StartThread(new ThreadStart(scanOperation.Run));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.accountPanel = new System.Windows.Forms.Panel();
			this.accountLabel = new System.Windows.Forms.Label();
			this.accountsBox = new System.Windows.Forms.ComboBox();
			this.folderTree = new System.Windows.Forms.TreeView();
			this.treeSplitter = new System.Windows.Forms.Splitter();
			this.mailPanel = new System.Windows.Forms.Panel();
			this.messageList = new System.Windows.Forms.ListView();
			this.listSplitter = new System.Windows.Forms.Splitter();
			this.viewPanel = new System.Windows.Forms.Panel();
			this.messageText = new System.Windows.Forms.RichTextBox();
			this.messagePicture = new System.Windows.Forms.PictureBox();
			this.messageBrowser = new System.Windows.Forms.WebBrowser();
			this.attachmentList = new System.Windows.Forms.ListView();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.fileMenu = new System.Windows.Forms.MenuItem();
			this.editMenu = new System.Windows.Forms.MenuItem();
			this.messageMenu = new System.Windows.Forms.MenuItem();
			this.folderMenu = new System.Windows.Forms.MenuItem();
			this.helpMenu = new System.Windows.Forms.MenuItem();
			this.accountPanel.SuspendLayout();
			this.mailPanel.SuspendLayout();
			this.viewPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// accountPanel
			// 
			this.accountPanel.Controls.Add(this.accountsBox);
			this.accountPanel.Controls.Add(this.accountLabel);
			this.accountPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.accountPanel.Name = "accountPanel";
			this.accountPanel.Size = new System.Drawing.Size(792, 30);
			this.accountPanel.TabIndex = 0;
			// 
			// accountLabel
			// 
			this.accountLabel.Location = new System.Drawing.Point(8, 8);
			this.accountLabel.Name = "accountLabel";
			this.accountLabel.Size = new System.Drawing.Size(56, 16);
			this.accountLabel.Text = "Account:";
			// 
			// accountsBox
			// 
			this.accountsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.accountsBox.Location = new System.Drawing.Point(68, 4);
			this.accountsBox.Name = "accountsBox";
			this.accountsBox.Size = new System.Drawing.Size(200, 21);
			this.accountsBox.TabIndex = 0;
			// 
			// folderTree
			// 
			this.folderTree.Dock = System.Windows.Forms.DockStyle.Left;
			this.folderTree.HideSelection = false;
			this.folderTree.ImageIndex = 0;
			this.folderTree.SelectedImageIndex = 1;
			this.folderTree.Name = "folderTree";
			this.folderTree.Size = new System.Drawing.Size(170, 536);
			this.folderTree.TabIndex = 1;
			this.folderTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.FolderTreeAfterSelect);
			// 
			// treeSplitter
			// 
			this.treeSplitter.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeSplitter.Name = "treeSplitter";
			this.treeSplitter.Size = new System.Drawing.Size(4, 536);
			// 
			// mailPanel
			// 
			this.mailPanel.Controls.Add(this.viewPanel);
			this.mailPanel.Controls.Add(this.listSplitter);
			this.mailPanel.Controls.Add(this.messageList);
			this.mailPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mailPanel.Name = "mailPanel";
			this.mailPanel.TabIndex = 2;
			// 
			// messageList
			// 
			this.messageList.Columns.Add("From", 150, System.Windows.Forms.HorizontalAlignment.Left);
			this.messageList.Columns.Add("To", 150, System.Windows.Forms.HorizontalAlignment.Left);
			this.messageList.Columns.Add("Subject", 180, System.Windows.Forms.HorizontalAlignment.Left);
			this.messageList.Columns.Add("Date", 160, System.Windows.Forms.HorizontalAlignment.Left);
			this.messageList.Columns.Add("Attachments", 80, System.Windows.Forms.HorizontalAlignment.Left);
			this.messageList.Dock = System.Windows.Forms.DockStyle.Top;
			this.messageList.FullRowSelect = true;
			this.messageList.HideSelection = false;
			this.messageList.Name = "messageList";
			this.messageList.Size = new System.Drawing.Size(618, 220);
			this.messageList.TabIndex = 0;
			this.messageList.View = System.Windows.Forms.View.Details;
			this.messageList.SelectedIndexChanged += new System.EventHandler(this.MessageListSelectedIndexChanged);
			// 
			// listSplitter
			// 
			this.listSplitter.Dock = System.Windows.Forms.DockStyle.Top;
			this.listSplitter.Name = "listSplitter";
			this.listSplitter.Size = new System.Drawing.Size(618, 4);
			// 
			// viewPanel
			// 
			this.viewPanel.Controls.Add(this.messageText);
			this.viewPanel.Controls.Add(this.messageBrowser);
			this.viewPanel.Controls.Add(this.messagePicture);
			this.viewPanel.Controls.Add(this.attachmentList);
			this.viewPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.viewPanel.Name = "viewPanel";
			this.viewPanel.TabIndex = 2;
			// 
			// messageText
			// 
			this.messageText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messageText.Name = "messageText";
			this.messageText.ReadOnly = true;
			this.messageText.TabIndex = 0;
			this.messageText.Text = "";
			// 
			// messageBrowser
			// 
			this.messageBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messageBrowser.Name = "messageBrowser";
			this.messageBrowser.Visible = false;
			// 
			// messagePicture
			// 
			this.messagePicture.Dock = System.Windows.Forms.DockStyle.Right;
			this.messagePicture.Name = "messagePicture";
			this.messagePicture.Size = new System.Drawing.Size(200, 200);
			this.messagePicture.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// attachmentList
			// 
			this.attachmentList.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.attachmentList.Name = "attachmentList";
			this.attachmentList.Size = new System.Drawing.Size(618, 60);
			this.attachmentList.TabIndex = 1;
			this.attachmentList.View = System.Windows.Forms.View.List;
			this.attachmentList.DoubleClick += new System.EventHandler(this.AttachmentListDoubleClick);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.fileMenu, this.editMenu, this.messageMenu, this.folderMenu, this.helpMenu});
			// 
			// fileMenu
			// 
			this.fileMenu.Text = "&File";
			this.fileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("&New Message", new System.EventHandler(this.NewMessageClick), Shortcut.CtrlN),
				new MenuItem("-"),
				new MenuItem("&Check Mail", new System.EventHandler(this.CheckMailClick), Shortcut.F5),
				new MenuItem("Check &Account", new System.EventHandler(this.CheckAccountClick)),
				new MenuItem("Get &Headers", new System.EventHandler(this.GetHeadersClick)),
				new MenuItem("Send &Queued", new System.EventHandler(this.SendQueuedClick)),
				new MenuItem("-"),
				new MenuItem("Acc&ounts...", new System.EventHandler(this.AccountsClick)),
				new MenuItem("Address &Book...", new System.EventHandler(this.AddressBookClick)),
				new MenuItem("&Settings...", new System.EventHandler(this.SettingsClick)),
				new MenuItem("-"),
				new MenuItem("Page Set&up...", new System.EventHandler(this.PageSetupClick)),
				new MenuItem("Print Pre&view", new System.EventHandler(this.PrintPreviewClick)),
				new MenuItem("&Print...", new System.EventHandler(this.PrintClick), Shortcut.CtrlP),
				new MenuItem("-"),
				new MenuItem("E&xit", new System.EventHandler(this.ExitClick))});
			// 
			// editMenu
			// 
			this.editMenu.Text = "&Edit";
			this.editMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("Cu&t", new System.EventHandler(this.CutClick), Shortcut.CtrlX),
				new MenuItem("&Copy", new System.EventHandler(this.CopyClick), Shortcut.CtrlC),
				new MenuItem("&Paste", new System.EventHandler(this.PasteClick), Shortcut.CtrlV),
				new MenuItem("Select &All", new System.EventHandler(this.SelectAllClick), Shortcut.CtrlA)});
			// 
			// messageMenu
			// 
			this.messageMenu.Text = "&Message";
			this.messageMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("&Reply", new System.EventHandler(this.ReplyClick), Shortcut.CtrlR),
				new MenuItem("&Delete", new System.EventHandler(this.DeleteClick), Shortcut.Del),
				new MenuItem("&Mark", new System.EventHandler(this.MarkClick), Shortcut.CtrlM),
				new MenuItem("-"),
				new MenuItem("&Copy To Folder...", new System.EventHandler(this.CopyToFolderClick)),
				new MenuItem("Mo&ve To Folder...", new System.EventHandler(this.MoveToFolderClick)),
				new MenuItem("-"),
				new MenuItem("Do&wnload From Server", new System.EventHandler(this.DownloadFromServerClick)),
				new MenuItem("Delete From &Server", new System.EventHandler(this.DeleteFromServerClick)),
				new MenuItem("-"),
				new MenuItem("S&earch...", new System.EventHandler(this.SearchClick), Shortcut.CtrlF)});
			// 
			// folderMenu
			// 
			this.folderMenu.Text = "F&older";
			this.folderMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("&New Folder...", new System.EventHandler(this.NewFolderClick)),
				new MenuItem("&Delete Folder", new System.EventHandler(this.DeleteFolderClick))});
			// 
			// helpMenu
			// 
			this.helpMenu.Text = "&Help";
			this.helpMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("&About", new System.EventHandler(this.AboutClick))});
			// 
			// ReceiveMailWindow
			// 
			this.ClientSize = new System.Drawing.Size(792, 566);
			this.Controls.Add(this.mailPanel);
			this.Controls.Add(this.treeSplitter);
			this.Controls.Add(this.folderTree);
			this.Controls.Add(this.accountPanel);
			this.Menu = this.mainMenu;
			this.Name = "ReceiveMailWindow";
			this.Text = Base.MESSAGE_BOX_TITLE;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ReceiveMailWindowClosing);
			this.accountPanel.ResumeLayout(false);
			this.mailPanel.ResumeLayout(false);
			this.viewPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		#region Class methods
		/// <summary> Adds the bitmap from the resources folder to the image list as a strip. </summary>
		public static void AddImageToImageList(ImageList imageList, string fileName)
		{
			// The path is basePath, the resource folder and the file name, joined with the
			// platform separator. AddStrip cuts the bitmap into images of the list's ImageSize, so
			// its height must equal that height and its width must be a multiple of that width.
			Bitmap bitmap = new Bitmap(Base.basePath + Path.DirectorySeparatorChar + Base.RESOURCE_FOLDER +
				Path.DirectorySeparatorChar + fileName);
			imageList.Images.AddStrip(bitmap);
		}

		/// <summary> Fills the tree with the folders of the mail store. </summary>
		public static void CreateTree(TreeView treeView)
		{
			treeView.Nodes.Clear();
			// Cleared first so repeated calls replace the tree instead of appending to it.
			treeView.Nodes.AddRange((TreeNode[])Base.mailDirManager.GetFolderTree());
		}

		/// <summary> Opens a compose window on its own thread. </summary>
		public static void CreateSendMailWindow(string text, int mailType)
		{
			// The form is named by its full type name; text and mailType are its constructor
			// arguments, such as a file path with Reply or an address with Undefined.
			FormStarter.CreateForm("MailClient.SendMailWindow", new object[] {text, mailType});
		}

		private static void StartThread(ThreadStart start)
		{
			// Each call starts a new thread that is neither kept nor joined.
			new Thread(start).Start();
		}
		#endregion

		/// <summary>
		/// Returns the file paths of the listed messages whose column holds the text, or, when
		/// contains is false, does not hold it.
		/// </summary>
		public ArrayList SearchListView(int columnIndex, string text, bool contains)
		{
			ArrayList filePaths = new ArrayList();
			foreach (ListViewItem item in messageList.Items)
			{
				// IndexOf is case-sensitive. Comparing the found flag with contains keeps matching
				// rows when contains is true and the rest when it is false. For example, text "re"
				// against Subject "Fwd" is kept only when contains is false. An empty text is
				// found at 0 in every row.
				if ((AddressBookWindow.GetListViewItemText(item, columnIndex).IndexOf(text) != -1) == contains)
				{
					// Each row's Tag must be a ListViewItemData, or the cast throws.
					filePaths.Add(((ListViewItemData)item.Tag).filePath);
				}
			}
			return filePaths;
		}

		protected override void SetVisibleCore(bool value)
		{
			// Any request to show the window becomes a hide while hiddenInTray is true, and that
			// includes the form's first Show.
			base.SetVisibleCore(value && !hiddenInTray);
		}

		private void NotifyIconDoubleClick(object sender, EventArgs e)
		{
			// Cleared before Show, since SetVisibleCore would otherwise keep the window hidden.
			hiddenInTray = false;
			Show();
			Activate();
		}

		private void ReceiveMailWindowClosing(object sender, CancelEventArgs e)
		{
			// Saves the open folder's list cache, as ShowFolder does when leaving a folder.
			SerializeCurrentList();
			// Both the scan and the icon exist only in tray mode, so they are stopped and hidden
			// only then.
			if (scanOperation != null)
			{
				scanOperation.StopCommunicator();
				notifyIcon.Visible = false;
			}
		}

		private void FillAccountsBox()
		{
			accountsBox.Items.Clear();
			AccountManager.FillAccountsBox(accountsBox);
			// Selects the first account so the check and header commands have an index; with no
			// accounts the index stays -1 after Clear.
			if (accountsBox.Items.Count > 0)
			{
				accountsBox.SelectedIndex = 0;
			}
		}

		/// <summary> Rebuilds the list of the current folder; a list cache that no longer fits is dropped. </summary>
		private void RefreshList()
		{
			MailDirManager mailDirManager = (MailDirManager)Base.mailDirManager;
			try
			{
				// A MailDirException is handled as a list cache that no longer fits: the folder is
				// invalidated and refreshed once more. A second failure goes to the caller.
				mailDirManager.Refresh(currentFolderPath);
			}
			catch (MailDirException)
			{
				mailDirManager.InvalidateFolder(currentFolderPath);
				mailDirManager.Refresh(currentFolderPath);
			}
		}

		/// <summary>
		/// Writes the list to SERIALIZED_FILENAME inside currentFolderPath, so it must run while
		/// that path still names the folder the list shows.
		/// </summary>
		private void SerializeCurrentList()
		{
			((MailDirManager)Base.mailDirManager).SerializeList(currentFolderPath +
				Path.DirectorySeparatorChar + MailDirManager.SERIALIZED_FILENAME);
		}

		/// <summary> Keeps the list of the folder being left in its cache and lists the new folder. </summary>
		private void ShowFolder(string folderPath)
		{
			// The order matters: serializing after the path changes would write the old folder's
			// list into the new folder's cache.
			SerializeCurrentList();
			currentFolderPath = folderPath;
			RefreshList();
		}

		/// <summary>
		/// Rebuilds the tree while the list keeps its folder: under Mono, clearing the tree selects
		/// the other nodes one by one.
		/// </summary>
		private void RebuildTree()
		{
			// Removal matches the delegate by target and method, so exactly this one subscription
			// is removed and then restored.
			folderTree.AfterSelect -= new TreeViewEventHandler(FolderTreeAfterSelect);
			CreateTree(folderTree);
			folderTree.AfterSelect += new TreeViewEventHandler(FolderTreeAfterSelect);
		}

		private string[] GetSelectedFilePaths()
		{
			// Follows SelectedItems order; callers that need a single message take element 0.
			string[] filePaths = new string[messageList.SelectedItems.Count];
			for (int i = 0; i < filePaths.Length; i++)
			{
				filePaths[i] = ((ListViewItemData)messageList.SelectedItems[i].Tag).filePath;
			}
			return filePaths;
		}

		private ListViewItem[] GetSelectedItems()
		{
			ListViewItem[] items = new ListViewItem[messageList.SelectedItems.Count];
			// A fixed copy, so the loops over it are not affected by rows the manager changes or
			// removes meanwhile.
			messageList.SelectedItems.CopyTo(items, 0);
			return items;
		}

		private void FolderTreeAfterSelect(object sender, TreeViewEventArgs e)
		{
			try
			{
				// FullPath joins node texts with the tree's default backslash separator, so a node
				// B under A gives mailDirPath + "\A\B".
				ShowFolder(Base.mailDirPath + "\\" + e.Node.FullPath);
			}
			catch (Exception exc)
			{
				// The whole exception text is shown, not just its message.
				Base.MessageNotification.Message(exc.ToString());
			}
		}

		private void MessageListSelectedIndexChanged(object sender, EventArgs e)
		{
			// The event also fires when the selection is cleared; the view then keeps the last
			// message.
			if (messageList.SelectedItems.Count == 0)
			{
				return;
			}
			// When several rows are selected, only the first one is shown.
			ListViewItem item = messageList.SelectedItems[0];
			try
			{
				((MailDirManager)Base.mailDirManager).SetAsRead(item);
				ShowEmail(((ListViewItemData)item.Tag).filePath);
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.ToString());
			}
		}

		/// <summary> Shows the first text part, the HTML and image parts and the attachments of a message. </summary>
		private void ShowEmail(string filePath)
		{
			// Every part of the view is reset first, so a message without an image or HTML part
			// shows nothing left over from the previous one.
			messageText.Clear();
			messagePicture.Image = null;
			messageBrowser.Visible = false;
			attachmentList.Items.Clear();

			Email email = new Email(filePath);
			// Only the first text/plain part and the first text/html part are used, and each is
			// decoded to a file before display.
			Email textPart = email.FindFirstMessage("text/plain");
			if (textPart != null)
			{
				messageManager.ShowMessage(messageText, filePath, textPart.DecodeToFile());
			}
			Email htmlPart = email.FindFirstMessage("text/html");
			if (htmlPart != null)
			{
				messageManager.ShowMessage(messageBrowser, filePath, htmlPart.DecodeToFile());
			}
			// Content types are matched by prefix, so "image/png" and "image/jpeg" both qualify;
			// the loop stops at the first image part.
			foreach (Email part in email.GetAllParts())
			{
				string contentType = part.EmailHeader.GetFieldValue(Email.CONTENT_TYPE_FIELD);
				if (contentType != null && contentType.StartsWith("image/"))
				{
					messageManager.ShowMessage(messagePicture, filePath, part.DecodeToFile());
					break;
				}
			}
			attachmentList.Items.AddRange(messageManager.GetAttachments(email));
		}

		private void AttachmentListDoubleClick(object sender, EventArgs e)
		{
			if (attachmentList.SelectedItems.Count == 0)
			{
				return;
			}
			ListViewItem item = attachmentList.SelectedItems[0];
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = item.Text;
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				// The row's Tag holds its Email part. It is decoded to a file, and that file is
				// copied over any existing file with the chosen name.
				File.Copy(((Email)item.Tag).DecodeToFile(), saveFileDialog.FileName, true);
			}
		}

		#region File menu
		private void NewMessageClick(object sender, EventArgs e)
		{
			CreateSendMailWindow("", (int)MailType.Undefined);
		}

		private void CheckMailClick(object sender, EventArgs e)
		{
			// The three download commands differ only in the two flags: true,false here;
			// false,false for one account; false,true for headers.
			StartThread(new ThreadStart(new Downloader(accountsBox.SelectedIndex, true, false).Run));
		}

		private void CheckAccountClick(object sender, EventArgs e)
		{
			if (accountsBox.SelectedIndex >= 0)
			{
				StartThread(new ThreadStart(new Downloader(accountsBox.SelectedIndex, false, false).Run));
			}
		}

		private void GetHeadersClick(object sender, EventArgs e)
		{
			if (accountsBox.SelectedIndex >= 0)
			{
				// The list switches to the temp folder before the download thread starts.
				ShowFolder(Base.tempDirPath);
				StartThread(new ThreadStart(new Downloader(accountsBox.SelectedIndex, false, true).Run));
			}
		}

		private void SendQueuedClick(object sender, EventArgs e)
		{
			StartThread(new ThreadStart(new Uploader(null, true).Run));
		}

		private void AccountsClick(object sender, EventArgs e)
		{
			new AccountsWindow().ShowDialog();
			// ShowDialog blocks until the accounts window closes. The box is then refilled, which
			// also resets the selection to the first account.
			FillAccountsBox();
		}

		private void AddressBookClick(object sender, EventArgs e)
		{
			new AddressBookWindow(this).Show();
		}

		private void SettingsClick(object sender, EventArgs e)
		{
			new ConfigWindow(Base.config).ShowDialog();
		}

		/// <summary> Creates the print window on first use; it needs an installed printer. </summary>
		private PrintWindow GetPrintWindow()
		{
			if (printWindow == null)
			{
				printWindow = new PrintWindow();
			}
			return printWindow;
		}

		private void PageSetupClick(object sender, EventArgs e)
		{
			try
			{
				GetPrintWindow().ShowPageSetupDialog();
			}
			catch (Exception exc)
			{
				// Only exc.Message is shown here, unlike the list handlers that show the full
				// exception.
				Base.MessageNotification.Message(exc.Message);
			}
		}

		private void PrintPreviewClick(object sender, EventArgs e)
		{
			try
			{
				if (messageList.SelectedItems.Count > 0)
				{
					GetPrintWindow().PrintPreviewFile(GetSelectedFilePaths()[0]);
				}
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.Message);
			}
		}

		private void PrintClick(object sender, EventArgs e)
		{
			try
			{
				if (messageList.SelectedItems.Count > 0 && GetPrintWindow().ShowPrintDialog() == DialogResult.OK)
				{
					// printWindow is non-null here because GetPrintWindow ran in the condition; &&
					// skips it entirely when nothing is selected.
					printWindow.PrintFile(GetSelectedFilePaths()[0]);
				}
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.Message);
			}
		}

		private void ExitClick(object sender, EventArgs e)
		{
			Close();
		}
		#endregion

		#region Edit menu
		private void CutClick(object sender, EventArgs e)
		{
			// The edit commands act on ActiveControl, so whichever control has focus is the
			// target.
			Base.CutOperation(ActiveControl);
		}

		private void CopyClick(object sender, EventArgs e)
		{
			Base.CopyOperation(ActiveControl);
		}

		private void PasteClick(object sender, EventArgs e)
		{
			Base.PasteOperation(ActiveControl);
		}

		private void SelectAllClick(object sender, EventArgs e)
		{
			Base.SelectAllOperation(ActiveControl);
		}
		#endregion

		#region Message menu
		private void ReplyClick(object sender, EventArgs e)
		{
			if (messageList.SelectedItems.Count > 0)
			{
				// The compose window gets the first selected message's file path as its text,
				// together with MailType.Reply.
				CreateSendMailWindow(GetSelectedFilePaths()[0], (int)MailType.Reply);
			}
		}

		private void DeleteClick(object sender, EventArgs e)
		{
			try
			{
				foreach (ListViewItem item in GetSelectedItems())
				{
					((MailDirManager)Base.mailDirManager).DeleteItem(item);
				}
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.ToString());
			}
		}

		private void MarkClick(object sender, EventArgs e)
		{
			try
			{
				foreach (ListViewItem item in GetSelectedItems())
				{
					((MailDirManager)Base.mailDirManager).ToggleMarkState(item);
				}
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.ToString());
			}
		}

		private void CopySelectedToFolder(bool move)
		{
			new CopyFileWindow(GetSelectedFilePaths(), move).ShowDialog();
			// Refreshed after the modal dialog closes, since a move can take files out of the
			// current folder.
			RefreshList();
		}

		private void CopyToFolderClick(object sender, EventArgs e)
		{
			CopySelectedToFolder(false);
		}

		private void MoveToFolderClick(object sender, EventArgs e)
		{
			CopySelectedToFolder(true);
		}

		/// <summary> Runs the operation on the server for the selected headers of the temp folder. </summary>
		private void StartServerOperation(string operation)
		{
			// Passes the positions of the selected rows, not file paths, together with the
			// selected account index.
			StartThread(new ThreadStart(new ServerOperation(accountsBox.SelectedIndex,
				operation, messageList.SelectedIndices).Run));
		}

		private void DownloadFromServerClick(object sender, EventArgs e)
		{
			StartServerOperation(ServerOperation.DOWNLOAD_OPERATION);
		}

		private void DeleteFromServerClick(object sender, EventArgs e)
		{
			StartServerOperation(ServerOperation.DELETE_OPERATION);
		}

		private void SearchClick(object sender, EventArgs e)
		{
			new SearchWindow(this).ShowDialog();
			// Rebuilt once the modal search window has closed.
			RebuildTree();
		}
		#endregion

		#region Folder menu
		private void NewFolderClick(object sender, EventArgs e)
		{
			string name = InputBox.Show("Please enter the folder name.");
			// A null or empty answer adds nothing; otherwise the new folder is created inside the
			// current folder.
			if (name != null && name.Length > 0)
			{
				Base.mailDirManager.AddFolder(currentFolderPath + "\\" + name);
				RebuildTree();
			}
		}

		private void DeleteFolderClick(object sender, EventArgs e)
		{
			try
			{
				((MailDirManager)Base.mailDirManager).DeleteFolder(currentFolderPath, folderTree.SelectedNode);
				// RefreshList is used rather than ShowFolder, so no list cache is written for the
				// deleted path before the list falls back to the inbox.
				currentFolderPath = Base.mailDirPath + "\\" + Base.INBOX;
				RefreshList();
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.Message);
			}
		}
		#endregion

		private void AboutClick(object sender, EventArgs e)
		{
			Base.MessageNotification.Message(Base.ABOUT_TEXT);
		}
	}
}
