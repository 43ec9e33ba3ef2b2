/*
 * A small modal dialog asks for one line of text. Show sets the prompt, shows the dialog and
 * returns the typed text, or null when Cancel was clicked. The OK button, the Enter key and
 * closing the window all leave the cancelled flag false, so each of them returns the text.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace MailClient
{
	public class InputBox : System.Windows.Forms.Form
	{
		#region Instance Variables
		/// <summary>
		/// Set only by CancelClick. Closing from the title bar leaves it false, so Show returns the
		/// text.
		/// </summary>
		private bool cancelled=false;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.TextBox text;
		private System.Windows.Forms.Label label;
		private System.Windows.Forms.Button cancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		#endregion

		#region Constructors and Destructors
		public InputBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			CenterToScreen();
		}
		#endregion

		#region Instance Methods

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.text = new System.Windows.Forms.TextBox();
			this.label = new System.Windows.Forms.Label();
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.text);
			this.panel1.Controls.Add(this.label);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(292, 50);
			this.panel1.TabIndex = 0;
			// 
			// text
			// 
			this.text.Location = new System.Drawing.Point(12, 25);
			this.text.Name = "text";
			this.text.Size = new System.Drawing.Size(268, 20);
			this.text.TabIndex = 7;
			this.text.KeyDown += new System.Windows.Forms.KeyEventHandler(this.InputBoxKeyDown);
			// 
			// label
			// 
			this.label.AutoSize = true;
			this.label.Location = new System.Drawing.Point(12, 9);
			this.label.Name = "label";
			this.label.Size = new System.Drawing.Size(52, 13);
			this.label.TabIndex = 6;
			this.label.Text = "Password:";
			// 
			// ok
			// 
			this.ok.Location = new System.Drawing.Point(178, 60);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(48, 24);
			this.ok.TabIndex = 2;
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OkClick);
			// 
			// cancel
			// 
			this.cancel.Location = new System.Drawing.Point(232, 60);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(48, 24);
			this.cancel.TabIndex = 3;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			// 
			// InputBox
			// 
			this.ClientSize = new System.Drawing.Size(292, 96);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.panel1);
			this.Name = "InputBox";
			this.Text = "Prompt";
			this.Load += new System.EventHandler(this.InputBox_Load);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private void OkClick(object sender, System.EventArgs e)
		{
			Close();
		}

		private void InputBox_Load(object sender, System.EventArgs e)
		{

		}
		#endregion

		#region Class Methods

		/// <summary>
		/// The using block disposes the form after ShowDialog returns, and the text is read before
		/// that.
		/// </summary>
		public static string Show (string prompt) {

			using (InputBox ib = new InputBox ()) {
				ib.label.Text = prompt;
				ib.ShowDialog ();
				if (ib.cancelled == false)
					return ib.text.Text;
				return null;
			}
		}
		#endregion

		private void InputBoxKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Closes the same way OK does, so the typed text is returned.
			if (e.KeyValue == (int)Keys.Enter) {
				Close ();
			}
		}

		private void CancelClick(object sender, System.EventArgs e)
		{
			cancelled = true;
                	Close ();
		}
	}
}
