/*
 * Adds the mail-client verbs to the host's verb table, each an argument count paired with an
 * action that casts the program's add-in to one COM interface and makes one call on it. Register
 * runs from a static field initializer in Program, so these entries are in Program.Verbs before
 * Main looks up any verb. Contact arguments are turned into a filled HostContact by
 * Program.GetContact, and availability checks go through Succeeds, which turns a throwing call
 * into false. Set and HostMail.Attach build appointment and mail objects from plain text
 * arguments.
 */
namespace Jallavik.Host
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using ECtiClientDatabaseLib;
	using ECtiClientLib;
	using Jallavik.Client.DatabaseAddinCommons;

	/// <summary>
	/// The host's mail client calls on the Exchange add-in (folders, inspectors, journal, selection), one verb each.
	/// A contact is given as ENTRYID STORE and fetched with GetContactByEntryID, as the host holds it.
	/// </summary>
	public static class EwsOfficeVerbs
	{
		/// <summary>
		/// Returns true only so it can initialize a static bool in Program; the indexer replaces an
		/// entry that already has the same verb name.
		/// </summary>
		public static bool Register(Dictionary<string, Tuple<int, Action<Program, string[]>>> verbs)
		{
			verbs["inbox"] = Verb(0, (p, a) => ((ICOMDatabaseInboxFolder)p.AddIn).OpenInboxFolder());
			verbs["contactsfolder"] = Verb(0, (p, a) => ((ICOMDatabaseContactFolder)p.AddIn).OpenContactFolder(null));
			// Each contact verb takes the entry id first and the store id second, passed in that
			// order to GetContact.
			verbs["usercalendar"] = Verb(2, (p, a) => OpenUserCalendar(p, p.GetContact(a[0], a[1])));
			verbs["usercontacts"] = Verb(2, (p, a) => ((ICOMDatabaseContactFolder)p.AddIn).OpenContactFolder(p.GetContact(a[0], a[1])));
			// The add-in reports "not available" by throwing, so Succeeds prints false instead of
			// the verb failing.
			verbs["inspector"] = Verb(0, (p, a) => Console.WriteLine("contact inspector available: {0}", Succeeds(() => ((ICOMDatabaseContactInspector)p.AddIn).IsContactInspectorAvailable())));
			verbs["showtask"] = Verb(2, (p, a) => ((ICOMDatabaseTaskInspector)p.AddIn).ShowTask(new COMTask { TaskID = a[0], EntryIDStore = a[1] }));
			verbs["showappointment"] = Verb(1, (p, a) => ((ICOMDatabaseAppointmentInspector)p.AddIn).ShowAppointment(new COMAppointment { EntryID = a[0] }));
			verbs["createtask"] = Verb(4, (p, a) => ((ICOMDatabaseTaskInspector)p.AddIn).CreateTaskInspector(p.GetContact(a[0], a[1]), a[2], a[3]));
			// The fields are applied after Category is set to "", so a Category field given on the
			// command line wins; the second argument is split on ";" with empty entries dropped,
			// so "a;;b" gives two entries.
			verbs["createappointment"] = Verb(2, (p, a) => ((ICOMDatabaseAppointmentInspector)p.AddIn).CreateAppointmentInspector(Set(new COMAppointment { Category = "" }, a[0]), a[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
			// Set fills the mail's fields first, then Attach reads every listed file, so a missing
			// file fails the verb before CreateEmailInspector is called.
			verbs["createmail"] = Verb(2, (p, a) => ((ICOMDatabaseEmailInspector)p.AddIn).CreateEmailInspector(Set(new HostMail(), a[0]).Attach(a[1])));
			verbs["journal"] = Verb(6, (p, a) => CreateJournal(p, p.GetContact(a[0], a[1]), a[2], a[3], a[4], a[5]));
			verbs["journalavailable"] = Verb(1, (p, a) => Console.WriteLine("journal inspector available: {0}", Succeeds(() => ((ICOMDatabaseJournalInspector)p.AddIn).IsJournalInspectorAvailable(a[0]))));
			verbs["showjournal"] = Verb(2, (p, a) => Console.WriteLine("journal item shown: {0}", ((ICOMDatabaseJournalInspector)p.AddIn).ShowJournalItem(a[0], a[1])));
			// The add-in fills the host's Contacts list through its Add(object) method; the count
			// and each contact are printed after the call returns.
			verbs["selected"] = Verb(0, (p, a) => { var c = new Contacts(); ((ICOMDatabaseSelection)p.AddIn).GetSelectedContacts(c); Console.WriteLine("selected: {0}", c.Count); c.ForEach(x => Program.Print("contact", x)); });
			verbs["foreground"] = Verb(0, (p, a) => Console.WriteLine("in foreground: {0}", ((ICOMDatabaseSelection)p.AddIn).IsInForeground()));
			return true;
		}

		/// <summary>The host opens another user's calendar only when the add-in allows it.</summary>
		public static void OpenUserCalendar(Program p, IECOMContact4 contact)
		{
			var calendar = (ICOMDatabaseCalendarFolder)p.AddIn;
			// IsOpenUserCalendarFolderAllowed signals refusal by throwing; then allowed is false
			// and OpenUserCalendarFolder is not called.
			var allowed = Succeeds(() => calendar.IsOpenUserCalendarFolderAllowed(contact));
			Console.WriteLine("user calendar allowed: {0}", allowed);
			if (allowed)
				calendar.OpenUserCalendarFolder(contact);
		}

		/// <summary>A journal entry for a finished five-minute call with the contact, saved at once.</summary>
		public static void CreateJournal(Program p, IECOMContact4 contact, string connectionId, string number, string projectPin, string category)
		{
			// The call ends now and starts five minutes earlier, so an end of 10:05 gives a start
			// of 10:00; the add-in returns the new entry and store ids as out parameters.
			var end = DateTime.Now;
			((ICOMDatabaseJournalInspector)p.AddIn).CreateJournalInspector(connectionId, "200", number, "Call with " + contact.DisplayName, end.AddMinutes(-5), end, contact,
				"", projectPin, 0, "", category, 1, out var entryId, out var storeId, "", contact.EntryIDStore);
			Console.WriteLine("journal: entry={0} store={1}", entryId, storeId);
		}

		/// <summary>A COM "Is..." call: true unless it throws.</summary>
		public static bool Succeeds(Action call)
		{
			try
			{
				// Any exception, a COM error HRESULT included, becomes false and is discarded.
				call();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Sets "Name=Value,Name=Value" on the object's properties, converting to their types.</summary>
		public static T Set<T>(T target, string fields)
		{
			// Entries without "=" are skipped, and each entry is split only at its first "=", so
			// "Subject=a=b" sets Subject to "a=b".
			foreach (var kv in fields.Split(',').Where(f => f.Contains("=")).Select(f => f.Split(new[] { '=' }, 2)))
			{
				var property = target.GetType().GetProperty(kv[0]);
				// Convert.ChangeType turns the text into the property's own type with the
				// invariant culture, so "Importance=2" sets the int 2 and dates or decimals read
				// the same on any machine locale.
				property.SetValue(target, Convert.ChangeType(kv[1], property.PropertyType, CultureInfo.InvariantCulture));
			}
			return target;
		}

		/// <summary>
		/// Pairs the argument count that Main uses to slice the command line with the action to
		/// run.
		/// </summary>
		private static Tuple<int, Action<Program, string[]>> Verb(int argc, Action<Program, string[]> run) => Tuple.Create(argc, run);
	}

	/// <summary>
	/// The host's e-mail to compose: recipients ";"-separated, attachments a [2, n] array of file name and stream.
	/// </summary>
	public class HostMail : IECOMMail
	{
		public string To { get; set; } = "";
		public string Cc { get; set; } = "";
		public string Bcc { get; set; } = "";
		public string BodyHTML { get; set; } = "";
		public string BodyPlainText { get; set; } = "";
		public string Subject { get; set; } = "";
		public bool ReadReceiptRequested { get; set; }
		public bool OriginatorDeliveryReportRequested { get; set; }
		public int Importance { get; set; }
		/// <summary>
		/// The empty [2, 0] default keeps Attachments a two-row array with no columns when nothing
		/// is attached.
		/// </summary>
		public object Attachments { get; set; } = new string[2, 0];

		public string GetRecipients() => To;
		public string GetRecipientsBcc() => Bcc;
		public string GetRecipientsCc() => Cc;

		/// <summary>Attaches the files of a ";"-separated list.</summary>
		public HostMail Attach(string files)
		{
			// Blank entries are dropped, so the column count equals the number of named files.
			var names = files.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			var attachments = new object[2, names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				// Row 0 holds the name without its directory and row 1 a stream over the whole
				// file read now; "C:\a\x.pdf;y.txt" gives a [2, 2] array with "x.pdf" and "y.txt".
				attachments[0, i] = Path.GetFileName(names[i]);
				attachments[1, i] = new ComStream(File.ReadAllBytes(names[i]));
			}
			Attachments = attachments;
			return this;
		}
	}
}
