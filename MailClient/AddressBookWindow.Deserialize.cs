using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace MailClient
{
	public partial class AddressBookWindow
	{
		/// <summary>
		/// Reads the entries that Serialize writes: the encrypted address book file holds one
		/// block of Column=Value lines for each entry, each block ended by a blank line. An old
		/// address book file is first copied to the new name.
		/// </summary>
		private ListViewItem[] Deserialize(ColumnHeader[] columnHeaders)
		{
			string addressBookFilePath = Base.basePath + "\\" + NEW_ADDRESS_BOOK_FILENAME;
			string oldAddressBookFilePath = Base.basePath + "\\" + OLD_ADDRESS_BOOK_FILENAME;
			if (!File.Exists(addressBookFilePath) && File.Exists(oldAddressBookFilePath))
			{
				File.Copy(oldAddressBookFilePath, addressBookFilePath, false);
			}
			ArrayList items = new ArrayList();
			if (File.Exists(addressBookFilePath))
			{
				string tempFile = Base.GetTempFilePath();
				Base.codecs.DecryptFile(addressBookFilePath, tempFile);
				StreamReader reader = new StreamReader(tempFile);
				try
				{
					ListViewItem item = null;
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Length == 0)
						{
							if (item != null)
							{
								items.Add(item);
							}
							item = null;
							continue;
						}
						if (item == null)
						{
							item = new ListViewItem();
						}
						int separator = line.IndexOf('=');
						int index = separator > 0 ? GetColumnIndex(columnHeaders, line.Substring(0, separator)) : -1;
						if (index != -1)
						{
							SetListViewItemText(item, index, line.Substring(separator + 1));
						}
					}
				}
				finally
				{
					reader.Close();
				}
				File.Delete(tempFile);
			}
			return (ListViewItem[])items.ToArray(typeof(ListViewItem));
		}
	}
}
