/*
 * Lists the operations the connector forwards for showing mailbox items: opening own or another
 * user's folders, creating and showing inspectors for mails, tasks, contacts, appointments and
 * journal entries, reading the selection, and availability checks. The bool members return answers
 * the connector turns into either a thrown E_FAIL or a 1/0 int for the host.
 */
using System;
using System.Collections.Generic;
using ECtiClientDatabaseLib;
using ECtiClientLib;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// What each way of showing mailbox items offers: the local mail client, the hosted cloud
    /// service and the web mail client, and the router in front of them.
    /// </summary>
    internal interface IOfficeController
    {
        void OpenCalendarFolder();
        void OpenContactsFolder();
        void OpenInboxFolder();
        bool IsContactInspectorAvailable();
        bool IsJournalInspectorAvailable(string journalFolderStore);
        /// <summary>
        /// The new journal entry's entry id and store id come back through the out parameters,
        /// which the connector hands straight to the host.
        /// </summary>
        void CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd, object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string folderEntryID, string folderStoreID);
        void CreateEmailInspector(IECOMMail pEMail);
        void CreateTaskInspector(IECOMContact4 contact, string number, string subject);
        void CreateContactInspector(IECOMContact4 contact, string folderID, string folderStoreID, ICOMDatabaseItemEvents pEventSinkHandler);
        void ShowTask(IECOMTask task);
        void ShowContact(IECOMContact4 pContact, ICOMDatabaseItemEvents pEventSinkHandler);
        bool ShowJournalItem(string connectionId, string journalFolderStore);
        /// <summary>
        /// Backs ICOMDatabaseSelection.IsInForeground, which reports true as 1 and false as 0.
        /// </summary>
        bool IsInForeground();
        void GetSelectedContacts(IECOMContacts4 pContacts);
        void OpenUserCalendarFolder(IECOMContact4 pContact);
        void OpenUserContactFolder(IECOMContact4 pContact);
        void CreateAppointmentInspector(IECOMAppointment appointment, IEnumerable<string> atendees);
        bool IsOpenUserCalendarFolderAllowed(IECOMContact4 pContact);
        void ShowAppointment(IECOMAppointment appointment);
    }
}
