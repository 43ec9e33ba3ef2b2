/*
 * Declares what a mail store provides: a folder tree under a root path, and files in each folder
 * addressed by folder path and index.
 */
using System.Data;
using System.Windows.Forms;

namespace MailClient
{
	/*
		Description:
			Defines interface for mailstore.
	*/

	public interface MailStore
	{
		string GetRootFolderPath();

		object GetFolderTree(); // Tree Node

		void AddFolder(string folderPath);

		void DeleteFolder(string folderPath);

		void RenameFolder(string folderPath);

		bool AddFile(string folderPath, string filePath);

		void DeleteFile(string folderPath, int index);

		string GetFilePath(string folderPath, int index);

		int CountFiles(string folderPath);

		DataTable GetFileData(string folderPath, string[] fields);

		int GetFolderId(string folderPath);
	}
}
