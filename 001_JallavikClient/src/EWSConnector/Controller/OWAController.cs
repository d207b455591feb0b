/*
 * Opens Exchange items and folders in Outlook Web App through a browser, as the IOfficeController
 * for an EWS connection. Create methods convert the COM item with EWSConverter, save it through
 * EWSService and then open it; show methods bind the existing item by ID. Every item link goes
 * through LaunchBrowserOWA, which builds a web-client edit or read URL when Exchange 2010 or newer
 * is requested and a classic ae=Item URL otherwise. Folder links use a #path URL, or a classic
 * ae=Folder URL with an OWA-format folder ID when Settings.FallbackOldOWAURI is set.
 * webClientPropSet, _log and the base URL are static and shared with O365Controller.
 */
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Exchange.WebServices.Data;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using ECtiClientLib;
using ECtiClientDatabaseLib;
using Jallavik.Settings.EWSConnector;

namespace Jallavik.Client.EWSConnector.Controller
{
    internal class OWAController : IOfficeController
    {
        /// <summary>
        /// Holds the item ID plus the two web-client query strings, which EWS fills with the
        /// relative OWA query that opens the item for editing or reading. LaunchBrowserOWA and
        /// O365Controller both load it.
        /// </summary>
        public static readonly PropertySet webClientPropSet = new PropertySet(BasePropertySet.IdOnly,
            ItemSchema.WebClientEditFormQueryString, ItemSchema.WebClientReadFormQueryString);

        /// <summary>
        /// Public so that O365Controller logs through the same logger.
        /// </summary>
        public static Logger _log = LogManager.GetCurrentClassLogger();

        #region OWA Constants

        /// <summary>
        /// Read only by O365Controller; this class takes its scheme and host from service.Url
        /// instead.
        /// </summary>
        internal const string office365owaBaseURL = "https://outlook.office365.com/owa/";

        #endregion

        /// <summary>
        /// Used only by GetDefaultFolderOWAId, through its ICOMDatabaseFolderBase interface, to
        /// look up default folders.
        /// </summary>
        private EWSConnector _ewsConnector;

        public OWAController(EWSConnector ewsConnector)
        {
            _ewsConnector = ewsConnector;
        }

        /// <summary>
        /// Builds the contact on the service for the target store, copies the COM fields in, and
        /// saves it to the folder named by folderID before opening it. The launch leaves toEdit
        /// false, so the read form is used, and it passes no lockMailbox.
        /// </summary>
        public void CreateContactInspector(IECOMContact4 contact, string folderID, string bstrFolderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            Contact ewsContact = new Contact(EWSService.GetExchangeService(bstrFolderStoreID));

            EWSConverter.COMContactToEWSContact(contact, ref ewsContact);

            EWSService.Execute(
                () => ewsContact.Save(EWSConverter.FolderIdFromString(folderID)),
                bstrFolderStoreID);

            LaunchBrowserOWA(EWSService.GetExchangeService(bstrFolderStoreID), ewsContact);
        }

        public void CreateEmailInspector(IECOMMail pMail)
        {
            EmailMessage mail = EWSConverter.COMMailToEWSMail(pMail, true);

            // Saving gives the draft a server-side ID, which LaunchBrowserOWA needs to load its
            // web-client strings; toEdit stays false, so the draft's read form is used.
            EWSService.Execute(() => mail.Save(WellKnownFolderName.Drafts));
            LaunchBrowserOWA(EWSService.DefaultExchangeService, mail);
        }

        public void CreateAppointmentInspector(IECOMAppointment appointment, IEnumerable<string> atendees)
        {
            Appointment ewsAppointment = new Appointment(EWSService.DefaultExchangeService);

            EWSConverter.COMAppointmentToEWSAppointment(appointment, ref ewsAppointment, atendees);

            EWSService.Execute(() => ewsAppointment.Save(WellKnownFolderName.Calendar, SendInvitationsMode.SendToNone), EWSService.DefaultMailbox);
            // Saving with SendToNone keeps the attendees from being invited at this point. The
            // item is then moved to Drafts before it is opened for editing; the moved item has a
            // new ID, so it replaces the saved one.
            ewsAppointment = EWSService.Execute(() => ewsAppointment.Move(WellKnownFolderName.Drafts), EWSService.DefaultMailbox) as Appointment ?? ewsAppointment;

            // toEdit is true, so the moved draft opens in its edit form when one exists.
            LaunchBrowserOWA(EWSService.DefaultExchangeService, ewsAppointment, true, EWSService.DefaultMailbox);
        }

