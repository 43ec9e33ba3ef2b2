/*
 * Dialog that collects a column, a contains or does-not-contain mode and a text. On OK it asks the
 * owning ReceiveMailWindow for matching message files and copies them into a new search folder
 * through Base.mailDirManager.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MailClient
{
	public class SearchWindow : Form
	{
		private ReceiveMailWindow owner;
		private Panel panel1;
		private Panel panel2;
		private Panel panel3;
		private Label label1;
		private Label label3;
		private TextBox searchString;
		private ComboBox contains;
		private Button ok;
		private Button cancel;
		private ComboBox field;
		private Container components;

		public SearchWindow(ReceiveMailWindow owner)
		{
			InitializeComponent();
			this.CenterToScreen();
			this.owner = owner;
		}
	
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent() {
			this.panel1 = new Panel();
			this.panel2 = new Panel();
			this.panel3 = new Panel();
			this.label1 = new Label();
			this.label3 = new Label();
			this.searchString = new TextBox();
			this.contains = new ComboBox();
			this.ok = new Button();
			this.cancel = new Button();
			this.field = new ComboBox();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.AddRange(new Control[] {this.cancel,
															this.ok});
			this.panel1.Dock = DockStyle.Bottom;
			this.panel1.Location = new Point(0, 110);
			this.panel1.Name = "panel1";
			this.panel1.Size = new Size(292, 48);
			this.panel1.TabIndex = 0;
			// 
			// panel2
			// 
			this.panel2.Controls.AddRange(new Control[] {this.label3,
															this.label1});
			this.panel2.Dock = DockStyle.Left;
			this.panel2.Name = "panel2";
			this.panel2.Size = new Size(56, 110);
			this.panel2.TabIndex = 1;
			// 
			// panel3
			// 
			this.panel3.Controls.AddRange(new Control[] {this.field,
															this.contains,
															this.searchString});
			this.panel3.Dock = DockStyle.Fill;
			this.panel3.Location = new Point(56, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new Size(236, 110);
			this.panel3.TabIndex = 2;
			// 
			// label1
			// 
			this.label1.Location = new Point(8, 16);
			this.label1.Name = "label1";
			this.label1.Size = new Size(48, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "Field:";
			// 
			// label3
			// 
			this.label3.Location = new Point(8, 72);
			this.label3.Name = "label3";
			this.label3.Size = new Size(56, 24);
			this.label3.TabIndex = 2;
			this.label3.Text = "String:";
			// 
			// searchString
			// 
			this.searchString.Anchor = 
				AnchorStyles.Left | AnchorStyles.Right;
			this.searchString.Location = new Point(0, 72);
			this.searchString.Name = "searchString";
			this.searchString.Size = new Size(232, 20);
			this.searchString.TabIndex = 1;
			this.searchString.Text = "";
			// 
			// contains
			// 
			this.contains.Anchor =
				AnchorStyles.Left | AnchorStyles.Right;
			this.contains.Items.AddRange(new object[] {
															"contains",
															"does not contain"});
			this.contains.Location = new Point(0, 36);
			this.contains.Name = "contains";
			this.contains.Size = new Size(232, 21);
			this.contains.TabIndex = 2;
			// 
			// ok
			// 
			this.ok.Location = new Point(128, 16);
			this.ok.Name = "ok";
			this.ok.Size = new Size(56, 24);
			this.ok.TabIndex = 0;
			this.ok.Text = "OK";
			this.ok.Click += new EventHandler(OkClick);
			// 
			// cancel
			// 
			this.cancel.Location = new Point(208, 16);
			this.cancel.Name = "cancel";
			this.cancel.Size = new Size(56, 24);
			this.cancel.TabIndex = 1;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new EventHandler(CancelClick);
			// 
			// field
			// 
			this.field.Items.AddRange(new object[] {
														"From",
														"To",
														"Subject",
														"Sent"
			});
			this.field.Location = new Point(0, 8);
			this.field.Name = "field";
			this.field.Size = new Size(232, 21);
			this.field.TabIndex = 3;

			// 
			// SearchWindow
			// 
			this.AutoScaleDimensions = new SizeF(5, 13);
			this.ClientSize = new Size(292, 158);
			this.Controls.AddRange(new Control[] {this.panel3,
														this.panel2,
														this.panel1});
			this.Name = "SearchWindow";
			this.Text = "SearchWindow";
			this.Load += new System.EventHandler(this.SearchWindow_Load);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		private void SearchWindow_Load(object sender, EventArgs e)
		{
			// The search starts on the first field and "contains", so OK always has a field and a
			// mode.
			field.SelectedIndex = 0;
			contains.SelectedIndex = 0;
		}

		/// <summary>
		/// Picks the first free folder name SEARCH_DIR_PREFIX plus a number from 1 upward, so if 1
		/// and 2 exist it uses 3. On an error the exception is shown, then the count of files
		/// copied so far.
		/// </summary>
		private void Search(int columnIndex, bool fieldContains, 
			string text)
		{
			int found = 0;
			int index = 0;
			string folderPath;
			do
			{
				index++;
				folderPath = Base.mailDirPath + "\\" + Base.SEARCH_DIR_PREFIX + index;
			}while(Directory.Exists(folderPath));
			ArrayList files = owner.SearchListView(columnIndex, 
				text, fieldContains);
			try
			{
				Base.mailDirManager.AddFolder(folderPath);
				foreach(string filePath in files)
				{
					Base.mailDirManager.AddFile(folderPath, filePath);
					++found;
				}
			}
			catch(Exception e)
			{
				Base.MessageNotification.Message(e.ToString());
			}
			Base.MessageNotification.Message("Found " + found + " files.");
		}

		private void OkClick(object sender, EventArgs e)
		{
			// The field index is passed as the list column, and mode index 0 means "contains".
			Search(field.SelectedIndex, contains.SelectedIndex == 0,
				searchString.Text);
			this.Close();
		}

		private void CancelClick(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
