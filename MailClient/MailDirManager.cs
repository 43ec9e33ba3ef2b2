/*
 * Manages a tree of numbered message files under a root folder, and shows the messages of one
 * folder in a ListView. Refresh fills the list either from a binary cache file in that folder or
 * by scanning the numbered files. Changes to a folder's files, through AddFile or DeleteFile,
 * first remove that cache through InvalidateFolder, so the next Refresh rescans. List updates that
 * arrive from other threads are posted to the list's UI thread with BeginInvoke. Most public
 * methods lock on the instance, and SetListView must be called before any method that touches the
 * list.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace MailClient {
	public class MailDirManager : MailStore {

		#region Class Variables

		public const string SERIALIZED_FILENAME = "serialized.bin";

		/// <summary>
		/// Keeps each item and its Tag data side by side, so DeserializeList can put the Tag back
		/// on each item.
		/// </summary>
		[Serializable]
		public class SerializableListViewItem {
			public ListViewItem lvi;
			public ListViewItemData Tag;
		}

		/// <summary>
		/// Limits the types BinaryFormatter may create while reading the cache. Any other type ends
		/// the read with a SerializationException.
		/// </summary>
		private sealed class ListCacheBinder : SerializationBinder {

			public override Type BindToType (string assemblyName, string typeName) {
				Type type = Type.GetType (typeName + ", " + assemblyName, false);
				if (type == null || !IsAllowed (type)) {
					throw new SerializationException ("Unexpected type in list cache.");
				}
				return type;
			}

			/// <summary>
			/// Allowed: arrays whose element type is allowed, every type in this assembly,
			/// primitives, enums, string, DateTime, decimal, Color, Font, and types whose full name
			/// starts with the ListView prefix. Example: ListViewItem[] is checked through
			/// ListViewItem, which matches the prefix.
			/// </summary>
			private static bool IsAllowed (Type type) {
				if (type.IsArray)
					return IsAllowed (type.GetElementType ());
				if (type.Assembly == typeof (MailDirManager).Assembly)
					return true;
				if (type.IsPrimitive || type.IsEnum || type == typeof (string) ||
				        type == typeof (DateTime) || type == typeof (decimal))
					return true;
				if (type == typeof (Color) || type == typeof (Font))
					return true;
				return type.FullName != null &&
				       type.FullName.StartsWith ("System.Windows.Forms.ListView");
			}
		}

		#endregion

		#region Instance Variables

		private delegate void AddItemDelegate (string filePath);
		private delegate void DeleteItemDelegate (string filePath);

		private ListView listView;
		private TreeView treeView;

		private string rootFolderPath;

		/// <summary>
		/// Batch size for the AddRange calls in RefreshListFromFiles.
		/// </summary>
		private static int REFRESH_THRESHOLD = 128;

		#endregion

		#region Class Methods
		#endregion

		#region Instance Methods

		public MailDirManager (string folderPath) {
			rootFolderPath = folderPath;
		}

		public string GetRootFolderPath () {
			return rootFolderPath;
		}

		public void SetListView (ListView listView) {
			this.listView = listView;
		}

		public void SetTreeView (TreeView treeView) {
			this.treeView = treeView;
		}

		/// <summary>
		/// Deletes the cache only for folders inside the root, compared as full-path string
		/// prefixes. File.Delete does not throw when no cache exists.
		/// </summary>
		public void InvalidateFolder (string folderPath) {

			string parentDirPath = Path.GetFullPath (folderPath);

			// check if directory is below root directory
			if (parentDirPath.StartsWith (Path.GetFullPath (rootFolderPath))) {
				File.Delete (folderPath + Path.DirectorySeparatorChar +
				             SERIALIZED_FILENAME);
			}
		}

		private void AddItem (string filePath) {
			// Off the UI thread, the call is reposted to it and returns at once without waiting.
			if (listView.InvokeRequired) {
				AddItemDelegate addItemDelegate = new AddItemDelegate (AddItem);
				listView.BeginInvoke (addItemDelegate, new object[] {filePath});
			}
			else {
				// The index is the new file's own number, taken from its name, so adds posted one
				// after another each keep theirs.
				int fileIndex = int.Parse (Path.GetFileNameWithoutExtension (filePath).Substring (2));
				ListViewItem newLvi = CreateListViewItem (filePath, fileIndex);
				listView.Items.Add (newLvi);
				listView.Items[listView.Items.Count - 1].EnsureVisible ();
			}
		}

		/// <summary>
		/// The copy gets the next free number, one past the highest in use. Example: mm1, mm2 and
		/// mm5 give count 3 and highest 5, so the copy becomes number 6. File.Copy with overwrite
		/// false throws if that name exists. A list row is added only when the folder is the one on
		/// display.
		/// </summary>
		public bool AddFile (string folderPath, string filePath) {
			lock (this) {
				InvalidateFolder (folderPath);
				string destFilePath = folderPath + Path.DirectorySeparatorChar +
				                      Base.FILE_PREFIX +
				                      (((MailDirManager)Base.mailDirManager).HighestIndexInFolder (folderPath) + 1)+
				                      Base.FILE_SUFFIX;
				File.Copy (filePath, destFilePath, false);
				if (folderPath == ReceiveMailWindow.currentFolderPath) {
					AddItem (destFilePath);
				}
				return true;
			}
		}

		/// <summary>
		/// Linear scan over the rows. Returns null when no row has this path.
		/// </summary>
		private ListViewItem GetItemFromPath (string filePath) {
			foreach (ListViewItem lvi in listView.Items) {
				ListViewItemData lvid = (ListViewItemData) (lvi.Tag);
				// Paths that name one file with either separator find the same row.
				if (lvid.filePath.Replace ('\\', Path.DirectorySeparatorChar) == filePath.Replace ('\\', Path.DirectorySeparatorChar))
					return lvi;
			}
			return null;
		}

		/// <summary>
		/// Removes only the row and leaves the file alone. It may be posted to the UI thread like
		/// AddItem.
		/// </summary>
		public void DeleteItem (string filePath) {
			if (listView.InvokeRequired) {
				DeleteItemDelegate deleteItemDelegate = new DeleteItemDelegate (DeleteItem);
				listView.BeginInvoke (deleteItemDelegate, new object[] {filePath});
			}
			else {
				ListViewItem lvi = null;
				if ((lvi = GetItemFromPath (filePath)) != null) {
					listView.Items.Remove (lvi);
				}
			}
		}

		/// <summary>
		/// With the deleted-items option on, a message outside that folder is copied into it before
		/// the original file and its row are removed. The lock is re-entrant, so the nested AddFile
		/// call does not block. A file already gone leaves the row in place.
		/// </summary>
		public void DeleteItem (ListViewItem listViewItem) {

			lock (this) {
				ListViewItemData lvid = (ListViewItemData) listViewItem.Tag;
				if (File.Exists (lvid.filePath)) {
					if (Base.config.useDeletedItemsFolder) {
						string parentFolderPath = Path.GetFullPath (rootFolderPath +
						                                            Path.DirectorySeparatorChar + Base.DELETED_ITEMS);
						if (Path.GetDirectoryName (lvid.filePath).Equals (parentFolderPath) == false) {
							AddFile (parentFolderPath, lvid.filePath);
						}
					}
					File.Delete (lvid.filePath);
					listView.Items.Remove (listViewItem);
				}
			}
		}

		/// <summary>
		/// Drops the folder's cache, deletes the file and then removes its row.
		/// </summary>
		public void DeleteFile (string filePath) {

			lock (this) {
				if (File.Exists (filePath)) {
					string parentFolderPath = Path.GetDirectoryName (filePath);
					InvalidateFolder (parentFolderPath);

					File.Delete (filePath);
					DeleteItem (filePath);
				}
			}
		}

		/// <summary>
		/// The index counts positions in the Directory.GetFiles order, not the number in the name.
		/// Past the end the path is null, and File.Exists(null) is false, so nothing is deleted.
		/// </summary>
		public void DeleteFile (string folderPath, int index) {
			lock (this) {
				string filePath = GetFilePathAt (folderPath, index);
				DeleteFile (filePath);
			}
		}

		/// <summary>
		/// Case-insensitive. Returns the first match, or null when there is none.
		/// </summary>
		public TreeNode FindTreeNode (TreeNodeCollection treeNodeCollection,
		                              string folderName) {
			foreach (TreeNode t in treeNodeCollection) {
				if (t.Text.ToLower () == folderName.ToLower ()) {
					return t;
				}
			}
			return null;
		}

		/// <summary>
		/// Splits on backslash only. The id is the depth followed by the node's index among its
		/// siblings. Example: root\Inbox\Work gives depth 3; with Work at index 1, the id is 31. It
		/// returns -1 when any name is not found.
		/// </summary>
		public int GetFolderId (string folderPath) {
			string pathWithoutRoot = folderPath.Substring
			                         (rootFolderPath.Length + 1);
			char[] delimiter = new char[]{'\\'};
			string[] folderNames = pathWithoutRoot.Split (delimiter);
			TreeNode[] treeNodes = (TreeNode[])GetFolderTree ();
			TreeNode t = new TreeNode ();
			t.Nodes.AddRange (treeNodes);
			int depth = folderNames.Length + 1;
			foreach (string str in folderNames) {
				t = FindTreeNode (t.Nodes, str);
				if (t == null)
					break;
			}
			if (t != null) {
				return int.Parse (depth.ToString () + t.Index.ToString ());
			}
			return -1;
		}

		/// <summary>
		/// Creates each missing level in turn, from the root down.
		/// </summary>
		public void AddFolder (string folderPath) {
			string pathWithoutRoot = folderPath.Substring
			                         (rootFolderPath.Length + 1);
			char[] delimiter = new char[]{'\\'};
			string[] names = pathWithoutRoot.Split (delimiter);
			string tempPath = rootFolderPath;
			foreach (string str in names) {
				tempPath += Path.DirectorySeparatorChar + str;
				if (! Directory.Exists (tempPath)) {
					Directory.CreateDirectory (tempPath);
				}
			}
		}

		public void DeleteFolder (string folderPath) {

		}

		public void RenameFolder (string folderPath) {

		}

		/// <summary>
		/// Directory.Delete without recursion throws on a folder that is not empty, and then the
		/// node stays in the tree.
		/// </summary>
		public void DeleteFolder (string folderPath, TreeNode treeNode) {
			Directory.Delete (folderPath);
			treeNode.Remove ();
		}

		/// <summary>
		/// A message counts as unread while it has an X-DMRead field (see CreateListViewItem), so
		/// marking it read strips that field.
		/// </summary>
		public void SetAsRead (ListViewItem listViewItem) {

			lock (this) {
				ListViewItemData lvid = (ListViewItemData)listViewItem.Tag;
				if (lvid.isRead == false) {
					string filePath = lvid.filePath;
					lvid.isRead = true;
					listViewItem.ForeColor = SystemColors.WindowText;
					Email.StripSingleLineField (filePath, "X-DMRead", false);
				}
			}
		}

		/// <summary>
		/// A marked message carries an X-DMMark field. Toggling adds that field to the top of the
		/// file or strips it, then sets the colour and flips the flag.
		/// </summary>
		public void ToggleMarkState (ListViewItem listViewItem) {

			lock (this) {
				ListViewItemData lvid = (ListViewItemData)listViewItem.Tag;
				string filePath = lvid.filePath;
				if (lvid.isMarked) {
					// A false result from the strip means no mark field was found, and the flag is
					// left unchanged.
					if (!Email.StripSingleLineField (filePath, "X-DMMark", false)) {
						throw new MailDirException ("Could not change mark state!");
					} else {
						listViewItem.ForeColor = SystemColors.WindowText;
					}
				} else {
					Email.PrependText (filePath, "X-DMMark: TRUE");
					listViewItem.ForeColor = Color.Red;
				}
				lvid.isMarked = !lvid.isMarked;
			}
		}

		/// <summary>
		/// Writes the rows shown now as the folder's cache. FileMode.Create overwrites an older
		/// cache, and nothing is written when the folder is missing.
		/// </summary>
		public void SerializeList (string filePath) {

			lock (this) {
				string parentFolderPath = Path.GetDirectoryName (filePath);
				if (Directory.Exists (parentFolderPath)) {
					ListViewItem[] items = new ListViewItem [listView.Items.Count];
					SerializableListViewItem[] serializableItems = new
					SerializableListViewItem [listView.Items.Count];
					listView.Items.CopyTo (items, 0);
					for (int i = 0; i < listView.Items.Count; i++) {
						serializableItems[i] = new SerializableListViewItem ();
						serializableItems[i].lvi=items[i];
						serializableItems[i].Tag = (ListViewItemData)items[i].Tag;
					}

					BinaryFormatter bf = new BinaryFormatter ();
					Stream fileStream = new FileStream (filePath,
					                                    FileMode.Create, FileAccess.Write, FileShare.None);
					try {
						bf.Serialize (fileStream, serializableItems);
					}
					finally {
						fileStream.Close ();
					}
				}
			}
		}

		/// <summary>
		/// Fills the list from the cache through the restricting binder.
		/// </summary>
		private void DeserializeList (string filePath) {

			BinaryFormatter bf = new BinaryFormatter ();
			bf.Binder = new ListCacheBinder ();
			Stream fileStream = new FileStream (filePath,
			                                    FileMode.Open, FileAccess.Read, FileShare.Read);
			try {
				SerializableListViewItem[] serializableItems = (SerializableListViewItem[])
				                                               bf.Deserialize(fileStream);
				ListViewItem[] lvis = new ListViewItem[serializableItems.Length];
				int count = 0;

				// A cache whose item count differs from the current number of messages is rejected
				// instead of shown.
				if (CountFiles (Path.GetDirectoryName (filePath)) !=
				        serializableItems.Length) {
					throw new MailDirException ("Serialization inconsistent.");
				}

				foreach (SerializableListViewItem s in serializableItems) {
					lvis[count] = s.lvi;
					lvis[count].Tag = s.Tag;
					count++;
				}
				listView.Items.AddRange (lvis);
			}
			finally {
				fileStream.Close ();
				// The cache is used once; it is deleted after a load, and after one that failed,
				// so later changes cannot be hidden by it.
				File.Delete (filePath);
			}
		}

		/// <summary>
		/// Columns: From, To, Subject, Date, then the attachment search result as text. The red of
		/// a marked message takes precedence over the blue of an unread one.
		/// </summary>
		private ListViewItem CreateListViewItem (string filePath,
		        int fileIndex) {
			Header header = new Header (filePath);
			if (header != null) {
				ListViewItem lvi = new ListViewItem (header.GetFieldValue ("From"));
				ListViewItemData lvid = new
				ListViewItemData (filePath, fileIndex,
				                  header.GetFieldValue ("X-DMRead") == null, header.GetFieldValue ("X-DMMark") != null);
				lvi.Tag = lvid;
				lvi.SubItems.Add (header.GetFieldValue ("To"));
				lvi.SubItems.Add (header.GetFieldValue ("Subject"));
				lvi.SubItems.Add (header.GetFieldValue ("Date"));
				lvi.SubItems.Add (Email.Search (filePath, "\r\nContent-Disposition:" +
				                                " attachment").ToString ());
				if (lvid.isMarked) {
					lvi.ForeColor = Color.Red;
				} else if (!lvid.isRead) {
					lvi.ForeColor = Color.Blue;
				}

				return lvi;
			} else {
				throw new MailDirException ("Could not " +
				                            "retrieve file header.");
			}
		}

		/// <summary>
		/// Walks the numbers upward from 1, skipping gaps, until it has found as many files as
		/// CountFiles reported. Rows go into the list in batches. Example: 300 files give two
		/// AddRange calls of 128, then 44 single Adds.
		/// </summary>
		private void RefreshListFromFiles (string folderPath) {
			ListViewItem[] array = new ListViewItem [REFRESH_THRESHOLD];
			int arrayIndex = 0;
			int fileIndex = 1;
			int totalFiles = CountFiles (folderPath);
			int i = 0;
			while (i < totalFiles) {
				while (!File.Exists (folderPath + Path.DirectorySeparatorChar
				                     + Base.FILE_PREFIX + fileIndex + Base.FILE_SUFFIX)) {
					fileIndex++;
				}
				ListViewItem currentItem = CreateListViewItem (folderPath + Path.DirectorySeparatorChar + Base.FILE_PREFIX + fileIndex + Base.FILE_SUFFIX, fileIndex);
				array[arrayIndex] = currentItem;
				arrayIndex++;
				if (arrayIndex == REFRESH_THRESHOLD) {
					listView.Items.AddRange (array);
					arrayIndex = 0;
				}	// if
				fileIndex++;
				i ++;
			}	// while
			if (arrayIndex > 0) {
				for (int j = 0; j < arrayIndex; j ++) {
					listView.Items.Add (array[j]);
				}
			}
		}

		public int CountFiles (string folderPath) {
			int result;
			lock (this) {
				// Counts only files named mm<number>.eml, the names the other methods look for, so
				// the cache file and any other name are never counted.
				result =  Array.FindAll (Directory.GetFiles (folderPath, Base.EMAIL_FILE_FILTER),
				                         f => Regex.IsMatch (f, @"(^|[\\/])mm[1-9][0-9]*\.eml$")).Length;
			}
			return result;
		}

		/// <summary>
		/// The index counts positions in the Directory.GetFiles order. Past the end it returns
		/// null.
		/// </summary>
		public string GetFilePathAt (string folderPath,
		                             int index) {
			string[] files = Directory.GetFiles (folderPath,
			                                     Base.EMAIL_FILE_FILTER);
			if (index < files.Length) {
				return files[index];
			} else {
				return null;
			}
		}

		/// <summary>
		/// Probes the numbers from 1 until it has found every counted file, so the result is the
		/// highest number in use. Example: mm1 and mm4 give 4, and an empty folder gives 0.
		/// </summary>
		public int HighestIndexInFolder (string folderPath) {
			lock (this) {
				int count = CountFiles (folderPath);
				int highestIndex = 0;
				int filesFound = 0;
				while (filesFound < count) {
					highestIndex ++;
					if (File.Exists (folderPath + Path.DirectorySeparatorChar + Base.FILE_PREFIX + highestIndex.ToString () + Base.FILE_SUFFIX))
						filesFound ++;
				}
				return highestIndex;
			}
		}

		/// <summary>
		/// One line per message, in number order, with its columns joined by tabs and ended by
		/// "\n". An empty folder gives "".
		/// </summary>
		public string GetFileList (string folderPath) {
			lock (this) {
				int totalFiles = CountFiles (folderPath);
				int fileIndex = 1;
				string results = "";
				int filesFound = 0;
				while (filesFound < totalFiles) {
					string filePath =  folderPath + Path.DirectorySeparatorChar + Base.FILE_PREFIX + fileIndex + Base.FILE_SUFFIX;
					if (! File.Exists (filePath)) {
						fileIndex ++;
						continue;
					}
					ListViewItem item = CreateListViewItem (filePath, fileIndex);
					for (int k = 0; k < item.SubItems.Count; k ++) {
						ListViewItem.ListViewSubItem lvis = item.SubItems[k];
						results += lvis.Text;
						if (k != item.SubItems.Count - 1) {
							results += "\t";
						}
					}
					results += "\n";
					fileIndex ++;
					filesFound ++;
				}
				return results;
			}
		}

		/// <summary>
		/// The temp folder is always rescanned, and other folders use their cache when one exists.
		/// DeserializeList deletes the cache after reading it, so the next Refresh rescans unless
		/// SerializeList wrote a new one.
		/// </summary>
		public void Refresh (string folderPath) {
			lock (this) {
				listView.Items.Clear ();

				if (folderPath == Base.tempDirPath) {
					RefreshListFromFiles (folderPath);
				} else if (File.Exists (folderPath +
				                        Path.DirectorySeparatorChar
				                        +SERIALIZED_FILENAME)) {
					DeserializeList (folderPath + Path.DirectorySeparatorChar +
					                 SERIALIZED_FILENAME);
				} else {
					RefreshListFromFiles (folderPath);
				}
				if (listView.Items.Count > 0) {
					listView.Items[listView.Items.Count - 1].EnsureVisible ();
				}
			}
		}

		/// <summary>
		/// Returns TreeNode[] as object. GetFolderId casts it back.
		/// </summary>
		public object GetFolderTree () {
			TreeNode t = new TreeNode ();
			RecurseTree (t, rootFolderPath);
			TreeNode[] ta = new TreeNode[t.Nodes.Count];
			t.Nodes.CopyTo (ta, 0);
			return ta;
		}

		/// <summary>
		/// Depth-first: each subfolder's own subfolders are added before the next sibling.
		/// </summary>
		private void RecurseTree (TreeNode treeNode,
		                          string folderPath) {
			string[] subFolderPaths = Directory.GetDirectories (folderPath);
			foreach (string subFolderPath in subFolderPaths) {
				TreeNode newNode = new
				TreeNode (Path.GetFileName
				          (subFolderPath));
				treeNode.Nodes.Add (newNode);
				RecurseTree (newNode, subFolderPath);
			}
		}

		/// <summary>
		/// Rows follow the Directory.GetFiles order. The "size" field holds the file size, and
		/// "X-DM-UID" holds the file name without extension and without its first two characters.
		/// Example: mm42.eml gives "42". Every other field is read from the header.
		/// </summary>
		public DataTable GetFileData (string folderPath,
		                              string[] fields) {
			DataTable dataTable = new DataTable ();
			int rowCount = CountFiles (folderPath);
			foreach (string str in fields) {
				dataTable.Columns.Add (str);
			}
			for (int i = 0; i < rowCount; i ++) {
				DataRow dataRow = dataTable.NewRow ();
				string filePath = GetFilePath (folderPath, i);
				Header header = new Header (filePath);
				for (int j = 0; j < fields.Length; j ++) {
					string field = fields[j];
					if (field == "size") {
						dataRow[field] = Base.GetFileSize (filePath);
					} else if (field=="X-DM-UID") {
						string res = Path.GetFileNameWithoutExtension (filePath);
						dataRow[field] = res.Substring (2);
					} else {
						dataRow[field] = header.GetFieldValue (field);
					}
				}
				dataTable.Rows.Add (dataRow);
			}
			return dataTable;
		}

		/// <summary>
		/// Unlike GetFilePathAt, an index past the end throws instead of returning null.
		/// </summary>
		public string GetFilePath (string folderPath, int index) {
			string[] filePaths = Directory.GetFiles (folderPath,
			                     Base.EMAIL_FILE_FILTER);
			return filePaths[index];
		}

		#endregion

	}
}
