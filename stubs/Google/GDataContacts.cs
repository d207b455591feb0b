// Stand-in for Google's GData contacts service types (Google.GData.Contacts): the photo query, the feed address and the contact entry parts.
namespace Google.GData.Contacts
{
	using System;
	using System.IO;
	using System.Linq;
	using Google.GData.Client;
	using Google.GData.Extensions;

	public class ContactsService
	{
		private readonly RequestSettings _settings;

		internal ContactsService(RequestSettings settings)
		{
			_settings = settings;
		}

		/// <summary>Answers a photo address ".../photos/media/{account}/{contact id}" from the account's photo file.</summary>
		public Stream Query(Uri queryUri)
		{
			// Only photo addresses are answered: the account comes from the second-to-last path
			// segment and the contact id from the last. The real Query fetches any feed address.
			var email = StandInStore.Authorize(_settings, queryUri);
			var seg = queryUri.AbsolutePath.Split('/');
			if (Uri.UnescapeDataString(seg[seg.Length - 2]) != email)
				throw new GDataRequestException(queryUri, 403, "Forbidden", "Access to this account is not allowed.");
			var file = StandInStore.PhotoPath(email, seg.Last());
			if (!File.Exists(file))
				throw new GDataRequestException(queryUri, 404, "Not Found", "Photo not found");
			return new MemoryStream(File.ReadAllBytes(file));
		}
	}

	public class ContactsQuery
	{
		public static string CreateContactsUri(string userID)
		{
			return "https://www.google.com/m8/feeds/contacts/" + Uri.EscapeDataString(userID) + "/full";
		}
	}

	public class ContactEntry
	{
		public ExtensionCollection<Website> Websites { get; } = new ExtensionCollection<Website>();
		public ExtensionCollection<UserDefinedField> UserDefinedFields { get; } = new ExtensionCollection<UserDefinedField>();
	}

	public class Website
	{
		public string Href { get; set; }
		public string Rel { get; set; }
	}

	public class UserDefinedField
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public class GroupMembership
	{
		public string HRef { get; set; }
	}
}
