/*
 * Routes the CTI client's Office actions to one of three back ends: Outlook interop, an Office 365
 * controller, or an OWA controller built on the EWS connector. Most public methods choose a back
 * end through Get and pass the call on unchanged. Get is keyed either by the default mailbox or by
 * an account hash derived from a store ID. A few calls go straight to the Outlook controller
 * whatever the store. Journal handling has its own fallback through the running Outlook
 * application. The three controllers are created once in the constructor and reused for every
 * call.
 */
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.EWSConnector.Controller;
using Jallavik.Settings.EWSConnector;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Office.Interop.Outlook;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using Task = Microsoft.Exchange.WebServices.Data.Task;

namespace Jallavik.Client.EWSConnector
{
    internal class OfficeController : IOfficeController
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used only to build the OWA controller; the Outlook and Office 365 controllers are
        /// constructed without it.
        /// </summary>
        private EWSConnector _ewsConnector;
        private OutlookController _outlookController;
        private OWAController _owaController;
        private O365Controller _o365Controller;

        public OfficeController(EWSConnector ewsConnector)
        {
            _ewsConnector = ewsConnector;
            _outlookController = new OutlookController();
            _owaController = new OWAController(_ewsConnector);
            _o365Controller = new O365Controller();
        }

        public List<AccountTuple> GetAccountsFromOutlook()
        {
            // Calls a static method on OutlookController, so the instance held in
            // _outlookController plays no part.
            return OutlookController.GetAccountsFromOutlook();
        }

        public bool IsServiceOffice365(string storeID)
        {
            // Looks up the store's EWS service on every call and tests its URL text for the
            // substring "office365", so a store counts as Office 365 only when that text appears
            // in its endpoint URL.
            return EWSService.GetExchangeService(storeID).Url.ToString().Contains("office365");
        }

        /// <summary>
        /// Order matters: Outlook wins whenever it claims the store, even an Office 365 mailbox.
        /// Only stores Outlook declines are checked by URL, and anything that is not Office 365
        /// falls through to OWA.
        /// </summary>
        private IOfficeController Get(string storeID)
        {
            if (_outlookController.IsOutlookResponsible(storeID))
                return _outlookController;

            if (IsServiceOffice365(storeID))
                return _o365Controller;

            return _owaController;
        }

        /// <summary>
        /// The folder shortcuts and the e-mail, task and appointment calls all route on the default
        /// mailbox, not on any store carried by the item.
        /// </summary>
        public void OpenCalendarFolder()
        {
            Get(EWSService.DefaultMailbox).OpenCalendarFolder();
        }

        public void OpenContactsFolder()
        {
            Get(EWSService.DefaultMailbox).OpenContactsFolder();
        }

        public void OpenInboxFolder()
        {
            Get(EWSService.DefaultMailbox).OpenInboxFolder();
        }

        public bool IsContactInspectorAvailable()
        {
            return Get(EWSService.DefaultMailbox).IsContactInspectorAvailable();
        }

