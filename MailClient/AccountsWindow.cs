/*
 * Lets the user edit the account list held by Base.accountManager. The constructor first snapshots
 * the accounts with CloneAccounts. Add, Replace and Remove then change the manager's list directly
 * and refill the drop-down after each change. Selecting an entry copies its fields into the text
 * boxes and check boxes, and CreateAccount turns those controls back into an account. OK writes
 * the manager's current accounts; Cancel passes the snapshot to Write instead.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Window for adding, replacing and removing mail accounts. </summary>
	public class AccountsWindow : System.Windows.Forms.Form
	{
		/// <summary> The accounts as they were when the window opened; Cancel writes them back. </summary>
		private ArrayList originalAccounts;

		private System.Windows.Forms.ComboBox accountsBox;
		private System.Windows.Forms.Label[] labels;
		private System.Windows.Forms.TextBox accountName;
		private System.Windows.Forms.TextBox outgoingServer;
		private System.Windows.Forms.TextBox fromName;
		private System.Windows.Forms.TextBox incomingServer;
		private System.Windows.Forms.TextBox username;
		private System.Windows.Forms.TextBox password;
		private System.Windows.Forms.CheckBox deleteMailFromServer;
		private System.Windows.Forms.CheckBox imap;
		private System.Windows.Forms.Button add;
		private System.Windows.Forms.Button replace;
		private System.Windows.Forms.Button remove;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button cancel;
		private System.ComponentModel.Container components = null;

		public AccountsWindow()
		{
			InitializeComponent();
			// Taken before the window can change anything, so it holds the accounts exactly as
			// loaded.
			originalAccounts = Base.accountManager.CloneAccounts();
			FillAccountsBox();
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
		private void InitializeComponent()
		{
			this.accountsBox = new System.Windows.Forms.ComboBox();
			this.accountName = new System.Windows.Forms.TextBox();
			this.outgoingServer = new System.Windows.Forms.TextBox();
			this.fromName = new System.Windows.Forms.TextBox();
			this.incomingServer = new System.Windows.Forms.TextBox();
			this.username = new System.Windows.Forms.TextBox();
			this.password = new System.Windows.Forms.TextBox();
			this.deleteMailFromServer = new System.Windows.Forms.CheckBox();
			this.imap = new System.Windows.Forms.CheckBox();
			this.add = new System.Windows.Forms.Button();
			this.replace = new System.Windows.Forms.Button();
			this.remove = new System.Windows.Forms.Button();
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// accountsBox
			// 
			this.accountsBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.accountsBox.Location = new System.Drawing.Point(8, 8);
			this.accountsBox.Name = "accountsBox";
			this.accountsBox.Size = new System.Drawing.Size(336, 21);
			this.accountsBox.TabIndex = 0;
			this.accountsBox.SelectedIndexChanged += new System.EventHandler(this.AccountsBoxSelectedIndexChanged);
			// 
			// labels and text boxes, one for each line of an account
			// 
			TextBox[] textBoxes = new TextBox[] {accountName, outgoingServer, fromName, incomingServer, username, password};
			string[] names = new string[] {"Account name:", "Outgoing server:", "From:", "Incoming server:", "Username:", "Password:"};
			this.labels = new Label[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				this.labels[i] = new System.Windows.Forms.Label();
				this.labels[i].Location = new System.Drawing.Point(8, 42 + i * 26);
				this.labels[i].Size = new System.Drawing.Size(100, 16);
				this.labels[i].Text = names[i];
				textBoxes[i].Location = new System.Drawing.Point(112, 38 + i * 26);
				textBoxes[i].Size = new System.Drawing.Size(232, 20);
				textBoxes[i].TabIndex = i + 1;
				this.Controls.Add(this.labels[i]);
				this.Controls.Add(textBoxes[i]);
			}
			this.password.PasswordChar = '*';
			// 
			// deleteMailFromServer
			// 
			this.deleteMailFromServer.Location = new System.Drawing.Point(8, 198);
			this.deleteMailFromServer.Name = "deleteMailFromServer";
			this.deleteMailFromServer.Size = new System.Drawing.Size(200, 20);
			this.deleteMailFromServer.TabIndex = 7;
			this.deleteMailFromServer.Text = "Delete mail from server";
			// 
			// imap
			// 
			this.imap.Location = new System.Drawing.Point(216, 198);
			this.imap.Name = "imap";
			this.imap.Size = new System.Drawing.Size(128, 20);
			this.imap.TabIndex = 8;
			this.imap.Text = "IMAP";
			// 
			// add
			// 
			this.add.Location = new System.Drawing.Point(8, 228);
			this.add.Name = "add";
			this.add.Size = new System.Drawing.Size(64, 24);
			this.add.TabIndex = 9;
			this.add.Text = "Add";
			this.add.Click += new System.EventHandler(this.AddClick);
			// 
			// replace
			// 
			this.replace.Location = new System.Drawing.Point(76, 228);
			this.replace.Name = "replace";
			this.replace.Size = new System.Drawing.Size(64, 24);
			this.replace.TabIndex = 10;
			this.replace.Text = "Replace";
			this.replace.Click += new System.EventHandler(this.ReplaceClick);
			// 
			// remove
			// 
			this.remove.Location = new System.Drawing.Point(144, 228);
			this.remove.Name = "remove";
			this.remove.Size = new System.Drawing.Size(64, 24);
			this.remove.TabIndex = 11;
			this.remove.Text = "Remove";
			this.remove.Click += new System.EventHandler(this.RemoveClick);
			// 
			// ok
			// 
			this.ok.Location = new System.Drawing.Point(232, 228);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(52, 24);
			this.ok.TabIndex = 12;
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OKClick);
			// 
			// cancel
			// 
			this.cancel.Location = new System.Drawing.Point(288, 228);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(56, 24);
			this.cancel.TabIndex = 13;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			// 
			// AccountsWindow
			// 
			this.ClientSize = new System.Drawing.Size(352, 262);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.accountsBox,
				this.deleteMailFromServer, this.imap, this.add, this.replace, this.remove, this.ok, this.cancel});
			this.Name = "AccountsWindow";
			this.Text = "Accounts";
			this.ResumeLayout(false);
		}
		#endregion

		private void FillAccountsBox()
		{
			accountsBox.Items.Clear();
			// The handlers below treat a box index as the position passed to GetAccountAt, so the
			// box has to be refilled after every change to the manager's list.
			AccountManager.FillAccountsBox(accountsBox);
		}

		private void AccountsBoxSelectedIndexChanged(object sender, System.EventArgs e)
		{
			// An index of -1 means nothing is selected, for example right after the box is
			// refilled; the fields then keep whatever text they had.
			if (accountsBox.SelectedIndex < 0)
			{
				return;
			}
			AccountManager.Account account = Base.accountManager.GetAccountAt(accountsBox.SelectedIndex);
			accountName.Text = account.accountName;
			outgoingServer.Text = account.outgoingServerName;
			fromName.Text = account.fromName;
			incomingServer.Text = account.incomingServerName;
			username.Text = account.username;
			password.Text = account.password;
			deleteMailFromServer.Checked = account.deleteMailFromServer;
			imap.Checked = account.imap;
		}

		/// <summary> Builds an account from the fields, as its lines in the account file would. </summary>
		private AccountManager.Account CreateAccount()
		{
			// Each ticked check box ORs its mask into flags, so both ticked gives DMFS_MASK |
			// IMAP_MASK and neither gives 0; the result is stored as its decimal string in the
			// last entry.
			int flags = 0;
			if (deleteMailFromServer.Checked)
			{
				flags |= AccountManager.Account.DMFS_MASK;
			}
			if (imap.Checked)
			{
				flags |= AccountManager.Account.IMAP_MASK;
			}
			// Entry order: name, outgoing server, from, incoming server, username, encoded
			// password, an empty seventh entry, then the flags.
			string[] data = new string[] {accountName.Text, outgoingServer.Text, fromName.Text, incomingServer.Text,
				username.Text, Base.codecs.EncodePasswordString(password.Text), "", flags.ToString()};
			return new AccountManager.Account(data, Base.accountManager.AccountsFolderPath);
		}

		private void AddClick(object sender, System.EventArgs e)
		{
			Base.accountManager.Add(CreateAccount());
			FillAccountsBox();
		}

		private void ReplaceClick(object sender, System.EventArgs e)
		{
			if (accountsBox.SelectedIndex >= 0)
			{
				// Replace receives the account object currently at the selected position and a new
				// one built from the fields.
				Base.accountManager.Replace(Base.accountManager.GetAccountAt(accountsBox.SelectedIndex), CreateAccount());
				FillAccountsBox();
			}
		}

		private void RemoveClick(object sender, System.EventArgs e)
		{
			if (accountsBox.SelectedIndex >= 0)
			{
				Base.accountManager.Remove(Base.accountManager.GetAccountAt(accountsBox.SelectedIndex));
				FillAccountsBox();
			}
		}

		private void OKClick(object sender, System.EventArgs e)
		{
			// Write with no argument stores the manager's current list, including every Add,
			// Replace and Remove made here.
			Base.accountManager.Write();
			Close();
		}

		private void CancelClick(object sender, System.EventArgs e)
		{
			Base.accountManager.Write(originalAccounts);
			Close();
		}
	}
}
