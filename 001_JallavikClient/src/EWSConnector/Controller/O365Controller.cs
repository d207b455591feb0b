/*
 * Opens Office 365 mail, calendar, contacts and tasks in the default browser, as an
 * IOfficeController. A new appointment is described entirely by the query string of a compose deep
 * link. A new mail or task is first saved to Exchange through EWSService and then opened by its
 * new ID. Existing contacts and appointments are bound by ID, and their web-client query strings
 * are loaded with the property set, logger and base URL shared from OWAController. Several members
 * do nothing, return false or throw NotImplementedException.
 */
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Web;
using Jallavik.Client.DatabaseAddinCommons;
using Jallavik.Settings.EWSConnector;

namespace Jallavik.Client.EWSConnector.Controller
{
    /// <summary>
    /// Has no fields: every member either builds a URL or talks to Exchange through the static
    /// EWSService, so instances carry no state.
    /// </summary>
    class O365Controller : IOfficeController
    {
        /// <summary>
        /// Hands the URL to Process.Start, which opens it with the system's handler for https
        /// links; every browser launch here except CreateTaskInspector's goes through this method.
        /// </summary>
        void LaunchBrowser365(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// Nothing is saved to Exchange; the user finishes and saves the event in the browser. Only
        /// fields that are set become parameters, so an appointment with no subject, dates or
        /// attendees opens an empty compose form.
        /// </summary>
        public void CreateAppointmentInspector(IECOMAppointment comAppointment, IEnumerable<string> atendees)
        {
            var url = "https://outlook.office.com/calendar/deeplink/compose";
            NameValueCollection properties = new NameValueCollection();

            if (!string.IsNullOrEmpty(comAppointment.Subject))
            {
                properties.Add("subject", comAppointment.Subject);
            }

            if (!string.IsNullOrEmpty(comAppointment.Body))
            {
                properties.Add("body", comAppointment.Body);
            }

            // Add date and time
            if (comAppointment.Start.ToOADate() != 0)
            {
                // Reached only when Start isn't the OLE Automation base date, which ToOADate turns
                // into 0 and which serves as the unset marker. ToUniversalTime shifts a local or
                // unspecified time, so a 15:00 start in a UTC+2 zone is sent as 13:00Z.
                properties.Add("startdt", comAppointment.Start.ToUniversalTime().ToString("o")); // e.g. "2021-04-09T15:00:40.6040000Z"
            }

            if (comAppointment.End.ToOADate() != 0)
            {
                // Start and end are checked separately, so a link may carry only one of them.
                properties.Add("enddt", comAppointment.End.ToUniversalTime().ToString("o")); // e.g. "2021-04-09T15:00:40.6040000Z"
            }

            if (comAppointment.AllDay > 0)
            {
                // AllDay is an integer flag: any positive value sends allday=1, while zero or a
                // negative value leaves the parameter out.
                properties.Add("allday", "1");
            }

            if (!string.IsNullOrEmpty(comAppointment.Location))
            {
                properties.Add("location", comAppointment.Location);
            }

            // Add to attendees
            if (atendees != null && atendees.Count() > 0)
            {
                // All attendees share one comma-separated value, e.g. "a" and "b" give to=a,b; the
                // sequence is enumerated once by Count() and again by Join.
                properties.Add("to", string.Join(",", atendees));
            }

            // url has no '?' of its own, so the link is well formed only if ToQueryString's result
            // supplies it.
            LaunchBrowser365(url + properties.ToQueryString());
        }

        /// <summary>
        /// Creates nothing and opens no browser, in line with IsContactInspectorAvailable returning
        /// false.
        /// </summary>
        public void CreateContactInspector(IECOMContact4 contact, string folderID, string folderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
        }
        /// <summary>
        /// The mail must exist in Exchange before the web client can open it. It is therefore saved
        /// to Drafts, then reloaded with the web-client query strings, which yield its item ID.
        /// </summary>
        public void CreateEmailInspector(IECOMMail pEMail)
        {
            EmailMessage mail = EWSConverter.COMMailToEWSMail(pEMail, true);
            EWSService.Execute(() => mail.Save(WellKnownFolderName.Drafts));
            EWSService.Execute(() => mail.Load(OWAController.webClientPropSet));

            // The edit form is preferred; the read form is used only when the edit string is null
            // or empty.
            string queryString = (!String.IsNullOrEmpty(mail.WebClientEditFormQueryString) ? mail.WebClientEditFormQueryString : mail.WebClientReadFormQueryString);

            string itmID = "";
            if (!string.IsNullOrEmpty(queryString))
            {
                var startIndex = queryString.IndexOf("ItemID=");
                var endIndex = queryString.IndexOf("&", startIndex);
                // Takes the text between "ItemID=" and the next "&", e.g. "v=1&ItemID=abc&x=2"
                // yields "abc"; Substring doesn't decode it, so the ID keeps whatever encoding the
                // query string had.
                itmID = queryString.Substring(startIndex + "ItemID=".Length, endIndex - startIndex - "ItemID=".Length);
            }

            // When neither query string is set, itmID stays empty and the link ends at the bare
            // compose path.
            string url = "https://outlook.office.com/mail/deeplink/compose/" + itmID;

            LaunchBrowser365(url);
        }

        public void CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd,
                            object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string folderEntryID,
                            string folderStoreID)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Saves a new task to the default Tasks folder, tagged with the category and with extended
        /// properties that link it back to the contact and phone number. Each property is written
        /// only when its source is non-empty, so a contact without a store ID just lacks that
        /// property.
        /// </summary>
        public void CreateTaskInspector(IECOMContact4 contact, string number, string subject)
        {
            Task task = new Task(EWSService.DefaultExchangeService);

            if (!String.IsNullOrEmpty(subject))
            {
                task.Subject = subject;
            }
            task.Categories = new StringList(new[] { Statics.PCCategory }); // seem to be read only

            // ExtendedProperties
            if (!string.IsNullOrEmpty(contact.EntryIDDB))
            {
                task.SetExtendedProperty(
                    PropertyDefinitions.EPCContactDBEntryID, contact.EntryIDDB);
            }

            if (!string.IsNullOrEmpty(contact.EntryID))
            {
                task.SetExtendedProperty(PropertyDefinitions.EPCContactEntryID, contact.EntryID);
            }

            if (!string.IsNullOrEmpty(contact.EntryIDStore))
            {
                task.SetExtendedProperty(
                    PropertyDefinitions.EPCContactStoreEntryID, contact.EntryIDStore);
            }

            if (!string.IsNullOrEmpty(number))
            {
                task.SetExtendedProperty(PropertyDefinitions.EPCPhoneNumber, number);
            }

            if (!string.IsNullOrEmpty(contact.DisplayName))
            {
                task.SetExtendedProperty(
                    PropertyDefinitions.EPCContactName, contact.DisplayName);
            }

            // Saving must happen first, because task.Id is assigned by the server and the URL
            // below reads it.
            EWSService.Execute(() => task.Save(WellKnownFolderName.Tasks));

            // EscapeDataString keeps characters such as '+', '/' and '=' in the ID from breaking
            // the query.
            var url = string.Format("https://outlook.office365.com/owa/#viewmodel=TaskReadingPaneViewModelPopOutFactory&ItemID={0}&wid=88&ispopout=1",
                Uri.EscapeDataString(task.Id.UniqueId)
            );

            Process.Start(url);
        }
        public void GetSelectedContacts(IECOMContacts4 pContacts)
        {
            throw new NotImplementedException();
        }
        public bool IsContactInspectorAvailable()
        {
            // DEBUG is not allowed for 365
            return false;
        }
        /// <summary>
        /// Always false, because the browser window isn't tracked by this class.
        /// </summary>
        public bool IsInForeground()
        {
            return false;
        }
        public bool IsJournalInspectorAvailable(string journalFolderStore)
        {
            // DEBUG is not allowed for 365
            return false;
        }

