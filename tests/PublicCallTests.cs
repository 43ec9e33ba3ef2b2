/*
 * Calls the program's classes directly, without windows: the codecs, email parsing and writing,
 * the Maildir and mbox stores, IMAP against the loopback server, unindenting quoted text, and
 * reading bad rules and settings files. Each test calls Program.Start first, which resets the
 * store and removes the config and rules files. Temp writes fixture text into a fresh temp file.
 * RoundTrip passes such a file through an encode and decode pair, so getting the input text back
 * shows that the pair loses nothing.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> The calls the program's classes offer beside the windows. </summary>
	public class PublicCallTests
	{
		static string Temp(string text)
		{
			string path = Base.GetTempFilePath();
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>
		/// The encoder writes from a temp copy of the text into one file, and the decoder writes
		/// from that file into another. The decoded text is returned for comparison.
		/// </summary>
		static string RoundTrip(Action<string, string> encode, Action<string, string> decode, string text)
		{
			string encoded = Base.GetTempFilePath(), decoded = Base.GetTempFilePath();
			encode(Temp(text), encoded);
			decode(encoded, decoded);
			return File.ReadAllText(decoded);
		}

		[Fact]
		public void CodecsEncodeAndDecodeFilesAndPasswords()
		{
			Program.Start();
			// Non-ASCII characters and a 200-character line, so quoted-printable must escape bytes
			// and split the long line. The 78-character limit is checked below.
			string text = "Caf\u00e9 = 10.30 \u20ac\r\n" + new string('x', 200) + "\r\n";
			Assert.Equal(text, RoundTrip(Codecs.EncodeFileBase64, Codecs.DecodeFileBase64, text));
			Assert.Equal(text, RoundTrip(Codecs.EncodeFileQuotedPrintable, Codecs.DecodeFileQuotedPrintable, text));
			string encoded = Base.GetTempFilePath();
			Codecs.EncodeFileQuotedPrintable(Temp(text), encoded);
			Assert.True(File.ReadAllLines(encoded).All(l => l.Length <= 78 && l.All(c => c < 128)));
			// The é comes out as its UTF-8 bytes =C3=A9 and "=" as =3D. The assertion also
			// requires "." to be escaped as =2E.
			Assert.StartsWith("Caf=C3=A9 =3D 10=2E30", File.ReadAllText(encoded));

			// File.Copy stands in for decoding because 7-bit output is the text itself. The
			// newline replacement makes the check hold for either platform newline.
			Assert.Equal("plain words\r\n", RoundTrip(Codecs.EncodeFile7Bit, (a, b) => File.Copy(a, b), "plain words\n").Replace(Environment.NewLine, "\r\n"));
			Assert.Equal("Text is not seven bit compatible.", Assert.Throws<Exception>(() => Codecs.EncodeFile7Bit(Temp("\u00e9"), Base.GetTempFilePath())).Message);
			string euro = Base.GetTempFilePath();
			// The single byte 0x80 is outside seven bits. The 7-bit encoder must refuse it, while
			// quoted-printable writes it as =80.
			File.WriteAllBytes(euro, new byte[] { 0x80 });
			Assert.Throws<Exception>(() => Codecs.EncodeFile7Bit(euro, Base.GetTempFilePath()));
			Codecs.EncodeFileQuotedPrintable(euro, encoded);
			Assert.Equal("=80", File.ReadAllText(encoded));

			Assert.NotEqual("door", Base.codecs.EncodePasswordString("door"));
			// A separate Codecs instance decodes what Base.codecs encoded, so whatever they need
			// in common is not held in one instance. The rijndael.dat file is expected in the base
			// folder.
			Assert.Equal("door", new Codecs().DecodePasswordString(Base.codecs.EncodePasswordString("door")));
			Assert.Equal(text, RoundTrip(Base.codecs.EncryptFile, new Codecs().DecryptFile, text));
			Assert.True(File.Exists(Base.basePath + "/rijndael.dat"));
			// Decoding must still work when the current directory is not the base folder. The
			// finally block restores it because Program.Start set it and later tests in the
			// process run from there.
			Directory.SetCurrentDirectory(Path.GetTempPath());
			try { Assert.Equal("door", new Codecs().DecodePasswordString(Base.codecs.EncodePasswordString("door"))); }
			finally { Directory.SetCurrentDirectory(Base.basePath); }
		}

		[Fact]
		public void EmailsAreParsedSearchedBuiltAndWritten()
		{
			Program.Start();
			string body = Temp("Hello\r\n");
			// A quoted-printable text message. Adding an attachment makes the written and reparsed
			// email multipart, with two parts.
			Email email = new Email(new[] { new Header.Field("From", "Carol <carol@example.test>"), new Header.Field("Subject", "Parts"),
				new Header.Field("Content-Type", "text/plain"), new Header.Field("Content-Transfer-Encoding", "quoted-printable") }, body);
			email.AddAttachment(Email.CreateAttachment(Temp("attached")));
			string written = Base.GetTempFilePath();
			email.Write(written);

			Email parsed = new Email(written);
			Assert.IsType<MultiPartBody>(parsed.EmailBody);
			Assert.Equal(2, parsed.GetAllParts().Length);
			Assert.Equal("Hello", File.ReadAllText(parsed.FindFirstMessage("text/plain").DecodeToFile()).Trim());
			// The attachment is the only part encoded as base64.
			Assert.Equal("base64", parsed.SearchByField("Content-Transfer-Encoding", "base64").Single().EmailHeader.GetFieldValue("Content-Transfer-Encoding"));
			Assert.Equal("attached", File.ReadAllText(parsed.SearchByFieldAttribute("Content-Disposition", "attachment").Single().DecodeToFile()));
			Assert.Equal(1, parsed.GetAttachmentCount());
			Assert.Equal("Parts", Header.GetFieldValue(written, "subject"));
			// Header fields without a space after the colon and a field with an empty value. The
			// body "xaaab" holds a partial match "aa" that fails before the real match of "aab"
			// begins.
			string tight = Temp("Subject:Tight\r\nX-Empty:\r\n\r\nxaaab\r\n");
			Assert.Equal("Tight", Header.GetFieldValue(tight, "Subject"));
			Assert.Equal("", Header.GetFieldValue(tight, "X-Empty"));
			Assert.Equal(1, Email.Search(tight, "aab"));

			Assert.Equal("bob@example.test,carol@example.test", Email.GetEmailAddresses("Bob <bob@example.test>, carol@example.test|Bob, Carol"));
			Assert.True(Email.IsAddressLineValid("Bob <bob@example.test>, carol@example.test"));
			// "carol" has no @, so the whole line is invalid.
			Assert.False(Email.IsAddressLineValid("bob@example.test, carol"));

			Email.PrependText(written, "X-DMMark: TRUE");
			Assert.Equal("TRUE", Header.GetFieldValue(written, "X-DMMark"));
			// Returns true while the field is present and false once it has been removed.
			Assert.True(Email.StripSingleLineField(written, "X-DMMark", false));
			Assert.False(Email.StripSingleLineField(written, "X-DMMark", false));
			Assert.Null(Header.GetFieldValue(written, "X-DMMark"));
		}

		[Fact]
		public void MailDirManagerListsFilesDataAndFolderIds()
		{
			Program.Start();
			Program.AddMessage("inbox", Program.Plain("carol@example.test", "One", "x"));
			Program.AddMessage("inbox", Program.Plain("dave@example.test", "Two", "x"));
			MailDirManager manager = (MailDirManager)Base.mailDirManager;
			string inbox = Program.Folder("inbox");
			// One line per message in the order they were added: From, To, Subject, Date and 0,
			// separated by tabs.
			Assert.Equal("carol@example.test\tbob@example.test\tOne\tMon, 14 Dec 2026 10:00:00 +0000\t0\n" +
				"dave@example.test\tbob@example.test\tTwo\tMon, 14 Dec 2026 10:00:00 +0000\t0\n", manager.GetFileList(inbox));
			DataTable data = manager.GetFileData(inbox, new[] { "Subject", "X-DM-UID", "size" });
			// Sorted, so the test does not rely on the order of the rows.
			Assert.Equal(new[] { "1", "2" }, data.Rows.Cast<DataRow>().Select(r => (string)r["X-DM-UID"]).OrderBy(s => s));
			Assert.Equal(new FileInfo(inbox + "/mm1.eml").Length.ToString(), data.Select("[X-DM-UID] = '1'")[0]["size"]);
			int index = ((System.Windows.Forms.TreeNode[])manager.GetFolderTree()).ToList().FindIndex(n => n.Text == "inbox");
			// Expected id is "2" followed by the inbox's position in the folder tree, e.g.
			// position 0 gives 20.
			Assert.Equal(int.Parse("2" + index), manager.GetFolderId(inbox));
			Assert.Equal(-1, manager.GetFolderId(Program.Folder("nowhere")));
			// A file whose name has no number after "mm". HighestIndexInFolder must still return
			// 2, and WithinAMinute fails the test if the call hangs.
			File.WriteAllText(inbox + "/mmold.eml", "x");
			Program.WithinAMinute(() => Assert.Equal(2, manager.HighestIndexInFolder(inbox)));
		}

		[Fact]
		public void ImapListsSelectsAndExpunges()
		{
			Program.Start();
			Server.Clear("alice");
			Server.Drop("alice", Program.Plain("carol@example.test", "Kept", "x"));
			Server.Drop("alice", Program.Plain("carol@example.test", "Gone", "x"));
			Imap imap = new Imap(new StatusWindow(null));
			Assert.True(imap.Connect("localhost"));
			// Login is expected to return the message count of INBOX, here 2.
			Assert.Equal(2, imap.Login("alice@example.test", "secret"));
			Assert.Contains("INBOX", imap.GetFolderNames());
			imap.DeleteMessage(2);
			Assert.True(imap.Expunge());
			// After deleting message 2 and expunging, reselecting INBOX shows one message. The
			// server file that remains must be "Kept".
			Assert.Equal(1, imap.SelectFolder("INBOX"));
			imap.Logout();
			Assert.Contains("Subject: Kept", File.ReadAllText(Server.Messages("alice").Single()));
		}

		[Fact]
		public void UnindentFileTakesTheQuoteMarksOff()
		{
			Program.Start();
			// Quote marks nested with spaces and without, and one line with none.
			string path = Temp("> > first\n>second\nthird\n");
			MessageManager.UnindentFile(path);
			Assert.Equal(new[] { "first", "second", "third" }, File.ReadAllLines(path));
		}

		[Fact]
		public void RulesAndSettingsFilesThatCannotBeReadAreHandled()
		{
			Program.Start();
			File.WriteAllText(Base.basePath + "/rules.txt", "Subject only\r\n");
			// A rules line without tabs. Activator wraps the constructor's exception, so the test
			// checks its InnerException.
			Exception error = Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(typeof(Base).Assembly.GetType("MailClient.Rules"), true));
			Assert.Equal("Rule reading error.", error.InnerException.ToString());
			File.WriteAllText(Base.basePath + "/rules.txt", "Subject\tSpam\tDeleteFile\t0\r\n");
			new ReceiveMailWindow();
			string spam = Program.AddMessage("inbox", Program.Plain("carol@example.test", "Spam", "x"));
			Type rulesType = typeof(Base).Assembly.GetType("MailClient.Rules");
			// Rules is created and applied through reflection. The matching Subject rule deletes
			// the stored file.
			rulesType.GetMethod("Apply").Invoke(Activator.CreateInstance(rulesType, true), new object[] { spam });
			Assert.False(File.Exists(spam));

			// config.dat holds a serialized list that is not a settings object. Config.Read then
			// gives settings with quoted-printable on and an empty password.
			using (FileStream file = File.Create(Base.basePath + "/config.dat"))
				new BinaryFormatter().Serialize(file, new System.Collections.ArrayList { "foreign" });
			Config config = Config.Read();
			Assert.True(config.useQuotedPrintable);
			Assert.Equal("", config.password);
		}

		[Fact]
		public void MailBoxManagerKeepsAFolderAsOneMailboxFile()
		{
			Program.Start();
			MailBoxManager mailBox = new MailBoxManager(Base.mailDirPath);
			string folder = Program.Folder("archive");
			mailBox.AddFolder(folder);
			foreach (string who in new[] { "carol", "dave", "erin" })
				Assert.True(mailBox.AddFile(folder, Temp(Program.Plain(who + "@example.test", "From " + who, "From the start\nline").Replace("\n", "\r\n"))));
			Assert.Equal(3, mailBox.CountFiles(folder));
			Assert.Contains(">From the start", File.ReadAllText(folder + ".mbx"));

			// An item is chosen by its separator line of sender address and date.
			mailBox.DeleteItem(folder, "From dave@example.test Mon, 14 Dec 2026 10:00:00 +0000");
			Assert.Equal(2, mailBox.CountFiles(folder));
			mailBox.DeleteItem(folder, "From erin@example.test Mon, 14 Dec 2026 10:00:00 +0000");
			string left = File.ReadAllText(folder + ".mbx");
			Assert.Equal(1, mailBox.CountFiles(folder));
			Assert.Contains("carol", left);
			Assert.DoesNotContain("dave", left);
			Assert.DoesNotContain("erin", left);
			// A key that matches nothing must return within a minute and leave the file unchanged.
			Program.WithinAMinute(() => mailBox.DeleteItem(folder, "From nobody@example.test"));
			Assert.Equal(left, File.ReadAllText(folder + ".mbx"));

			mailBox.DeleteFolder(folder);
			Assert.False(File.Exists(folder + ".mbx"));
		}
	}
}
