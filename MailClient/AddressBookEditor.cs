/*
 * Edits one address book row in place. The constructor copies each column's text of the given
 * ListViewItem into a text box. OK writes every box back into the same item through
 * SetListViewItemText, so the owning list shows the change without a reload; Cancel closes without
 * writing. The number of boxes follows AddressBookWindow.CreateColumnHeaders, so box i maps to
 * column i.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Edits one entry of the address book: a text box for each of its columns. </summary>
	public class AddressBookEditor : System.Windows.Forms.Form
	{
		private AddressBookWindow addressBookWindow;
		private ListViewItem listViewItem;

		private System.Windows.Forms.Label[] labels;
		private System.Windows.Forms.TextBox[] textBoxes;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button cancel;
		private System.ComponentModel.Container components = null;

		public AddressBookEditor(AddressBookWindow addressBookWindow, ListViewItem listViewItem)
		{
			this.addressBookWindow = addressBookWindow;
			this.listViewItem = listViewItem;
			// Must run before the loop below, since it is what creates textBoxes.
			InitializeComponent();
			for (int i = 0; i < textBoxes.Length; i++)
			{
				textBoxes[i].Text = AddressBookWindow.GetListViewItemText(listViewItem, i);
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
		private void InitializeComponent()
		{
			ColumnHeader[] columnHeaders = AddressBookWindow.CreateColumnHeaders();
			this.labels = new System.Windows.Forms.Label[columnHeaders.Length];
			this.textBoxes = new System.Windows.Forms.TextBox[columnHeaders.Length];
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labels and textBoxes
			// 
			for (int i = 0; i < columnHeaders.Length; i++)
			{
				this.labels[i] = new System.Windows.Forms.Label();
				this.labels[i].Location = new System.Drawing.Point(8, 12 + i * 26);
				this.labels[i].Size = new System.Drawing.Size(96, 16);
				this.labels[i].Text = columnHeaders[i].Text + ":";
				this.textBoxes[i] = new System.Windows.Forms.TextBox();
				this.textBoxes[i].Location = new System.Drawing.Point(108, 8 + i * 26);
				this.textBoxes[i].Size = new System.Drawing.Size(216, 20);
				this.textBoxes[i].TabIndex = i;
				this.Controls.Add(this.labels[i]);
				this.Controls.Add(this.textBoxes[i]);
			}
			// 
			// ok
			// 
			this.ok.Location = new System.Drawing.Point(212, 8 + columnHeaders.Length * 26);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(52, 24);
			this.ok.TabIndex = columnHeaders.Length;
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OKClick);
			// 
			// cancel
			// 
			this.cancel.Location = new System.Drawing.Point(268, 8 + columnHeaders.Length * 26);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(56, 24);
			this.cancel.TabIndex = columnHeaders.Length + 1;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			// 
			// AddressBookEditor
			// 
			this.AcceptButton = this.ok;
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(332, 40 + columnHeaders.Length * 26);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.Name = "AddressBookEditor";
			this.Text = "Address Book Entry";
			this.ResumeLayout(false);
		}
		#endregion

		private void OKClick(object sender, System.EventArgs e)
		{
			for (int i = 0; i < textBoxes.Length; i++)
			{
				AddressBookWindow.SetListViewItemText(listViewItem, i, textBoxes[i].Text);
			}
			Close();
		}

		private void CancelClick(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