        /// <summary>
        /// The folder openers go straight to fixed web paths and, unlike OWAController's, make no
        /// Exchange call.
        /// </summary>
        public void OpenCalendarFolder()
        {
            LaunchBrowser365("https://outlook.office.com/calendar/");
        }

        public void OpenContactsFolder()
        {
            LaunchBrowser365("https://outlook.office.com/people/");
        }

        public void OpenInboxFolder()
        {
            LaunchBrowser365("https://outlook.office.com/mail/");
        }

        public void OpenUserCalendarFolder(IECOMContact4 pContact)
        {
            // DEBUG Not supported
        }

        public void OpenUserContactFolder(IECOMContact4 pContact)
        {
            // DEBUG Not supported
        }

        public void ShowContact(IECOMContact4 pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            // Binds in the contact's own store with IdOnly, so this first round-trip only confirms
            // the item exists; a null result is logged and ends the method.
            Contact ewsContact = EWSService.Execute(() => Contact.Bind(EWSService.GetExchangeService(pContact.EntryIDStore), new ItemId(pContact.EntryID), BasePropertySet.IdOnly), pContact.EntryIDStore);

            if (ewsContact == null)
            {
                OWAController._log.Error("Could not find contact {0} in store {1}", pContact.EntryID, pContact.EntryIDStore);
                return;
            }

            // The second round-trip loads only the ID and the two web-client query strings.
            EWSService.Execute(() => ewsContact.Load(OWAController.webClientPropSet), pContact.EntryIDStore);


            // ?? falls back only on null, so an empty edit string is kept rather than replaced by
            // the read string.
            string url = ewsContact.WebClientEditFormQueryString ?? ewsContact.WebClientReadFormQueryString;

            LaunchBrowser365(OWAController.office365owaBaseURL + url);
        }
        public bool ShowJournalItem(string connectionId, string journalFolderStore)
        {
            throw new NotImplementedException();
        }
        public void ShowTask(IECOMTask task)
        {
            // No Exchange call is made; the escaped TaskID goes into the same pop-out link that
            // CreateTaskInspector builds, since the shared base is the same host and path.
            LaunchBrowser365(string.Format(
                OWAController.office365owaBaseURL + "#viewmodel=TaskReadingPaneViewModelPopOutFactory&ItemID={0}&wid=88&ispopout=1", Uri.EscapeDataString(task.TaskID)));
        }

