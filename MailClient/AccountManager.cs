/*
 * Loads mail accounts from a text file in the accounts folder, eight lines per account, into a
 * list held by one AccountManager, and writes them back in the same layout. The constructor reads
 * the file. If only the file with the older name exists, Read copies it to the new name and sets
 * the static decoding flag, and the constructor then rewrites the file at once, which clears the
 * flag again. Account parses one record and turns itself back into lines with ToString. The
 * manager's methods lock on the manager instance, so readers and writers of the list take turns.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace MailClient {
	public class AccountManager {

		#region Class Variables

		private const string OLD_ACCOUNTS_FILENAME = "accountdata.cfg";
		private const string NEW_ACCOUNTS_FILENAME = "account_data.cfg";

		/// <summary>
		/// Record size: Read groups this many lines into one Account, and Account.ToString emits
		/// this many lines.
		/// </summary>
		public const int LINES_PER_ACCOUNT = 8;

		/// <summary>
		/// Static, so it affects every Account built while it is set. Only Read sets it, during
		/// migration, and only Write clears it. DecodePasswordString checks it to choose a decoder.
		/// </summary>
		public static bool useBlowfishDecryption = false;
		#endregion

		public class Account {
			#region Class Variables

			private const string CRLF = "\r\n";
			/// <summary>
			/// Bit flags stored in the eighth line. Example: 72 = 64 + 8, which sets both imap and
			/// deleteMailFromServer; 0 sets neither.
			/// </summary>
			public const int DMFS_MASK = 8;
			public const int IMAP_MASK = 64;

			#endregion

			#region Instance Variables

			public readonly string accountName = "";
			public readonly string incomingServerName = "";
			public readonly string outgoingServerName = "";
			public readonly string username = "";
			public readonly string password = "";
			public readonly string fromName;
			public readonly string inboxFolderPath = "";
			public readonly string accountsFolderPath = "";

			public readonly bool deleteMailFromServer;
			public readonly bool imap;

			#endregion

			#region Constructors and Destructors

			/// <summary>
			/// data needs at least eight entries, in this order: name, outgoing server, from name,
			/// incoming server, username, encoded password, inbox path, flags. An empty password
			/// line leaves password as "", and an empty flags line counts as 0. A flags line that
			/// is not a number makes int.Parse throw.
			/// </summary>
			public Account (string[] data, string
			               accountsFolderPath) {

				this.accountsFolderPath = accountsFolderPath;
				int value = 0;
				accountName = data[0];
				outgoingServerName = data[1];
				fromName = data[2];
				incomingServerName = data[3];
				username = data[4];
				if (data[5].Length > 0) {
					password = DecodePasswordString
					           (data[5]);
				}
				inboxFolderPath = data[6];
				if (inboxFolderPath.Length == 0) {
					inboxFolderPath = DefaultInboxFolderPath;
				}
				if (data[7].Length > 0) {
					value = int.Parse (data[7]);
				}

				deleteMailFromServer = ((value & DMFS_MASK) == DMFS_MASK);
				imap = ((value & IMAP_MASK) == IMAP_MASK);
			}
			#endregion

			#region Instance Methods

			/// <summary>
			/// The Inbox under maildir in the accounts folder, used when the inbox line is empty.
			/// </summary>
			private string DefaultInboxFolderPath {
				get {
					return accountsFolderPath
					       + Path.DirectorySeparatorChar + "maildir"
					       + Path.DirectorySeparatorChar + "Inbox";
				}
			}

			/// <summary>
			/// Inverse of the constructor. Every line, the last included, ends in CRLF, so Write
			/// can join records without separators.
			/// </summary>
			public override string ToString () {
				int value = 0;
				if (deleteMailFromServer) {
					value |= DMFS_MASK;
				}
				if (imap) {
					value |= IMAP_MASK;
				}
				// The default inbox path is written as an empty line, as it was read, and any other
				// inbox path as it is.
				return accountName + CRLF +
				       outgoingServerName + CRLF +
				       fromName + CRLF +
				       incomingServerName + CRLF +
				       username + CRLF +
				       Base.codecs.EncodePasswordString (password)
				       + CRLF + (inboxFolderPath == DefaultInboxFolderPath ? "" : inboxFolderPath)
				       + CRLF + value + CRLF;
			}
			#endregion

		}

		#region Instance Variables

		private string accountsFolderPath;
		/// <summary>
		/// Holds Account objects. Write(ArrayList) replaces the whole list.
		/// </summary>
		ArrayList accounts = new ArrayList ();
		#endregion

		#region Instance Methods

	        public string AccountsFolderPath {
	                get {
	                        return accountsFolderPath;
	                }
	        }

		public void Add (Account account) {
			accounts.Add (account);
		}

		public void Remove (Account account) {
			accounts.Remove (account);
		}

		/// <summary>
		/// The new account is appended rather than put in the old one's place, so it moves to the
		/// end. Account does not override Equals, so Remove matches by reference.
		/// </summary>
		public void Replace (Account oldAccount, Account
				     newAccount) {
			accounts.Remove (oldAccount);
			accounts.Add (newAccount);
		}


		/// <summary>
		/// A failure in reading or rewriting is shown as a message instead of thrown, and the
		/// manager keeps whatever accounts were read before it.
		/// </summary>
		public AccountManager (string accountsFolderPath) {

			this.accountsFolderPath = accountsFolderPath;
			try {
				Read ();
				// True only right after Read migrated the old file. Writing at once stores the
				// passwords with the current encoder.
				if (useBlowfishDecryption) {
					Write (accounts);
				}
			}
			catch (Exception e) {
				Base.MessageNotification.Message
				(e.ToString ());
			}
		}

		private void Read () {

			lock (this) {
				// get full path to accounts file. if it doesn't
				// exist, make one.
				string fullPath = accountsFolderPath +
				                  Path.DirectorySeparatorChar +
				                  NEW_ACCOUNTS_FILENAME;
				// Migration path. Copying with overwrite false keeps the old file in place.
				if (! File.Exists (fullPath)) {
					if (File.Exists (accountsFolderPath +
					                 Path.DirectorySeparatorChar +
					                 OLD_ACCOUNTS_FILENAME)) {
						File.Copy (accountsFolderPath +
						           Path.DirectorySeparatorChar +
						           OLD_ACCOUNTS_FILENAME,
						           fullPath,
						           false);
					useBlowfishDecryption = true;
					} else {
						FileStream fs = File.Create (fullPath);
						fs.Close ();
					}
				}

				StreamReader sr = new StreamReader (fullPath);
				try {
					// read one account (8 lines) at a time
					string[] fields = new string
					                  [LINES_PER_ACCOUNT];
					int count = 0;
					string line;
					// Leftover lines that do not fill a whole record are ignored. Example: 17
					// lines give two accounts, and the last line is dropped.
					while ((line = sr.ReadLine ()) != null) {
						fields [count++] = line;
						if (count == LINES_PER_ACCOUNT) {
							accounts.Add (new Account (fields, accountsFolderPath));
							// Each Account copies the strings out of fields, so reusing the array
							// for the next record does not touch accounts already built.
							fields.Initialize ();
							count = 0;
						}
					}
				}
				finally {
					sr.Close ();
				}
			}
		}

		/// <summary>
		/// Adopts the caller's list, for example an edited copy from CloneAccounts, and then writes
		/// it.
		/// </summary>
		public void Write (ArrayList accounts) {
			lock (this) {
				this.accounts = accounts;
				Write ();
			}
		}

		/// <summary>
		/// Overwrites the whole file. Clearing the flag here means later decoding uses the current
		/// codec, which matches how ToString encodes.
		/// </summary>
		public void Write () {

			lock (this) {
				// get full path to accounts file
				string fullPath = accountsFolderPath +
				                  Path.DirectorySeparatorChar +
				                  NEW_ACCOUNTS_FILENAME;

				// open the file for output (write)
				StreamWriter sw = new StreamWriter (fullPath);
				useBlowfishDecryption = false;
				try {
					// iterate the array and output lines
					foreach (Account account in accounts) {
						sw.Write (account.ToString ());
					}
				}
				finally {
					sw.Close ();
				}
			}
		}

		public int GetNumberOfAccounts () {
			int result;
			lock (this) {
				result = accounts.Count;
			}
			return result;
		}

		public Account GetAccountAt (int index) {
			Account result;
			lock (this) {
				result = (Account)accounts[index];
			}
			return result;
		}

		/// <summary>
		/// Monitor locks are re-entrant, so the nested lock in GetAccountAt does not block.
		/// </summary>
		public bool IsImapAccount (int index) {
			bool result;
			lock (this) {
				result = GetAccountAt (index).imap;
			}
			return result;
		}

		/// <summary>
		/// In the older mode, the result stays "" when libMimeExists is false.
		/// </summary>
		public static string DecodePasswordString (string encoded) {
			string result = "";
			if (useBlowfishDecryption) {
				if (Base.libMimeExists) {
					result =
					Wrappers.DecodePasswordString (encoded);
				}
			} else {
				result = Base.codecs.DecodePasswordString (encoded);
			}
			return result;
		}

		public static void FillAccountsBox (ComboBox comboBox) {
			// Locks the same object the manager's methods lock, so the count and the items stay
			// consistent while the box fills.
			lock (Base.accountManager) {
				int count = Base.accountManager.GetNumberOfAccounts ();
				for (int i = 0; i < count; i++) {
					AccountManager.Account account =
						Base.accountManager.GetAccountAt (i);
					comboBox.Items.Add (account.accountName);
				}
			}
		}

		/// <summary>
		/// Shallow copy: a new list holding the same Account objects. Because Accounts are
		/// read-only, edits to the copy reach the manager only through Write(ArrayList).
		/// </summary>
		public ArrayList CloneAccounts () {
			return (ArrayList)accounts.Clone ();
		}

		#endregion
	}
}
