/*
 * Shows the parts of an email in Windows Forms controls and prepares quoted replies. The generic
 * ShowMessage picks an overload by the control's runtime type. Plain text is loaded into a
 * RichTextBox, an image into a PictureBox, and HTML into a WebBrowser when the configuration
 * allows it. Reply text comes from a template file whose $name$ placeholders are replaced by
 * header values. Quoting rewrites a message file in place, through a temporary file, with "> "
 * before every line.
 */
namespace MailClient
{
	using System;
	using System.IO;
	using System.Windows.Forms;
	using System.Text.RegularExpressions;
	using System.Drawing;
	using System.Threading;
	
	public class MessageManager
	{
		private const string REPLY_FILE = "reply.txt";
		/// <summary>
		/// Marks both ends of a header field name in the reply template, as in $Subject$.
		/// </summary>
		private const char REPLY_FIELD_CHAR = '$';
		/// <summary>
		/// Inside a placeholder, separates the field name from a regex whose first group picks part
		/// of the field's value, as in $From:&lt;(.+)&gt;$.
		/// </summary>
		private const char REPLY_REGEX_CHAR = ':';
		/// <summary>
		/// IndentFile writes this before every line, and UnindentFile strips any leading run of its
		/// two characters.
		/// </summary>
		private const string INDENTATION_STRING = "> ";

		/// <summary>
		/// Milliseconds the calling thread waits after navigation starts and before the browser is
		/// made visible.
		/// </summary>
		private const int WEBBROWSER_SLEEP_TIME = 1000;
		
		private int uid;
		
		public MessageManager (int uid)
		{
			this.uid = uid;
		}
		
        public void ShowMessage(RichTextBox richTextBox, string emailFilePath, string messageFilePath)
        {
			// A null path means the email lacks the part, and this is reported as a
			// MessageException.
			if (messageFilePath != null)
			{
				richTextBox.LoadFile(messageFilePath, RichTextBoxStreamType.PlainText);
			}
			else
			{
				throw new MessageException("The email does not contain the requested part.");
			}
        }
		
        public void ShowMessage(PictureBox pictureBox, string emailFilePath, string messageFilePath)
        {
			if (messageFilePath != null)
			{
				// The image is copied out of the file, so the file is not held, and the image shown
				// before is disposed of.
				Image image;
				using (Image fileImage = Image.FromFile(messageFilePath.Replace('\\', Path.DirectorySeparatorChar)))
					image = new Bitmap(fileImage);
				if (pictureBox.Image != null)
					pictureBox.Image.Dispose();
				pictureBox.Image = image;
			}
			else
			{
				throw new MessageException("The email does not contain the requested part.");
			}
        }
        
		/// <summary>
		/// Gives one item per part whose Content-Disposition is attachment, with the part itself
		/// stored in Tag.
		/// </summary>
		public ListViewItem[] GetAttachments(Email email)
		{
			Email[] attachments = email.SearchByFieldAttribute("Content-Disposition", "attachment");
			ListViewItem[] items = new ListViewItem[attachments.Length];
			for (int i = 0; i < attachments.Length; i++ )
			{
				items[i] = new ListViewItem();
				Header.Field.Attribute a = attachments[i].EmailHeader.GetFieldAttribute("Content-Disposition", "filename");
				// An attachment whose disposition names no file is listed without a name.
				items[i].Text = a != null ? a.GetValue() : "";
				items[i].Tag = attachments[i];
			}
			return items;
		}
		
