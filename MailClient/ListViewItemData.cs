using System;

namespace MailClient
{
	/// <summary> The message file behind a row of the message list, kept in the row's Tag. </summary>
	[Serializable]
	public class ListViewItemData
	{
		public string filePath;
		public int fileIndex;
		public bool isRead;
		public bool isMarked;

		public ListViewItemData(string filePath, int fileIndex, bool isRead, bool isMarked)
		{
			this.filePath = filePath;
			this.fileIndex = fileIndex;
			this.isRead = isRead;
			this.isMarked = isMarked;
		}
	}
}
