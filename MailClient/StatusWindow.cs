/*
 * A window that shows a communicator's text messages and progress, and stops the communicator when
 * the window closes. Message, ProgressSet and CloseWindow can be called from other threads. When a
 * call comes from another thread, each method re-invokes itself onto the window's thread through
 * Invoke, so the caller blocks until the UI thread has run it. Closing is cancelled for as long as
 * the communicator's Stop returns false.
 */
using System;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary>
	/// Summary description for StatusWindow.
	/// </summary>
	public class StatusWindow : System.Windows.Forms.Form, CommunicationStatusListener
	{
		private delegate void CloseWindowDelegate();
		private delegate void ProgressSetDelegate(int value);
		private delegate void AppendTextDelegate(string text);
		private Communicator communicator;

		// BEGIN AUTO-GENERATED WINFORM CODE
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.ProgressBar progress;
		private System.Windows.Forms.RichTextBox statusMessage;
		private System.ComponentModel.Container components = null;

		public StatusWindow(Communicator communicator, bool hidden)
		{
			InitializeComponent();

			CenterToScreen();
			Icon = Base.icon;
			this.communicator = communicator;
			// Lets the communicator run with its window hidden while the window still takes
			// messages.
			if (hidden) this.Visible = false;
		}

		public StatusWindow(Communicator communicator) : this(communicator, false)
		{
		}

		public void Message(string text)
		{
			AppendText(text);
		}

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

		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.statusMessage = new System.Windows.Forms.RichTextBox();
			this.progress = new System.Windows.Forms.ProgressBar();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.statusMessage);
			this.panel1.Controls.Add(this.progress);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(344, 150);
			this.panel1.TabIndex = 0;
			// 
			// statusMessage
			// 
			this.statusMessage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.statusMessage.Location = new System.Drawing.Point(0, 0);
			this.statusMessage.Name = "statusMessage";
			this.statusMessage.Size = new System.Drawing.Size(344, 126);
			this.statusMessage.TabIndex = 1;
			this.statusMessage.Text = "";
			// 
			// progress
			// 
			this.progress.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.progress.Location = new System.Drawing.Point(0, 126);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(344, 24);
			this.progress.Step = 1;
			this.progress.TabIndex = 0;
			this.progress.Click += new System.EventHandler(this.progress_Click);
			// 
			// StatusWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(5F, 13F);
			this.ClientSize = new System.Drawing.Size(344, 150);
			this.Controls.Add(this.panel1);
			this.Name = "StatusWindow";
			this.Text = "Status";
			this.Load += new System.EventHandler(this.StatusWindow_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.StatusWindowFormClosing);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		// END AUTO-GENERATED WINFORM CODE

		private void StatusWindow_Load(object sender, System.EventArgs e)
		{
		}

		private void progress_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// A value outside the bar's Minimum to Maximum range throws ArgumentOutOfRangeException.
		/// Callers can read GetProgressMaximum to scale their values.
		/// </summary>
		public void ProgressSet(int value) 
		{
			if (progress.InvokeRequired)
			{
				ProgressSetDelegate d = new ProgressSetDelegate(this.ProgressSet);
				this.Invoke(d, new object[] {value});
			}
			else
			{
				progress.Value = value;
			}
		}

		public void CloseWindow()
		{
			if (this.InvokeRequired)
			{
				CloseWindowDelegate d = new CloseWindowDelegate(this.CloseWindow);
				this.Invoke(d, new object[] {});
			}
			else
			{
				Close();
			}
		}

		public void StopCommunicator()
		{
			Message("Stopping communication.\n");
			// Retries every second until Stop returns true. The communicator may be waiting for
			// this thread to run its Invoke, so this thread's messages are handled meanwhile.
			while (!communicator.Stop())
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(1000);
			}
		}

		private void AppendText(string text)
		{
			if (statusMessage.InvokeRequired)
			{
				AppendTextDelegate d = new AppendTextDelegate(this.AppendText);
				this.Invoke(d, new object[] {text});
			}
			else
			{
				statusMessage.AppendText(text);
			}
		}

		private void StatusWindowFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// If Stop fails, the window stays open and shows a message, and the user has to close
			// it again later.
			if (!communicator.Stop())
			{
				Message("Stopping communication.\n");
				e.Cancel = true;
			}
		}

		public int GetProgressMaximum()
		{
			return progress.Maximum;
		}
	}
}
