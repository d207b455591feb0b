// Stand-in for Google's GData client core (Google.GData.Client): OAuth2 parameters, request settings, feeds, request errors, and the local account store behind them.
namespace Google.GData.Client
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Runtime.Serialization;
	using System.Security.Cryptography;
	using Google.Apis.Calendar.v3.Data;
	using Google.Contacts;
	using Newtonsoft.Json;

	public class OAuth2Parameters
	{
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public string Scope { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
	}

	public class RequestSettings
	{
		public RequestSettings(string applicationName, OAuth2Parameters parameters)
		{
			OAuth2Parameters = parameters;
		}

		internal OAuth2Parameters OAuth2Parameters { get; }
		public int PageSize { get; set; } = -1;
		public bool AutoPaging { get; set; }
	}

	public class Feed<T>
	{
		internal Feed(IEnumerable<T> entries, string id)
		{
			// Entries are read all at once here, while the real feed fetches further pages lazily
			// during enumeration when AutoPaging is on.
			Entries = entries.ToList();
			AtomFeed = new AtomFeed { Id = new AtomId { Uri = new AtomUri { Content = id } } };
		}

		public IEnumerable<T> Entries { get; }
		public AtomFeed AtomFeed { get; }
	}

	public class AtomFeed
	{
		public AtomId Id { get; internal set; }
	}

	public class AtomId
	{
		public AtomUri Uri { get; internal set; }
	}

	public class AtomUri
	{
		public string Content { get; internal set; }
	}

	public class GDataRequestException : Exception
	{
		internal GDataRequestException(Uri requestUri, int status, string statusDescription, string responseString)
			: base("Execution of request failed: " + requestUri)
		{
			ResponseString = responseString;
			// The response object is made without running a constructor, so only StatusCode and
			// StatusDescription carry values. The real exception wraps the server's actual
			// response.
			var response = (StandInResponse)FormatterServices.GetUninitializedObject(typeof(StandInResponse));
			response.Status = (HttpStatusCode)status;
			response.Description = statusDescription;
			Response = response;
		}

		public string ResponseString { get; }
		public WebResponse Response { get; }

		private class StandInResponse : HttpWebResponse
		{
			internal HttpStatusCode Status;
			internal string Description;
			private StandInResponse() : base(null, default(StreamingContext)) { }
			public override HttpStatusCode StatusCode => Status;
			public override string StatusDescription => Description;
		}
	}

	/// <summary>
	/// One account per folder under the store root (environment variable GOOGLE_STANDIN_STORE):
	/// {root}/{e-mail}/account.json holds tokens, groups, contacts and calendars with their events;
	/// {root}/{e-mail}/photos/{contact id}.jpg holds the photos.
	/// </summary>
	internal static class StandInStore
	{
		internal class Account
		{
			public List<string> Tokens = new List<string>();
			public List<Group> Groups = new List<Group>();
			public List<Contact> Contacts = new List<Contact>();
			public List<StoredCalendar> Calendars = new List<StoredCalendar>();
		}

		internal class StoredCalendar : CalendarListEntry
		{
			public List<Event> Events = new List<Event>();
		}

		private static readonly object _lock = new object();
		private static readonly JsonSerializerSettings _json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented };

		internal static string Root => Environment.GetEnvironmentVariable("GOOGLE_STANDIN_STORE")
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleStandIn");

		private static string AccountFile(string email) => Path.Combine(Root, email, "account.json");

		internal static string PhotoPath(string email, string contactId) => Path.Combine(Root, email, "photos", contactId + ".jpg");

		/// <summary>The account whose data lists the access token; null when none does.</summary>
		internal static string FindAccount(string accessToken)
		{
			if (string.IsNullOrEmpty(accessToken) || !Directory.Exists(Root))
				return null;
			return Directory.GetDirectories(Root).Select(Path.GetFileName)
				.FirstOrDefault(email => File.Exists(AccountFile(email)) && Load(email).Tokens.Contains(accessToken));
		}

		/// <summary>The account of the request's token, or the 401 answer Google gives for an unknown token.</summary>
		internal static string Authorize(RequestSettings settings, Uri requestUri)
		{
			return FindAccount(settings.OAuth2Parameters?.AccessToken)
				?? throw new GDataRequestException(requestUri, 401, "Unauthorized", "Token invalid - Invalid token: Token not found");
		}

		internal static Account Load(string email)
		{
			lock (_lock)
			{
				var account = JsonConvert.DeserializeObject<Account>(File.ReadAllText(AccountFile(email)), _json);
				foreach (var g in account.Groups)
					g.Id = "http://www.google.com/m8/feeds/groups/" + email + "/base/" + g.ShortId;
				foreach (var c in account.Contacts)
				{
					c.Id = "http://www.google.com/m8/feeds/contacts/" + email + "/base/" + c.ShortId;
					var photo = PhotoPath(email, c.ShortId);
					// A contact without a photo file keeps a null PhotoEtag and PhotoUri here,
					// whereas the real feed gives every contact a photo link and leaves out only
					// its etag. The etag here is the quoted MD5 hex of the file bytes.
					if (File.Exists(photo))
					{
						using (var md5 = MD5.Create())
							c.PhotoEtag = "\"" + BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(photo))).Replace("-", "") + "\"";
						c.PhotoUri = new Uri("https://www.google.com/m8/feeds/photos/media/" + email + "/" + c.ShortId);
					}
				}
				return account;
			}
		}

		/// <summary>Reads, changes and writes back one account under the store lock.</summary>
		internal static void Update(string email, Action<Account> change)
		{
			lock (_lock)
			{
				var account = Load(email);
				change(account);
				File.WriteAllText(AccountFile(email), JsonConvert.SerializeObject(account, _json));
			}
		}
	}
}
