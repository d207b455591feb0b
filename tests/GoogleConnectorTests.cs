/*
 * Tests the Google connector as the example host runs it, against a Google account kept as JSON
 * files in a per-test temp folder. The constructor writes the account, its photo and two OAuth
 * token stores, then points the host's settings and the GOOGLE_STANDIN_STORE variable at them.
 * Start builds a Program, resets the connector's static cancel token and polls the add-in's system
 * information until enough accounts have signed in. The tests then call the COM interfaces the
 * host exposes. Dispose exits every Program a test made and deletes the folder.
 */
namespace Jallavik.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using ECtiClientDatabaseLib;
	using ECtiClientLib;
	using Google.Contacts;
	using Google.GData.Extensions;
	using Jallavik.Client.DatabaseAddinCommons;
	using Jallavik.Client.GoogleConnector;
	using Jallavik.Host;
	using Xunit;

	/// <summary>
	/// The Google connector as the example host joins it, over a stand-in account made in a temp folder.
	/// </summary>
	public class GoogleConnectorTests : IDisposable
	{
		/// <summary>
		/// Both values name token-store folders under client/GoogleAuthStore. Anna's access token
		/// is listed in the account's Tokens, so that node signs in. Revoked's "ya29.old" is not
		/// listed, so that node reports "Unauthorized".
		/// </summary>
		private const string Anna = "5f0c7a52-3c1e-4d2b-9a57-1d2e3f4a5b6c", Revoked = "22222222-0000-0000-0000-000000000002";
		private const string Rel = "http://schemas.google.com/g/2005#";
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and the
		/// constructor's settings again.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "google-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every Program a test creates is recorded here, so Dispose exits it even when an
		/// assertion fails first.
		/// </summary>
		private readonly List<Program> _started = new List<Program>();

		public GoogleConnectorTests()
		{
			// Events fall on tomorrow, so they lie ahead of the current time. Each "DAY"
			// placeholder becomes this yyyy-MM-dd text, e.g. 'DAYT09:00:00' becomes that date
			// followed by T09:00:00.
			var day = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
			// The account has two contacts: c1 Maier with email, work phone and organization, and
			// c2 Schulz with a home phone. Its primary calendar holds a 30-minute call and an
			// all-day holiday ending the next day. A second, non-primary "team" calendar holds the
			// meeting. The later tests rely on this order and these values. Single quotes are
			// turned into JSON double quotes afterwards.
			Write("store/anna@example.com/account.json", (@"{'Tokens':['ya29.anna'],
				'Groups':[{'Id':'6','Title':'My Contacts','SystemGroup':'Contacts'},{'Id':'7','Title':'Suppliers'}],
				'Contacts':[{'Id':'c1','Name':{'GivenName':'Bernd','FamilyName':'Maier'},'Emails':[{'Address':'bernd@example.org','Primary':true}],
					'Phonenumbers':[{'Rel':'" + Rel + @"work','Value':'+49 (89) 1234567'}],'Organizations':[{'Name':'Maier Bau','Title':'Site manager'}]},
					{'Id':'c2','Name':{'GivenName':'Clara','FamilyName':'Schulz'},'Phonenumbers':[{'Rel':'" + Rel + @"home','Value':'+49 30 555123'}]}],
				'Calendars':[{'Id':'anna@example.com','Summary':'Anna','Primary':true,'Events':[
					{'Id':'e1','Summary':'Call Bernd','Start':{'DateTime':'DAYT09:00:00'},'End':{'DateTime':'DAYT09:30:00'}},
					{'Id':'e2','Summary':'Holiday','Start':{'Date':'DAY'},'End':{'Date':'" + DateTime.Today.AddDays(2).ToString("yyyy-MM-dd") + @"'}}]},
					{'Id':'team','Summary':'Team','Events':[{'Id':'e3','Summary':'Team meeting','Start':{'DateTime':'DAYT14:00:00'},'End':{'DateTime':'DAYT15:00:00'}}]}]}")
				.Replace('\'', '"').Replace("DAY", day));
			// The photo is stored under c1's id; the search test expects it on Maier as
			// CustomBinaryFields.
			Write("store/anna@example.com/photos/c1.jpg", "photo of Bernd");
			Write("client/GoogleAuthStore/" + Anna + "/Google.Apis.Auth.OAuth2.Responses.TokenResponse-default", "{'access_token':'ya29.anna','refresh_token':'r','IssuedUtc':'2026-01-01T00:00:00Z'}".Replace('\'', '"'));
			Write("client/GoogleAuthStore/" + Revoked + "/Google.Apis.Auth.OAuth2.Responses.TokenResponse-default", "{'access_token':'ya29.old','refresh_token':'r','IssuedUtc':'2026-01-01T00:00:00Z'}".Replace('\'', '"'));
			Environment.SetEnvironmentVariable("GOOGLE_STANDIN_STORE", Path.Combine(_dir, "store"));
			Program.SetSetting("ClientApplicationLocalDirectory", Path.Combine(_dir, "client"));
			Program.SetSetting("GoogleSettings", "1§§§id.apps.googleusercontent.com§§§secret");
			Program.SetSetting("EnableGoogle", 1);
			// With no calendar chosen, only each account's primary calendar reaches the
			// appointment test.
			Program.SetSetting("CalendarFolderEntryID", "");
		}

		/// <summary>
		/// An IOException on delete leaves the folder behind and does not fail the test.
		/// </summary>
		public void Dispose()
		{
			_started.ForEach(p => p.Exit());
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		private void Write(string file, string text)
		{
			// Parent folders are created first, because File.WriteAllText does not create them.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir, file)));
			File.WriteAllText(Path.Combine(_dir, file), text);
		}

		/// <summary>
		/// Email defaults to "Default". Once a node signs in, it reports the account's address as
		/// its name instead.
		/// </summary>
		private static string Node(string id, string email = "Default") => $"<GOOGLESEARCHNODE><Email>{email}</Email><ID>{id}</ID></GOOGLESEARCHNODE>";

		/// <summary>Starts the host with these nodes and waits until `signedIn` of them have signed in.</summary>
		private Program Start(int signedIn, params string[] nodes)
		{
			// One host process runs one connector; its exit cancels sign-ins for good.
			typeof(GoogleConnector).GetField("CancelToken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new CancellationTokenSource());
			// Success is judged from Info: it holds one GoogleUpdateRate row plus one row per
			// signed-in account. So Start(1, ...) waits for two rows. It polls 200 times at 100
			// ms, about 20 s, and returns even if the count is never reached.
			var p = new Program();
			_started.Add(p);
			p.Start("google", nodes);
			for (int i = 0; i < 200 && Info(p).Count < signedIn + 1; i++)
				Thread.Sleep(100);
			return p;
		}

		private static List<string> Info(Program p)
		{
			((ICOMAddInDatabase)p.AddIn).GetAddInSystemInformations(out var info);
			var a = (Array)info;
			return Enumerable.Range(0, a.GetLength(1)).Select(i => a.GetValue(0, i) + "|" + a.GetValue(1, i)).ToList();
		}

		private static string Capture(Action run)
		{
			var old = Console.Out;
			var text = new StringWriter();
			// The writer is synchronized because dialog output may be written from threads other
			// than the test's own. The old writer is restored even if run throws.
			Console.SetOut(TextWriter.Synchronized(text));
			try { run(); } finally { Console.SetOut(old); }
			return text.ToString();
		}

		/// <summary>
		/// Waits up to 100 × 100 ms until the notify has seen the given number of reloads, then
		/// detaches it. Returning the notify lets a caller check that no reload arrives after
		/// detaching.
		/// </summary>
		private static AppointmentNotify Appointments(Program p, Appointments container, int reloads)
		{
			var notify = new AppointmentNotify();
			((ICOMDatabaseAppointmentBase)p.AddIn).AttachAppointmentNotify(notify, 7, container);
			for (int i = 0; i < 100 && notify.Reloads < reloads; i++)
				Thread.Sleep(100);
			((ICOMDatabaseAppointmentBase)p.AddIn).DetachAppointmentNotify(notify);
			return notify;
		}

		[Fact]
		public void StartReadsTheSettingsAndExitEndsIt()
		{
			var p = Start(1, Node(Anna));
			Assert.Equal("Google", ((ICOMAddInDatabase)p.AddIn).GetDatabaseName());
			// One rate row and one row for Anna's account match the single node started.
			Assert.Equal(new[] { "GoogleUpdateRate|5", "anna@example.com|Available" }, Info(p));
			p.Exit();
			Assert.Null(p.AddIn);

			// The constructor set EnableGoogle to 1. With 0, Start fails before any add-in work.
			Program.SetSetting("EnableGoogle", 0);
			var disabled = new Program();
			_started.Add(disabled);
			Assert.Equal("Google disabled in registry!", Assert.Throws<Exception>(() => disabled.Start("google", new string[0])).Message);
		}

		[Theory]
		[InlineData("0§§§id.apps.googleusercontent.com§§§secret")]
		[InlineData("1§§§§§§secret-without-id")]
		[InlineData("on§§§id.apps.googleusercontent.com§§§secret")]
		[InlineData("1§§§id§§§")]
		public void CompleteInitRefusesADisabledOrMalformedClientId(string settings)
		{
			Program.SetSetting("GoogleSettings", settings);
			var p = new Program();
			_started.Add(p);
			Assert.Equal(unchecked((int)0xE0123456), Assert.Throws<COMException>(() => p.Start("google", new string[0])).ErrorCode);
		}

		[Fact]
		public void AddSearchNodeWaitsForTheBrowserSignInAndGivesNoNodeWhenCancelled()
		{
			// Start(0) only waits for the rate row, since no node is given.
			var p = Start(0);
			ICOMDatabaseSearchNode node = null;
			var shown = Capture(() =>
			{
				// The answers are queued before AddSearchNode, because that call blocks while the
				// dialog waits.
				GoogleVerbs.Answer(p, new[] { "cancel", "2" });
				node = ((ICOMDatabaseContactSearch)p.AddIn).AddSearchNode(0);
			});
			Assert.Contains("dialog: GoogleConnector", shown);
			Assert.Null(node);
			// The constructor made two token folders. The third is the one this sign-in attempt
			// created before it was cancelled.
			Assert.Equal(3, Directory.GetDirectories(Path.Combine(_dir, "client/GoogleAuthStore")).Length);
		}

		[Fact]
		public void AddSearchNodeClosesTheDialogWhenTheSignInFails()
		{
			var p = Start(0);
			// No token store can be made under a file, so the sign-in fails at once.
			Write("file", "");
			// ClientApplicationLocalDirectory is changed after Start, so it is read again when the
			// node is added.
			Program.SetSetting("ClientApplicationLocalDirectory", Path.Combine(_dir, "file"));
			ICOMDatabaseSearchNode node = null;
			var shown = Capture(() =>
			{
				GoogleVerbs.Answer(p, new[] { "cancel", "2" });
				node = ((ICOMDatabaseContactSearch)p.AddIn).AddSearchNode(0);
				// The pause gives a dialog time to appear, so its absence in the output means
				// something.
				Thread.Sleep(2500);
			});
			Assert.DoesNotContain("dialog:", shown);
			Assert.Null(node);
		}

		[Fact]
		public void RestoredNodesSignInFromTheirTokenStoreAndReportTheirState()
		{
			// The third node has no ID element, and the fourth has a fresh ID with no token store.
			// Start(2, ...) waits for three information rows.
			var p = Start(2, Node(Anna), Node(Revoked, "old@example.com"), "<GOOGLESEARCHNODE><Email>x</Email></GOOGLESEARCHNODE>", Node(Guid.NewGuid().ToString(), "new@example.com"));
			Assert.Equal(new[] { "anna@example.com", "old@example.com", "", "new@example.com" }, p.Nodes.Select(n => n.GetName()));
			var states = p.Nodes.Select(n => { try { n.Initialize(); return "ready"; } catch (Exception e) { return e.Message; } });
			// The Select is lazy, so Initialize runs while Assert.Equal enumerates it. A thrown
			// message becomes that node's state.
			Assert.Equal(new[] { "ready", "Unauthorized", "ready", "Waiting for authorization." }, states);
			p.Nodes[0].SetToXML(out var xml);
			Assert.Contains("<Email>anna@example.com</Email>", xml);
			Assert.Contains(Anna, xml);
		}

		[Fact]
		public void SearchesComeFromTheAccountAndLaterFromTheDiskAndPhotoCache()
		{
			var p = Start(1, Node(Anna));
			var all = p.Find(new FindOptions { LastName = "*" });
			Assert.Equal(new[] { "Maier", "Schulz" }, all.Select(c => c.LastName));
			Assert.NotNull(all[0].CustomBinaryFields);
			// "mai*" matches by prefix regardless of case, and the phone search ignores the
			// brackets stored in "+49 (89) 1234567".
			Assert.Equal("Maier", p.Find(new FindOptions { LastName = "mai*" }).Single().LastName);
			Assert.Equal("Schulz", p.Find(new FindOptions { FirstName = "Clara" }).Single().LastName);
			Assert.Equal("Maier", p.Find(new FindOptions { PhoneNo = "+49 89 1234567" }).Single().LastName);
			p.Exit();

			// Google no longer accepts the token: the cached contacts and photos stay.
			Write("store/anna@example.com/account.json", File.ReadAllText(Path.Combine(_dir, "store/anna@example.com/account.json")).Replace("ya29.anna", "ya29.other"));
			p = Start(1, Node(Anna));
			all = p.Find(new FindOptions { LastName = "*" });
			Assert.Equal(new[] { "Maier", "Schulz" }, all.Select(c => c.LastName));
			Assert.NotNull(all[0].CustomBinaryFields);
		}

		[Fact]
		public void ARefreshThatCannotReadTheAnswerKeepsTheCachedContacts()
		{
			Start(1, Node(Anna)).Exit();
			// The answer breaks off: the refresh that starts at once over the disk cache cannot read it.
			Write("store/anna@example.com/account.json", "{\"Tokens\":[\"ya29.anna\"],\"Contacts\":[");
			var p = Start(1, Node(Anna));
			// The pause lets the refresh run and fail before the search.
			Thread.Sleep(500);
			Assert.Equal(new[] { "Maier", "Schulz" }, p.Find(new FindOptions { LastName = "*" }).Select(c => c.LastName));
		}

		[Fact]
		public void CreateContactSavesItWithItsPhotoAndGetContactByEntryIdFillsTheHostContact()
		{
			var p = Start(1, Node(Anna));
			Write("dora.jpg", "photo of Dora");
			// Fill sets the fields named in the comma-separated pairs. The photo entry points to
			// the file written just above.
			var dora = Program.Fill(new HostContact(), "FirstName=Dora,LastName=Klein,JobTitle=Buyer,PhoneBusiness=+49 (40) 998877,photo=" + Path.Combine(_dir, "dora.jpg"));
			((ICOMDatabaseContactInspector)p.AddIn).CreateContact(dora, "anna@example.com", "anna@example.com", new ItemEvents());
			var stored = File.ReadAllText(Path.Combine(_dir, "store/anna@example.com/account.json"));
			Assert.Contains("\"Dora\"", stored);
			// The bracketed business number is stored with the brackets removed.
			Assert.Contains("+49 40 998877", stored);
			Assert.Contains(Directory.GetFiles(Path.Combine(_dir, "store/anna@example.com/photos")), f => File.ReadAllText(f) == "photo of Dora");

			Assert.Equal("Site manager", p.GetContact("c1", "anna@example.com").JobTitle);
			Assert.Throws<COMException>(() => p.GetContact("nope", "anna@example.com"));
			((ICOMDatabaseContactInspector)p.AddIn).OpenContact(p.GetContact("c2", "anna@example.com"), new ItemEvents());
		}

		[Fact]
		public void AppointmentsOfThePrimaryCalendarsArriveUntilDetached()
		{
			// The revoked node's account adds no appointments, so only Anna's primary calendar
			// fills the container.
			var p = Start(2, Node(Anna), Node(Revoked, "old@example.com"));
			var container = new Appointments();
			var notify = Appointments(p, container, 2);
			Assert.Equal(new[] { "Holiday", "Call Bernd" }, container.Select(a => a.Subject));
			Assert.Equal(new[] { 1, 0 }, container.Select(a => a.AllDay));
			// Duration is in minutes: 09:00 to 09:30 gives 30.
			Assert.Equal(30, container[1].Duration);
			var reloads = notify.Reloads;
			Thread.Sleep(500);
			// After detaching, no further reloads reach this notify.
			Assert.Equal(reloads, notify.Reloads);
		}

		[Fact]
		public void ChosenCalendarsAreWrittenBackAndReadAgainByInit()
		{
			var p = Start(1, Node(Anna));
			string id = "", store = "";
			GoogleVerbs.Answer(p, new[] { "all", "1" });
			((ICOMDatabaseFolderChooser)p.AddIn).OpenFolderChooser(3, 0, ref id, ref store);
			// Each chosen calendar is written as "account:calendarId", and the entries are joined
			// with '§'.
			Assert.Equal("anna@example.com:anna@example.com§anna@example.com:team", id);
			GoogleVerbs.Answer(p, new[] { "ok", "1" });
			((ICOMDatabaseFolderChooser)p.AddIn).OpenFolderChooser(1, 0, ref id, ref store);
			Assert.Equal("anna@example.com anna@example.com", id + " " + store);
			p.Exit();

			// Entries without ':' or '@' are skipped, those of accounts without a node dropped.
			Program.SetSetting("CalendarFolderEntryID", "garbage§other@example.com:x§anna@example.com:team");
			var container = new Appointments();
			Appointments(Start(1, Node(Anna)), container, 1);
			// Only the team calendar survives, so the primary calendar's events are absent.
			Assert.Equal(new[] { "Team meeting" }, container.Select(a => a.Subject));
		}

		[Fact]
		public void FolderAndInformationCallsNameTheAccountsFolders()
		{
			var p = Start(1, Node(Anna));
			var folders = (ICOMDatabaseFolderBase)p.AddIn;
			// Folder type 3 is the calendar type, as GetFolderType confirms below.
			folders.GetDefaultFolder(3, out var id, out var store);
			Assert.Equal("calendar anna@example.com", id + " " + store);
			folders.GetFolderName("contacts", store, out var name, out var storeName);
			Assert.Equal("Contacts anna@example.com", name + " " + storeName);
			folders.GetFolderType("calendar", store, out var type);
			Assert.Equal(3, type);
			var roots = (Array)((ICOMDatabaseFolderNavigator)p.AddIn).GetRootFolders();
			Assert.Equal("anna@example.com", roots.GetValue(0, 0));
			Assert.IsType<Icon>(((ICOMAddInDatabase)p.AddIn).GetIcon());
			// Carriage returns are removed so the check holds for either line ending.
			Assert.Equal("Contact groups:\n- My Contacts\n- Suppliers\n", p.Nodes[0].GetToolTipText().Replace("\r", ""));
			((ICOMDatabaseCalendarFolder)p.AddIn).OpenCalendarFolder();
		}

		[Fact]
		public void ConvertersMapGoogleFieldsByTheirRulesAndRoundTrip()
		{
			var g = new Contact { Id = "http://www.google.com/m8/feeds/contacts/anna@example.com/base/7f3a" };
			g.Emails.Add(new EMail("first@x", Rel + "other"));
			g.Emails.Add(new EMail("main@x", Rel + "work") { Primary = true });
			g.Emails.Add(new EMail("third@x", Rel + "home"));
			foreach (var n in new[] { "home:1", "home:2", "home:3", "fax:4", "home_fax:5", "car:6" })
				g.Phonenumbers.Add(new PhoneNumber { Rel = Rel + n.Split(':')[0], Value = n.Split(':')[1] });
			g.IMs.Add(new IMAddress("xmpp:a@x") { Primary = true });
			g.IMs.Add(new IMAddress("sip:a@x"));
			// The list order decides: DisplayName takes the first address, EMail the primary one,
			// and the rest fill EMail2 and EMail3 in order. The third home number and the plain
			// fax find no field. home_fax goes to FaxHome. The SIP address is chosen over the
			// primary xmpp one. EntryID is the Id's last path segment.
			var c = g.FromGoogleContact("anna@example.com");
			Assert.Equal("first@x", c.DisplayName);
			Assert.Equal("main@x first@x third@x", c.EMail + " " + c.EMail2 + " " + c.EMail3);
			Assert.Equal("1 2 5", c.PhoneHome + " " + c.PhoneHome2 + " " + c.FaxHome);
			Assert.Equal("sip:a@x", c.SIPAddress);
			Assert.Equal("7f3a Google - anna@example.com", c.EntryID + " " + c.DatabaseName);

			var google = new COMContact { FirstName = "Dora", JobTitle = "Buyer", Company = "Klein", EMail = "d@x", EMail2 = "d2@x", SIPAddress = "sip:d@x", PhoneHome = "1", PrimaryTelephoneNumber = "2", PhoneBusiness = "+49 (40) 9" }.ToGoogleContact();
			// The converted contact gets the same Id as the first one, so the reverse conversion
			// can derive an EntryID.
			google.Id = g.Id;
			var back = google.FromGoogleContact("anna@example.com");
			Assert.Equal("Dora Buyer Klein d@x d2@x sip:d@x", string.Join(" ", back.FirstName, back.JobTitle, back.Company, back.EMail, back.EMail2, back.SIPAddress));
			// PrimaryTelephoneNumber comes back as PhoneHome2, and the business number loses its
			// brackets.
			Assert.Equal("1 2 +49 40 9", back.PhoneHome + " " + back.PhoneHome2 + " " + back.PhoneBusiness);
		}
	}
}
