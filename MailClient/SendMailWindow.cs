/*
 * Composes a new message or a reply, turns its header fields, body and attachment paths into a
 * message file, and hands that file to a background Uploader, the outbox or the drafts folder. The
 * constructor fills the account list and then either the To line or, for a reply, the reply fields
 * and quoted text, showing any failure as a notification instead of throwing it. All three File
 * actions go through CreateCheckedMessageFile, which checks the To line only when sending and
 * turns any build error into a notification and a null path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary> The compose window: writes a new message or a reply and sends, queues or saves it. </summary>
	public class SendMailWindow : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used here only by CreateReply, to place the original message text into messageText.
		/// </summary>
		private MessageManager messageManager = new MessageManager(Base.GetUniqueID());

		private System.Windows.Forms.Panel headerPanel;
		private System.Windows.Forms.Label accountLabel;
		private System.Windows.Forms.ComboBox accountsBox;
		private System.Windows.Forms.Label toLabel;
		private System.Windows.Forms.TextBox toText;
		private System.Windows.Forms.Label bccLabel;
		private System.Windows.Forms.TextBox bccText;
		private System.Windows.Forms.Label subjectLabel;
		private System.Windows.Forms.TextBox subjectText;
		private System.Windows.Forms.RichTextBox messageText;
		private System.Windows.Forms.ListBox attachmentList;
		private System.Windows.Forms.MainMenu mainMenu;
		private System.Windows.Forms.MenuItem fileMenu;
		private System.Windows.Forms.MenuItem editMenu;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// text is the To address for a new message (MailType.Undefined), or the path of the
		/// message replied to (MailType.Reply).
		/// </summary>
		public SendMailWindow(string text, int mailType)
		{
			InitializeComponent();
			Icon = Base.icon;
			// When useBcc is off the Bcc row is hidden, and CreateMessageFile then leaves any Bcc
			// text out of the recipient list.
			bccLabel.Visible = bccText.Visible = Base.config.useBcc;
			messageText.Font = Base.config.messageFont;
			AccountManager.FillAccountsBox(accountsBox);
			if (accountsBox.Items.Count > 0)
			{
				accountsBox.SelectedIndex = 0;
			}
			// If the replied-to file cannot be read, the full exception text is shown and the
			// window still opens with whatever was filled before the failure.
			try
			{
				if (mailType == (int)MailType.Reply)
				{
					CreateReply(text);
				}
				else
				{
					SetToText(text);
				}
			}
			catch (Exception exc)
			{
				Base.MessageNotification.Message(exc.ToString());
			}
			CenterToScreen();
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
		/// <summary>
		/// The body is added first because WinForms docks the last-added control first. The header
		/// therefore takes the top, the attachment list the bottom, and the Fill-docked body gets
		/// the space between them.
		/// </summary>
		private void InitializeComponent()
		{
			this.headerPanel = new System.Windows.Forms.Panel();
			this.accountLabel = new System.Windows.Forms.Label();
			this.accountsBox = new System.Windows.Forms.ComboBox();
			this.toLabel = new System.Windows.Forms.Label();
			this.toText = new System.Windows.Forms.TextBox();
			this.bccLabel = new System.Windows.Forms.Label();
			this.bccText = new System.Windows.Forms.TextBox();
			this.subjectLabel = new System.Windows.Forms.Label();
			this.subjectText = new System.Windows.Forms.TextBox();
			this.messageText = new System.Windows.Forms.RichTextBox();
			this.attachmentList = new System.Windows.Forms.ListBox();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.fileMenu = new System.Windows.Forms.MenuItem();
			this.editMenu = new System.Windows.Forms.MenuItem();
			this.headerPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// headerPanel
			// 
			this.headerPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
				this.accountLabel, this.accountsBox, this.toLabel, this.toText,
				this.bccLabel, this.bccText, this.subjectLabel, this.subjectText});
			this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.headerPanel.Name = "headerPanel";
			this.headerPanel.Size = new System.Drawing.Size(592, 112);
			this.headerPanel.TabIndex = 0;
			// 
			// accountLabel
			// 
			this.accountLabel.Location = new System.Drawing.Point(8, 8);
			this.accountLabel.Name = "accountLabel";
			this.accountLabel.Size = new System.Drawing.Size(64, 16);
			this.accountLabel.Text = "Account:";
			// 
			// accountsBox
			// 
			this.accountsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.accountsBox.Location = new System.Drawing.Point(76, 4);
			this.accountsBox.Name = "accountsBox";
			this.accountsBox.Size = new System.Drawing.Size(240, 21);
			this.accountsBox.TabIndex = 0;
			// 
			// toLabel
			// 
			this.toLabel.Location = new System.Drawing.Point(8, 34);
			this.toLabel.Name = "toLabel";
			this.toLabel.Size = new System.Drawing.Size(64, 16);
			this.toLabel.Text = "To:";
			// 
			// toText
			// 
			this.toText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.toText.Location = new System.Drawing.Point(76, 30);
			this.toText.Name = "toText";
			this.toText.Size = new System.Drawing.Size(508, 20);
			this.toText.TabIndex = 1;
			// 
			// bccLabel
			// 
			this.bccLabel.Location = new System.Drawing.Point(8, 60);
			this.bccLabel.Name = "bccLabel";
			this.bccLabel.Size = new System.Drawing.Size(64, 16);
			this.bccLabel.Text = "Bcc:";
			// 
			// bccText
			// 
			this.bccText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.bccText.Location = new System.Drawing.Point(76, 56);
			this.bccText.Name = "bccText";
			this.bccText.Size = new System.Drawing.Size(508, 20);
			this.bccText.TabIndex = 2;
			// 
			// subjectLabel
			// 
			this.subjectLabel.Location = new System.Drawing.Point(8, 86);
			this.subjectLabel.Name = "subjectLabel";
			this.subjectLabel.Size = new System.Drawing.Size(64, 16);
			this.subjectLabel.Text = "Subject:";
			// 
			// subjectText
			// 
			this.subjectText.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.subjectText.Location = new System.Drawing.Point(76, 82);
			this.subjectText.Name = "subjectText";
			this.subjectText.Size = new System.Drawing.Size(508, 20);
			this.subjectText.TabIndex = 3;
			// 
			// messageText
			// 
			this.messageText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.messageText.Name = "messageText";
			this.messageText.TabIndex = 1;
			this.messageText.Text = "";
			// 
			// attachmentList
			// 
			this.attachmentList.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.attachmentList.Name = "attachmentList";
			this.attachmentList.Size = new System.Drawing.Size(592, 56);
			this.attachmentList.TabIndex = 2;
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.fileMenu, this.editMenu});
			// 
			// fileMenu
			// 
			this.fileMenu.Text = "&File";
			this.fileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new MenuItem("Send &Now", new System.EventHandler(this.SendNowClick)),
				new MenuItem("Send &Later", new System.EventHandler(this.SendLaterClick)),
				new MenuItem("Save &Draft", new System.EventHandler(this.SaveDraftClick), Shortcut.CtrlS),
				new MenuItem("-"),
				new MenuItem("&Attach File...", new System.EventHandler(this.AttachFileClick)),
				new MenuItem("Address &Book...", new System.EventHandler(this.AddressBookClick)),
				new MenuItem("-"),
				new MenuItem("&Close", new System.EventHandler(this.CloseClick))});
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
			// SendMailWindow
			// 
			this.ClientSize = new System.Drawing.Size(592, 466);
			this.Controls.Add(this.messageText);
			this.Controls.Add(this.attachmentList);
			this.Controls.Add(this.headerPanel);
			this.Menu = this.mainMenu;
			this.Name = "SendMailWindow";
			this.Text = "New Message";
			this.headerPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Public so that code outside this form can set the address. It replaces the To line
		/// rather than adding to it.
		/// </summary>
		public void SetToText(string text)
		{
			toText.Text = text;
		}

		/// <summary>
		/// Addresses the reply to the original sender and, when the settings say so, puts the
		/// original text below the line of reply.txt.
		/// </summary>
		private void CreateReply(string filePath)
		{
			Header header = new Header(filePath);
			// The original sender becomes the new To line, and the subject gets "Re: " in front,
			// so "Lunch" becomes "Re: Lunch".
			SetToText(header.GetFieldValue("From"));
			subjectText.Text = "Re: " + header.GetFieldValue("Subject");
			if (Base.config.replyWithMessage)
			{
				// Only the first text/plain part is quoted. An original without such a part still
				// gets the reply line, just with no quoted body under it.
				Email textPart = new Email(filePath).FindFirstMessage("text/plain");
				if (textPart != null)
				{
					if (Base.config.indentQuotedText)
					{
						messageManager.ShowQuotedMessage(messageText, textPart.DecodeToFile());
					}
					else
					{
						messageManager.ShowMessage(messageText, textPart.DecodeToFile());
					}
				}
				// This runs after the body is placed so that the reply line goes in front of the
				// text already in the box.
				messageManager.PrependReplyText(messageText, header);
			}
		}

		/// <summary>
		/// Writes the message to a temporary file, with the X-DM fields that tell the Uploader
		/// the server, the sender, the recipients (Bcc included) and the account.
		/// </summary>
		private string CreateMessageFile()
		{
			int accountIndex = accountsBox.SelectedIndex;
			AccountManager.Account account = Base.accountManager.GetAccountAt(accountIndex);
			string encoding = Base.config.useQuotedPrintable ? "quoted-printable" : "7bit";
			string originalTo = toText.Text;
			// Bcc addresses are added only to X-DMOriginalTo and never to the written To header.
			// For To "a@x" and Bcc "b@y" the list becomes "a@x,b@y", while blank Bcc text adds
			// nothing.
			if (bccText.Visible && bccText.Text.Trim().Length > 0)
			{
				originalTo += "," + bccText.Text;
			}
			string bodyFilePath = Base.GetTempFilePath();
			Base.WriteStringToFile(bodyFilePath, messageText.Text);
			Header.Field[] fields = new Header.Field[] {
				new Header.Field("From", account.fromName),
				new Header.Field("To", toText.Text),
				new Header.Field("Subject", subjectText.Text),
				new Header.Field("Date", Email.GetDate()),
				new Header.Field("MIME-Version", "1.0"),
				new Header.Field(Email.CONTENT_TYPE_FIELD, "text/plain; charset=\"utf-8\""),
				new Header.Field("Content-Transfer-Encoding", encoding),
				new Header.Field("X-DMServer", account.outgoingServerName),
				new Header.Field("X-DMOriginalFrom", account.fromName),
				new Header.Field("X-DMOriginalTo", originalTo),
				new Header.Field("X-DMAccountIndex", accountIndex.ToString())};
			Email email = new Email(fields, bodyFilePath, encoding);
			// Attachments are built from the stored paths only at this point. Any failure
			// propagates to CreateCheckedMessageFile, which reports it.
			foreach (string attachmentPath in attachmentList.Items)
			{
				email.AddAttachment(Email.CreateAttachment(attachmentPath));
			}
			string filePath = Base.GetTempFilePath();
			email.Write(filePath);
			return filePath;
		}

		/// <summary>
		/// Builds the message; a message to be sent needs a valid To line. On a fault it says so
		/// and returns null.
		/// </summary>
		private string CreateCheckedMessageFile(bool sending)
		{
			// Drafts skip the address check, so a draft can be saved with an empty or partial To
			// line.
			if (sending && !Email.IsAddressLineValid(toText.Text))
			{
				Base.MessageNotification.Message("The To line does not hold valid email addresses.");
				return null;
			}
			try
			{
				return CreateMessageFile();
			}
			catch (Exception exc)
			{
				// A null return makes every caller skip both filing and closing.
				Base.MessageNotification.Message(exc.Message);
				return null;
			}
		}

		private void SendNowClick(object sender, EventArgs e)
		{
			string filePath = CreateCheckedMessageFile(true);
			if (filePath != null)
			{
				// The upload runs on its own thread so the window can close at once. Its result is
				// not waited for here.
				new Thread(new ThreadStart(new Uploader(filePath, false).Run)).Start();
				Close();
			}
		}

		private void SendLaterClick(object sender, EventArgs e)
		{
			string filePath = CreateCheckedMessageFile(true);
			if (filePath != null)
			{
				Base.mailDirManager.AddFile(Base.mailDirPath + "\\" + Base.OUTBOX, filePath);
				Close();
			}
		}

		private void SaveDraftClick(object sender, EventArgs e)
		{
			// The window stays open after saving, and each save builds a new temporary file and
			// adds it to drafts.
			string filePath = CreateCheckedMessageFile(false);
			if (filePath != null)
			{
				Base.mailDirManager.AddFile(Base.mailDirPath + "\\" + Base.DRAFTS, filePath);
			}
		}

		private void AttachFileClick(object sender, EventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				// Only the path is listed here; CreateMessageFile turns it into an attachment.
				attachmentList.Items.Add(openFileDialog.FileName);
			}
		}

		private void AddressBookClick(object sender, EventArgs e)
		{
			// Passing this window lets the address book fill this To line when its OK is clicked,
			// as AddressBookTests checks.
			new AddressBookWindow(this).Show();
		}

		private void CloseClick(object sender, EventArgs e)
		{
			Close();
		}

		private void CutClick(object sender, EventArgs e)
		{
			// Each Edit command acts on whichever control has focus, so one menu item serves the
			// To, Subject and body fields alike.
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
	}
}
