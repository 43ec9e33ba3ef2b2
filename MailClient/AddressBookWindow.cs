/*
 * An address book window lists contacts as ListView rows, with one column per contact field. On
 * load it builds the column headers and fills the list from stored entries. Menu commands add,
 * remove and edit rows; a binary list of rows can also be read and appended. OK writes every row,
 * as "Header=value" lines, to a temp file that is then encrypted into the address book file. If
 * the window was opened from a SendMailWindow, OK also hands the selected row's email column back
 * to that window.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Collections.Generic;

namespace MailClient
{
	public partial class AddressBookWindow : Form
	{
		/// <summary>
		/// Sets the number of columns and the length of the text array behind each new row.
		/// </summary>
		private const int ENTRIES_PER_ITEM = 8;
		private const string OLD_ADDRESS_BOOK_FILENAME = "addressbook.dat";
		private const string NEW_ADDRESS_BOOK_FILENAME = "address_book.dat";

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.Button ok;
		private ListView addressList;
		private Button sendTo;
		/// <summary>
		/// Decides whether Send To is available and whether OK returns the selected address.
		/// </summary>
		private Form originatingWindow;
		/// <summary>
		/// Built in Load and used again by OKClick, so a column's position is also the sub-item
		/// index it saves.
		/// </summary>
		private ColumnHeader[] columnHeaders;
		private MainMenu mainMenu1;
		private MenuItem menuItem1;
		private MenuItem menuItem5;
		private MenuItem menuItem2;
		private MenuItem menuItem4;
		private MenuItem menuItem3;

		private System.ComponentModel.IContainer components;

		public AddressBookWindow(Form f)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			originatingWindow = f;
			// If the originating window is the Send Mail Window, the selected
			// address is returned to it, so Send To is disabled.
			if (originatingWindow is SendMailWindow)
			{
				sendTo.Enabled = false;
			}

			CenterToScreen();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.panel1 = new System.Windows.Forms.Panel();
            this.addressList = new System.Windows.Forms.ListView();
            this.cancel = new System.Windows.Forms.Button();
            this.ok = new System.Windows.Forms.Button();
            this.sendTo = new System.Windows.Forms.Button();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.addressList);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(292, 224);
            this.panel1.TabIndex = 0;
            // 
            // addressList
            // 
            this.addressList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addressList.FullRowSelect = true;
            this.addressList.Location = new System.Drawing.Point(0, 0);
            this.addressList.Name = "addressList";
            this.addressList.Size = new System.Drawing.Size(292, 224);
            this.addressList.TabIndex = 0;
            this.addressList.View = System.Windows.Forms.View.Details;
            this.addressList.DoubleClick += new System.EventHandler(this.AddressListDoubleClick);
            // 
            // cancel
            // 
            this.cancel.Location = new System.Drawing.Point(232, 232);
            this.cancel.Name = "cancel";
            this.cancel.Size = new System.Drawing.Size(48, 24);
            this.cancel.TabIndex = 1;
            this.cancel.Text = "Cancel";
            this.cancel.Click += new System.EventHandler(this.CancelClick);
            // 
            // ok
            // 
            this.ok.Location = new System.Drawing.Point(178, 232);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(48, 24);
            this.ok.TabIndex = 2;
            this.ok.Text = "OK";
            this.ok.Click += new System.EventHandler(this.OKClick);
            // 
            // sendTo
            // 
            this.sendTo.Location = new System.Drawing.Point(12, 232);
            this.sendTo.Name = "sendTo";
            this.sendTo.Size = new System.Drawing.Size(56, 24);
            this.sendTo.TabIndex = 3;
            this.sendTo.Text = "Send To";
            this.sendTo.Click += new System.EventHandler(this.SendToClick);
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1});
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem5,
            this.menuItem2,
            this.menuItem4,
            this.menuItem3});
            this.menuItem1.Text = "Contacts";
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 0;
            this.menuItem5.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
            this.menuItem5.Text = "Add New";
            this.menuItem5.Click += new System.EventHandler(this.AddNewClick);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 1;
            this.menuItem2.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
            this.menuItem2.Text = "Remove";
            this.menuItem2.Click += new System.EventHandler(this.RemoveClick);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 2;
            this.menuItem4.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
            this.menuItem4.Text = "Edit";
            this.menuItem4.Click += new System.EventHandler(this.EditClick);
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 3;
            this.menuItem3.Text = "Deserialize";
            this.menuItem3.Click += new System.EventHandler(this.DeserializeClick);
            // 
            // AddressBookWindow
            // 
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.sendTo);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.panel1);
            this.Menu = this.mainMenu1;
            this.Name = "AddressBookWindow";
            this.Text = "AddressBookWindow";
            this.Load += new System.EventHandler(this.AddressBookWindow_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion
		/// <summary>
		/// The order of these texts fixes each field's sub-item index; index 1, "Email Address", is
		/// the one that OK and Send To read.
		/// </summary>
		public static ColumnHeader[] CreateColumnHeaders ()
		{
			ColumnHeader[] columnHeaders = new ColumnHeader[ENTRIES_PER_ITEM] {
				         						new ColumnHeader(), 
												new ColumnHeader(), 
												new ColumnHeader(), 
												new ColumnHeader(), 
												new ColumnHeader(), 
												new ColumnHeader(),
												new ColumnHeader(), 
												new ColumnHeader()};
            columnHeaders[0].Text = "Name";
            columnHeaders[1].Text = "Email Address";
            columnHeaders[2].Text = "Phone";
            columnHeaders[3].Text = "Mobile";
            columnHeaders[4].Text = "Fax";
            columnHeaders[5].Text = "Home Address";
            columnHeaders[6].Text = "Other";
            columnHeaders[7].Text = "Date of Birth";
            
			return columnHeaders;
		}
		
		private void AddressBookWindow_Load(object sender, System.EventArgs e)
		{
			try
			{
				// The columns must be added before the rows, and they are passed to Deserialize so
				// that stored fields can be matched to them.
				columnHeaders = CreateColumnHeaders();
				addressList.Columns.AddRange(columnHeaders);
				
				addressList.Items.AddRange(Deserialize(columnHeaders));
			}
			catch (Exception exc)
			{
				// Any failure here is only reported, so the window still opens, possibly with no
				// columns or rows.
				Base.MessageNotification.Message(exc.ToString());
			}
		}
		
		/// <summary>
		/// Compares header texts exactly and returns the first match's position in the list view,
		/// or -1 if no text matches.
		/// </summary>
		private static int GetColumnIndex (ColumnHeader[] columnHeaders, string text)
		{
			foreach (ColumnHeader c in columnHeaders)
			{
				if (c.Text == text)
				{
					return c.Index;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Rows created with fewer sub-items than there are columns read as "" here, so every
		/// column still writes a line when saving.
		/// </summary>
		public static string GetListViewItemText (ListViewItem listViewItem, int index)
		{
			if (index < listViewItem.SubItems.Count)
			{
				return listViewItem.SubItems[index].Text;
			}
			else
			{
				return "";
			}
		}
		
		/// <summary>
		/// Pads the row with empty sub-items up to the index; for example, a row with 2 sub-items
		/// and index 5 gets 4 more before the text is set.
		/// </summary>
		public static void SetListViewItemText (ListViewItem listViewItem, int index, string text)
		{
			while (index >= listViewItem.SubItems.Count)
			{
				listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem());
			}
			listViewItem.SubItems[index].Text = text;
		}
		
		/// <summary>
		/// Each row becomes one "Header=value" line per column, followed by a blank line, e.g.
		/// "Name=none" then "Email Address=" and so on. The writer is closed before EncryptFile
		/// reads the temp file.
		/// </summary>
		public static void Serialize (ListViewItem[] listViewItems, ColumnHeader[] columnHeaders)
		{
			string addressBookFilePath = Base.basePath + "\\" + NEW_ADDRESS_BOOK_FILENAME;
			string tempFile = Base.GetTempFilePath();
			StreamWriter writer = new StreamWriter(tempFile);
			try
			{
				foreach (ListViewItem l in listViewItems)
				{
					for (int i = 0; i < columnHeaders.Length; i++)
					{
						writer.WriteLine(columnHeaders[i].Text + "=" + GetListViewItemText(l, i));
					}
					writer.WriteLine();
				}
			}
			finally
			{
				writer.Close();
			}
			Base.codecs.EncryptFile(tempFile, addressBookFilePath);
			File.Delete(tempFile);
		}
		
		/// <summary>
		/// A save error is reported, but the window still closes and still passes the address back.
		/// </summary>
		private void OKClick(object sender, System.EventArgs e)
		{
			try
			{
				ListViewItem[] addresses = new ListViewItem[addressList.Items.Count];
				addressList.Items.CopyTo(addresses, 0);
				Serialize(addresses, this.columnHeaders);
			}
			catch(Exception exc)
			{
				Base.MessageNotification.Message(exc.ToString());
			}
			if (originatingWindow is SendMailWindow)
			{
				// SubItems[1] is the email column; nothing is set when no row is selected.
				if (addressList.SelectedItems.Count > 0)
				{
					((SendMailWindow)originatingWindow).SetToText(addressList.SelectedItems[0].SubItems[1].Text);
				}
			}
			Close();
		}
		
		private void AddNewClick(object sender, System.EventArgs e)
		{
			// Only the name gets a placeholder; the other seven entries stay null.
			string[] texts = new string[ENTRIES_PER_ITEM];
            texts[0] = "none";
			addressList.Items.Add(new ListViewItem(texts));
		}
		
		private ListViewItem GetSelectedItem ()
		{
			// Returns null unless the list has focus and a row is selected, so Edit and Remove do
			// nothing otherwise.
			if (addressList.Focused && addressList.SelectedItems.Count > 0)
			{
				return addressList.SelectedItems[0];
			}
			else
			{
				return null;
			}
		}
		
		private void EditClick(object sender, System.EventArgs e)
		{
			ListViewItem item;
			if ((item = GetSelectedItem()) != null)
			{
				// The editor gets the row itself and is shown without blocking this window.
				AddressBookEditor a = new AddressBookEditor(this, item);
				a.Show();
			}
		}
		
		private void AddressListDoubleClick(object sender, System.EventArgs e)
		{
			EditClick(sender, e);
		}
		
		private void CancelClick(object sender, System.EventArgs e)
		{
			Close();
		}
		
		private void RemoveClick(object sender, System.EventArgs e)
		{
			ListViewItem item;
			if ((item = GetSelectedItem()) != null)
			{
				addressList.Items.Remove(item);
			}
		}
		
		private void SendToClick(object sender, System.EventArgs e)
		{
			if (addressList.SelectedItems.Count > 0)
			{
				// Opens a new mail window addressed to the selected row's email column.
				ReceiveMailWindow.CreateSendMailWindow(addressList.SelectedItems[0].SubItems[1].Text, (int)MailType.Undefined);
			}
		}
		
		private void DeserializeClick(object sender, EventArgs e)
		{
			string filePath = Base.basePath + @"\" + Base.ADDRESS_BOOK_FILE;
			if (!File.Exists(filePath))
			{
				Base.MessageNotification.Message("Could not find " + filePath + ".");
				return;
			}
			BinaryFormatter binFormat = new BinaryFormatter();
			binFormat.Binder = new AddressBookBinder();
			ListViewItem[] listViewItems;
			// The stream is closed before the rows are added to the list, and the read rows are
			// appended to the existing rows rather than replacing them.
			FileStream listFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			try
			{
				listViewItems = (ListViewItem[])binFormat.Deserialize(listFile);
			}
			finally
			{
				listFile.Close();
			}
			addressList.Items.AddRange(listViewItems);
		}

		// Only the types that make up a stored list of address entries may be read.
		private sealed class AddressBookBinder : SerializationBinder
		{
			/// <summary>
			/// Names are compared in full, including nested "+" forms, and the assembly name is not
			/// checked.
			/// </summary>
			private static readonly HashSet<string> allowedTypes = new HashSet<string> {
				"System.Windows.Forms.ListViewItem",
				"System.Windows.Forms.ListViewItem[]",
				"System.Windows.Forms.ListViewItem+ListViewSubItem",
				"System.Windows.Forms.ListViewItem+ListViewSubItem+SubItemStyle",
				"System.Windows.Forms.ListViewGroup",
				"System.Windows.Forms.HorizontalAlignment",
				"System.Drawing.Font",
				"System.Drawing.FontStyle",
				"System.Drawing.GraphicsUnit",
				"System.Drawing.Color",
				"System.Drawing.KnownColor"};

			public override Type BindToType(string assemblyName, string typeName)
			{
				// A name outside the set throws, which stops reading at the first unexpected type;
				// for allowed names, null lets the formatter resolve the type in its usual way.
				if (typeName == null || !allowedTypes.Contains(typeName))
				{
					throw new SerializationException("Unexpected type in address book file: " + typeName);
				}
				return null;
			}
		}
	}
}
