/*
 * Invokes Base's private static ProcessCommandLine by reflection, then builds ReceiveMailWindow,
 * which acts on what the command line left for it.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> The command line as Base.Main hands it on before the main window opens. </summary>
	public class CommandLineTests
	{
		static void ProcessCommandLine(params string[] args)
		{
			typeof(Base).GetMethod("ProcessCommandLine", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		}

		[Fact]
		public void MailtoOpensComposeWithToFilled()
		{
			Program.Start();
			// The mailto: prefix is dropped, and the rest becomes the compose To line.
			ProcessCommandLine("mailto:bob@example.test");
			new ReceiveMailWindow();
			Assert.Equal("bob@example.test", Program.ComposeTo());
			Program.CloseForms();
		}

		[Fact]
		public void AMessageFileOpensInTheTempFolderView()
		{
			Program.Start();
			string file = Base.basePath + "/saved message.eml";
			File.WriteAllText(file, Program.Plain("carol@example.test", "Saved", "x"));
			// A path split at its space into two arguments is joined again, and the file is listed
			// in the temp folder view.
			ProcessCommandLine(Base.basePath + "/saved", "message.eml");
			ListView list = Program.Get<ListView>(new ReceiveMailWindow(), "messageList");
			Assert.Equal(Base.tempDirPath, ReceiveMailWindow.currentFolderPath);
			Assert.Equal("Saved", list.Items[0].SubItems[2].Text);
		}

		[Fact]
		public void AMissingFileIsReported()
		{
			Program.Start();
			// A missing file gives exactly one note.
			ProcessCommandLine("/nowhere/mail.eml");
			Assert.Equal(new[] { "Could not open command line file: /nowhere/mail.eml" }, Program.Notes.Texts);
		}
	}
}