        /// <summary>
        /// Uses the same occurrence-to-master rule as O365Controller.ShowAppointment, but leaves
        /// loading and URL choice to LaunchBrowserOWA, with toEdit true.
        /// </summary>
        public void ShowAppointment(IECOMAppointment comAppointment)
        {
            Appointment ewsAppointment = EWSService.Execute(() => Appointment.Bind(EWSService.GetExchangeService(EWSService.DefaultMailbox),
                new ItemId(comAppointment.EntryID), new PropertySet(AppointmentSchema.AppointmentType)), null);

            if (ewsAppointment == null)
            {
                _log.Error("Could not bind to appointment: {0}", comAppointment.EntryID);
                return;
            }

            switch (ewsAppointment.AppointmentType)
            {
                case AppointmentType.RecurringMaster: // The appointment is a master for a recurring appointment.
                    _log.Trace("Appointment is the recurring master.");
                    break;
                case AppointmentType.Single: // The appointment is a single appointment.
                    _log.Trace("Appointment is a single instance meeting (no appointment series).");
                    break;
                case AppointmentType.Occurrence: // The appointment is instance of a recurring appointment.
                    _log.Trace("Appointment is an occurrence of an appointment series");
                    // The master replaces the occurrence, so LaunchBrowserOWA loads and opens the
                    // series.
                    ewsAppointment = EWSService.Execute(() => Appointment.BindToRecurringMaster(EWSService.GetExchangeService(EWSService.DefaultMailbox),
                        new ItemId(comAppointment.EntryID)), null);
                    break;
                case AppointmentType.Exception: // The appointment is an exception to a recurring appointment.
                    _log.Trace("Appointment is an exception to the appointment series.");
                    break;
            }

            LaunchBrowserOWA(EWSService.DefaultExchangeService, ewsAppointment, true, EWSService.DefaultMailbox);
        }

        public void CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd,
            object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string folderentryID,
            string folderStoreID)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Tags the task the same way O365Controller.CreateTaskInspector does. The saved task,
        /// however, opens through LaunchBrowserOWA on the service's own host rather than through a
        /// fixed Office 365 link.
        /// </summary>
        public void CreateTaskInspector(IECOMContact4 contact, string number, string subject)
        {
            Task t = new Task(EWSService.DefaultExchangeService);

            if (!String.IsNullOrEmpty(subject))
            {
                t.Subject = subject;
            }
            t.Categories = new StringList(new[] { Statics.PCCategory }); // seem to be read only

            // ExtendedProperties
            if (!string.IsNullOrEmpty(contact.EntryIDDB))
            {
                t.SetExtendedProperty(PropertyDefinitions.EPCContactDBEntryID, contact.EntryIDDB);
            }

            if (!string.IsNullOrEmpty(contact.EntryID))
            {
                t.SetExtendedProperty(PropertyDefinitions.EPCContactEntryID, contact.EntryID);
            }

            if (!string.IsNullOrEmpty(contact.EntryIDStore))
            {
                t.SetExtendedProperty(PropertyDefinitions.EPCContactStoreEntryID, contact.EntryIDStore);
            }

            if (!string.IsNullOrEmpty(number))
            {
                t.SetExtendedProperty(PropertyDefinitions.EPCPhoneNumber, number);
            }

            if (!string.IsNullOrEmpty(contact.DisplayName))
            {
                t.SetExtendedProperty(PropertyDefinitions.EPCContactName, contact.DisplayName);
            }

            // Save assigns the server ID that LaunchBrowserOWA needs in order to load the task.
            EWSService.Execute(() => t.Save(WellKnownFolderName.Tasks));
            LaunchBrowserOWA(EWSService.DefaultExchangeService, t);
        }

        public void GetSelectedContacts(IECOMContacts4 pContacts)
        {
            throw new NotImplementedException();
        }

        public bool IsContactInspectorAvailable()
        {
            return false;
        }

        public bool IsInForeground()
        {
            throw new NotImplementedException();
        }

        public bool IsJournalInspectorAvailable(string journalFolderStore)
        {
            return false;
        }

        public bool IsOpenUserCalendarFolderAllowed(IECOMContact4 pContact)
        {
            return false;
        }

        public void OpenCalendarFolder()
        {
            // Settings.FallbackOldOWAURI picks the URL style: a classic ae=Folder link with the
            // default calendar's OWA-format ID and folder class, or otherwise a #path link.
            // OpenContactsFolder and OpenInboxFolder follow the same pattern.
            if (Settings.FallbackOldOWAURI)
            {
                LaunchBrowserPathOWA(EWSService.DefaultExchangeService, GetDefaultFolderOWAId((int)ContactFactoryWrapper.ControlFlags.TypeAppoinment), "IPF.Appointment");
            }
            else
            {
                LaunchBrowserHashPathOWA(EWSService.DefaultExchangeService, "/calendar");
            }
        }