        /// <summary>
        /// Does not go through Get. It returns true when Outlook handles the journal store's
        /// account, or else whenever GetApplication(false) yields an application. The Office 365
        /// and OWA controllers are not consulted.
        /// </summary>
        public bool IsJournalInspectorAvailable(string journalFolderStore)
        {
            if (_outlookController.IsOutlookResponsible(EWSService.GetAccountHash(journalFolderStore)))
                return true;
            if (_outlookController.GetApplication(false) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Journal entries are created only through Outlook: by the Outlook controller for a store
        /// it handles, otherwise by a new OutlookJournalInspector on the Outlook application.
        /// </summary>
        public void CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd, Object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, Int32 bSave, out string pbstrEntryID, out string pbstrStoreID, string folderEntryID, string folderStoreID)
        {
            if (_outlookController.IsOutlookResponsible(EWSService.GetAccountHash(folderStoreID)))
            {
                _outlookController.CreateJournalInspector(bstrConnectionID, bstrMSN, bstrCurrentNumberSC, bstrSubject, dtConnected, dtEnd, pContact, bstrProvider, bstrProjectPIN, bPrivateCall, bstrNote, bstrCategory, bSave, out pbstrEntryID, out pbstrStoreID, folderEntryID, folderStoreID);
            }
            else
            {
                OutlookJournalInspector inspector = new OutlookJournalInspector();
                // Out parameters must be assigned on every path, so they start empty. If no
                // application is returned, they stay empty and nothing is displayed.
                pbstrEntryID = "";
                pbstrStoreID = "";

                //getApplication checks if outlook is running and return null if not
                Microsoft.Office.Interop.Outlook.Application application = _outlookController.GetApplication(true);

                if (application != null)
                {
                    // Gets the same arguments as the Outlook controller path and replaces the
                    // empty defaults through its out parameters.
                    inspector.Display(application,
                                      bstrConnectionID,
                                      bstrMSN,
                                      bstrCurrentNumberSC,
                                      bstrSubject,
                                      dtConnected,
                                      dtEnd,
                                      pContact,
                                      bstrProvider,
                                      bstrProjectPIN,
                                      bPrivateCall,
                                      bstrNote,
                                      bstrCategory,
                                      bSave,
                                      out pbstrEntryID,
                                      out pbstrStoreID,
                                      folderEntryID,
                                      folderStoreID);
                }
            }
        }

        public void CreateEmailInspector(IECOMMail pEMail)
        {
            Get(EWSService.DefaultMailbox).CreateEmailInspector(pEMail);
        }

        public void CreateTaskInspector(IECOMContact4 contact, string number, string subject)
        {
            Get(EWSService.DefaultMailbox).CreateTaskInspector(contact, number, subject);
        }

        public void CreateContactInspector(IECOMContact4 contact, string folderID, string folderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            // Routes on the hash of the target folder's store, so a contact folder in another
            // mailbox can reach a different back end than the default mailbox.
            Get(EWSService.GetAccountHash(folderStoreID)).CreateContactInspector(contact, folderID, folderStoreID, pEventSinkHandler);
        }

        public void ShowTask(IECOMTask task)
        {
            // The task's EntryIDStore goes to Get as it is, without GetAccountHash.
            Get(task.EntryIDStore).ShowTask(task);
        }

        public void ShowContact(IECOMContact4 pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            // A contact without a store is assigned to the default mailbox. The store ID is
            // written back onto the caller's contact object before routing, so the caller sees it
            // afterwards.
            if (string.IsNullOrEmpty(pContact.EntryIDStore))
            {
                pContact.EntryIDStore = EWSService.DefaultMailbox;
                Get(EWSService.DefaultMailbox).ShowContact(pContact, pEventSinkHandler);
            }
            else
            {
                Get(EWSService.GetAccountHash(pContact.EntryIDStore)).ShowContact(pContact, pEventSinkHandler);
            }
        }

        public bool ShowJournalItem(string connectionId, string journalFolderStore)
        {
            return Get(EWSService.GetAccountHash(journalFolderStore)).ShowJournalItem(connectionId, journalFolderStore);
        }

        /// <summary>
        /// These calls skip Get and always reach the Outlook controller, even for stores served by
        /// Office 365 or OWA.
        /// </summary>
        public bool IsInForeground()
        {
            return _outlookController.IsInForeground();
        }

        public void GetSelectedContacts(ECtiClientLib.IECOMContacts4 pContacts)
        {
            _outlookController.GetSelectedContacts(pContacts);
        }

        /// <summary>
        /// Goes straight to Outlook, while IsOpenUserCalendarFolderAllowed routes by the contact's
        /// store hash, so the check and the action can reach different controllers.
        /// </summary>
        public void OpenUserCalendarFolder(IECOMContact4 pContact)
        {
            _outlookController.OpenUserCalendarFolder(pContact);
        }

        public void OpenUserContactFolder(IECOMContact4 pContact)
        {
            Get(EWSService.GetAccountHash(pContact.EntryIDStore)).OpenUserContactFolder(pContact);
        }

        public IECOMContact4 GetLinkedOutlookContact(string entryID)
        {
            return _outlookController.GetLinkedContact(entryID);
        }

        public void MarkCompleteWithOutlookInterop(string taskId)
        {
            _outlookController.MarkCompleteWithOutlookInterop(taskId);
        }

        public void CreateAppointmentInspector(IECOMAppointment appointment, IEnumerable<string> atendees)
        {
            Get(EWSService.DefaultMailbox).CreateAppointmentInspector(appointment, atendees);
        }

        public bool IsOpenUserCalendarFolderAllowed(IECOMContact4 pContact)
        {
            return Get(EWSService.GetAccountHash(pContact.EntryIDStore)).IsOpenUserCalendarFolderAllowed(pContact);
        }

        public void ShowAppointment(IECOMAppointment appointment)
        {
            Get(EWSService.DefaultMailbox).ShowAppointment(appointment);
        }
    }
}
