/*
 * Shows a host contact in a new Outlook contact inspector and writes it back to Exchange through
 * EWS. Display stores the EWS id and folder targets, builds an Outlook ContactItem from the host
 * contact, hooks its auto-save, delete, unload and write events, and opens the inspector. Save
 * converts the Outlook item back to a host contact, then to an EWS contact, before updating or
 * saving it. CloseAndUnregisterEvents detaches the same four handlers and releases the COM
 * objects.
 */
using System.Runtime.InteropServices;
using ECtiClientLib;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Office.Interop.Outlook;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    internal partial class OutlookContactInspector
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shows the contact in an Outlook contact inspector. With an EWS id the contact's write
        /// updates that mailbox contact, without one it is created in folderID of folderStoreID.
        /// </summary>
        public void Display(Microsoft.Office.Interop.Outlook.Application app, IECOMContact4 contact, string ewsID, string folderID, string folderStoreID, ECtiClientDatabaseLib.ICOMDatabaseItemEvents eventSink)
        {
            _ewsID = ewsID;
            // An existing contact is kept in its own store (contact.EntryIDStore); a new one uses
            // the folder's store, where it will be created. Later binds and updates in Save use
            // _storeID.
            _storeID = string.IsNullOrEmpty(ewsID) ? folderStoreID : contact.EntryIDStore;
            _databaseName = contact.DatabaseName;
            _folderID = folderID;
            _folderStoreID = folderStoreID;
            _eventSink = eventSink;

            // The Outlook item is always a new, unsaved item filled from the host contact, not the
            // mailbox contact opened in Outlook.
            _contact = (ContactItem)app.CreateItem(OlItemType.olContactItem);
            EWSConverter.COMContactToOfficeInteropContact(contact, ref _contact);
            _contact.BeforeAutoSave += _contact_BeforeAutoSave;
            _contact.BeforeDelete += _contact_BeforeDelete;
            _contact.Unload += _contact_Unload;
            _contact.Write += _contact_Write;
            _inspector = _contact.GetInspector;
            _inspector.Display();
        }

        /// <summary>
        /// Writes the inspector's contact to the mailbox: an update of the bound contact, or a new
        /// contact whose id is kept for later writes.
        /// </summary>
        private void Save()
        {
            var comContact = EWSConverter.OfficeInteropContactToCOMContact(_contact, _ewsID, _storeID);
            if (!string.IsNullOrEmpty(_ewsID))
            {
                // The current mailbox contact is bound first and then overwritten from the
                // inspector's data. When binding fails, nothing is written and only an error is
                // logged.
                var ewsContact = EWSService.Execute(() => BindEwsContact(), _storeID);
                if (ewsContact == null)
                {
                    _log.Error("Could not bind contact {0} in {1}", _ewsID, _storeID);
                    return;
                }
                EWSConverter.COMContactToEWSContact(comContact, ref ewsContact);
                // AlwaysOverwrite makes the inspector's values win over any changes made to the
                // mailbox contact since it was bound.
                EWSService.Execute(() => ewsContact.Update(ConflictResolutionMode.AlwaysOverwrite), _storeID);
            }
            else
            {
                var ewsContact = new Microsoft.Exchange.WebServices.Data.Contact(EWSService.GetExchangeService(_folderStoreID));
                EWSConverter.COMContactToEWSContact(comContact, ref ewsContact);
                EWSService.Execute(() => ewsContact.Save(EWSConverter.FolderIdFromString(_folderID)), _folderStoreID);
                // If the save yields no id, _ewsID stays null and the next Save creates another
                // contact.
                _ewsID = ewsContact.Id?.UniqueId;
                _storeID = _folderStoreID;
            }
        }

        private void CloseAndUnregisterEvents()
        {
            if (_contact != null)
            {
                _contact.BeforeAutoSave -= _contact_BeforeAutoSave;
                _contact.BeforeDelete -= _contact_BeforeDelete;
                _contact.Unload -= _contact_Unload;
                _contact.Write -= _contact_Write;
                // The item is released only when it is a real COM object. Setting the fields to
                // null keeps a second call from touching released objects.
                if (Marshal.IsComObject(_contact))
                    Marshal.ReleaseComObject(_contact);
                _contact = null;
            }
            if (_inspector != null)
            {
                // olDiscard closes the inspector and throws away pending edits without prompting.
                _inspector.Close(OlInspectorClose.olDiscard);
                if (Marshal.IsComObject(_inspector))
                    Marshal.ReleaseComObject(_inspector);
                _inspector = null;
            }
        }
    }
}
