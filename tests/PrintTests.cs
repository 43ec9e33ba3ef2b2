/*
 * Prints a stored message through PrintWindow to a PDF printer that writes into the user's PDF
 * folder, then reads each PDF back with pdfinfo and pdftotext. StartPrinting resets the program,
 * empties that folder and stores one plain message. WaitForPdf waits until the folder holds the
 * expected total of PDFs and returns the newest one. The tests check header fields, line order,
 * line spacing within each page, and that print and preview runs alternate correctly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> Printing the selected message on the CUPS PDF printer (tests/printer.sh). </summary>
	public class PrintTests
	{
		/// <summary>
		/// Output folder of the PDF printer. StartPrinting empties it, so the totals passed to
		/// WaitForPdf count from zero.
		/// </summary>
		static readonly string Output = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/PDF";

		/// <summary>
		/// Reads all of standard output before WaitForExit, so a tool with a lot of output cannot
		/// block on a full pipe while the test waits for it to exit.
		/// </summary>
		static string Run(string program, string arguments)
		{
			Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
			string text = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return text;
		}

		/// <summary>
		/// Program.Start comes first because it resets the maildir that AddMessage writes into.
		/// Returns the path of the stored message file.
		/// </summary>
		static string StartPrinting(string body)
		{
			Program.Start();
			Directory.CreateDirectory(Output);
			foreach (string file in Directory.GetFiles(Output)) File.Delete(file);
			return Program.AddMessage("inbox", Program.Plain("Carol <carol@example.test>", "Printed", body));
		}

		/// <summary>
		/// The count is the total expected so far, not the new ones. The second wait, whose result
		/// is not asserted, retries until pdfinfo reports pages, meaning the file can be read.
		/// </summary>
		static string WaitForPdf(int count)
		{
			Assert.True(Program.WaitFor(() => Directory.GetFiles(Output, "*.pdf").Length == count));
			string pdf = Directory.GetFiles(Output, "*.pdf").OrderBy(File.GetLastWriteTime).Last();
			Program.WaitFor(() => Run("pdfinfo", "\"" + pdf + "\"").Contains("Pages:"));
			return pdf;
		}

		[Fact]
		public void PrintingAMessagePutsItsFieldsAndEveryLineOnceOnPdfPagesOfEqualLineSpacing()
		{
			// 120 body lines, enough to fill more than two pages (asserted below).
			string path = StartPrinting(string.Join("\n", Enumerable.Range(1, 120).Select(i => "Line " + i + " of the long message.")));
			PrintWindow printWindow = new PrintWindow();
			Assert.Equal("A4", printWindow.pageSetupDialog.PageSettings.PaperSize.PaperName);
			printWindow.PrintFile(path);
			string pdf = WaitForPdf(1);
			string text = Run("pdftotext", "-layout \"" + pdf + "\" -");
			Assert.Contains("From: Carol <carol@example.test>", text);
			Assert.Contains("Subject: Printed", text);
			Assert.True(text.IndexOf("Date: Mon, 14 Dec 2026") < text.IndexOf("Line 1 of the long message."));
			// The line numbers must come out exactly as 1 to 120 in order, so no line is lost or
			// repeated at a page break.
			Assert.Equal(Enumerable.Range(1, 120), Regex.Matches(text, @"Line (\d+) of the long message\.").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));

			// The -bbox output has one "<page " element per page. Splitting on it and skipping the
			// text before the first page leaves one chunk per page.
			string[] pages = Run("pdftotext", "-bbox \"" + pdf + "\" -").Split(new[] { "<page " }, StringSplitOptions.None).Skip(1).ToArray();
			Assert.True(pages.Length > 2);
			double[] spacings = pages.SelectMany(page =>
			{
				// yMin of every word "Line", which starts each body line. Differences are taken
				// only inside a page, e.g. 100.0 and 112.5 give 12.5, so the gap across a page
				// break is never counted.
				double[] y = Regex.Matches(page, "yMin=\"([0-9.]+)\"[^>]*>Line<").Cast<Match>().Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
				return y.Skip(1).Select((next, i) => next - y[i]);
			}).ToArray();
			// Every gap must be within 0.1 of the first gap.
			Assert.All(spacings, spacing => Assert.InRange(spacing, spacings[0] - 0.1, spacings[0] + 0.1));
		}

		[Fact]
		public void PrintAndPrintPreviewEachDoTheirOwnJobInAnyOrder()
		{
			string path = StartPrinting("Short text.");
			PrintWindow printWindow = new PrintWindow();
			PrintDocument document = Program.Get<PrintDocument>(printWindow, "printDocument");
			List<bool> previews = new List<bool>();
			// Records for each run whether it was a preview.
			document.EndPrint += delegate { previews.Add(document.PrintController.IsPreview); };
			for (int i = 1; i <= 2; i++)
			{
				printWindow.PrintPreviewFile(path);
				// Each round adds a preview and then a print, so after the i-th preview the count
				// is 2i-1, e.g. 3 in round two.
				Assert.True(Program.WaitFor(() => previews.Count == 2 * i - 1));
				Program.Get<PrintPreviewDialog>(printWindow, "printPreviewDialog").Close();
				printWindow.PrintFile(path);
				// The folder is not emptied between rounds, so round i expects i PDFs in total.
				Assert.Contains("Short text.", Run("pdftotext", "\"" + WaitForPdf(i) + "\" -"));
			}
			Assert.Equal(new[] { true, false, true, false }, previews);
		}

		[Fact]
		public void AMessageWithoutATextPartIsNotPrinted()
		{
			Program.Start();
			// Changing the content type to text/html leaves the message without a text part.
			string path = Program.AddMessage("inbox", Program.Plain("carol@example.test", "Html", "<p>x</p>").Replace("text/plain", "text/html"));
			new PrintWindow().PrintPreviewFile(path);
			Assert.Equal(new[] { "The email does not appear to contain the requested type of message." }, Program.Notes.Texts);
		}
	}
}