        public void PrependReplyText(RichTextBox richTextBox, Header header)
        {
			string replyText = "";
			// The template is read byte by byte, and each byte is cast straight to a char, so it
			// is treated as single-byte text.
			FileStream replyFileStream = File.Open(Base.basePath + @"\" + REPLY_FILE, FileMode.Open);
			try
			{
				for (int i = 0; i < replyFileStream.Length; i++ )
				{
					replyText = replyText + (char)replyFileStream.ReadByte();
				}
			}
			finally
			{				
				replyFileStream.Close();
			}
			// The match is lazy, so "$To$ and $Cc$" yields two placeholders, To and Cc, rather
			// than one spanning both.
			Regex regex = new Regex(@"\" + REPLY_FIELD_CHAR + @"(.+?)\" + REPLY_FIELD_CHAR);
			Match match = regex.Match(replyText);
			while (match.Success)
			{
				replyText = replyText.Remove(match.Index, match.Length);
				string value;
				if (match.Groups[1].Value.IndexOf(REPLY_REGEX_CHAR) != -1)
				{
					// Only the text between the first and second ':' becomes the pattern.
					string[] replyFields = match.Groups[1].Value.Split(REPLY_REGEX_CHAR);

					// A header field that is missing counts as empty.
					string fullValue = header.GetFieldValue(replyFields[0]) ?? "";
					Regex userRegex = new Regex(replyFields[1]);
					// If the pattern has no capturing group or does not match, Groups[1].Value is
					// empty, and the placeholder simply disappears.
					value = userRegex.Match(fullValue).Groups[1].Value;
				}
				else
				{
					value = header.GetFieldValue(match.Groups[1].Value) ?? "";
				}
				replyText = replyText.Insert(match.Index, value);
				// The search goes on after the inserted value, so a '$' in it is not taken for a
				// field.
				match = regex.Match(replyText, match.Index + value.Length);
			}

			// The filled template goes before whatever text the box already holds.
			richTextBox.Text = replyText + richTextBox.Text;
		}
		
		/* 
		 * Precondition:  filePath contains the path to a message (ASCII file)
		 * Postcondition: Each line in the file has "> " inserted at the beginning
		 * Effect:   Creates a temp file with the same contents as the original file, except that 
		 *			 the new file has "> " at the beginning of each line.  The original file is
		 *			 then overwritten by the new, indented file.
		 */
		private static void IndentFile(string filePath)
		{
			string tempFilePath = Base.GetTempFilePath();
			StreamWriter tempFile = null;
			StreamReader messageFile = null;
			try
			{
				tempFile = new StreamWriter(tempFilePath);
				messageFile = new StreamReader(filePath);
				string line;
				while ((line = messageFile.ReadLine()) != null)
				{
					tempFile.WriteLine(INDENTATION_STRING + line);
				}
			}
			finally
			{
				if (messageFile != null)
				{
					messageFile.Close();
				}
				if (tempFile != null)
				{
					tempFile.Close();
				}
			}
			// The original is overwritten only after both streams have been closed in the finally
			// block.
			File.Copy(tempFilePath, filePath, true);
		}

		/* 
		 * Precondition:  filePath contains the path to a message (ASCII file)
		 * Postcondition: Leading '>' and space characters are removed from each of the file's lines.
		 * Effect:   Creates a temp file with the same contents as the original file, except that 
		 *			 the leading '>'s and spaces of each line are removed.
		 *			 The original file is overwritten by the new, modified file.
		 */
		public static void UnindentFile(string filePath)
		{
			string tempFilePath = Base.GetTempFilePath();
			StreamWriter tempFile = null;
			StreamReader messageFile = null;
			try
			{
				tempFile = new StreamWriter(tempFilePath);
				messageFile = new StreamReader(filePath);
				string line;
				while ((line = messageFile.ReadLine()) != null)
				{
					// TrimStart removes any mix of '>' and ' ', so ">> > text" becomes "text", and
					// the line's own leading spaces go too.
					tempFile.WriteLine(line.TrimStart(INDENTATION_STRING.ToCharArray()));
				}
			}
			finally
			{
				if (messageFile != null)
				{
					messageFile.Close();
				}
				if (tempFile != null)
				{
					tempFile.Close();
				}
			}
			File.Copy(tempFilePath, filePath, true);
		}

		public void ShowQuotedMessage(RichTextBox richTextBox, string messageFilePath)
		{
			// The file on disk is changed before it is shown, so the quoting stays, and a second
			// call gives "> > " on every line.
			IndentFile(messageFilePath);
			ShowMessage(richTextBox, "", messageFilePath);
		}
		
		public void ShowText(RichTextBox richTextBox, string text)
		{
			richTextBox.AppendText(text);
		}
		
		public void ShowMessage(Control control, string messageFilePath)
		{
			ShowMessage(control, "", messageFilePath);
		}
		
		public void ShowMessage(Control control, string emailFilePath, string messageFilePath)
		{
			// A control of any other type is ignored without an error.
			if (control is RichTextBox)
			{
				ShowMessage((RichTextBox)control, emailFilePath, messageFilePath);
			}
			else if (control is PictureBox)
			{
				ShowMessage((PictureBox)control, emailFilePath, messageFilePath);
			}
			else if (control is WebBrowser)
			{
				ShowMessage((WebBrowser)control, emailFilePath, messageFilePath);
			}
		}

		public void ShowMessage(WebBrowser webBrowser, string emailFilePath, string messageFilePath)
		{
			// With HTML disabled, nothing is loaded and the browser's visibility is left as it
			// was.
			if (Base.config.allowHtml)
			{
				if (Base.config.allowMultiPartHtml)
				{
					// In multipart mode the whole email file is shown rather than the single part.
					webBrowser.Navigate("file:" + emailFilePath);
				}
				else
				{
					webBrowser.Navigate("file:" + messageFilePath);
				}
				Thread.Sleep(WEBBROWSER_SLEEP_TIME);
				webBrowser.Visible = true;
			}
		}
	}
	
	/// <summary>
	/// ToString returns only the message text, with no type name or stack trace.
	/// </summary>
	internal class MessageException : Exception
	{
		private string errorString;
		
		public MessageException(string s) : base(s)
		{
			errorString = s;
		}
		
		public override string ToString()
		{
			return errorString;
		}
	}
}
