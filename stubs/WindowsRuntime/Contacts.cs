// Stand-in for the Windows SDK contracts' Windows.ApplicationModel.Contacts: a read-only contact store over the vCard files (*.vcf) of the folder named by the environment variable WINDOWS_CONTACTS_DIR; each file is one contact list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.Contacts
{
	public enum ContactStoreAccessType
	{
		AppContactsReadWrite = 0,
		AllContactsReadOnly = 1,
		AllContactsReadWrite = 2,
	}

	public enum ContactPhoneKind { Home = 0, Mobile = 1, Work = 2, Other = 3, Pager = 4, BusinessFax = 5, HomeFax = 6, Company = 7, Assistant = 8, Radio = 9 }

	public enum ContactEmailKind { Personal = 0, Work = 1, Other = 2 }

	public enum ContactAddressKind { Home = 0, Work = 1, Other = 2 }

	public sealed class ContactPhone
	{
		public string Number { get; set; }
		public ContactPhoneKind Kind { get; set; }
	}

	public sealed class ContactEmail
	{
		public string Address { get; set; }
		public ContactEmailKind Kind { get; set; }
	}

	public sealed class ContactAddress
	{
		public string StreetAddress { get; set; }
		public string Locality { get; set; }
		public string Region { get; set; }
		public string PostalCode { get; set; }
		public string Country { get; set; }
		public ContactAddressKind Kind { get; set; }
	}

	public sealed class ContactJobInfo
	{
		public string CompanyName { get; set; }
		public string Department { get; set; }
		public string Title { get; set; }
	}

	public sealed class ContactWebsite
	{
		public Uri Uri { get; set; }
	}

	public sealed class Contact
	{
		public string Id { get; internal set; }
		public string ContactListId { get; internal set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string DisplayNameOverride { get; set; }
		public string Notes { get; set; }
		public IList<ContactPhone> Phones { get; } = new List<ContactPhone>();
		public IList<ContactEmail> Emails { get; } = new List<ContactEmail>();
		public IList<ContactAddress> Addresses { get; } = new List<ContactAddress>();
		public IList<ContactJobInfo> JobInfo { get; } = new List<ContactJobInfo>();
		public IList<ContactWebsite> Websites { get; } = new List<ContactWebsite>();

		/// <summary>
		/// The override (a vCard's FN) when set, else first and last name.
		/// </summary>
		public string DisplayName
		{
			get { return !string.IsNullOrEmpty(DisplayNameOverride) ? DisplayNameOverride : string.Join(" ", new[] { FirstName, LastName }.Where(s => !string.IsNullOrEmpty(s))); }
		}
	}

	public sealed class ContactList
	{
		public string Id { get; internal set; }
		public string DisplayName { get; internal set; }
	}

	public sealed class ContactChangedEventArgs
	{
	}

	public sealed class ContactBatch
	{
		internal ContactBatch(IReadOnlyList<Contact> contacts)
		{
			Contacts = contacts;
		}

		public IReadOnlyList<Contact> Contacts { get; }
	}

	/// <summary>
	/// Reads the store's contacts in batches of at most 100, parsing the files as it goes; an
	/// empty batch marks the end.
	/// </summary>
	public sealed class ContactReader
	{
		private readonly IEnumerator<Contact> _contacts;

		internal ContactReader(IEnumerable<Contact> contacts)
		{
			_contacts = contacts.GetEnumerator();
		}

		public IAsyncOperation<ContactBatch> ReadBatchAsync()
		{
			return AsyncOperation<ContactBatch>.Run(() =>
			{
				var batch = new List<Contact>();
				while (batch.Count < 100 && _contacts.MoveNext())
					batch.Add(_contacts.Current);
				return new ContactBatch(batch);
			});
		}
	}

	public sealed class ContactStore
	{
		private readonly string _folder;
		private readonly FileSystemWatcher _watcher;
		private readonly Timer _settle;

		/// <summary>
		/// Raised once the vCard files have stopped changing for half a second, so that a reload
		/// reads whole files.
		/// </summary>
		public event TypedEventHandler<ContactStore, ContactChangedEventArgs> ContactChanged;

		internal ContactStore(string folder)
		{
			_folder = folder;
			if (!Directory.Exists(folder))
				return;
			_settle = new Timer(_ => ContactChanged?.Invoke(this, new ContactChangedEventArgs()));
			_watcher = new FileSystemWatcher(folder, "*.vcf");
			FileSystemEventHandler changed = (s, e) => _settle.Change(500, Timeout.Infinite);
			_watcher.Changed += changed;
			_watcher.Created += changed;
			_watcher.Deleted += changed;
			_watcher.Renamed += (s, e) => changed(s, e);
			_watcher.EnableRaisingEvents = true;
		}

		private IEnumerable<string> Files()
		{
			return Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.vcf").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
		}

		public ContactReader GetContactReader()
		{
			return new ContactReader(Files().SelectMany(f => VCard.Read(Path.GetFileNameWithoutExtension(f), File.ReadAllText(f, Encoding.UTF8))));
		}

		public IAsyncOperation<IReadOnlyList<ContactList>> FindContactListsAsync()
		{
			return AsyncOperation<IReadOnlyList<ContactList>>.Run(() => Files().Select(f => Path.GetFileNameWithoutExtension(f)).Select(n => new ContactList { Id = n, DisplayName = n }).ToList());
		}
	}

	public static class ContactManager
	{
		internal static string Folder
		{
			get { return Environment.GetEnvironmentVariable("WINDOWS_CONTACTS_DIR"); }
		}

		public static IAsyncOperation<ContactStore> RequestStoreAsync(ContactStoreAccessType accessType)
		{
			return AsyncOperation<ContactStore>.Run(() => new ContactStore(Folder));
		}

		/// <summary>
		/// Writes a vCard 3.0; the stand-in's contacts carry no photo, the only part the real
		/// conversion shrinks to stay under maxBytes.
		/// </summary>
		public static IAsyncOperation<RandomAccessStreamReference> ConvertContactToVCardAsync(Contact contact, uint maxBytes)
		{
			return AsyncOperation<RandomAccessStreamReference>.Run(() => new RandomAccessStreamReference(Encoding.UTF8.GetBytes(VCard.Write(contact))));
		}
	}
}
