/*
 * Tests compose mail in SendMailWindow by setting its controls through Program.Get and invoking
 * its private click handlers through Program.Call. They then check what reached bob's mailbox on
 * the server, what is left in the outbox, sent items and drafts folders, and which notes the user
 * was shown. Each test calls Start first, so bob's mailbox begins empty and the account uses the
 * password "secret". WaitForBobsMail waits for a given number of deliveries and then closes the
 * open forms.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> Composing in SendMailWindow and sending through Postfix on loopback to bob. </summary>
	public class SendTests
	{
		/// <summary>
		/// Only the subject and body boxes are filled here, so the account and attachments keep the
		/// window's defaults; nothing is sent until a handler is called.
		/// </summary>
		static SendMailWindow Compose(string to, string subject, string body)
		{
			SendMailWindow window = new SendMailWindow(to, (int)MailType.Undefined);
			Program.Get<TextBox>(window, "subjectText").Text = subject;
			Program.Get<RichTextBox>(window, "messageText").Text = body;
			return window;
		}

		/// <summary>
		/// Bob's mailbox is cleared after Program.Start, so the delivery counts in WaitForBobsMail
		/// start from zero; the returned window is used only by the outbox-list test.
		/// </summary>
		static ReceiveMailWindow Start()
		{
			Program.Start();
			Server.Clear("bob");
			Program.UseAccount(false, false, "secret");
			return new ReceiveMailWindow();
		}

		static Email WaitForBobsMail(int count)
		{
			Assert.True(Program.WaitFor(() => Server.Messages("bob").Length == count));
			// Waiting for "Done." lets the sending step finish before CloseForms runs; only the
			// count wait above is asserted.
			Program.WaitFor(() => Program.StatusText().Contains("Done."));
			Program.CloseForms();
			// File names are sorted and the last one is parsed, so with one delivery this is
			// simply bob's only message.
			return new Email(Server.Messages("bob").OrderBy(f => f).Last());
		}

		[Fact]
		public void SendNowDeliversAQuotedPrintableBodyAndABinaryAttachment()
		{
			Start();
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// The send runs under en-US culture and the previous culture is put back once
			// SendNowClick returns; the Date check below expects hh:mm:ss followed by a signed
			// four-digit offset.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
			string attachment = Base.basePath + "/data.bin";
			// Each value is i*7 cut to a byte, for example i=37 gives 259, stored as 3, so the 600
			// bytes mix control and high bytes that must come back exactly.
			byte[] bytes = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(attachment, bytes);
			// The accented letters force quoted-printable, and the line holding only "." would end
			// an SMTP message body if it were not escaped; both must survive the round trip.
			SendMailWindow window = Compose("Bob <bob@example.test>", "Menu", "Caf\u00e9 at 10.30\n.\nS\u00fc\u00df");
			Program.Get<ListBox>(window, "attachmentList").Items.Add(attachment);
			Program.Call(window, "SendNowClick");
			System.Threading.Thread.CurrentThread.CurrentCulture = culture;

			Email email = WaitForBobsMail(1);
			Assert.Equal("Menu", email.EmailHeader.GetFieldValue("Subject"));
			Assert.Matches(@" \d\d:\d\d:\d\d [+-]\d{4}$", email.EmailHeader.GetFieldValue("Date"));
			Email text = email.FindFirstMessage("text/plain");
			Assert.Equal("quoted-printable", text.EmailHeader.GetFieldValue("Content-Transfer-Encoding"));
			// Each \n in the composed body comes back as \r\n, and TrimEnd drops whitespace added
			// after the last line.
			Assert.Equal("Caf\u00e9 at 10.30\r\n.\r\nS\u00fc\u00df", File.ReadAllText(text.DecodeToFile()).TrimEnd());
			Email[] attachments = email.SearchByFieldAttribute("Content-Disposition", "attachment");
			Assert.Equal(bytes, File.ReadAllBytes(attachments[0].DecodeToFile()));
			string sent = File.ReadAllText(Program.Folder("sent items") + "/mm1.eml");
			Assert.DoesNotContain("X-DM", sent);
		}

		[Fact]
		public void SevenBitSendsAsciiAsSevenBitAndRefusesOtherLetters()
		{
			Start();
			// With quoted-printable off, the accented body is refused with a note, and
			// WaitForBobsMail(1) then shows that only the ASCII message was delivered, sent as
			// 7bit.
			Base.config.useQuotedPrintable = false;
			Program.Call(Compose("bob@example.test", "Accented", "R\u00e9sum\u00e9"), "SendNowClick");
			Assert.Contains("Text is not seven bit compatible.", Program.Notes.Texts);
			Program.Call(Compose("bob@example.test", "Plain", "Plain text."), "SendNowClick");
			Email email = WaitForBobsMail(1);
			Assert.Equal("Plain", email.EmailHeader.GetFieldValue("Subject"));
			Assert.Equal("7bit", email.EmailHeader.GetFieldValue("Content-Transfer-Encoding"));
		}

		[Fact]
		public void AnInvalidToLineIsRefusedAndNothingIsQueued()
		{
			Start();
			// The To line has no @, so exactly one note must appear and the outbox must stay
			// empty.
			Program.Call(Compose("bob at example", "Bad", "x"), "SendLaterClick");
			Assert.Single(Program.Notes.Texts);
			Assert.Equal(0, Base.mailDirManager.CountFiles(Program.Folder("outbox")));
		}

		[Fact]
		public void SendQueuedSendsWhatItCanAndKeepsWhatFailed()
		{
			Start();
			string[] lines = File.ReadAllLines(Base.basePath + "/account_data.cfg");
			lines[1] = "nowhere.invalid";
			// The original lines are read before the write begins, so the file ends up holding two
			// accounts: first the copy whose second line is an unreachable .invalid host, then the
			// untouched original.
			File.WriteAllLines(Base.basePath + "/account_data.cfg", lines.Concat(File.ReadAllLines(Base.basePath + "/account_data.cfg")));
			Base.accountManager = new AccountManager(Base.basePath);
			SendMailWindow unreachable = Compose("bob@example.test", "Stuck", "x");
			// Index 0 selects the unreachable account, which relies on the accounts box listing
			// accounts in file order.
			Program.Get<ComboBox>(unreachable, "accountsBox").SelectedIndex = 0;
			Program.Call(unreachable, "SendLaterClick");
			foreach (string subject in new[] { "Queued one", "Queued two" })
			{
				SendMailWindow window = Compose("bob@example.test", subject, "x");
				Program.Get<ComboBox>(window, "accountsBox").SelectedIndex = 1;
				Program.Call(window, "SendLaterClick");
			}
			Assert.Equal(3, Base.mailDirManager.CountFiles(Program.Folder("outbox")));

			new Uploader(null, true).Run();
			Program.CloseForms();
			Assert.True(Program.WaitFor(() => Server.Messages("bob").Length == 2));
			Assert.Equal(1, Base.mailDirManager.CountFiles(Program.Folder("outbox")));
			// The failed message keeps its outbox file mm1.eml while the two messages sent through
			// account 1 are removed.
			Assert.Contains("Subject: Stuck", File.ReadAllText(Program.Folder("outbox") + "/mm1.eml"));
		}

		[Fact]
		public void AQueuedMessageThatFailedIsSentOnceTheAccountIsRightAndTheSentRowsLeaveTheOutboxList()
		{
			ReceiveMailWindow main = Start();
			// The main window shows the outbox, so its list view can be checked as messages are
			// queued and removed.
			Program.Call(main, "ShowFolder", Program.Folder("outbox"));
			ListView outbox = Program.Get<ListView>(main, "messageList");
			Program.UseAccount(false, false, "wrong");
			foreach (string subject in new[] { "Queued one", "Queued two" })
				Program.Call(Compose("bob@example.test", subject, "x"), "SendLaterClick");
			new Uploader(null, true).Run();
			// With the wrong password the upload stops with an authentication status, and both
			// rows stay listed.
			Assert.Contains("authentication failed", Program.StatusText());
			Program.CloseForms();
			Assert.Equal(2, outbox.Items.Count);

			Program.UseAccount(false, false, "secret");
			new Uploader(null, true).Run();
			Program.CloseForms();
			Assert.True(Program.WaitFor(() => Server.Messages("bob").Length == 2));
			Assert.Equal(0, Base.mailDirManager.CountFiles(Program.Folder("outbox")));
			Assert.Empty(outbox.Items);
		}

		[Fact]
		public void SaveDraftPutsTheMessageInDrafts()
		{
			Start();
			// An empty To line is accepted for a draft, which becomes the first file in drafts.
			Program.Call(Compose("", "Unfinished", "Later."), "SaveDraftClick");
			Assert.Contains("Subject: Unfinished", File.ReadAllText(Program.Folder("drafts") + "/mm1.eml"));
		}

		[Fact]
		public void AReplyGoesToTheSenderWithTheReplyLineAndTheQuotedText()
		{
			Start();
			string original = Program.AddMessage("inbox", Program.Plain("Carol <carol@example.test>", "Lunch", "Noon?\nOr one?"));
			SendMailWindow window = new SendMailWindow(original, (int)MailType.Reply);
			Assert.Equal("Carol <carol@example.test>", Program.Get<TextBox>(window, "toText").Text);
			Assert.Equal("Re: Lunch", Program.Get<TextBox>(window, "subjectText").Text);
			string body = Program.Get<RichTextBox>(window, "messageText").Text;
			// Removing \r makes the check hold whichever line ends the body uses; each original
			// line appears prefixed with "> ".
			Assert.StartsWith("On Mon, 14 Dec 2026 10:00:00 +0000, Carol <carol@example.test> wrote:\n> Noon?\n> Or one?", body.Replace("\r", ""));
			// The dollar signs in the quoted display name must appear unchanged in the reply line.
			string deal = Program.AddMessage("inbox", Program.Plain("\"Save $5 or $10\" <deals@example.test>", "Deal", "x"));
			Assert.StartsWith("On Mon, 14 Dec 2026 10:00:00 +0000, \"Save $5 or $10\" <deals@example.test> wrote:",
				Program.Get<RichTextBox>(new SendMailWindow(deal, (int)MailType.Reply), "messageText").Text);

			// The reply is redirected to bob so its delivery can be checked, and it keeps the "Re:
			// Lunch" subject.
			Program.Get<TextBox>(window, "toText").Text = "bob@example.test";
			Program.Call(window, "SendNowClick");
			Assert.Equal("Re: Lunch", WaitForBobsMail(1).EmailHeader.GetFieldValue("Subject"));
		}
	}
}
