using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MailClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailClient.Tests
{
	/// <summary> Collects what the program says to the user instead of showing message boxes. </summary>
	public class Notes : UserMessageListener
	{
		public List<string> Texts = new List<string>();
		public object Message(string text) { lock (Texts) Texts.Add(text); return DialogResult.OK; }
		public object Message(string text, string caption) { return Message(text); }
		public object Message(string text, string caption, object options) { return Message(text); }
	}

	/// <summary> The Maildir folders of the users of the loopback mail servers (tests/mailservers.sh). </summary>
	public static class Server
	{
		public static string Maildir(string user) { return "/var/mail/vhosts/" + user + "@example.test/"; }

		public static void Clear(string user)
		{
			foreach (string folder in new[] { "new", "cur" })
				foreach (string file in Directory.GetFiles(Maildir(user) + folder)) File.Delete(file);
		}

		public static void Drop(string user, string text)
		{
			File.WriteAllText(Maildir(user) + "new/" + DateTime.Now.Ticks + ".eml", text.Replace("\n", "\r\n"));
		}

		public static string[] Messages(string user)
		{
			List<string> files = new List<string>(Directory.GetFiles(Maildir(user) + "new"));
			files.AddRange(Directory.GetFiles(Maildir(user) + "cur"));
			return files.ToArray();
		}
	}

	/// <summary>
	/// Starts the program's parts as Base.Main joins them, in a folder of its own that stands
	/// for the folder of the executable.
	/// </summary>
	public static class Program
	{
		public static readonly string BasePath = Path.Combine(Path.GetTempPath(), "mailclient-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
		public static Notes Notes = new Notes();
		static bool started;

		public static void Start()
		{
			if (!started)
			{
				string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
				Directory.CreateDirectory(BasePath + "/resources");
				foreach (string file in Directory.GetFiles(exeFolder + "/resources"))
					File.Copy(file, BasePath + "/resources/" + Path.GetFileName(file), true);
				File.Copy(exeFolder + "/reply.txt", BasePath + "/reply.txt", true);
				Directory.SetCurrentDirectory(BasePath);
				Base.basePath = BasePath;
				Base.tempDirPath = BasePath + @"\temp";
				Base.mailDirPath = BasePath + @"\maildir";
				Base.MessageNotification = Notes;
				started = true;
			}
			if (Directory.Exists(BasePath + "/maildir")) Directory.Delete(BasePath + "/maildir", true);
			foreach (string file in new[] { "account_data.cfg", "accountdata.cfg", "config.dat", "rules.txt", "address_book.dat", "addressbook.dat", "ab.dat", Base.LIBMIME_FILENAME })
				File.Delete(BasePath + "/" + file);
			Notes.Texts.Clear();
			Base.startInTempDir = false;
			Base.mailTo = "";
			ReceiveMailWindow.currentFolderPath = null;
			typeof(Base).Assembly.GetType("MailClient.FormStarter").GetField("mainWindow").SetValue(null, null);
			new Base().Initialise();
			Base.icon = Base.LoadIconFromFile("dm.ico");
			ReceiveMailWindow.AddImageToImageList(Base.folderImageList, "tree.bmp");
		}

		public static string Folder(string name) { return Base.mailDirPath + "\\" + name; }

		/// <summary> Writes a message file into the folder as the mail store does, and returns its path. </summary>
		public static string AddMessage(string folder, string text)
		{
			string temp = Base.GetTempFilePath();
			File.WriteAllText(temp, text.Replace("\n", "\r\n"));
			Base.mailDirManager.AddFile(Folder(folder), temp);
			return Folder(folder) + "/mm" + ((MailDirManager)Base.mailDirManager).HighestIndexInFolder(Folder(folder)) + ".eml";
		}

		public static string Plain(string from, string subject, string body)
		{
			return "From: " + from + "\nTo: bob@example.test\nSubject: " + subject + "\nDate: Mon, 14 Dec 2026 10:00:00 +0000\nContent-Type: text/plain\n\n" + body + "\n";
		}

		/// <summary> Writes one account for alice on this machine's servers and reads the account file as the program does. </summary>
		public static void UseAccount(bool imap, bool deleteMailFromServer, string password)
		{
			int flags = (deleteMailFromServer ? AccountManager.Account.DMFS_MASK : 0) | (imap ? AccountManager.Account.IMAP_MASK : 0);
			File.WriteAllText(Base.basePath + "/account_data.cfg", string.Join("\r\n", new[] { "alice", "localhost", "alice@example.test",
				"localhost", "alice@example.test", Base.codecs.EncodePasswordString(password), "", flags.ToString() }) + "\r\n");
			Base.accountManager = new AccountManager(Base.basePath);
		}

		/// <summary> The text of the status window that a communicator opened through FormStarter. </summary>
		public static string StatusText()
		{
			foreach (Form form in Base.forms.ToArray())
				if (form is StatusWindow)
					return (string)form.Invoke(new Func<string>(() => Get<RichTextBox>(form, "statusMessage").Text));
			return "";
		}

		/// <summary> The To line of the compose window that FormStarter opened. </summary>
		public static string ComposeTo()
		{
			Form compose = (Form)Base.forms[0];
			return (string)compose.Invoke(new Func<string>(() => Get<TextBox>(compose, "toText").Text));
		}

		/// <summary> Closes the windows that FormStarter opened. </summary>
		public static void CloseForms()
		{
			foreach (Form form in Base.forms.ToArray())
				form.Invoke(new MethodInvoker(form.Close));
			for (int i = 0; i < 100 && Base.forms.Count > 0; i++) Thread.Sleep(100);
		}

		/// <summary>
		/// Runs the body on a window thread of its own, and fails when that thread has not ended
		/// within a minute, as when a window hangs in Mono's X11 driver.
		/// </summary>
		public static void WithinAMinute(ThreadStart body)
		{
			Exception error = null;
			Thread thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			Assert.True(thread.Join(60000), "The window thread hung.");
			if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary> Types the text into the next InputBox that this thread shows, and presses OK. </summary>
		public static void Answer(string text)
		{
			EventHandler idle = null;
			idle = delegate
			{
				Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is InputBox);
				if (box == null) return;
				Application.Idle -= idle;
				Get<TextBox>(box, "text").Text = text;
				Call(box, "OkClick");
			};
			Application.Idle += idle;
		}

		/// <summary>
		/// Waits up to 30 s for the condition. The test thread owns the main window, so it handles
		/// the messages that other threads send there meanwhile, as the program's main thread does.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 300 && !condition(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(100);
			}
			return condition();
		}

		public static T Get<T>(object owner, string field)
		{
			return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		public static void Call(object owner, string method, params object[] args)
		{
			MethodInfo m = owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
			m.Invoke(owner, args.Length == 0 && m.GetParameters().Length == 2 ? new object[] { owner, EventArgs.Empty } : args);
		}
	}
}
