/*
 * Tests that drive the Exchange add-in through the example host against a per-test copy of the
 * sample mailbox XML, either in process through Program or as a separate Mono process through
 * RunHost. xUnit makes a new instance per test, so each test gets its own temp directory, and the
 * constructor clears the registry account profiles and rewrites the host settings before anything
 * runs. Most tests save a Windows-login account with SaveAnna, call Start with search node XML,
 * and then query the add-in through Find or its COM folder, task and appointment interfaces.
 * Mailbox changes go through EditMailbox so the running server sees them, and asynchronous results
 * are polled with WaitFor. Registry keys, environment variables and some static add-in fields are
 * process-wide, so they carry over between tests.
 */
namespace Jallavik.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Threading;
	using System.Xml.Serialization;
	using Jallavik.Client.EWSXMLParser;
	using Microsoft.Exchange.WebServices.Data;
	using System.Xml.Linq;
	using ECtiClientDatabaseLib;
	using EOConnector;
	using Jallavik.Host;
	using Jallavik.Settings.EWSConnector;
	using JallavikProCall.EWSConnector;
	using Microsoft.Win32;
	using Xunit;

	/// <summary>
	/// The Exchange add-in as the example host joins it, over a copy of the stand-in mailbox data
	/// (stubs/Exchange/sample-mailbox.xml): Anna signs in with her Windows login, Bob with a password.
	/// </summary>
	public class EWSConnectorTests : IDisposable
	{
		/// <summary>
		/// The EWS endpoint that registry accounts and TestAccount use; its host name is also part
		/// of the string that AccountHash hashes.
		/// </summary>
		private const string Url = "https://mail.contoso.test/EWS/Exchange.asmx";
		/// <summary>
		/// Search node for the default mailbox's well-known Contacts folder, including its
		/// subfolders; tests replace DefaultMailbox with an account hash to target one store, or
		/// insert FieldNames before the closing tag.
		/// </summary>
		private const string ContactsNode = "<EWSSearchNode><StoreID>DefaultMailbox</StoreID><IncludeSubfolders>true</IncludeSubfolders><FolderID WKFName=\"Contacts\" /></EWSSearchNode>";
		/// <summary>
		/// The trailing backslash is trimmed so the key can be opened on its own and also joined as
		/// ProfilesKey + "\\" + name.
		/// </summary>
		private static readonly string ProfilesKey = EWSAccountControllerImpl.RegBaseKey.TrimEnd('\\');
		/// <summary>
		/// The "N" format gives a GUID without hyphens, so every test instance gets a fresh
		/// directory name.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "ews-tests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The host from the last Start; Start and Dispose exit it, so at most one in-process host
		/// runs at a time.
		/// </summary>
		private Program _host;

		/// <summary>
		/// The same path that UseSampleMailbox copies to and that EWS_MAILBOX_DATA points at.
		/// </summary>
		private string Mailbox => Path.Combine(_dir, "mailbox.xml");

		/// <summary>Makes dir the stand-in server's home: a copy of the sample mailbox and an empty credential store.</summary>
		internal static void UseSampleMailbox(string dir)
		{
			// Creating the directory first lets File.Copy write into it; the copy would throw if
			// mailbox.xml already existed.
			Directory.CreateDirectory(dir);
			var root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output directory to the folder holding the solution file; the
			// trailing '/' is trimmed first, so "/r/bin/Debug/" becomes "/r/bin/Debug" and
			// GetDirectoryName then yields "/r/bin" instead of the same folder again.
			while (!File.Exists(Path.Combine(root, "Jallavik.sln")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			File.Copy(Path.Combine(root, "stubs", "Exchange", "sample-mailbox.xml"), Path.Combine(dir, "mailbox.xml"));
			// These variables are process-wide, and processes started by RunHost inherit them, so
			// in-process and child hosts read the same mailbox and credential store.
			Environment.SetEnvironmentVariable("EWS_MAILBOX_DATA", Path.Combine(dir, "mailbox.xml"));
			Environment.SetEnvironmentVariable("JALLAVIK_CREDSTORE", Path.Combine(dir, "credstore"));
		}

		/// <summary>
		/// Runs before every test, so each one starts with no saved accounts and the same settings.
		/// </summary>
		public EWSConnectorTests()
		{
			UseSampleMailbox(_dir);
			// CreateSubKey opens the key if it exists; deleting every account subtree and the
			// DefaultAccount value removes accounts left by earlier tests, and DeleteValue with
			// false does not throw when the value is absent.
			using (var profiles = Registry.CurrentUser.CreateSubKey(ProfilesKey))
			{
				foreach (var account in profiles.GetSubKeyNames())
					profiles.DeleteSubKeyTree(account);
				profiles.DeleteValue("DefaultAccount", false);
			}
			// The client directory is where the trace logs and cache files land; later tests look
			// for them there.
			Program.SetSetting("ClientApplicationLocalDirectory", _dir);
			Program.SetSetting("UserEMail", "anna@contoso.test");
			Program.SetSetting("EnableEWSTrace", 0);
			Program.SetSetting("DisableEWSOLAccounts", 0);
			// EnableEWS goes to the local machine hive; the second test shows that Start throws
			// when it is 0.
			Program.SetSetting("EnableEWS", 1, Registry.LocalMachine);
		}

		public void Dispose()
		{
			// Tests that only use RunHost never set _host, so it may be null here.
			_host?.Exit();
		}

		/// <summary>Anna passes the account test with her Windows login and is saved as the default account.</summary>
		private static void SaveAnna()
		{
			// Sets up the default-account state that most tests rely on before Start.
			var controller = new EWSAccountControllerImpl();
			string url = Url, id = null;
			// eNone asks for no password, unlike eForceEnterPassword in the first test; url and id
			// are passed by ref, so the call can rewrite the URL and returns the account id.
			controller.TestAccount("anna@contoso.test", 0, ENUM_TESTACCOUNTFLAGS.eNone, EwsVerbs.OemStrings, ref url, ref id);
			// The id and flags arrays are parallel, with one flags value per saved id.
			controller.SaveAccounts(new[] { id }, new[] { 1 });
		}

		private Program Start(params string[] nodes)
		{
			// Exiting the previous host first matters for tests that restart: Exit writes the
			// cache file that the next host reads.
			_host?.Exit();
			_host = new Program();
			_host.Start("ews", nodes);
			return _host;
		}

		/// <summary>
		/// Sorting by display name keeps the assertions independent of the order the server returns
		/// contacts in.
		/// </summary>
		private static string[] Names(Contacts found) => found.Select(c => c.DisplayName).OrderBy(n => n).ToArray();

		/// <summary>The account key the add-in uses for a mailbox of the stand-in server (store id).</summary>
		private static string AccountHash(string email) => Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(email + " mail.contoso.test")));

		/// <summary>Runs the example host in its own process, with the given terminal input for the credential prompt.</summary>
		private static string RunHost(string input, params string[] args)
		{
			// Only the exe path is quoted; the args are joined with spaces, so one argument can
			// carry several verbs, as in "saveaccounts 1,0 getaccounts 0 interopallowed".
			var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jallavik.Host.exe") + "\" ews " + string.Join(" ", args))
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(start))
			{
				// Each "\n" ends one answer to the prompt, for example a user line and then a
				// password line; closing stdin means any further prompt reads end of input.
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				// Standard output is read to the end before standard error, and both are
				// concatenated, so assertions can match text from either stream.
				var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		/// <summary>Edits the mailbox file as a user would, again when the stand-in server has it open.</summary>
		private void EditMailbox(Action<XDocument> edit)
		{
			// Retries for up to 20 attempts, 100 ms apart; on the 20th attempt the filter is false
			// and the IOException propagates.
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					// The file is reloaded on every attempt, so the edit always applies to the
					// latest content.
					var doc = XDocument.Load(Mailbox);
					edit(doc);
					// opened without truncating: Mono truncates before it finds the stand-in reading the file
					using (var file = new FileStream(Mailbox, FileMode.Open, FileAccess.Write, FileShare.Read))
					{
						file.SetLength(0);
						doc.Save(file);
					}
					return;
				}
				catch (IOException) when (attempt < 20)
				{
					Thread.Sleep(100);
				}
			}
		}


		/// <summary>
		/// Single throws when the id is missing or repeated, which fails the test.
		/// </summary>
		private XElement Item(XDocument doc, string kind, string id) => doc.Descendants(kind).Single(c => (string)c.Attribute("Id") == id);

		[Fact]
		public void AccountSettingsTestPasswordsThroughThePromptAndSaveTheAccountsWithTheirCredentials()
		{
			// Verb, mailbox, URL and the numeric eForceEnterPassword flag, so the separate host
			// has to prompt for a password.
			var bob = "testaccount bob@contoso.test " + Url + " " + (int)ENUM_TESTACCOUNTFLAGS.eForceEnterPassword;
			// A wrong password makes TestAccount fail with a COMException whose message is
			// OemStrings[2].
			Assert.Contains("testaccount failed: COMException: " + EwsVerbs.OemStrings[2], RunHost("CONTOSO\\bob\nwrong\n", bob));
			// An empty first line cancels the prompt.
			Assert.Contains("testaccount failed: COMException: User canceled", RunHost("\n", bob));
			// Both accounts are tested and saved in one process; the flags 1,0 go to the accounts
			// in the order they were tested, so the Windows-login account gets flags=1.
			var saved = RunHost("CONTOSO\\bob\nbob123\n", "testaccount anna@contoso.test " + Url + " 0", bob, "saveaccounts 1,0 getaccounts 0 interopallowed");
			Assert.Contains("accounts saved: 2", saved);
			Assert.Contains("account: anna@contoso.test " + Url + " flags=1", saved);
			Assert.Contains("account: bob@contoso.test " + Url + " flags=0", saved);
			Assert.Contains("outlook interop allowed: 1", saved);

			// Bob's password comes back from the credential store: his contacts can be searched.
			var nodes = Path.Combine(_dir, "nodes.txt");
			// Putting the account hash in place of DefaultMailbox makes the node search the
			// password account's store.
			File.WriteAllText(nodes, ContactsNode.Replace("DefaultMailbox", AccountHash("bob@contoso.test")));
			// With empty input any prompt would be canceled, as shown above, so a result here
			// means the password came from the credential store.
			Assert.Contains("DisplayName=Lena Vik", RunHost("", "--nodes", nodes, "list"));
		}

		[Fact]
		public void StartNeedsEnableEWSLoadsTheRegistryAccountsWritesTheTraceAndExitSavesTheCache()
		{
			SaveAnna();
			// EnableEWS is read when the host starts, so setting it to 0 makes Start fail.
			Program.SetSetting("EnableEWS", 0, Registry.LocalMachine);
			Assert.Equal("EWS disabled in registry!", Assert.ThrowsAny<Exception>(() => Start()).Message);

			Program.SetSetting("EnableEWS", 1, Registry.LocalMachine);
			// Tracing is switched on before Start so that the ewsTrace log is written into the
			// client directory.
			Program.SetSetting("EnableEWSTrace", 1);
			var host = Start(ContactsNode);
			((ICOMAddInDatabase)host.AddIn).GetAddInSystemInformations(out var info);
			// The information comes back as a two-dimensional array; row 1 holds the account hash
			// in column 0 and the URL in column 1.
			var infos = (Array)info;
			Assert.Equal(AccountHash("anna@contoso.test"), infos.GetValue(1, 0));
			Assert.Equal(Url, infos.GetValue(1, 1));
			// The "*" last name matches every contact; the count of 3 includes the contacts of the
			// subfolder.
			Assert.Equal(3, host.Find(new FindOptions { LastName = "*" }).Count);
			Assert.NotEmpty(Directory.GetFiles(_dir, "ewsTrace_*.log"));

			// Exit writes the cache file; Single asserts that exactly one was written.
			host.Exit();
			Assert.Contains("Erik Holm", File.ReadAllText(Directory.GetFiles(_dir, "ews_cache_*.xml").Single()));
		}

		[Fact]
		public void SearchNodesListAndFindByNameExtraFieldDetailAndPhoneWithPictures()
		{
			SaveAnna();
			// Adds an extended string property to one contact; the node below lists Nickname in
			// FieldNames, and the later search for "Mia" finds that contact through this extra
			// field.
			EditMailbox(doc => Item(doc, "Contact", "anna-c-maria").Add(new XElement("Extended", new XAttribute("Tag", "0x3A4F"), new XAttribute("Type", "String"), "Mia")));
			var host = Start(ContactsNode.Replace("</EWSSearchNode>", "<FieldNames>Nickname</FieldNames></EWSSearchNode>"));
			var node = host.Nodes.Single();
			Assert.Equal("Exchange Web Services/anna@contoso.test/Contacts", node.GetFolderPath());
			Assert.Contains("Server URL: " + Url, node.GetToolTipText());
			// Writing the node back to XML has to keep the FieldNames element.
			node.SetToXML(out var xml);
			Assert.Contains("<FieldNames>Nickname</FieldNames>", xml);

			Assert.Equal(new[] { "Erik Holm", "Jonas Ek", "Maria Sand" }, Names(host.Find(new FindOptions { LastName = "*" })));
			Assert.Equal(new[] { "Maria Sand" }, Names(host.Find(new FindOptions { LastName = "Mia" })));
			// The lowercase "holm" still finds the contact, so last-name search ignores case.
			var erik = host.Find(new FindOptions { LastName = "holm" }).Single();
			Assert.NotEmpty((byte[])((Jallavik.Client.DatabaseAddinCommons.COMContact)erik).GetBinaryFieldValue("jpegPhoto"));
			// The phone search matches a number written with spaces.
			Assert.Equal(new[] { "Erik Holm" }, Names(host.Find(new FindOptions { PhoneNo = "08 555 0101" })));
			// The trailing "*" makes the company search a prefix match.
			Assert.Equal(new[] { "Jonas Ek" }, Names(host.Find(new FindOptions { Company = "Ek*" })));

			var auto = ((ICOMAddInDatabase)host.AddIn).AutoConfigureSearchNode();
			Assert.Equal("Contacts", auto.GetName());
			var unknown = ((ICOMAddInDatabase)host.AddIn).CreateSearchNode();
			// A store id that belongs to no account makes GetFromXML throw.
			Assert.ThrowsAny<Exception>(() => unknown.GetFromXML(ContactsNode.Replace("DefaultMailbox", "nobody")));
		}

		[Fact]
		public void ContactByEntryIdAndTheFolderNavigatorOverOwnAndSharedMailboxes()
		{
			SaveAnna();
			var host = Start();
			var anna = AccountHash("anna@contoso.test");
			// GetContact looks up a contact by its item id within the given store hash.
			Assert.Equal("Maria Sand", host.GetContact("anna-c-maria", anna).DisplayName);
			Assert.ThrowsAny<Exception>(() => host.GetContact("no-such-contact", anna));

			var navigator = (ICOMDatabaseFolderNavigator)host.AddIn;
			var folders = (ICOMDatabaseFolderBase)host.AddIn;
			// Turns a two-dimensional result into "folder|store" strings, one per row, with column
			// 0 as the folder id and column 1 as the store id.
			Func<object, string[]> rows = a => Enumerable.Range(0, ((Array)a).GetLength(0)).Select(i => ((Array)a).GetValue(i, 0) + "|" + ((Array)a).GetValue(i, 1)).ToArray();
			// The navigator's two top-level entries group the own and the shared stores.
			Assert.Equal(new[] { "jallavik.ownstores|jallavik.root", "jallavik.sharedstores|jallavik.root" }, rows(navigator.GetRootFolders()));
			// Each own store is listed as its MsgFolderRoot under the account hash.
			Assert.Equal(new[] { "MsgFolderRoot|" + anna }, rows(navigator.GetChildFolders("jallavik.ownstores", "jallavik.root")));
			Assert.Contains("anna-contacts|" + anna, rows(navigator.GetChildFolders("MsgFolderRoot", anna)));
			// Single asserts that exactly one shared mailbox is visible; its row gives the store
			// id and the parent id "jallavik.sharedstore".
			var shared = rows(navigator.GetChildFolders("jallavik.sharedstores", "jallavik.root")).Single().Split('|');
			Assert.Equal("jallavik.sharedstore", shared[1]);
			Assert.Equal(new[] { "bob-contacts|" + shared[0] }, rows(navigator.GetChildFolders(shared[0], shared[1])));
			// For the shared store, GetFolderName returns the owner's name and email address.
			folders.GetFolderName(shared[0], shared[1], out var owner, out var ownerEmail);
			Assert.Equal("Bob Lind bob@contoso.test", owner + " " + ownerEmail);

			// GetDefaultFolder(1) gives the contacts folder of the default account.
			folders.GetDefaultFolder(1, out var id, out var store);
			Assert.Equal("anna-contacts " + anna, id + " " + store);
			folders.GetFolderName(id, store, out var name, out var storeName);
			Assert.Equal("Contacts anna@contoso.test", name + " " + storeName);
			// The calendar folder reports type code 3.
			folders.GetFolderType("anna-calendar", anna, out var type);
			Assert.Equal(3, type);
		}

		[Fact]
		public void AddSearchNodeOverTheContactFolderPickedInTheChooserIncludesItsSubfolders()
		{
			SaveAnna();
			var host = Start();
			// The queued answers are consumed by the folder chooser in order.
			GoogleVerbs.Answer(host, new[] { "pick:anna-contacts", "1" });
			// AddSearchNode returns the node and AddNode attaches it to the host.
			host.AddNode(((ICOMDatabaseContactSearch)host.AddIn).AddSearchNode(0));
			Assert.Equal("Exchange Web Services/anna@contoso.test/Contacts", host.Nodes.Single().GetFolderPath());
			// This contact is in a subfolder of Contacts, so finding it shows that subfolders are
			// included.
			Assert.Equal(new[] { "Jonas Ek" }, Names(host.Find(new FindOptions { LastName = "Ek" })));

			// A "cancel" answer makes AddSearchNode return null.
			GoogleVerbs.Answer(host, new[] { "cancel", "1" });
			Assert.Null(((ICOMDatabaseContactSearch)host.AddIn).AddSearchNode(0));
		}

		[Fact]
		public void ExecuteSwitchesToAnAlternativeUrlWhenTheServerCannotBeReached()
		{
			// An account whose Url cannot be reached and whose AlternativeURIs lists the working
			// endpoint.
			using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey + "\\moved"))
			{
				key.SetValue("EMail", "anna@contoso.test");
				key.SetValue("Url", "https://old.contoso.test/EWS/Exchange.asmx");
				key.SetValue("AlternativeURIs", Url);
				key.SetValue("UseWindowsLogin", 1);
				key.SetValue("Version", 0);
			}
			var host = Start(ContactsNode);
			Assert.Equal("Contacts", host.Nodes.Single().GetName());
			// Initialize and the Find below succeed only if requests move on to the alternative
			// URL.
			host.Nodes.Single().Initialize();
			Assert.Equal(3, host.Find(new FindOptions { LastName = "*" }).Count);
		}

		[Fact]
		public void ALockedAccountIsReportedByTheNodesInitializeWithItsUnlockUrl()
		{
			SaveAnna();
			// The Locked attribute on the first User carries the unlock URL that the error message
			// must contain.
			EditMailbox(doc => doc.Root.Elements("User").First().SetAttributeValue("Locked", "https://unlock.contoso.test/"));
			var node = Start(ContactsNode).Nodes.Single();
			Assert.Contains("https://unlock.contoso.test/", Assert.ThrowsAny<Exception>(() => node.Initialize()).Message);
		}

		[Fact]
		public void TheCacheSyncsMailboxChangesAndAnswersFromItsFileWhenTheServerIsGone()
		{
			SaveAnna();
			// The first host's search fills the cache, and the Start that follows exits this host,
			// which writes the cache to disk.
			Start(ContactsNode).Find(new FindOptions { LastName = "*" });
			EditMailbox(doc =>
			{
				Item(doc, "Contact", "anna-c-jonas").Remove();
				Item(doc, "Contact", "anna-c-maria").SetAttributeValue("Surname", "Strand");
				Item(doc, "Contact", "anna-c-maria").SetAttributeValue("DisplayName", "Maria Strand");
			});
			// This host has to sync the deleted and renamed contacts into the cache.
			var host = Start(ContactsNode);
			Assert.Equal(new[] { "Erik Holm", "Maria Strand" }, Names(host.Find(new FindOptions { LastName = "*" })));
			Assert.Equal(new[] { "Maria Strand" }, Names(host.Find(new FindOptions { LastName = "Strand" })));

			host.Exit();
			// The server is pointed at a file that is never created, so the next host can only
			// answer from its cache file.
			Environment.SetEnvironmentVariable("EWS_MAILBOX_DATA", Path.Combine(_dir, "none.xml"));
			Assert.Equal(new[] { "Erik Holm", "Maria Strand" }, Names(Start(ContactsNode).Find(new FindOptions { LastName = "*" })));
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls up to 100 times at 100 ms, about 10 seconds, then checks once more so that a
			// timeout fails the test.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		[Fact]
		public void TasksOfTheCategoryLoadWriteBackAndFollowTheMailbox()
		{
			SaveAnna();
			var host = Start();
			EwsVerbs.AttachTasks(host);
			// Only one task of the sample mailbox is attached.
			Assert.Equal(new[] { "anna-t-callback" }, EwsVerbs.Tasks.Select(t => t.TaskID));
			var task = EwsVerbs.Tasks.Single();
			Assert.Equal("Erik Holm", ((ECtiClientLib.IECOMContact4)task.DatabaseContact).DisplayName);

			// State=4 with ReminderActive=0 comes out in the mailbox as Status Completed,
			// IsReminderSet false and PercentComplete 100.
			EwsVerbs.UpdateTask(host, "anna-t-callback", 7, "State=4,ReminderActive=0,Subject=Called back,CallPhoneNumber=+46 8 555 0199,DisplayName=Erik H.");
			var saved = Item(XDocument.Load(Mailbox), "Task", "anna-t-callback");
			Assert.Equal("Completed|false|Called back|100", string.Join("|", new[] { "Status", "IsReminderSet", "Subject", "PercentComplete" }.Select(a => (string)saved.Attribute(a))));
			Assert.Contains("+46 8 555 0199", saved.ToString());
			Assert.Contains("Erik H.", saved.ToString());

			// The new task carries the category that attached tasks have, so it has to show up in
			// the live list.
			EditMailbox(doc => doc.Descendants("Folder").Single(f => (string)f.Attribute("WellKnown") == "Tasks")
				.Add(new XElement("Task", new XAttribute("Id", "anna-t-new"), new XAttribute("Subject", "Send offer"), new XAttribute("Categories", "Jallavik"))));
			// Each of these waits depends on change notifications reaching the attached task list.
			WaitFor(() => EwsVerbs.Tasks.Any(t => t.TaskID == "anna-t-new"));
			EditMailbox(doc => Item(doc, "Task", "anna-t-new").SetAttributeValue("Subject", "Send second offer"));
			WaitFor(() => EwsVerbs.Tasks.Any(t => t.Subject == "Send second offer"));
			EditMailbox(doc => Item(doc, "Task", "anna-t-new").Remove());
			WaitFor(() => EwsVerbs.Tasks.All(t => t.TaskID != "anna-t-new"));

			((ICOMDatabaseTaskBase)host.AddIn).DeleteTask(EwsVerbs.Tasks.Single());
			// DeleteTask removes the task from the attached list and from the mailbox file.
			Assert.Empty(EwsVerbs.Tasks);
			Assert.DoesNotContain("Id=\"anna-t-callback\"", File.ReadAllText(Mailbox));
		}

		[Fact]
		public void AppointmentsOfTheDaySpanArriveAndChangesFollow()
		{
			SaveAnna();
			EditMailbox(doc =>
			{
				foreach (var a in doc.Descendants("Appointment"))
				{
					// Moving every appointment to 09:00–10:00 UTC today puts all of them in the
					// day span that is attached below.
					a.SetAttributeValue("Start", DateTime.UtcNow.Date.AddHours(9).ToString("yyyy-MM-ddTHH:mm:ssZ"));
					a.SetAttributeValue("End", DateTime.UtcNow.Date.AddHours(10).ToString("yyyy-MM-ddTHH:mm:ssZ"));
					// Appointments without an organizer get one.
					if (a.Element("Organizer") == null)
						a.Add(new XElement("Organizer", "anna@contoso.test"));
				}
			});
			var host = Start();
			// The notify object and the collection are passed to AttachAppointmentNotify; the
			// collection is filled at once and then kept up to date.
			var notify = new AppointmentNotify();
			var appointments = new Appointments();
			((ICOMDatabaseAppointmentBase)host.AddIn).AttachAppointmentNotify(notify, 1, appointments);
			Assert.Equal(new[] { "Project review", "Weekly sync" }, appointments.Select(a => a.Subject).OrderBy(x => x));
			EditMailbox(doc => Item(doc, "Appointment", "anna-a-review").SetAttributeValue("Subject", "Project review, room 5"));
			// A changed subject has to reach the already attached collection.
			WaitFor(() => appointments.Any(a => a.Subject == "Project review, room 5"));
			((ICOMDatabaseAppointmentBase)host.AddIn).DetachAppointmentNotify(notify);
		}

		[Fact]
		public void PushNotificationsParseIntoItemAndFolderEvents()
		{
			const string body = "<m:SendNotification xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><m:ResponseMessages><m:SendNotificationResponseMessage ResponseClass=\"Success\"><m:ResponseCode>NoError</m:ResponseCode><m:Notification>"
				+ "<t:SubscriptionId>sub1</t:SubscriptionId><t:PreviousWatermark>w0</t:PreviousWatermark><t:MoreEvents>false</t:MoreEvents>"
				+ "<t:NewMailEvent><t:Watermark>w1</t:Watermark><t:TimeStamp>2026-12-14T10:00:00Z</t:TimeStamp><t:ItemId Id=\"i1\" /><t:ParentFolderId Id=\"f1\" /></t:NewMailEvent>"
				+ "<t:MovedEvent><t:Watermark>w2</t:Watermark><t:TimeStamp>2026-12-14T10:00:01Z</t:TimeStamp><t:FolderId Id=\"f2\" /><t:ParentFolderId Id=\"f3\" /><t:OldFolderId Id=\"f2old\" /><t:OldParentFolderId Id=\"f4\" /></t:MovedEvent>"
				+ "</m:Notification></m:SendNotificationResponseMessage></m:ResponseMessages></m:SendNotification>";
			// The SOAP body is deserialized with XmlSerializer into the generated response type.
			var response = (SendNotificationResponseType)new XmlSerializer(typeof(SendNotificationResponseType)).Deserialize(new StringReader(body));
			var notification = ((SendNotificationResponseMessageType)response.ResponseMessages.Items[0]).Notification;
			Assert.Equal("sub1 w0", notification.SubscriptionId + " " + notification.PreviousWatermark);
			// Items and ItemsElementName are parallel arrays; the element name tells Parse which
			// event kind the item is, and a NewMailEvent becomes a MyItemEvent.
			var mail = (MyItemEvent)MyNotificationEvent.Parse(notification.Items[0], notification.ItemsElementName[0]);
			Assert.Equal(EventType.NewMail, mail.EventType);
			Assert.Equal("i1 f1", mail.ItemId.UniqueId + " " + mail.ParentFolderId.UniqueId);
			// A MovedEvent with a FolderId is parsed into a MyFolderEvent carrying both the old
			// folder id and the old parent id.
			var moved = (MyFolderEvent)MyNotificationEvent.Parse(notification.Items[1], notification.ItemsElementName[1]);
			Assert.Equal(EventType.Moved, moved.EventType);
			Assert.Equal("f2 f2old f4", moved.FolderId.UniqueId + " " + moved.OldFolderId.UniqueId + " " + moved.OldParentFolderId.UniqueId);
		}

		/// <summary>A self-signed certificate for mail.contoso.test (DER, base64).</summary>
		private const string SelfSignedCertificate = "MIICFjCCAX+gAwIBAgIUAbv7aPxYmju0Cj+vhXY9j5TzxJUwDQYJKoZIhvcNAQELBQAwHDEaMBgGA1UEAwwRbWFpbC5jb250b3NvLnRlc3QwIBcNMjYxMjE0MDkxMjM5WhgPMjEyNjExMjAwOTEyMzlaMBwxGjAYBgNVBAMMEW1haWwuY29udG9zby50ZXN0MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDujugdKISxq0F8YeltwffhZmVislHw5CZF3CIeC+6RJrt+IInuHWyMpDwTNRRRKB3zKmDI7IscOQyzfknwY1cM357aWG6xRFgM0cmq8RZIq9+sFG1GqkJnVfvKa+8s3FuvLDVeaWg14nS5D4T1tQ56DEibNWDBbP58eDvoLiPiaQIDAQABo1MwUTAdBgNVHQ4EFgQUXGKrjzqiZKir4oXp7qMCjJboNfMwHwYDVR0jBBgwFoAUXGKrjzqiZKir4oXp7qMCjJboNfMwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQDJ9mMdWOAzsksVB8Ou8JjavomgQkbfKbvUg6Bcf2cGLi72e1jL/gXmCTQhCBRUFZtRQ2ZE89tOTnCvaVw8ErRTvdhvPR4JnUNwmn612kMPHYvnlcWWpF/nb7VC0eubr9LKGwHC3j5GACsflwNKTiAVPgvdBog6Y0F7NN8GxVKhQQ==";

		[Fact]
		public void ASelfSignedServerCertificateIsNotTrusted()
		{
			SaveAnna();
			Start();
			// The constant holds the certificate in DER form, base64 encoded.
			var certificate = new X509Certificate2(Convert.FromBase64String(SelfSignedCertificate));
			var chain = new X509Chain();
			// The result of Build is ignored; the chain is only passed to the callback.
			chain.Build(certificate);
			// The callback in place after Start has to reject this certificate when the chain
			// errors are reported.
			Assert.False(ServicePointManager.ServerCertificateValidationCallback(this, certificate, chain, SslPolicyErrors.RemoteCertificateChainErrors));
		}

		[Fact]
		public void TheCacheDropsTheContactsOfASubfolderDeletedOnTheServer()
		{
			SaveAnna();
			// Fills the cache before the subfolder is removed on the server.
			Start(ContactsNode).Find(new FindOptions { LastName = "*" });
			EditMailbox(doc => doc.Descendants("Folder").Single(f => (string)f.Attribute("Id") == "anna-customers").Remove());
			// The restarted host drops the contact that was in the removed subfolder.
			Assert.Equal(new[] { "Erik Holm", "Maria Sand" }, Names(Start(ContactsNode).Find(new FindOptions { LastName = "*" })));
		}

		[Fact]
		public void AContactTheServerCannotLoadDoesNotStopTheSyncOfTheOtherFolders()
		{
			SaveAnna();
			EditMailbox(doc =>
			{
				var contacts = doc.Descendants("Folder").Single(f => (string)f.Attribute("Id") == "anna-contacts");
				// 500 plain contacts are added and then a broken one in front of them, so the
				// broken item is the first in the folder.
				contacts.AddFirst(Enumerable.Range(0, 500).Select(i => new XElement("Contact", new XAttribute("DisplayName", "Person " + i))));
				// An extended property of type "Unknown" makes this contact one the server cannot
				// load.
				contacts.AddFirst(new XElement("Contact", new XAttribute("DisplayName", "Broken"), new XElement("Extended", new XAttribute("Tag", "0x3A4F"), new XAttribute("Type", "Unknown"), "x")));
			});
			// The contact found here is in another folder, so its sync went on despite the broken
			// item.
			Assert.Equal(new[] { "Jonas Ek" }, Names(Start(ContactsNode).Find(new FindOptions { LastName = "Ek" })));
		}

		[Fact]
		public void SetConfigOnANodeThatHasSearchedSearchesTheNewFolder()
		{
			SaveAnna();
			var host = Start(ContactsNode);
			// Searches once first, so SetConfig is applied to a node that has already run a query.
			Assert.Equal(3, host.Find(new FindOptions { LastName = "*" }).Count);
			((IEWSSearchNode)host.Nodes.Single()).SetConfig(AccountHash("anna@contoso.test"), new FolderId("anna-customers"), "Customers", false);
			Assert.Equal(new[] { "Jonas Ek" }, Names(host.Find(new FindOptions { LastName = "*" })));
		}

		[Fact]
		public void TheEmailAddressOfANodeOverASharedMailboxIsItsAccounts()
		{
			SaveAnna();
			var host = Start();
			var navigator = (ICOMDatabaseFolderNavigator)host.AddIn;
			// GetValue(0, 0) is the folder id of the single shared-store row, which serves as the
			// store id.
			var shared = (string)((Array)navigator.GetChildFolders("jallavik.sharedstores", "jallavik.root")).GetValue(0, 0);
			var node = ((ICOMAddInDatabase)host.AddIn).CreateSearchNode();
			// The node is built from XML naming only the shared store and a folder UniqueID.
			node.GetFromXML(new XElement("EWSSearchNode", new XElement("StoreID", shared), new XElement("FolderID", new XAttribute("UniqueID", "bob-contacts"))).ToString());
			// The node's EmailAddress is the mailbox of the signed-in account, not the shared
			// mailbox owner's.
			Assert.Equal("anna@contoso.test", ((IEWSSearchNode)node).EmailAddress);
		}

		[Fact]
		public void AnExchange2013AccountFallsBackTo2010WhenTheServerIsOlder()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(ProfilesKey + "\\anna"))
			{
				key.SetValue("EMail", "anna@contoso.test");
				key.SetValue("Url", Url);
				key.SetValue("UseWindowsLogin", 1);
				// The account asks for Exchange2013 while the mailbox root below declares an older
				// version.
				key.SetValue("Version", (int)ExchangeVersion.Exchange2013);
			}
			EditMailbox(doc => doc.Root.SetAttributeValue("Version", "Exchange2010_SP2"));
			// All 3 contacts are still found, so requests are sent with the older version.
			Assert.Equal(3, Start(ContactsNode).Find(new FindOptions { LastName = "*" }).Count);
		}

		[Fact]
		public void TheTaskReminderSoundIsReadFromTheTask()
		{
			SaveAnna();
			// Adds an extended string property to the task in the Common property set;
			// ReminderFile has to return its value.
			EditMailbox(doc => Item(doc, "Task", "anna-t-callback").Add(new XElement("Extended", new XAttribute("Set", "Common"), new XAttribute("Id", "0x851F"), new XAttribute("Type", "String"), "ring.wav")));
			EwsVerbs.AttachTasks(Start());
			Assert.Equal("ring.wav", ((Jallavik.Client.DatabaseAddinCommons.COMTask)EwsVerbs.Tasks.Single()).ReminderFile);
		}

		[Fact]
		public void TheTaskListOfALockedAccountComesUpEmpty()
		{
			SaveAnna();
			EditMailbox(doc => doc.Root.Elements("User").First().SetAttributeValue("Locked", "https://unlock.contoso.test/"));
			// With the account locked, attaching tasks yields an empty list instead of an error.
			EwsVerbs.AttachTasks(Start());
			Assert.Empty(EwsVerbs.Tasks);
		}

		[Fact]
		public void WithoutAnAccountTheTaskListComesUpEmpty()
		{
			// The constructor removed every account, so the separate host reports zero tasks.
			Assert.Contains("tasks: 0", RunHost("", "tasks"));
		}

		/// <summary>
		/// Invokes a public parameterless instance method by name through reflection and returns
		/// its boxed result.
		/// </summary>
		private static object Call(object target, string method) => target.GetType().GetMethod(method).Invoke(target, null);

		/// <summary>Closes the host's streaming subscription and makes a subscription of the add-in's class type over the same
		/// folders (not yet subscribed); the inbox events it hands on are collected in inbox.</summary>
		private static object NewSubscription(Program host, string type, out List<MyNotificationEvent> inbox)
		{
			var events = inbox = new List<MyNotificationEvent>();
			var addIn = host.AddIn.GetType();
			// Reads the add-in's private _subscription field and unsubscribes it, so only the new
			// subscription delivers events.
			Call(addIn.GetField("_subscription", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.AddIn), "UnSubscribe");
			// Events arrive on another thread, so the list is only touched under its own lock;
			// WaitFor reads it under the same lock.
			Action<IEnumerable<MyNotificationEvent>> onInbox = x => { lock (events) events.AddRange(x); };
			// EmailNotification is a static field, so the handler is set process-wide and outlasts
			// this test.
			addIn.Assembly.GetType("Jallavik.Client.EWSConnector.SubscriptionList").GetField("EmailNotification").SetValue(null, onInbox);
			// Created through its parameterless constructor; Subscribe still has to be called.
			return Activator.CreateInstance(addIn.Assembly.GetType("Jallavik.Client.EWSConnector." + type));
		}

		/// <summary>A new message in Anna's inbox, then waits until its event is among inbox.</summary>
		private void NewMailArrives(List<MyNotificationEvent> inbox)
		{
			EditMailbox(doc => Item(doc, "Folder", "anna-inbox").Add(new XElement("Message", new XAttribute("Id", "anna-mail-new"), new XAttribute("Subject", "Order"))));
			// Waits for an item event carrying the new message's id.
			WaitFor(() => { lock (inbox) return inbox.OfType<MyItemEvent>().Any(e => e.ItemId.UniqueId == "anna-mail-new"); });
		}

		[Fact]
		public void APullSubscriptionHandsOnTheItemEventsItFetches()
		{
			SaveAnna();
			var pull = NewSubscription(Start(), "EWSPullSubscription", out var inbox);
			// Subscribe returns true when the subscription is in place.
			Assert.True((bool)Call(pull, "Subscribe"));
			NewMailArrives(inbox);
			Call(pull, "UnSubscribe");
		}

		[Fact]
		public void AStreamingSubscriptionThatFailedToCloseWhileTheServerWasGoneSubscribesAgain()
		{
			SaveAnna();
			var streaming = NewSubscription(Start(), "EWSStreamingSubscription", out var inbox);
			Assert.True((bool)Call(streaming, "Subscribe"));
			// With the server's data file missing, UnSubscribe cannot reach the server.
			Environment.SetEnvironmentVariable("EWS_MAILBOX_DATA", Path.Combine(_dir, "none.xml"));
			Call(streaming, "UnSubscribe");
			Environment.SetEnvironmentVariable("EWS_MAILBOX_DATA", Mailbox);
			// After the data file is restored, the same object has to subscribe again and deliver
			// events.
			Assert.True((bool)Call(streaming, "Subscribe"));
			NewMailArrives(inbox);
			Call(streaming, "UnSubscribe");
		}

		[Fact]
		public void AStreamingSubscriptionFollowsTheFoldersWhoseDescriptionIsSet()
		{
			SaveAnna();
			var host = Start();
			// TaskSubscription is cleared before the streaming subscription is created; inbox
			// events still have to arrive.
			host.AddIn.GetType().Assembly.GetType("Jallavik.Client.EWSConnector.SubscriptionList").GetField("TaskSubscription").SetValue(null, null);
			var streaming = NewSubscription(host, "EWSStreamingSubscription", out var inbox);
			Assert.True((bool)Call(streaming, "Subscribe"));
			NewMailArrives(inbox);
			Call(streaming, "UnSubscribe");
		}
	}
}