        public void OpenContactsFolder()
        {
            if (Settings.FallbackOldOWAURI)
            {
                LaunchBrowserPathOWA(EWSService.DefaultExchangeService, GetDefaultFolderOWAId((int)ContactFactoryWrapper.ControlFlags.TypeContact), "IPF.Contact");
            }
            else
            {
                LaunchBrowserHashPathOWA(EWSService.DefaultExchangeService, "/people"); // /people goes for contacts, too.
            }
        }

        public void OpenInboxFolder()
        {
            if (Settings.FallbackOldOWAURI)
            {
                LaunchBrowserPathOWA(EWSService.DefaultExchangeService, GetDefaultFolderOWAId((int)ContactFactoryWrapper.ControlFlags.TypeMail), "IPF.Note");
            }
            else
            {
                LaunchBrowserHashPathOWA(EWSService.DefaultExchangeService, "/mail");
            }
        }

        public void OpenUserCalendarFolder(IECOMContact4 pContact)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opens the folder holding the contact: binds the item in its own store to read
        /// ParentFolderId, converts that ID to OWA format and opens it as a contact folder. A
        /// failed bind returns without opening anything.
        /// </summary>
        public void OpenUserContactFolder(IECOMContact4 pContact)
        {
            Item item = EWSService.Execute(() => Item.Bind(EWSService.GetExchangeService(pContact.EntryIDStore), new ItemId(pContact.EntryID),
                new PropertySet(BasePropertySet.IdOnly, ItemSchema.ParentFolderId, ItemSchema.WebClientEditFormQueryString, ItemSchema.WebClientReadFormQueryString)));

            if (item == null)
            {
                return;
            }

            // ConvertId needs the SMTP address of the mailbox the ID belongs to, so it is looked
            // up from the contact's store.
            string mailbox = EWSService.GetAccountEMail(pContact.EntryIDStore);

            // Classic folder links need the parent folder's ID in OWA format. That ID is converted
            // under the mailbox that holds the contact's store.
            AlternateId alternateId = EWSService.Execute(() => EWSService.GetExchangeService(pContact.EntryIDStore).ConvertId(
                new AlternateId(IdFormat.EwsId, item.ParentFolderId.UniqueId, mailbox), IdFormat.OwaId)) as AlternateId;

            // If conversion yields nothing, the raw EWS folder ID is used, so a link is still
            // built.
            LaunchBrowserPathOWA(EWSService.GetExchangeService(pContact.EntryIDStore), alternateId?.UniqueId ?? item.ParentFolderId.UniqueId, "IPF.Contact");
        }

        public void ShowContact(IECOMContact4 pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            // Binds with IdOnly only to confirm the contact exists in its store. Passing
            // EntryIDStore as lockMailbox makes LaunchBrowserOWA load, and on older servers
            // convert the ID, under that store's account.
            Contact contact = EWSService.Execute(() => Contact.Bind(EWSService.GetExchangeService(pContact.EntryIDStore), new ItemId(pContact.EntryID), BasePropertySet.IdOnly), pContact.EntryIDStore);

            if (contact == null)
            {
                _log.Error("Could not find contact {0} in store {1}", pContact.EntryID, pContact.EntryIDStore);
                return;
            }

            LaunchBrowserOWA(EWSService.GetExchangeService(pContact.EntryIDStore), contact, true, pContact.EntryIDStore);
        }

        public bool ShowJournalItem(string connectionId, string journalFolderStore)
        {
            throw new NotImplementedException();
        }

        public void ShowTask(IECOMTask task)
        {
            Task t = EWSService.Execute(() => Task.Bind(EWSService.GetExchangeService(task.EntryIDStore), new ItemId(task.TaskID), BasePropertySet.IdOnly), task.EntryIDStore);

            if (t == null)
            {
                _log.Error("Could not bind to task: {0} @ {1}", task.TaskID, task.EntryIDStore);
                return;
            }

            // Same pattern as ShowContact, except toEdit is false, so the read form opens.
            LaunchBrowserOWA(EWSService.GetExchangeService(task.EntryIDStore), t, false, task.EntryIDStore);
        }

