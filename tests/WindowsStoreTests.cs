/*
 * Tests the Windows contacts connector against vCard files in a fresh temp folder named by the
 * WINDOWS_CONTACTS_DIR variable. Each .vcf file acts as one contact list. Start runs the host with
 * "wcs" and adds the node the add-in configures itself. The tests search the loaded contacts and
 * watch a changed file being picked up. They capture the People app URIs printed for open and
 * create, and check how the converters map fields to and from Windows contacts.
 */
namespace Jallavik.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using ECtiClientDatabaseLib;
	using Jallavik.Client.DatabaseAddinCommons;
	using Jallavik.Client.WindowsStoreConnector.Extensions;
	using Jallavik.Host;
	using Windows.ApplicationModel.Contacts;
	using Xunit;

	public class WindowsStoreTests
	{
		/// <summary>
		/// The second card is version 2.1 and has no UID; its EntryID becomes the file name and its
		/// position, "Business.2".
		/// </summary>
		private const string Business = "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:anna\r\nN:Berger;Anna;;;\r\nFN:Anna Berger\r\nORG:Kessler GmbH;Sales\r\nTEL;TYPE=WORK,VOICE:+49 89 1234-567\r\nEND:VCARD\r\n"
			+ "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Novak;Petr\r\nTEL;HOME;VOICE:+420 2 2233 4455\r\nEND:VCARD\r\n";
		private const string Private = "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:lena\r\nN:Hofer;Lena;;;\r\nTEL;TYPE=CELL:+43 664 1234567\r\nEND:VCARD\r\n";

		/// <summary>Names a new vCard folder in the store's setting, or one that does not exist.</summary>
		private static string Folder(bool exists = true)
		{
			// The variable is process-wide, so each call points the connector at a new folder.
			// With exists false, the folder is never created.
			var dir = Path.Combine(Path.GetTempPath(), "wcs-" + Guid.NewGuid().ToString("N"));
			if (exists)
			{
				Directory.CreateDirectory(dir);
				File.WriteAllText(Path.Combine(dir, "Business.vcf"), Business);
				File.WriteAllText(Path.Combine(dir, "Private.vcf"), Private);
			}
			Environment.SetEnvironmentVariable("WINDOWS_CONTACTS_DIR", dir);
			return dir;
		}

		private static Program Start()
		{
			var p = new Program();
			p.Start("wcs", new string[0]);
			// The add-in's own search node is registered; without it, Find has no source.
			p.AddNode(((ICOMAddInDatabase)p.AddIn).AutoConfigureSearchNode());
			return p;
		}

		private static string[] Names(Contacts found) => found.Select(c => c.LastName).ToArray();

		private static string Output(Action action)
		{
			var old = Console.Out;
			var sw = new StringWriter();
			// Printed launcher lines are captured so the tests can compare the URIs.
			Console.SetOut(sw);
			try { action(); }
			finally { Console.SetOut(old); }
			return sw.ToString();
		}

		[Fact]
		public void StartLoadsTheContactsAndTheInspectorFollowsThePeopleHandler()
		{
			Folder();
			var p = Start();
			var all = p.Find(new FindOptions { LastName = "*" });
			Assert.Equal(new[] { "Berger", "Novak", "Hofer" }, Names(all));
			Assert.Equal(new[] { "anna", "Business.2", "lena" }, all.Select(c => c.EntryID));
			// EntryIDStore is the vCard file's name without its extension.
			Assert.Equal(new[] { "Business", "Business", "Private" }, all.Select(c => c.EntryIDStore));
			((ICOMDatabaseContactInspector)p.AddIn).IsContactInspectorAvailable();
			p.Exit();

			Folder(false);
			p = Start();
			Assert.Empty(p.Find(new FindOptions { LastName = "*" }));
			// With the folder missing, the inspector check throws instead of answering.
			Assert.ThrowsAny<Exception>(() => ((ICOMDatabaseContactInspector)p.AddIn).IsContactInspectorAvailable());
			p.Exit();
		}

		[Fact]
		public void SearchesByNameDetailAndPhoneAndSeeAChangedFile()
		{
			var dir = Folder();
			var p = Start();
			// A LastName query also matches the company, so "kessler*" finds Berger.
			Assert.Equal(new[] { "Berger" }, Names(p.Find(new FindOptions { LastName = "kessler*" })));
			Assert.Equal(new[] { "Berger" }, Names(p.Find(new FindOptions { Company = "Kessler*", Department = "Sales" })));
			// The leading 00 matches the stored "+420" number, with spaces ignored.
			Assert.Equal(new[] { "Novak" }, Names(p.Find(new FindOptions { PhoneNo = "00420222334455" })));
			Assert.Empty(p.Find(new FindOptions { LastName = "*", DatabaseName = "Google" }));

			File.WriteAllText(Path.Combine(dir, "Private.vcf"), Private.Replace("Hofer;Lena", "Weiss;Jonas"));
			var found = new Contacts();
			// Polls up to 50 × 100 ms for the watcher to reload the rewritten file.
			for (int i = 0; i < 50 && found.Count == 0; i++, Thread.Sleep(100))
				found = p.Find(new FindOptions { LastName = "Weiss" });
			Assert.Equal(new[] { "Weiss" }, Names(found));
			Assert.Empty(p.Find(new FindOptions { LastName = "Hofer" }));
			p.Exit();
		}

		[Fact]
		public void OpenAndCreateLaunchThePeopleAppAndTheTooltipListsTheContactLists()
		{
			Folder();
			var p = Start();
			var inspector = (ICOMDatabaseContactInspector)p.AddIn;
			var open = Output(() => inspector.OpenContact(p.GetContact("anna", "Business"), new ItemEvents()));
			Assert.Equal("launcher: ms-people:viewcontact?ContactId=anna", open.Trim());

			var contact = Program.Fill(new HostContact(), "FirstName=Maria,LastName=Lang,PhoneMobile=+49 171 2345678,Company=Lang & Sohn,Department=A=B");
			var create = Output(() => inspector.CreateContact(contact, "", "", new ItemEvents()));
			// The new contact is sent as a percent-encoded vCard; "&" and "=" in the organization
			// are encoded as %26 and %3D.
			Assert.StartsWith("launcher: ms-people:viewcontact?Contact=BEGIN%3AVCARD%0D%0A", create);
			Assert.Contains("N%3ALang%3BMaria%3B%3B%3B%0D%0A", create);
			Assert.Contains("TEL%3BTYPE%3DCELL%3A%2B49%20171%202345678", create);
			Assert.Contains("ORG%3ALang%20%26%20Sohn%3BA%3DB%0D%0A", create);

			// The tooltip lists the vCard file names as contact lists.
			Assert.Equal("Contactlists:\nBusiness\nPrivate", p.Nodes[0].GetToolTipText());

			Folder(false);
			Assert.ThrowsAny<Exception>(() => inspector.CreateContact(contact, "", "", new ItemEvents()));
			p.Exit();
		}

		[Fact]
		public void FromWinContactFillsTheFirstEmptyFieldOfEachKind()
		{
			var win = new Contact { FirstName = "Anna", LastName = "Berger", Notes = "note" };
			foreach (var ph in new[] { (ContactPhoneKind.Home, "1"), (ContactPhoneKind.Home, "2"), (ContactPhoneKind.Home, "3"), (ContactPhoneKind.Mobile, "4"), (ContactPhoneKind.Mobile, "5"), (ContactPhoneKind.BusinessFax, "6"), (ContactPhoneKind.Radio, "7") })
				win.Phones.Add(new ContactPhone { Kind = ph.Item1, Number = ph.Item2 });
			foreach (var mail in new[] { "a@x", "b@x", "c@x", "d@x" })
				win.Emails.Add(new ContactEmail { Address = mail, Kind = ContactEmailKind.Work });
			win.Addresses.Add(new ContactAddress { Kind = ContactAddressKind.Work, StreetAddress = "First 1", Locality = "Linz" });
			win.Addresses.Add(new ContactAddress { Kind = ContactAddressKind.Work, StreetAddress = "Second 2" });
			win.Addresses.Add(new ContactAddress { Kind = ContactAddressKind.Home, StreetAddress = "Home 3", PostalCode = "4020" });
			win.JobInfo.Add(new ContactJobInfo { CompanyName = "Kessler", Department = "Sales", Title = "CEO" });

			var c = WCSConverter.FromWinContact(win);
			// Only the first empty field of each kind is filled. The third home number and the
			// second mobile number are dropped.
			Assert.Equal(new[] { "1", "2", "4", "6", "7" }, new[] { c.PhoneHome, c.PhoneHome2, c.PhoneMobile, c.FaxBusiness, c.RadioTelephoneNumber });
			Assert.Equal(new[] { "a@x", "b@x", "c@x" }, new[] { c.EMail, c.EMail2, c.EMail3 });
			// The second work address is dropped because the business fields already hold the
			// first.
			Assert.Equal(new[] { "First 1", "Linz", "Home 3", "4020" }, new[] { c.BusinessAddressStreet, c.BusinessAddressCity, c.PrivateAddressStreet, c.PrivateAddressPostalCode });
			Assert.Equal(new[] { "Kessler", "Sales", "CEO", "note" }, new[] { c.Company, c.Department, c.JobTitle, c.Body });
			Assert.Equal(new[] { "Anna Berger", "Windows", "DB38" }, new[] { c.DisplayName, c.DatabaseName, c.EntryIDDB });
		}

		[Fact]
		public void ToWinContactAddsOnlyGivenFieldsWithTheirKinds()
		{
			var win = WCSConverter.ToWinContact(new COMContact { FirstName = "Maria", LastName = "Lang", PhoneBusiness = "1", PhoneHome2 = "2", FaxHome = "3", OtherTelephoneNumber = "4",
				EMail2 = "m@x", PrivateAddressCity = "Graz", Company = "Lang", WebPageURL = "www.lang.example" });
			// Each filled phone field keeps its kind. EMail2 becomes an Other address.
			Assert.Equal(new[] { "Work 1", "Home 2", "HomeFax 3", "Other 4" }, win.Phones.Select(p => p.Kind + " " + p.Number));
			Assert.Equal(new[] { "m@x Other" }, win.Emails.Select(e => e.Address + " " + e.Kind));
			Assert.Equal(new[] { "Home Graz" }, win.Addresses.Select(a => a.Kind + " " + a.Locality));
			Assert.Equal("Lang", win.JobInfo.Single().CompanyName);
			// A URL without a scheme gives no website, while the https one below does.
			Assert.Empty(win.Websites);
			Assert.Null(win.DisplayNameOverride);
			// Without a DisplayName, no override is set and Windows composes the name from first
			// and last name.
			Assert.Equal("Maria Lang", win.DisplayName);

			win = WCSConverter.ToWinContact(new COMContact { DisplayName = "Dr. Lang", WebPageURL = "https://lang.example/" });
			Assert.Equal("Dr. Lang", win.DisplayNameOverride);
			Assert.Equal("https://lang.example/", win.Websites.Single().Uri.AbsoluteUri);
			Assert.Empty(win.Phones);
			Assert.Empty(win.JobInfo);
		}
	}
}
