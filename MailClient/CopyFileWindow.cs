/*
 * A dialog that copies or moves a given set of message files into a mail folder the user picks
 * from a tree. On load, it fills the tree using the shared folder image list and
 * ReceiveMailWindow.CreateTree. When OK is clicked, it joins the mail directory with the selected
 * node's FullPath and adds each file through the mail store. In move mode, it deletes each source
 * file after that file has been added.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MailClient
{
	/// <summary>
	/// Summary description for copyfilewindow.
	/// </summary>
	public class CopyFileWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.TreeView folderTree;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button cancel;

		private string[] filePaths;
		private bool isMoveWindow;

		public CopyFileWindow(string[] files, bool move)
		{
			InitializeComponent();
			
			CenterToScreen();
			isMoveWindow = move;
			filePaths = files;
		}

		// BEGIN AUTO-GENERATED WINFORM CODE
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.panel1 = new System.Windows.Forms.Panel();
			this.folderTree = new System.Windows.Forms.TreeView();
			this.panel2 = new System.Windows.Forms.Panel();
			this.cancel = new System.Windows.Forms.Button();
			this.ok = new System.Windows.Forms.Button();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.folderTree);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(296, 266);
			this.panel1.TabIndex = 0;
			// 
			// folderTree
			// 
			this.folderTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.folderTree.Location = new System.Drawing.Point(0, 0);
			this.folderTree.Name = "folderTree";
			this.folderTree.Size = new System.Drawing.Size(296, 266);
			this.folderTree.TabIndex = 0;
			// 
			// panel2
			// 
			this.panel2.Controls.Add(this.cancel);
			this.panel2.Controls.Add(this.ok);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 226);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(296, 40);
			this.panel2.TabIndex = 1;
			// 
			// cancel
			// 
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(216, 8);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(72, 24);
			this.cancel.TabIndex = 1;
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			// 
			// ok
			// 
			this.ok.Location = new System.Drawing.Point(144, 8);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(64, 24);
			this.ok.TabIndex = 0;
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OKClick);
			// 
			// CopyFileWindow
			// 
			this.AcceptButton = this.ok;
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(296, 266);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Name = "CopyFileWindow";
			this.Text = "CopyFileWindow";
			this.Load += new System.EventHandler(this.CopyFileWindow_Load);
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		// END AUTO-GENERATED WINFORM CODE

		private void CopyFileWindow_Load(object sender, System.EventArgs e)
		{
			folderTree.ImageList = Base.folderImageList;
			ReceiveMailWindow.CreateTree(folderTree);
		}

		private void OKClick(object sender, System.EventArgs e)
		{  
			// If no node is selected, SelectedNode is null, and that error lands in the catch
			// here. Any failure shows one message and stops the remaining files, but the files
			// already handled stay copied or moved. The window closes in either case.
			try
			{
				// string should be path name
				string destPath = Base.mailDirPath + "\\" + folderTree.SelectedNode.FullPath;
				foreach (string filePath in filePaths)
				{
					Base.mailDirManager.AddFile(destPath, filePath);
					if (isMoveWindow)
					{
						((MailDirManager)Base.mailDirManager).DeleteFile(filePath);
					}
				}
			}
			catch
			{
				Base.MessageNotification.Message("Copy/move operation failed.");
			}
			Close();
		}

		private void CancelClick(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
