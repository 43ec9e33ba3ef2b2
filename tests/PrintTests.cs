using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> Printing the selected message on the CUPS PDF printer (tests/printer.sh). </summary>
	public class PrintTests
	{
		static readonly string Output = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/PDF";

		static string Run(string program, string arguments)
		{
			Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
			string text = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return text;
		}

		[Fact]
		public void PrintingAMessagePutsItsFieldsAndTextOnPdfPages()
		{
			Program.Start();
			Directory.CreateDirectory(Output);
			foreach (string file in Directory.GetFiles(Output)) File.Delete(file);
			string body = string.Join("\n", Enumerable.Range(1, 80).Select(i => "Line " + i + " of the long message."));
			string path = Program.AddMessage("inbox", Program.Plain("Carol <carol@example.test>", "Printed", body));

			PrintWindow printWindow = new PrintWindow();
			Assert.Equal("A4", printWindow.pageSetupDialog.PageSettings.PaperSize.PaperName);
			printWindow.PrintFile(path);
			Assert.True(Program.WaitFor(() => Directory.GetFiles(Output, "*.pdf").Length == 1));
			string pdf = Directory.GetFiles(Output, "*.pdf")[0];
			Program.WaitFor(() => Run("pdfinfo", "\"" + pdf + "\"").Contains("Pages:"));
			string text = Run("pdftotext", "-layout \"" + pdf + "\" -");
			Assert.Contains("From: Carol <carol@example.test>", text);
			Assert.Contains("Subject: Printed", text);
			Assert.True(text.IndexOf("Date: Mon, 14 Dec 2026") < text.IndexOf("Line 1 of the long message."));
			Assert.Contains("Line 80 of the long message.", text);
			Assert.True(int.Parse(Run("pdfinfo", "\"" + pdf + "\"").Split('\n').First(l => l.StartsWith("Pages:")).Substring(6).Trim()) > 1);
		}

		[Fact]
		public void AMessageWithoutATextPartIsNotPrinted()
		{
			Program.Start();
			string path = Program.AddMessage("inbox", Program.Plain("carol@example.test", "Html", "<p>x</p>").Replace("text/plain", "text/html"));
			new PrintWindow().PrintPreviewFile(path);
			Assert.Equal(new[] { "The email does not appear to contain the requested type of message." }, Program.Notes.Texts);
		}
	}
}
