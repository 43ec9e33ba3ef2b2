/*
 * A settings dialog that edits, in place, a Config object passed in by the caller. The Load
 * handler copies the object's fields into the controls. OK copies the controls back into the same
 * object and closes; Cancel closes without writing. So edits reach the object only through OK, and
 * saving it to disk is left to the caller.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Drawing;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Window for customizing configuration settings. </summary>
	public class ConfigWindow : System.Windows.Forms.Form
	{
		// Private fields
		/// <summary> The configuration object to manipulate. </summary>
		private Config config;
		
		// Private components
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.RadioButton sevenBit;
		private System.Windows.Forms.RadioButton quotedPrintable;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox useDeletedItemsFolder;
		private System.Windows.Forms.CheckBox allowHtml;
		private System.Windows.Forms.CheckBox allowMultipartHtml;
		private System.Windows.Forms.TextBox password;
		private System.Windows.Forms.Label label2;
		
		// Required designer variable.
		/// <summary> Necessary for the designer. </summary>
		private System.ComponentModel.Container components;
		
		/// <summary> Creates a new ConfigWindow. </summary>
		public ConfigWindow(Config config)
		{
			InitializeComponent();
			// Kept by reference, so OkClick changes the caller's own object rather than a copy.
			this.config = config;
			CenterToScreen();
		}
		
		/// <summary> Releases the unmanaged resources of the instance of ConfigWindow. </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && components!=null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary> Required method for Designer support. </summary>
		private void InitializeComponent() {
			this.panel1 = new System.Windows.Forms.Panel();
			this.password = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.allowMultipartHtml = new System.Windows.Forms.CheckBox();
			this.allowHtml = new System.Windows.Forms.CheckBox();
			this.sevenBit = new System.Windows.Forms.RadioButton();
			this.quotedPrintable = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.useDeletedItemsFolder = new System.Windows.Forms.CheckBox();
			this.cancel = new System.Windows.Forms.Button();
			this.ok = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			//
			// panel1
			//
			this.panel1.Controls.Add(this.password);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.allowMultipartHtml);
			this.panel1.Controls.Add(this.allowHtml);
			this.panel1.Controls.Add(this.sevenBit);
			this.panel1.Controls.Add(this.quotedPrintable);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.useDeletedItemsFolder);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(292, 190);
			this.panel1.TabIndex = 0;
			//
			// password
			//
			this.password.Location = new System.Drawing.Point(70, 141);
			this.password.Name = "password";
			this.password.PasswordChar = '*';
			this.password.Size = new System.Drawing.Size(164, 20);
			this.password.TabIndex = 7;
			//
			// label2
			//
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 144);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(52, 13);
			this.label2.TabIndex = 6;
			this.label2.Text = "Password:";
			//
			// allowMultipartHtml
			//
			this.allowMultipartHtml.Location = new System.Drawing.Point(12, 115);
			this.allowMultipartHtml.Name = "allowMultipartHtml";
			this.allowMultipartHtml.Size = new System.Drawing.Size(222, 17);
			this.allowMultipartHtml.TabIndex = 5;
			this.allowMultipartHtml.Text = "Allow display of multi-part HTML messages";
			this.allowMultipartHtml.Click += new System.EventHandler(this.allowMultipartHtmlClick);
			//
			// allowHtml
			//
			this.allowHtml.Checked = true;
			this.allowHtml.CheckState = System.Windows.Forms.CheckState.Checked;
			this.allowHtml.Location = new System.Drawing.Point(12, 92);
			this.allowHtml.Name = "allowHtml";
			this.allowHtml.Size = new System.Drawing.Size(177, 17);
			this.allowHtml.TabIndex = 4;
			this.allowHtml.Text = "Allow display of HTML messages";
			this.allowHtml.Click += new System.EventHandler(this.allowHtmlClick);
			//
			// sevenBit
			//
			this.sevenBit.Location = new System.Drawing.Point(118, 59);
			this.sevenBit.Name = "sevenBit";
			this.sevenBit.Size = new System.Drawing.Size(41, 17);
			this.sevenBit.TabIndex = 3;
			this.sevenBit.TabStop = false;
			this.sevenBit.Text = "7-bit";
			//
			// quotedPrintable
			//
			this.quotedPrintable.Checked = true;
			this.quotedPrintable.Location = new System.Drawing.Point(12, 59);
			this.quotedPrintable.Name = "quotedPrintable";
			this.quotedPrintable.Size = new System.Drawing.Size(99, 17);
			this.quotedPrintable.TabIndex = 2;
			this.quotedPrintable.Text = "Quoted-printable";
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 43);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(165, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Encoding to use for sending email:";
			//
			// useDeletedItemsFolder
			//
			this.useDeletedItemsFolder.Checked = true;
			this.useDeletedItemsFolder.CheckState = System.Windows.Forms.CheckState.Checked;
			this.useDeletedItemsFolder.Location = new System.Drawing.Point(12, 12);
			this.useDeletedItemsFolder.Name = "useDeletedItemsFolder";
			this.useDeletedItemsFolder.Size = new System.Drawing.Size(135, 17);
			this.useDeletedItemsFolder.TabIndex = 0;
			this.useDeletedItemsFolder.Text = "Use deleted items folder";
			this.useDeletedItemsFolder.Click += new System.EventHandler(this.UseDeletedItemsFolderClick);
			//
			// cancel
			//
			this.cancel.Location = new System.Drawing.Point(232, 196);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(48, 24);
			this.cancel.TabIndex = 1;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			//
			// ok
			//
			this.ok.Location = new System.Drawing.Point(178, 196);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(48, 24);
			this.ok.TabIndex = 2;
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OkClick);
			//
			// ConfigWindow
			//
			this.ClientSize = new System.Drawing.Size(292, 232);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.panel1);
			this.Name = "ConfigWindow";
			this.Text = "Settings";
			this.Load += new System.EventHandler(this.ConfigWindow_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		
		/// <summary> Event handler for when the OK button is clicked. </summary>
		void OkClick(object sender, System.EventArgs e)
		{
			config.allowHtml = allowHtml.Checked;
			config.allowMultiPartHtml = allowMultipartHtml.Checked;
			config.useDeletedItemsFolder = useDeletedItemsFolder.Checked;
			// Both radio buttons sit in panel1 and so form one group. Only quotedPrintable is read
			// back, so choosing 7-bit is stored as useQuotedPrintable false.
			config.useQuotedPrintable = quotedPrintable.Checked;
			// Kept as entered; Config.Write encodes a non-empty password only while writing the
			// file.
			config.password = password.Text;
			Close();
		}
		
		/// <summary> Event handler for when the Cancel button is clicked. </summary>
		void CancelClick(object sender, System.EventArgs e)
		{
			// No field is written, so the caller's object keeps the values it had before the
			// dialog opened.
			Close();
		}
		
		/// <summary> Event handler for when the UseDeletedItemsFolder box is clicked. </summary>
		void UseDeletedItemsFolderClick(object sender, System.EventArgs e)
		{
		}
		
		/// <summary> Event handler for when the AllowHTML check box is clicked. </summary>
		void allowHtmlClick(object sender, System.EventArgs e)
		{
		}
		
		/// <summary> Event handler for when the AllowMultiPartHTML check box is clicked. </summary>
		void allowMultipartHtmlClick(object sender, System.EventArgs e)
		{
		}

		/// <summary> Event handler for when the Config Window is loaded. </summary>
		void ConfigWindow_Load(object sender, System.EventArgs e)
		{
			// Load runs before the form is first shown, so these values replace the checked states
			// set in InitializeComponent.
			allowHtml.Checked = config.allowHtml;
			allowMultipartHtml.Checked = config.allowMultiPartHtml;
			useDeletedItemsFolder.Checked = config.useDeletedItemsFolder;
			quotedPrintable.Checked = config.useQuotedPrintable;
			// Set explicitly from the same flag, so exactly one of the two buttons ends up
			// checked.
			sevenBit.Checked = ! config.useQuotedPrintable;
			password.Text = config.password;
		}
	}
}
