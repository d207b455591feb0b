/*
 * Links an Outlook contact item and its inspector to an EWS contact identified by _ewsID and
 * _storeID. Handlers on the item cancel auto-save and delete, send explicit writes to Save, and
 * close and unregister on delete or unload.
 */
using Jallavik.Settings.EWSConnector;
using Microsoft.Office.Interop.Outlook;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    internal partial class OutlookContactInspector
    {
        private ContactItem _contact = null;
        private Inspector _inspector = null;
        private string _ewsID;
        private string _storeID;
        private string _databaseName;
        private string _folderID;
        private string _folderStoreID;
        private ECtiClientDatabaseLib.ICOMDatabaseItemEvents _eventSink;

        private void _contact_BeforeAutoSave(ref bool Cancel)
        {
            Cancel = true;
        }

        private void _contact_BeforeDelete(object Item, ref bool Cancel)
        {
            Cancel = true;

            CloseAndUnregisterEvents();
        }

        private void _contact_Unload()
        {
            CloseAndUnregisterEvents();
        }

        /// <summary>
        /// Cancelling Outlook's own write and calling Save means explicit saves go through this
        /// class rather than Outlook's store.
        /// </summary>
        private void _contact_Write(ref bool Cancel)
        {
            Cancel = true;
            Save();
        }

        public OutlookContactInspector()
        {
        }

        /// <summary>
        /// Each call performs a fresh EWS bind, returning the server's current copy of the item
        /// named by _ewsID in _storeID's service.
        /// </summary>
        private Microsoft.Exchange.WebServices.Data.Contact BindEwsContact()
        {
            return Microsoft.Exchange.WebServices.Data.Contact.Bind(EWSService.GetExchangeService(_storeID), new Microsoft.Exchange.WebServices.Data.ItemId(_ewsID));
        }
    }
}
