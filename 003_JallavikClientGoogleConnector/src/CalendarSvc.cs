using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using NLog;

namespace Jallavik.Client.GoogleConnector
{
    /// <summary>
    /// 	Reads the account's calendars and hands the events of the enabled ones to the host's
    /// 	appointment notify sink, again every GoogleUpdateRate minutes until detached.
    /// </summary>
    internal class CalendarSvc
    {
        static Logger _log = LogManager.GetCurrentClassLogger();

        GoogleConnector _owningGoogleConnector;
        SearchNode _owningSN;
        CalendarService _service;
        Timer _timer;
        ICOMDatabaseAppointmentNotify _notify;
        int _daysSpan;
        object _appointments;

        /// <summary>
        /// 	The events of this node from the last read; every node's list goes into the shared
        /// 	container on each reload.
        /// </summary>
        List<COMAppointment> _lastRead = new List<COMAppointment>();

        public CalendarSvc(GoogleConnector owningGoogleConnector, SearchNode owningSN)
        {
            _owningGoogleConnector = owningGoogleConnector;
            _owningSN = owningSN;

            // Stops the refresh when the application exits.
            GoogleConnector.ProCallExit += DetachNotify;
        }

        public void InitService(UserCredential credential)
        {
            _service = new CalendarService(new BaseClientService.Initializer() { HttpClientInitializer = credential, ApplicationName = "Google" });
        }

        /// <summary>
        /// 	The account's calendars; empty when they cannot be read.
        /// </summary>
        internal IList<CalendarListEntry> GetCalendarList()
        {
            try
            {
                return _service.CalendarList.List().Execute().Items;
            }
            catch (Exception e)
            {
                _log.Error("Failed to get calendars: {0}", e.Message);
                _owningSN.HandleError(e);
                return new List<CalendarListEntry>();
            }
        }

        public CalendarListEntry GetPrimaryCalendar()
        {
            return GetCalendarList().FirstOrDefault(x => x.Primary == true);
        }

        public void AttachNotify(ICOMDatabaseAppointmentNotify notify, int daysSpan, object appointments)
        {
            lock (this)
            {
                _notify = notify;
                _daysSpan = daysSpan;
                _appointments = appointments;
                _timer?.Dispose();
                _timer = new Timer(x => Reload(), null, TimeSpan.Zero, TimeSpan.FromMinutes(Statics.GoogleUpdateRate));
            }
        }

        public void DetachNotify()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
                _notify = null;
            }
        }

        /// <summary>
        /// 	Reads the events of this node's enabled calendars from today for the day span, then
        /// 	refills the host's container with the events of all nodes and notifies the host.
        /// </summary>
        private void Reload()
        {
            lock (this)
            {
                if (_notify == null)
                    return;

                var from = DateTime.Today;
                var read = new List<COMAppointment>();
                foreach (var cal in _owningGoogleConnector.EnabledCalendars.Where(x => x.Item1 == _owningSN._email).ToList())
                {
                    try
                    {
                        var request = _service.Events.List(cal.Item2);
                        request.TimeMin = from;
                        request.TimeMax = from.AddDays(_daysSpan);
                        read.AddRange(request.Execute().Items.Select(ToCOMAppointment));
                    }
                    catch (Exception e)
                    {
                        _log.Error("Failed to get events of {0}: {1}", cal.Item2, e.Message);
                        _owningSN.HandleError(e);
                    }
                }
                _lastRead = read;

                var container = (IECOMAppointments)_appointments;
                lock (container)
                {
                    container.Clear();
                    foreach (var a in _owningGoogleConnector.ValidSearchnodes.Select(x => x.GetCalendarSvc()).Where(x => x != null).SelectMany(x => x._lastRead).ToList())
                    {
                        container.Add(a);
                    }
                    _notify.OnAppointmentsReload(container);
                }
            }
        }

        /// <summary>
        /// 	Start and End are stored in UTC; an event with a date only is an all-day event.
        /// </summary>
        private COMAppointment ToCOMAppointment(Event e)
        {
            var start = e.Start.DateTime ?? DateTime.Parse(e.Start.Date);
            var end = e.End.DateTime ?? DateTime.Parse(e.End.Date);
            return new COMAppointment()
            {
                Subject = e.Summary,
                Location = e.Location,
                Body = e.Description,
                Start = start.ToUniversalTime(),
                End = end.ToUniversalTime(),
                EntryID = e.Id,
                InstanceKey = e.Id,
                OwnerName = _owningSN._email,
                DataSource = Statics.DatabaseName,
                Status = 2,
                AllDay = e.Start.DateTime == null ? 1 : 0,
                Duration = (int)(end - start).TotalMinutes
            };
        }
    }
}
