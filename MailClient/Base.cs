/*
 * Holds the program's shared static state and runs its startup. Main builds the paths from the
 * executable's folder, creates the Base instance, the mail store, the icon, the config and the
 * account manager, and then asks for the access password until it matches or the input box returns
 * null. After a match it rebuilds the directories, reads the command line and runs the receive
 * window. When that window closes, it stops the communicator of each StatusWindow in forms and
 * writes the config. Other classes read these static fields directly, so they hold values only
 * after Main has set them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace MailClient
{
	/// <summary>
	/// Summary description for Base.
	/// </summary>
	public class Base
	{
		public const string ABOUT_TEXT = "Delta Mail .NET v1.02\r\nCopyright (c) TalteDor Software 2005-2006";
		public const string LIBMIME_FILENAME = "libmime.dll";
		public const string RESOURCE_FOLDER = "resources";
		private const string USER_FOLDER = "user";
		private const string MAIL_DIR = "maildir";
		public const string FILE_PREFIX = "mm";
		public const string FILE_SUFFIX = ".eml";
		/// <summary>
		/// Matches the names built from FILE_PREFIX, a number and FILE_SUFFIX, such as "mm5.eml" in
		/// ProcessCommandLine.
		/// </summary>
		public const string EMAIL_FILE_FILTER = "mm*.eml";
		public const string ADDRESS_BOOK_FILE = "ab.dat";

		public static string[] commandLineArgs;
		/// <summary>
		/// GetTempFilePath and GetUniqueID both take numbers from this one counter, so they never
		/// hand out the same number twice in a run. It starts at 0 on every run.
		/// </summary>
		private static int tempFileID = 0;
		public static MailStore mailDirManager; // class for directory operations
		public static string mailTo = "";
		private const string LOG_FILENAME = "log.txt";
		public static bool systemTrayMode = false;
		public static bool startInTempDir = false;
		public static AccountManager accountManager;
		/// <summary>
		/// Serves as the lock object for the counter methods. Locking on null throws
		/// ArgumentNullException, so Main or Initialise must set this before either counter method
		/// is called.
		/// </summary>
		private static Base main;
		public const string OUTBOX = "outbox";
		public const string INBOX = "inbox";
		public const string DRAFTS = "drafts";
		public const string SENT_ITEMS = "sent items";
		public const string DELETED_ITEMS = "deleted items";
		public const string MESSAGE_BOX_TITLE = "Delta Mail";
		public static string tempDirPath;
		public static string basePath;
		public static Codecs codecs;
		public static Icon icon;
		public const string SEARCH_DIR_PREFIX = "search";
		public const string CRLF = "\r\n";
		public const string PATH_SEPARATOR = @"\";
		public static string mailDirPath;
		public static Config config;
		public const string TEMP_DIR = "temp";
		public static bool libMimeExists = false;
		public static System.Windows.Forms.ImageList folderImageList;
		/// <summary>
		/// After Application.Run returns, Main walks this list and stops the communicator of every
		/// StatusWindow in it.
		/// </summary>
		public static System.Collections.ArrayList forms = new System.Collections.ArrayList();
		/// <summary>
		/// Main sets this before any step that can report an error, because every error path calls
		/// Message on it.
		/// </summary>
		private static UserMessageListener messageNotification;  // singleton

		public static UserMessageListener MessageNotification
		{
			get
			{
				return messageNotification;
			}
			
			set
			{
				messageNotification = value;
			}
		}

		/// <summary>
		/// Each new instance replaces the shared image list and codecs.
		/// </summary>
		public Base()
		{
			folderImageList = new ImageList();
			folderImageList.ColorDepth = ColorDepth.Depth16Bit;
			folderImageList.ImageSize = new Size(20, 20);
			codecs = new Codecs();
		}

		/// <summary>
		/// Ensures that the directory exists. If it doesn't, creates the directory.
		/// </summary>
		private static void EnsureDirectory(string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// Ensures that the necessary directories exist. If they don't, creates them.
		/// </summary>
		private static bool EnsureDirectories()
		{
			// Any exception shows one message and makes the method return false, and Main then
			// quits.
			try
			{
				// Create the temporary directory (if it already exists, delete it)
				if (Directory.Exists(tempDirPath))
				{
					// Deletes the temp directory with its contents, so temp files from an earlier
					// run are gone before the directory is created again below.
					Directory.Delete(tempDirPath, true);
				}
				
				// Create the message directories
				EnsureDirectory(mailDirPath);
				EnsureDirectory(mailDirPath + @"\" + INBOX);
				EnsureDirectory(mailDirPath + @"\" + OUTBOX);
				EnsureDirectory(mailDirPath + @"\" + DRAFTS);
				EnsureDirectory(mailDirPath + @"\" + SENT_ITEMS);
				EnsureDirectory(mailDirPath + @"\" + DELETED_ITEMS);
				EnsureDirectory(tempDirPath);
				
				//  Get rid of any leftover search directories
				string[] dirs = Directory.GetDirectories(mailDirPath);
				// Removes any mail subfolder whose name starts with "search", for example
				// "search1", together with its contents.
				foreach (string path in dirs)
				{
					string dirName = Path.GetFileName(path);
					if (dirName.StartsWith(SEARCH_DIR_PREFIX))
					{
						Directory.Delete(path, true);
					}
				}
			}
			catch
			{
				MessageNotification.Message("Directory initialisation error.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Evaluates the command line parameters.
		/// </summary>
		private static void ProcessCommandLine(string[] args)
		{
			commandLineArgs = new string[args.Length];
			args.CopyTo(commandLineArgs, 0);
			
			if (commandLineArgs.Length > 0)
			{
				// Only the first argument picks the mode.
				if (commandLineArgs[0] == "--systemtray")
				{
					systemTrayMode = true;
				}
				else if (commandLineArgs[0].StartsWith("mailto:"))
				{
					// Keeps everything after the prefix, so "mailto:x" gives "x".
					mailTo = commandLineArgs[0].Substring("mailto:".Length, commandLineArgs[0].Length - "mailto:".Length);
				}
				else
				{
					// get the name of the file, put in a temp directory
					string filePath = "";
					// Joins all the arguments with single spaces, so a path with spaces that the
					// shell split up is put back together. For example, "C:\My" and "mail.eml"
					// give "C:\My mail.eml".
					foreach (string filePiece in commandLineArgs)
					{
						filePath += filePiece + " ";
					}
					filePath = filePath.Trim();

					if (File.Exists(filePath))
					{
						// Uses the next free index in the temp folder. If the highest index there
						// is 4, the file becomes "mm5.eml". Because Copy is called with overwrite
						// set to false, it throws if the target already exists.
						int id = ((MailDirManager)mailDirManager).HighestIndexInFolder(tempDirPath) + 1;
						string newFilePath = tempDirPath + @"\" + FILE_PREFIX + id + FILE_SUFFIX;
						File.Copy(filePath, newFilePath, false);
						startInTempDir = true;
					}
					else
					{
						MessageNotification.Message("Could not open command line file: " + filePath);
					}
				}
			}
		}

		/// <summary>
		/// Builds the shared objects again on an existing instance. It uses the default mail
		/// directory only when the config gives an empty path.
		/// </summary>
		public void Initialise()
		{
			main = this;
			mailDirManager = new MailDirManager(mailDirPath);
			config = Config.Read();
			accountManager = new AccountManager(Base.basePath);

			if (config.mailDirPath == "")
			{
				mailDirPath = basePath + @"\" + MAIL_DIR;

				if (!EnsureDirectories())
				{
					MessageNotification.Message("Could not create dirs.");
					return;		
				}
			}
			else
			{
				// A configured path is used as it is, and no directories are created for it.
				mailDirPath = config.mailDirPath;
			}
		}

		/// <summary>
		/// Reads a text file and returns the contents.
		/// </summary>
		public static string ReadFile(string filePath)
		{
			// If the constructor fails, the exception reaches the caller. If the read fails, the
			// reader is still closed.
			StreamReader streamReader = new StreamReader(filePath);
			string text = "";
			try
			{
				text = streamReader.ReadToEnd();
			}
			finally
			{
				streamReader.Close();
			}
			return text;
		}

		[STAThread]
		static void Main(string[] args) 
		{
			// Set the current directory so that DLLs are included
			basePath = Path.GetDirectoryName(Application.ExecutablePath);
			// Sets the current directory so that relative names such as LIBMIME_FILENAME and
			// "tree.bmp" resolve against the executable's folder.
			Directory.SetCurrentDirectory(basePath);
			
			tempDirPath = basePath + @"\" + TEMP_DIR;
			mailDirPath = basePath + @"\" + MAIL_DIR;
			MessageNotification = new MessageBoxNotification();
			main = new Base();
			
			mailDirManager = new MailDirManager(mailDirPath);
			
			icon = LoadIconFromFile("dm.ico");
		
			ReceiveMailWindow.AddImageToImageList(folderImageList, "tree.bmp");
			if (File.Exists(LIBMIME_FILENAME))
			{
				libMimeExists = true;
				Wrappers.Initialise();
			}
			string accessPassword = "";
			config = Config.Read();
			accountManager = new AccountManager(basePath);

			// If the configured password is an empty string, it already equals the starting value,
			// so no prompt is shown. A null from the input box ends the loop.
			while (accessPassword != config.password)
			{
				accessPassword = InputBox.Show("Please enter the access password.");
				if (accessPassword == null) break;
			}

			// A null here means no correct password was given. Main then skips straight to
			// Application.Exit, and the config is not written.
			if (accessPassword != null)
			{
				if (!EnsureDirectories()) 
				{
					// couldn't create directories
					return;
				}

				ProcessCommandLine(args);
	
				ReceiveMailWindow startWin = new ReceiveMailWindow();

				Application.Run(startWin);

				foreach (System.Windows.Forms.Form form in forms)
				{
					if (form is StatusWindow)
					{
						StatusWindow communicatorStatusWindow = (StatusWindow)form;
						communicatorStatusWindow.StopCommunicator();
					}
				}
               
               // The config is written back only on the path where the password was accepted.
               Config.Write(config);
			}
			Application.Exit();
		}

		public static string GetTempFilePath()
		{
			// Builds the path before it increments the counter. If the counter is 7, this returns
			// "temp\7.tmp" under basePath, and the next call gets 8.
			lock(main)
			{
				string path = tempDirPath + PATH_SEPARATOR + tempFileID + ".tmp";
				tempFileID++;
				return path;
			}
		}

		public static int GetUniqueID()
		{
			lock(main)
			{
				// The post-increment returns the value from before the increment.
				return tempFileID++;
			}
		}
		/// <summary>
		/// Any control that is neither a TextBox nor a RichTextBox is ignored. The same holds for
		/// Copy, Paste and SelectAll below.
		/// </summary>
		public static void CutOperation(System.Windows.Forms.Control control)
		{
			if (control is TextBox)
			{
				((TextBox)control).Cut();
			}
			else if (control is RichTextBox)
			{
				((RichTextBox)control).Cut();
			}
		}

		public static void CopyOperation(System.Windows.Forms.Control control)
		{
			if (control is TextBox)
			{
				((TextBox)control).Copy();
			}
			else if (control is RichTextBox)
			{
				((RichTextBox)control).Copy();
			}
		}

		public static void PasteOperation(System.Windows.Forms.Control control)
		{
			if (control is TextBox)
			{
				((TextBox)control).Paste();
			}
			else if (control is RichTextBox)
			{
				((RichTextBox)control).Paste();
			}
		}

		public static void SelectAllOperation(System.Windows.Forms.Control control)
		{
			if (control is TextBox)
			{
				((TextBox)control).SelectAll();
			}
			else if (control is RichTextBox)
			{
				((RichTextBox)control).SelectAll();
			}
		}

		/// <summary>
		/// Loads an Icon from the resources folder.
		/// </summary>
		public static Icon LoadIconFromFile(string fileName)
		{
			try
			{
				// Any failure shows the exception text and returns null, so callers such as Main
				// may store a null icon.
				Icon retIcon = new Icon(basePath + @"\" + RESOURCE_FOLDER + @"\" + fileName);
				return retIcon;
			}
			catch (Exception e)
			{
				MessageNotification.Message(e.ToString());
				return null;
			}
		}

		/// <summary>
		/// Writes text to the log file.
		/// </summary>
		public static void WriteLogMessage(string text) 
		{
			// open log in append mode
			StreamWriter logWriter = new StreamWriter(basePath + Path.DirectorySeparatorChar + LOG_FILENAME, true);
			
			// Opens the log in append mode, which creates log.txt in basePath if it does not exist
			// yet.
			try
			{
				logWriter.WriteLine(text);
			}
			finally
			{ 
				logWriter.Close();
			}
		}

		public static void WriteStringToFile(string filePath, string text)
		{
			// This constructor overwrites any existing file rather than appending to it.
			StreamWriter streamWriter = new StreamWriter(filePath);
			try
			{
				streamWriter.Write(text);
			}
			finally
			{
				streamWriter.Close();
			}
		}
		/// <summary>
		/// Gets the size of the file in bytes.
		/// </summary>
		public static long GetFileSize(string filePath)
		{
			// FileInfo.Length throws FileNotFoundException if the file does not exist.
			FileInfo file = new FileInfo(filePath);
			return file.Length;
		}
	}
}
