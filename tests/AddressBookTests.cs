/*
 * Opens AddressBookWindow on a plain form or on a compose window and edits entries through its
 * private handlers and AddressBookEditor. It then checks the file the window writes, the takeover
 * of the old file name, and the import of a BinaryFormatter file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;

namespace MailClient.Tests
{
	/// <summary> The address book window, its editor, its encrypted file and its imports. </summary>
	public class AddressBookTests
	{
		/// <summary>
		/// Shows the window and returns its list, so the tests can select items in it directly.
		/// </summary>
		static AddressBookWindow Open(Form from, out ListView list)
		{
			AddressBookWindow window = new AddressBookWindow(from);
			window.Show();
			list = Program.Get<ListView>(window, "addressList");
			return window;
		}

		static void AddEntry(AddressBookWindow window, ListView list, string name, string address)
		{
			Program.Call(window, "AddNewClick");
			// AddNewClick appends a placeholder entry. The editor opens on that last item, and its
			// name box starts as "none".
			AddressBookEditor editor = new AddressBookEditor(window, list.Items[list.Items.Count - 1]);
			TextBox[] boxes = Program.Get<TextBox[]>(editor, "textBoxes");
			Assert.Equal("none", boxes[0].Text);
			boxes[0].Text = name;
			boxes[1].Text = address;
			Program.Call(editor, "OKClick");
		}

		[Fact]
		public void EntriesAreAddedEditedRemovedAndSavedEncrypted()
		{
			Program.Start();
			ListView list;
			AddressBookWindow window = Open(new Form(), out list);
			AddEntry(window, list, "Bob", "bob@example.test");
			AddEntry(window, list, "Carol", "carol@example.test");
			AddEntry(window, list, "Dave", "dave@example.test");
			list.Focus();
			// Index 2 is Dave, so Bob and Carol remain. The saved file must not hold an address as
			// plain text.
			list.Items[2].Selected = true;
			Program.Call(window, "RemoveClick");
			Program.Call(window, "OKClick");
			Assert.DoesNotContain("carol", File.ReadAllText(Base.basePath + "/address_book.dat"));

			Open(new Form(), out list);
			Assert.Equal(new[] { "Bob", "Carol" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Equal("carol@example.test", list.Items[1].SubItems[1].Text);
		}

		[Fact]
		public void SendToOpensComposeAndFromComposeOKFillsTo()
		{
			Program.Start();
			ListView list;
			AddressBookWindow window = Open(new Form(), out list);
			AddEntry(window, list, "Bob", "bob@example.test");
			list.Items[0].Selected = true;
			// SendTo opens a compose window holding the selected address. Closing that window
			// leaves the address book open for OK, which also saves the entry for the second half
			// of the test.
			Program.Call(window, "SendToClick");
			Assert.Equal("bob@example.test", Program.ComposeTo());
			Program.CloseForms();
			Program.Call(window, "OKClick");

			SendMailWindow own = new SendMailWindow("", (int)MailType.Undefined);
			window = Open(own, out list);
			list.Items[0].Selected = true;
			// With a compose window as owner, OK fills that window's To line.
			Program.Call(window, "OKClick");
			Assert.Equal("bob@example.test", Program.Get<TextBox>(own, "toText").Text);
		}

		[Fact]
		public void AnOldAddressBookFileIsTakenOver()
		{
			Program.Start();
			ListViewItem entry = new ListViewItem(new[] { "Bob", "bob@example.test" });
			AddressBookWindow.Serialize(new[] { entry }, AddressBookWindow.CreateColumnHeaders());
			// Serialize writes under the current file name. Renaming the file to the old name
			// makes opening take the entry over, and OK writes it back under the new name.
			File.Move(Base.basePath + "/address_book.dat", Base.basePath + "/addressbook.dat");
			ListView list;
			AddressBookWindow window = Open(new Form(), out list);
			Assert.Equal("bob@example.test", list.Items[0].SubItems[1].Text);
			Program.Call(window, "OKClick");
			Assert.True(File.Exists(Base.basePath + "/address_book.dat"));
		}

		[Fact]
		public void DeserializeImportsListViewItemsAndRefusesOtherTypes()
		{
			Program.Start();
			ListView list;
			AddressBookWindow window = Open(new Form(), out list);
			Program.Call(window, "DeserializeClick");
			// With no ab.dat present, the handler only shows a note naming the file.
			Assert.Contains("ab.dat", Program.Notes.Texts.Single());
			using (FileStream file = File.Create(Base.basePath + "/ab.dat"))
				new BinaryFormatter().Serialize(file, new[] { new ListViewItem(new[] { "Bob", "bob@example.test" }) });
			Program.Call(window, "DeserializeClick");
			Assert.Equal("bob@example.test", list.Items[0].SubItems[1].Text);

			using (FileStream file = File.Create(Base.basePath + "/ab.dat"))
				new BinaryFormatter().Serialize(file, new System.Collections.ArrayList { "not an entry" });
			// Program.Call invokes the handler by reflection, so its exception arrives wrapped. A
			// file holding anything other than ListViewItem entries adds nothing to the list.
			TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => Program.Call(window, "DeserializeClick"));
			Assert.Contains("Unexpected type in address book file", refused.InnerException.Message);
			Assert.Single(list.Items);
		}
	}
}