        public bool IsOpenUserCalendarFolderAllowed(IECOMContact4 pContact)
        {
            // DEBUG Not supported
            return false;
        }

        /// <summary>
        /// Binds with only AppointmentType loaded, in order to decide which item to open. An
        /// occurrence is swapped for its recurring master, so the whole series opens; masters,
        /// single items and exceptions open as they are.
        /// </summary>
        public void ShowAppointment(IECOMAppointment comAppointment)
        {
            Appointment ewsAppointment = EWSService.Execute(() => Appointment.Bind(EWSService.GetExchangeService(EWSService.DefaultMailbox),
                new ItemId(comAppointment.EntryID), new PropertySet(AppointmentSchema.AppointmentType)), null);

            if (ewsAppointment == null)
            {
                OWAController._log.Error("Could not bind to appointment: {0}", comAppointment.EntryID);
                return;
            }

            switch (ewsAppointment.AppointmentType)
            {
                case AppointmentType.RecurringMaster: // The appointment is a master for a recurring appointment.
                    OWAController._log.Trace("Appointment is the recurring master.");
                    break;
                case AppointmentType.Single: // The appointment is a single appointment.
                    OWAController._log.Trace("Appointment is a single instance meeting (no appointment series).");
                    break;
                case AppointmentType.Occurrence: // The appointment is instance of a recurring appointment.
                    OWAController._log.Trace("Appointment is an occurrence of an appointment series");
                    // Rebinding replaces ewsAppointment, so the ID and web-client strings loaded
                    // below belong to the series master.
                    ewsAppointment = EWSService.Execute<Appointment>(() => Appointment.BindToRecurringMaster(EWSService.GetExchangeService(EWSService.DefaultMailbox),
                        new ItemId(comAppointment.EntryID)), null);
                    break;
                case AppointmentType.Exception: // The appointment is an exception to a recurring appointment.
                    OWAController._log.Trace("Appointment is an exception to the appointment series.");
                    break;
                default:
                    break;
            }

            // Loads the two web-client strings; the edit form wins, and the read form is the
            // fallback.
            EWSService.Execute(() => ewsAppointment.Load(OWAController.webClientPropSet), EWSService.DefaultMailbox);

            if (!string.IsNullOrEmpty(ewsAppointment.WebClientEditFormQueryString))
            {
                OWAController._log.Debug("Opening appointment item for editing: {0}", ewsAppointment.WebClientEditFormQueryString);

                LaunchBrowser365(OWAController.office365owaBaseURL + ewsAppointment.WebClientEditFormQueryString);
            }
            else if (!string.IsNullOrEmpty(ewsAppointment.WebClientReadFormQueryString))
            {
                OWAController._log.Debug("Opening appointment item for reading: {0}", ewsAppointment.WebClientReadFormQueryString);

                // Swaps the read view model for a calendar path, e.g.
                // "...&viewmodel=ReadMessageItem&ItemID=x" becomes
                // "...&path=/calendar/item&ItemID=x".
                LaunchBrowser365(OWAController.office365owaBaseURL + ewsAppointment.WebClientReadFormQueryString.Replace("&viewmodel=ReadMessageItem", "&path=/calendar/item")); // "/calendar/item" seems to be ignored
            }
            else
            {
                // When both strings are empty, nothing opens and only the item's unique ID is
                // logged.
                OWAController._log.Error("WebClientReadFormQueryString and WebClientEditFormQueryString null/empty for: {0}", ewsAppointment.Id.UniqueId);
            }
        }
    }
}
