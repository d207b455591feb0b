// Stand-in for Google's Calendar API v3 (Google.Apis.Calendar.v3): calendar list and events of the local account store, read with the credential's access token.
namespace Google.Apis.Calendar.v3
{
	using System;
	using System.Linq;
	using System.Net;
	using Google.Apis.Auth.OAuth2;
	using Google.Apis.Calendar.v3.Data;
	using Google.Apis.Services;
	using Google.GData.Client;

	public class CalendarService
	{
		private readonly BaseClientService.Initializer _initializer;

		public CalendarService(BaseClientService.Initializer initializer)
		{
			_initializer = initializer;
			CalendarList = new CalendarListResource(this);
			Events = new EventsResource(this);
		}

		public static class Scope
		{
			public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
		}

		public CalendarListResource CalendarList { get; }
		public EventsResource Events { get; }

		/// <summary>The account listing the credential's access token, else Google's 401 answer.</summary>
		internal StandInStore.Account Account()
		{
			// The real client sends this token and refreshes it once it expires. Here the token is
			// only looked up in the local store, so an unknown or missing token gives 401 at once.
			var email = StandInStore.FindAccount((_initializer.HttpClientInitializer as UserCredential)?.Token?.AccessToken);
			if (email == null)
				throw new GoogleApiException("calendar", "Request had invalid authentication credentials.") { HttpStatusCode = HttpStatusCode.Unauthorized };
			return StandInStore.Load(email);
		}
	}

	public class CalendarListResource
	{
		private readonly CalendarService _service;

		internal CalendarListResource(CalendarService service) { _service = service; }

		public ListRequest List() => new ListRequest(_service);

		public class ListRequest
		{
			private readonly CalendarService _service;

			internal ListRequest(CalendarService service) { _service = service; }

			public CalendarList Execute()
			{
				// All calendars come back in one list, with no paging and no NextPageToken, unlike
				// the real call.
				return new CalendarList { Items = _service.Account().Calendars.Select(c => new CalendarListEntry { Id = c.Id, Summary = c.Summary, Primary = c.Primary }).ToList() };
			}
		}
	}

	public class EventsResource
	{
		private readonly CalendarService _service;

		internal EventsResource(CalendarService service) { _service = service; }

		public ListRequest List(string calendarId) => new ListRequest(_service, calendarId);

		public class ListRequest
		{
			private readonly CalendarService _service;
			private readonly string _calendarId;

			internal ListRequest(CalendarService service, string calendarId) { _service = service; _calendarId = calendarId; }

			public DateTime? TimeMin { get; set; }
			public DateTime? TimeMax { get; set; }

			/// <summary>Events that overlap [TimeMin, TimeMax), ordered by start.</summary>
			public Events Execute()
			{
				// Only an exact stored Id matches; the real API also accepts "primary" for the
				// account's primary calendar.
				var calendar = _service.Account().Calendars.FirstOrDefault(c => c.Id == _calendarId)
					?? throw new GoogleApiException("calendar", "Not Found") { HttpStatusCode = HttpStatusCode.NotFound };
				return new Events
				{
					Items = calendar.Events
						.Where(e => (TimeMin == null || When(e.End) > TimeMin) && (TimeMax == null || When(e.Start) < TimeMax))
						.OrderBy(e => When(e.Start)).ToList()
				};
			}

			private static DateTime When(EventDateTime t) => t.DateTime ?? DateTime.Parse(t.Date);
		}
	}
}

namespace Google.Apis.Calendar.v3.Data
{
	using System.Collections.Generic;

	public class CalendarList
	{
		public IList<CalendarListEntry> Items { get; set; }
	}

	public class CalendarListEntry
	{
		public string Id { get; set; }
		public string Summary { get; set; }
		public bool? Primary { get; set; }
	}

	public class Events
	{
		public IList<Event> Items { get; set; }
	}

	public class Event
	{
		public string Id { get; set; }
		public string Summary { get; set; }
		public string Description { get; set; }
		public string Location { get; set; }
		public EventDateTime Start { get; set; }
		public EventDateTime End { get; set; }
	}

	public class EventDateTime
	{
		public System.DateTime? DateTime { get; set; }
		public string Date { get; set; }
	}
}