        /// <summary>
        /// Turns a relative web-client query into an absolute URL on the service's scheme and host.
        /// Servers reporting major version 15 with a build below 775.9 get a URL built from the EWS
        /// ID instead of the supplied query. For example, build 775.8 takes that branch, while
        /// 775.9 and any major version other than 15 keep queryString; the minor version isn't
        /// checked.
        /// </summary>
        private string ConvertWebClientQueryString(ExchangeService service, string queryString, string ewsIdentifier)
        {
            ExchangeServerInfo serverInfo = service.ServerInfo;
            string itemQuery = string.Empty;
            if (serverInfo.MajorVersion == 15 && (serverInfo.MajorBuildNumber < 775 || serverInfo.MajorBuildNumber == 775 && serverInfo.MinorBuildNumber < 9))
            {
                // The EWS ID is URL-encoded as UTF-8 so it can be placed in the fragment.
                itemQuery = string.Format("#viewmodel=_y.$Ep&ItemID={0}", HttpUtility.UrlEncode(ewsIdentifier, System.Text.Encoding.UTF8));
            }
            else
            {
                itemQuery = queryString;
            }
            // Only the scheme and host of service.Url are kept, so its port and path are dropped
            // before "/owa/" and the query are added.
            return string.Format("{0}://{1}/owa/{2}", service.Url.Scheme, service.Url.Host, itemQuery);

        }

        /// <summary>
        /// Asks the connector for the default folder of the given type, which yields the folder's
        /// EWS ID and its store. The ID is then converted to OWA format under that store account's
        /// email.
        /// </summary>
        private string GetDefaultFolderOWAId(int folderType)
        {
            string id;
            string bstrStoreEntryID;
            ((ICOMDatabaseFolderBase)_ewsConnector).GetDefaultFolder(folderType, out id, out bstrStoreEntryID);

            AccountTuple acc = EWSService.GetAccount(bstrStoreEntryID);

            AlternateId owaId = EWSService.Execute(() => EWSService.DefaultExchangeService.ConvertId(
                new AlternateId(IdFormat.EwsId, id, acc.Email), IdFormat.OwaId)) as AlternateId;

            if (owaId != null)
            {
                return owaId.UniqueId;
            }

            // Conversion failed -> Use Id as fallback.
            return id;
        }


        /// <summary>
        /// When Exchange 2010 or newer is requested, loads the web-client strings and uses the edit
        /// form only if toEdit is true and it is non-empty, otherwise the read form. Older versions
        /// get a classic ae=Item URL with the item class and an OWA-format ID, plus &amp;s=Draft
        /// when toEdit is true. lockMailbox goes to every Execute here and selects the account for
        /// ID conversion, with the default mailbox used when it is null.
        /// </summary>
        private void LaunchBrowserOWA(ExchangeService service, Item item, bool toEdit = false, string lockMailbox = null)
        {
            if (service.RequestedServerVersion >= ExchangeVersion.Exchange2010)
            {
                EWSService.Execute(() => item.Load(webClientPropSet), lockMailbox);

                if (toEdit && !string.IsNullOrEmpty(item.WebClientEditFormQueryString))
                {
                    Process.Start(ConvertWebClientQueryString(service, item.WebClientEditFormQueryString, item.Id.UniqueId));
                }
                else
                {
                    Process.Start(ConvertWebClientQueryString(service, item.WebClientReadFormQueryString, item.Id.UniqueId));
                }
            }
            else
            {
                // This load supplies the ItemClass used as t= in the URL below, so it must come
                // before the Process.Start.
                EWSService.Execute(() => item.Load(new PropertySet(BasePropertySet.IdOnly, ItemSchema.ItemClass)), lockMailbox);
                AlternateId owaId = EWSService.Execute(() =>
                service.ConvertId(new AlternateId(IdFormat.EwsId, item.Id.UniqueId, lockMailbox == null ? EWSService.GetAccount(EWSService.DefaultMailbox).Email : EWSService.GetAccount(lockMailbox).Email), IdFormat.OwaId)) as AlternateId;


                Process.Start(string.Format("{0}://{1}/owa/?ae=Item&t={2}&id={3}{4}", service.Url.Scheme, service.Url.Host,
                    item.ItemClass, owaId.UniqueId, toEdit ? "&s=Draft" : ""));
            }
        }

        private void LaunchBrowserPathOWA(ExchangeService service, string folderId, string type = "")
        {
            // The folderId is URL-encoded, so "+", "/" and "=" in the ID survive; the type goes in as it is.
            Process.Start(string.Format("{0}://{1}/owa/?ae=Folder&id={2}&t={3}", service.Url.Scheme, service.Url.Host,
                HttpUtility.UrlEncode(folderId), type));
        }
        private void LaunchBrowserHashPathOWA(ExchangeService service, string path)
        {
            Process.Start(string.Format("{0}://{1}/owa/#path={2}", service.Url.Scheme, service.Url.Host,
                path));
        }
    }
}
