using System.Windows.Forms;

namespace MailClient
{
	/// <summary> Shows the program's messages to the user in message boxes. </summary>
	public class MessageBoxNotification : UserMessageListener
	{
		public object Message(string text)
		{
			return MessageBox.Show(text, Base.MESSAGE_BOX_TITLE);
		}

		public object Message(string text, string caption)
		{
			return MessageBox.Show(text, caption);
		}

		public object Message(string text, string caption, object options)
		{
			return MessageBox.Show(text, caption, (MessageBoxButtons)options);
		}
	}
}
