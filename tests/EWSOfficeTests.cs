/*
 * Tests for how the Exchange add-in opens and creates items without Outlook, run by starting the
 * example host as a separate Mono process with a list of verbs and reading the opened links from
 * its output. The constructor copies the sample mailbox through
 * EWSConnectorTests.UseSampleMailbox, replaces the registry accounts with two accounts for the
 * same user, an on-premises one with flags 1 and an Office 365 one with flags 0, and makes the
 * on-premises one the default. Tests change the default account, the flags, the account version or
 * the FallbackOldOWAURI setting to steer which link form comes out. Saved items are checked by
 * reading the mailbox XML directly. The last test maps contact fields in process through a
 * RealProxy fake of an Outlook contact.
 */
namespace Jallavik.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.Remoting.Messaging;
	using System.Runtime.Remoting.Proxies;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml.Linq;
	using Jallavik.Client.DatabaseAddinCommons;
	using Jallavik.Client.EWSConnector;
	using Jallavik.Settings.EWSConnector;
	using Microsoft.Win32;
	using Xunit;

	/// <summary>
	/// The Office routing of the Exchange add-in, run by the example host in its own process over a copy of the
	/// stand-in mailbox data: Anna's mailbox answers both at the on-premises web mail URL and at Office 365's.
	/// Without Outlook (Mono) the web routes run; the browser stand-in prints each link ("xdg-open: URL").
	/// </summary>
	public class EWSOfficeTests
	{
		/// <summary>
		/// The two server hosts; each one forms both an account's Url and its store hash.
		/// </summary>
		private const string OnPrem = "mail.contoso.test", Office365 = "outlook.office365.com";
		private static readonly string ProfilesKey = EWSAccountControllerImpl.RegBaseKey.TrimEnd('\\');
		/// <summary>
		/// A fresh directory for each test instance, and so for each test.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "ews-office-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The same user at two hosts gives two different store ids.
		/// </summary>
		private readonly string _anna = Hash(OnPrem), _anna365 = Hash(Office365);

		private string Mailbox => Path.Combine(_dir, "mailbox.xml");

		public EWSOfficeTests()
		{
			EWSConnectorTests.UseSampleMailbox(_dir);
			// Every account subtree is removed; DefaultAccount is not deleted here but is
			// overwritten by Default below.
			using (var profiles = Registry.CurrentUser.CreateSubKey(ProfilesKey))
				foreach (var account in profiles.GetSubKeyNames())
					profiles.DeleteSubKeyTree(account);
			Account(OnPrem, 1);
			Account(Office365, 0);
			Default(_anna);
			Jallavik.Host.Program.SetSetting("ClientApplicationLocalDirectory", _dir);
			Jallavik.Host.Program.SetSetting("UserEMail", "anna@contoso.test");
			Jallavik.Host.Program.SetSetting("EnableEWSTrace", 0);
			// With 0, web-mail links use the current form; one test sets 1 to get the other forms.
			Jallavik.Host.Program.SetSetting("FallbackOldOWAURI", 0);
			Jallavik.Host.Program.SetSetting("EnableEWS", 1, Registry.LocalMachine);
		}

		/// <summary>The store id of Anna's account at a server (the add-in's account hash).</summary>
		private static string Hash(string host) => Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("anna@contoso.test " + host)));

		/// <summary>
		/// CreateSubKey opens an existing key, so calling this again for a host overwrites that
		/// account's Version and Flags.
		/// </summary>
		private static void Account(string host, int flags, int version = 5)
		{
			// The subkey is named after the host, so there is one account entry per server.
			using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey + "\\" + host))
			{
				key.SetValue("EMail", "anna@contoso.test");
				key.SetValue("Url", "https://" + host + "/EWS/Exchange.asmx");
				key.SetValue("UseWindowsLogin", 1);
				key.SetValue("Version", version);
				key.SetValue("Flags", flags);
			}
		}

		/// <summary>
		/// Selects the account whose store id the host treats as the default mailbox.
		/// </summary>
		private static void Default(string hash)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey))
				key.SetValue("DefaultAccount", hash);
		}

		/// <summary>Runs the example host with the verbs; its output and the links the browser stand-in printed.</summary>
		private static string Host(params string[] verbs)
		{
			// Each verb is wrapped in quotes so that values with spaces or commas stay one
			// argument, and "" is passed as an empty argument; only standard output is read.
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jallavik.Host.exe") + "\" ews "
				+ string.Join(" ", verbs.Select(v => "\"" + v + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(start))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		/// <summary>
		/// Keeps the lines starting with "xdg-open: " (10 characters), strips that prefix, and
		/// trims any trailing "\r"; ordinal sorting means assertions list links in sorted order,
		/// not in the order they were opened.
		/// </summary>
		private static string[] Links(string output) => output.Split('\n').Where(l => l.StartsWith("xdg-open: ")).Select(l => l.Substring(10).Trim()).OrderBy(l => l, StringComparer.Ordinal).ToArray();

		/// <summary>
		/// Loads the file anew on each call, so it sees what the host process saved.
		/// </summary>
		private XElement Item(string name, string attribute, string value) => XDocument.Load(Mailbox).Descendants(name).Single(x => (string)x.Attribute(attribute) == value);

		[Fact]
		public void FoldersOpenAsWebMailLinksAndAnotherUsersContactFolderByItsStore()
		{
			// The other user's store id is built from the owner's address, a "§§§jallavik§§§"
			// separator and the account hash.
			var output = Host("calendarfolder", "contactsfolder", "inbox", "usercalendar", "anna-c-erik", _anna,
				"usercontacts", "bob-c-lena", "bob@contoso.test§§§jallavik§§§" + _anna, "usercontacts", "anna-c-erik", _anna);
			Assert.Contains("user calendar allowed: False", output);
			// The usercalendar request opens nothing, and each usercontacts request opens the
			// folder holding the given contact, in the other user's store or in the own one.
			Assert.Equal(new[] { "https://mail.contoso.test/owa/#path=/calendar", "https://mail.contoso.test/owa/#path=/mail", "https://mail.contoso.test/owa/#path=/people",
				"https://mail.contoso.test/owa/?ae=Folder&id=YW5uYS1jb250YWN0cw..&t=IPF.Contact", "https://mail.contoso.test/owa/?ae=Folder&id=Ym9iLWNvbnRhY3Rz&t=IPF.Contact" }, Links(output));
		}

		[Fact]
		public void ContactTaskAndAppointmentShowWithTheirReadLinksAnOccurrenceAsItsSeries()
		{
			// The occurrence id passed to showappointment opens its series id, as the first
			// expected link shows.
			var output = Host("inspector", "open", "anna-c-erik", _anna, "showtask", "anna-t-callback", _anna, "showappointment", "anna-a-weekly-1214");
			Assert.Contains("contact inspector available: False", output);
			Assert.Equal(new[] { "anna-a-weekly", "anna-c-erik", "anna-t-callback" }.Select(id => "https://mail.contoso.test/owa/?ItemID=" + id + "&exvsurl=1&viewmodel=ReadMessageItem"), Links(output));
		}

		[Fact]
		public void AnAppointmentNotInTheMailboxOpensNothingInWebMailOrOffice365()
		{
			var output = Host("showappointment", "anna-a-gone");
			Default(_anna365);
			output += Host("showappointment", "anna-a-gone");
			// An appointment that cannot be found is not reported as a failure, and no link is
			// opened for either default account.
			Assert.DoesNotContain("showappointment failed", output);
			Assert.Empty(Links(output));
		}

		[Fact]
		public void CreatedContactTaskAppointmentAndMailAreSavedInTheMailboxAndOpened()
		{
			var file = Path.Combine(_dir, "offer.txt");
			File.WriteAllText(file, "prices");
			// Creates a contact in a given folder and store, a task from a contact with a phone
			// number and subject, an appointment with ";"-separated attendees, and a mail with the
			// file as its attachment.
			var output = Host("create", "DisplayName=Nils Berg,FirstName=Nils,LastName=Berg", "anna-customers", _anna,
				"createtask", "anna-c-erik", _anna, "+46 8 555 0101", "Call back Erik",
				"createappointment", "Subject=Offer talk,Importance=1,Start=2026-12-16T09:00:00Z,End=2026-12-16T10:00:00Z", "erik@holmbygg.test;bob@contoso.test",
				"createmail", "To=erik@holmbygg.test,Cc=bob@contoso.test,Subject=Offer,BodyPlainText=Attached", file);
			Assert.Equal("anna-customers", (string)Item("Contact", "DisplayName", "Nils Berg").Parent.Attribute("Id"));
			var task = Item("Task", "Subject", "Call back Erik");
			Assert.Equal("Jallavik", (string)task.Attribute("Categories"));
			// The phone number is kept in a named extended property of the task.
			Assert.Contains(task.Elements("Extended"), x => (string)x.Attribute("Name") == "EPCPhoneNumber" && x.Value == "+46 8 555 0101");
			var appointment = Item("Appointment", "Subject", "Offer talk");
			// The appointment is saved in the drafts folder, with one RequiredAttendees element
			// per address.
			Assert.Equal("anna-drafts", (string)appointment.Parent.Attribute("Id"));
			Assert.Equal(2, appointment.Elements("RequiredAttendees").Count());
			var mail = Item("Message", "Subject", "Offer");
			Assert.Equal("offer.txt", (string)mail.Element("Attachment").Attribute("Name"));
			var ids = new[] { Item("Contact", "DisplayName", "Nils Berg"), task, appointment, mail }.Select(x => (string)x.Attribute("Id"));
			// Each saved item opens through its read link, built from the id it got in the
			// mailbox.
			Assert.Equal(ids.Select(id => "https://mail.contoso.test/owa/?ItemID=" + id + "&exvsurl=1&viewmodel=ReadMessageItem").OrderBy(l => l, StringComparer.Ordinal), Links(output));
		}

		[Fact]
		public void JournalAndSelectionNeedOutlookSoWithoutItNothingIsSavedOrSelected()
		{
			var output = Host("journalavailable", _anna, "journal", "anna-c-erik", _anna, "conn-1", "+46 8 555 0101", "PIN-42", "Sales",
				"showjournal", "conn-1", _anna, "selected", "foreground");
			Assert.Contains("journal inspector available: False", output);
			// Without Outlook the journal call returns an empty entry and store id, and the
			// connection id never reaches the mailbox.
			Assert.Contains("journal: entry= store=", output);
			Assert.Contains("showjournal failed: NotImplementedException", output);
			Assert.Contains("selected: 0", output);
			Assert.Contains("in foreground: 0", output);
			Assert.DoesNotContain("conn-1", File.ReadAllText(Mailbox));
		}

		[Fact]
		public void EachStoreGoesToOutlookWhenItOwnsItElseToOffice365ByItsUrlElseToWebMail()
		{
			// The default on-premises store and the Office 365 store are both served by web mail
			// here, each at its own host and in its own link form for contacts and tasks.
			var output = Host("open", "anna-c-erik", _anna, "open", "anna-c-erik", _anna365, "showtask", "anna-t-callback", _anna365, "calendarfolder");
			Assert.Equal(new[] { "https://mail.contoso.test/owa/#path=/calendar", "https://mail.contoso.test/owa/?ItemID=anna-c-erik&exvsurl=1&viewmodel=ReadMessageItem",
				"https://outlook.office365.com/owa/#viewmodel=TaskReadingPaneViewModelPopOutFactory&ItemID=anna-t-callback&wid=88&ispopout=1",
				"https://outlook.office365.com/owa/?ItemID=anna-c-erik&exvsurl=1&viewmodel=ReadMessageItem" }, Links(output));

			// Office 365 as the default mailbox: its own folder links and compose links; nothing is saved for an appointment.
			Default(_anna365);
			output = Host("calendarfolder", "createappointment", "Subject=Offer talk,Location=Room 2,Start=2026-12-16T09:00:00Z,End=2026-12-16T10:00:00Z", "erik@holmbygg.test",
				"createmail", "To=erik@holmbygg.test,Subject=Offer", "");
			// The mail is saved, and its id is what appears in the compose link.
			var mail = (string)Item("Message", "Subject", "Offer").Attribute("Id");
			// The appointment compose link carries subject, times, location and recipient
			// URL-encoded in its query.
			Assert.Equal(new[] { "https://outlook.office.com/calendar/", "https://outlook.office.com/calendar/deeplink/compose?subject=Offer%20talk&startdt=2026-12-16T09%3A00%3A00.0000000Z"
				+ "&enddt=2026-12-16T10%3A00%3A00.0000000Z&location=Room%202&to=erik%40holmbygg.test", "https://outlook.office.com/mail/deeplink/compose/" + mail }, Links(output));
			Assert.Empty(XDocument.Load(Mailbox).Descendants("Appointment").Where(x => (string)x.Attribute("Subject") == "Offer talk"));

			// An Office 365 store Outlook serves (flag 4, as Outlook's accounts come in): its requests go to Outlook, not found here.
			Account(Office365, 4);
			// With flag 4 the Office 365 store's requests go elsewhere, so no link is printed.
			Assert.Empty(Links(Host("open", "anna-c-erik", _anna365, "calendarfolder")));
		}

		[Fact]
		public void WebMailLinksForClassicFoldersEarlyExchange2013BuildsAndExchange2007()
		{
			// Switches web-mail links to the other forms checked below.
			Jallavik.Host.Program.SetSetting("FallbackOldOWAURI", 1);
			var data = XDocument.Load(Mailbox);
			// No host is running, so the file is written directly instead of through a retried
			// edit.
			data.Root.SetAttributeValue("Build", "15.0.700.5");
			data.Save(Mailbox);
			// With this build number, the contact and calendar-folder links take the older forms.
			Assert.Equal(new[] { "https://mail.contoso.test/owa/#viewmodel=_y.$Ep&ItemID=anna-c-erik", "https://mail.contoso.test/owa/?ae=Folder&id=YW5uYS1jYWxlbmRhcg..&t=IPF.Appointment" },
				Links(Host("calendarfolder", "open", "anna-c-erik", _anna)));

			// Rewriting the on-premises account with version 0 gives the item link with ae=Item
			// and s=Draft.
			Account(OnPrem, 1, 0);
			Assert.Equal(new[] { "https://mail.contoso.test/owa/?ae=Item&t=IPM.Contact&id=YW5uYS1jLWVyaWs.&s=Draft" }, Links(Host("open", "anna-c-erik", _anna)));
		}

		[Fact]
		public void OutlookContactFieldsMapOneToOneBothWays()
		{
			var contact = new COMContact { OtherAddressStreet = "Kajen 2", OtherAddressCity = "Malmö", OtherAddressPostalCode = "211 20", OtherAddressState = "Skåne", OtherAddressCountry = "Sweden" };
			// The proxy stands in for a ContactItem, so the converter can set and read its
			// properties without Outlook.
			var item = (Microsoft.Office.Interop.Outlook.ContactItem)new Fake(typeof(Microsoft.Office.Interop.Outlook.ContactItem)).GetTransparentProxy();
			// The item is passed by ref and is filled from the contact's other-address fields.
			EWSConverter.COMContactToOfficeInteropContact(contact, ref item);
			Assert.Equal(new[] { "Malmö", "211 20", "Skåne", "Sweden" }, new[] { item.OtherAddressCity, item.OtherAddressPostalCode, item.OtherAddressState, item.OtherAddressCountry });
			// Converting back has to return the same four values.
			var back = EWSConverter.OfficeInteropContactToCOMContact(item);
			Assert.Equal(new[] { "Malmö", "211 20", "Skåne", "Sweden" }, new[] { back.OtherAddressCity, back.OtherAddressPostalCode, back.OtherAddressState, back.OtherAddressCountry });
		}

		/// <summary>An Outlook item whose properties keep what is set; methods do nothing.</summary>
		private class Fake : RealProxy
		{
			/// <summary>
			/// Stores property values by property name, without the get_/set_ prefix.
			/// </summary>
			private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

			public Fake(Type type) : base(type) { }

			/// <summary>
			/// Property setters store Args[0]; getters return the stored value, or else the return
			/// type's default (a new zero value for value types, null otherwise); every other
			/// method returns null.
			/// </summary>
			public override IMessage Invoke(IMessage msg)
			{
				var call = (IMethodCallMessage)msg;
				var name = call.MethodName;
				object result = null;
				if (name.StartsWith("set_"))
					_values[name.Substring(4)] = call.Args[0];
				else if (name.StartsWith("get_") && !_values.TryGetValue(name.Substring(4), out result))
					result = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType.IsValueType ? Activator.CreateInstance(((System.Reflection.MethodInfo)call.MethodBase).ReturnType) : null;
				// The ReturnMessage carries the result with no out arguments.
				return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
			}
		}
	}
}
