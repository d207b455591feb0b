// Stand-in for Google's GData contacts API (Google.Contacts): the contacts request over the local account store, contacts and groups.
namespace Google.Contacts
{
	using System;
	using System.IO;
	using System.Linq;
	using Google.GData.Client;
	using Google.GData.Contacts;
	using Google.GData.Extensions;
	using Newtonsoft.Json;

	public class ContactsRequest
	{
		private static readonly Uri GroupsFeed = new Uri("https://www.google.com/m8/feeds/groups/default/full");
		private static readonly Uri ContactsFeed = new Uri(ContactsQuery.CreateContactsUri("default"));

		public ContactsRequest(RequestSettings settings)
		{
			Settings = settings;
			Service = new ContactsService(settings);
		}

		public RequestSettings Settings { get; }
		public ContactsService Service { get; }

		/// <summary>The group feed; its id is the account's e-mail.</summary>
		public Feed<Group> GetGroups()
		{
			var email = StandInStore.Authorize(Settings, GroupsFeed);
			return new Feed<Group>(Page(StandInStore.Load(email).Groups.ToArray()), email);
		}

		public Feed<Contact> GetContacts()
		{
			var email = StandInStore.Authorize(Settings, ContactsFeed);
			return new Feed<Contact>(Page(StandInStore.Load(email).Contacts.ToArray()), email);
		}

		/// <summary>Without auto-paging only the first page of PageSize entries is read.</summary>
		private T[] Page<T>(T[] all)
		{
			// With AutoPaging off and no positive PageSize, every entry is returned here, whereas
			// the real feed then returns only the server's default first page.
			return !Settings.AutoPaging && Settings.PageSize > 0 ? all.Take(Settings.PageSize).ToArray() : all;
		}

		/// <summary>Stores the entry under a new id in the feed's account and returns it as stored.</summary>
		public Contact Insert(Uri address, Contact entry)
		{
			var email = StandInStore.Authorize(Settings, address);
			var user = Uri.UnescapeDataString(address.AbsolutePath.Split('/').Reverse().Skip(1).First());
			if (user != "default" && user != email)
				throw new GDataRequestException(address, 403, "Forbidden", "Access to this account is not allowed.");
			var stored = JsonConvert.DeserializeObject<Contact>(JsonConvert.SerializeObject(entry));
			stored.ShortId = Guid.NewGuid().ToString("N").Substring(0, 16);
			StandInStore.Update(email, account => account.Contacts.Add(stored));
			return StandInStore.Load(email).Contacts.First(c => c.ShortId == stored.ShortId);
		}

		public void SetPhoto(Contact c, Stream photoStream)
		{
			// The photo address is built from the contact's Id rather than taken from its
			// PhotoUri, so ".../contacts/{account}/base/{id}" becomes
			// ".../photos/media/{account}/{id}". The bytes are stored as given, whatever their
			// format.
			var uri = new Uri(c.Id.Replace("/contacts/", "/photos/media/").Replace("/base/", "/"));
			var email = StandInStore.Authorize(Settings, uri);
			if (!StandInStore.Load(email).Contacts.Any(x => x.ShortId == c.ShortId))
				throw new GDataRequestException(uri, 404, "Not Found", "Contact not found");
			Directory.CreateDirectory(Path.GetDirectoryName(StandInStore.PhotoPath(email, c.ShortId)));
			using (var file = File.Create(StandInStore.PhotoPath(email, c.ShortId)))
				photoStream.CopyTo(file);
		}
	}

	public class Contact
	{
		[JsonIgnore]
		public string Id { get; set; }
		[JsonProperty("Id")]
		internal string ShortId { get; set; }
		public string Summary { get; set; }
		public Name Name { get; set; } = new Name();
		public ExtensionCollection<EMail> Emails { get; } = new ExtensionCollection<EMail>();
		[JsonIgnore]
		public EMail PrimaryEmail => Emails.FirstOrDefault(x => x.Primary);
		public ExtensionCollection<Organization> Organizations { get; } = new ExtensionCollection<Organization>();
		public ExtensionCollection<PhoneNumber> Phonenumbers { get; } = new ExtensionCollection<PhoneNumber>();
		public ExtensionCollection<StructuredPostalAddress> PostalAddresses { get; } = new ExtensionCollection<StructuredPostalAddress>();
		public ExtensionCollection<IMAddress> IMs { get; } = new ExtensionCollection<IMAddress>();
		[JsonIgnore]
		public IMAddress PrimaryIMAddress => IMs.FirstOrDefault(x => x.Primary);
		public ContactEntry ContactEntry { get; } = new ContactEntry();
		[JsonIgnore]
		public string PhotoEtag { get; internal set; }
		[JsonIgnore]
		public Uri PhotoUri { get; internal set; }
		public ExtensionCollection<GroupMembership> GroupMembership { get; } = new ExtensionCollection<GroupMembership>();
	}

	public class Group
	{
		[JsonIgnore]
		public string Id { get; internal set; }
		[JsonProperty("Id")]
		internal string ShortId { get; set; }
		public string Title { get; set; }
		public string SystemGroup { get; set; }
	}
}
