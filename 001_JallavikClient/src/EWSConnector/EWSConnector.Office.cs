/*
 * Implements the host's inbox, e-mail, task, appointment, journal and selection interfaces on the
 * connector by handing each call to _officeController. That field is only set in Init, so these
 * calls depend on Init having run. The host's untyped object arguments are cast to the
 * ECtiClientLib interfaces the controller expects, so an object of another type fails with
 * InvalidCastException. Boolean answers become the 1/0 ints of the COM signatures, except where a
 * void signature leaves only a thrown HRESULT to report a false answer.
 */
using System;
using System.Runtime.InteropServices;
using ECtiClientDatabaseLib;
using ECtiClientLib;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// The host's mail client calls: inbox, e-mail, task, appointment and journal inspectors and the
    /// selection, each forwarded to the OfficeController, which routes it to Outlook, Office 365 or
    /// web mail.
    /// </summary>
    public sealed partial class EWSConnector : ICOMDatabaseInboxFolder, ICOMDatabaseEmailInspector, ICOMDatabaseTaskInspector,
        ICOMDatabaseAppointmentInspector, ICOMDatabaseJournalInspector, ICOMDatabaseSelection
    {
        #region ICOMDatabaseInboxFolder, ICOMDatabaseEmailInspector Member

        void ICOMDatabaseInboxFolder.OpenInboxFolder()
        {
            _officeController.OpenInboxFolder();
        }

        void ICOMDatabaseEmailInspector.CreateEmailInspector(object pEMail)
        {
            _officeController.CreateEmailInspector((IECOMMail)pEMail);
        }

        #endregion

        #region ICOMDatabaseTaskInspector, ICOMDatabaseAppointmentInspector Member

        void ICOMDatabaseTaskInspector.CreateTaskInspector(object pContact, string bstrNumber, string bstrSubject)
        {
            _officeController.CreateTaskInspector((IECOMContact4)pContact, bstrNumber, bstrSubject);
        }

        void ICOMDatabaseTaskInspector.ShowTask(object pTask)
        {
            _officeController.ShowTask((IECOMTask)pTask);
        }

        void ICOMDatabaseAppointmentInspector.CreateAppointmentInspector(object pAppointment, string[] bstrArrayAttendees)
        {
            // The attendee array is handed on as the controller's IEnumerable<string> without
            // copying or filtering; a null array stays null.
            _officeController.CreateAppointmentInspector((IECOMAppointment)pAppointment, bstrArrayAttendees);
        }

        void ICOMDatabaseAppointmentInspector.ShowAppointment(object pAppointment)
        {
            _officeController.ShowAppointment((IECOMAppointment)pAppointment);
        }

        #endregion

        #region ICOMDatabaseJournalInspector, ICOMDatabaseSelection Member

        void ICOMDatabaseJournalInspector.IsJournalInspectorAvailable(string bstrJournalFolderStoreID)
        {
            // The signature returns nothing, so an unavailable journal inspector is reported by
            // throwing E_FAIL through Marshal.GetExceptionForHR; returning normally means the
            // inspector is available.
            if (!_officeController.IsJournalInspectorAvailable(bstrJournalFolderStoreID))
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        void ICOMDatabaseJournalInspector.CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd, object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string bstrFolderEntryID, string bstrFolderStoreID)
        {
            // The controller fills both out parameters. pContact is passed on untyped here, unlike
            // the contact arguments of the other inspector calls, which are cast to IECOMContact4.
            _officeController.CreateJournalInspector(bstrConnectionID, bstrMSN, bstrCurrentNumberSC, bstrSubject, dtConnected, dtEnd, pContact, bstrProvider, bstrProjectPIN, bPrivateCall, bstrNote, bstrCategory, bSave, out pbstrEntryID, out pbstrStoreID, bstrFolderEntryID, bstrFolderStoreID);
        }

        int ICOMDatabaseJournalInspector.ShowJournalItem(string bstrConnectionID, string bstrJournalFolderStoreID)
        {
            // true becomes 1 and false 0, matching the int result the interface declares;
            // IsInForeground below is mapped the same way.
            return _officeController.ShowJournalItem(bstrConnectionID, bstrJournalFolderStoreID) ? 1 : 0;
        }

        void ICOMDatabaseSelection.GetSelectedContacts(object pContacts)
        {
            _officeController.GetSelectedContacts((IECOMContacts4)pContacts);
        }

        int ICOMDatabaseSelection.IsInForeground()
        {
            return _officeController.IsInForeground() ? 1 : 0;
        }

        #endregion
    }
}
