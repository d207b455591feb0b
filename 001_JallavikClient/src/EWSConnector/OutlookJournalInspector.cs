/*
 * Creates an Outlook journal item for a phone call, shows it to the user, and stores it in an
 * Exchange folder through EWS instead of Outlook's own store. Display fills the item from the call
 * data and optional contact, attaches the Write and Unload handlers, and can save once before
 * showing the item. Each later Outlook save is cancelled in Journal_Write and sent to Save. Save
 * copies the item into the _message kept by the instance, so the first save creates the message
 * and later saves update it. Unload detaches both handlers.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Office.Interop.Outlook;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// A journal entry for a call, shown in a running Outlook that does not own the mailbox: the
    /// entry is filled like the Outlook journal, and Outlook's own save is replaced by a save of
    /// the entry into the mailbox folder through EWS.
    /// </summary>
    internal class OutlookJournalInspector
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        private JournalItem _journal;
        private EmailMessage _message;
        private string _folderID;
        private string _storeID;

        public void Display(Microsoft.Office.Interop.Outlook.Application app, string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, DateTime dtConnected, DateTime dtEnd, object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string folderEntryID, string folderStoreID)
        {
            // The out ids stay empty unless the immediate save below runs and succeeds.
            pbstrEntryID = "";
            pbstrStoreID = "";
            _folderID = folderEntryID;
            // An empty store id falls back to the default mailbox. The same _storeID picks the
            // account e-mail, the Exchange service and the Execute target, so all of them refer to
            // one mailbox.
            _storeID = string.IsNullOrEmpty(folderStoreID) ? EWSService.DefaultMailbox : folderStoreID;
            // pContact must implement IECOMContact4, or this cast throws before any item is
            // created.
            var contact = (ECtiClientLib.IECOMContact4)pContact;

            _journal = (JournalItem)app.CreateItem(OlItemType.olJournalItem);
            // Only 1 marks the call private; every other value gives normal sensitivity.
            _journal.Sensitivity = (bPrivateCall == 1) ? OlSensitivity.olPrivate : OlSensitivity.olNormal;
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCConnectionID, bstrConnectionID);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.User, EWSService.GetAccountEMail(_storeID));
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCContactDBEntryID, contact.EntryIDDB);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCContactEntryID, contact.EntryID);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCContactStoreEntryID, contact.EntryIDStore);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCPhoneNumber, bstrCurrentNumberSC);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCContactName, contact.DisplayName);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCMSN, bstrMSN);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCPhoneJournal, 1);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCProvider, bstrProvider);
            _journal.SetUserProperty(PropertyDefinitions.Mapi.EPCProjectPin, bstrProjectPIN);
            _journal.Start = dtConnected;
            _journal.End = dtEnd;
            // The duration is rounded up to whole minutes. A 30-second call gives Ceiling(0.5) =
            // 1, and a call of exactly 2:00 gives 2.
            _journal.Duration = (int)Math.Ceiling((dtEnd - dtConnected).TotalMinutes);
            _journal.Type = "Phone call";
            _journal.Subject = bstrSubject;
            _journal.Body = bstrNote;
            // Null or empty categories are dropped before joining. With bstrCategory empty, only
            // the PCCategory value remains and no trailing ";" is added.
            _journal.Categories = String.Join(";", new string[] { Statics.PCCategory, bstrCategory }.Where(x => !String.IsNullOrEmpty(x)));
            // The handlers are attached before Display, so the user's first save already goes
            // through Journal_Write.
            _journal.Write += Journal_Write;
            _journal.Unload += Journal_Unload;

            // Because of short-circuit evaluation, Save runs only when bSave is 1. The ids are
            // read only after a successful save, when _message is set.
            if (bSave == 1 && Save())
            {
                pbstrEntryID = _message.Id.UniqueId;
                pbstrStoreID = _storeID;
            }
            // The item is shown even when the immediate save failed, so the user can still save it
            // later.
            _journal.Display();
        }

        private void Journal_Write(ref bool Cancel)
        {
            // Cancelling stops Outlook from writing the item to its own store, so the EWS copy is
            // the only one. Save's result is not used here, and a failure shows only in the log.
            Cancel = true;
            Save();
        }

        private void Journal_Unload()
        {
            // After unload the handlers are removed, so events of the discarded item no longer
            // reach this instance.
            _journal.Write -= Journal_Write;
            _journal.Unload -= Journal_Unload;
        }

        /// <summary>
        /// The first save creates the entry in the folder (the journal folder when none is given),
        /// later ones update it.
        /// </summary>
        private bool Save()
        {
            // A null _message means nothing has been created on the server yet.
            bool isNew = _message == null;
            if (isNew)
                _message = new EmailMessage(EWSService.GetExchangeService(_storeID));
            // The item's current state is copied on every save, so edits made since the last save
            // are carried over.
            EWSConverter.OfficeInteropJournalToEWSJournal(_journal, _message);
            // The folder is resolved on every save but is used only when the message is created.
            var folder = string.IsNullOrEmpty(_folderID) ? new FolderId(WellKnownFolderName.Journal) : EWSConverter.FolderIdFromString(_folderID);
            var saved = EWSService.Execute(() =>
            {
                if (isNew)
                    _message.Save(folder);
                else
                    _message.Update(ConflictResolutionMode.AlwaysOverwrite);
                return _message;
            }, _storeID);
            if (saved == null)
            {
                _log.Error("Could not save journal entry in {0}", _storeID);
                // After a failed create, _message is reset so the next save tries to create the
                // message again instead of updating one that has no server id.
                if (isNew)
                    _message = null;
            }
            return saved != null;
        }
    }
}
