using ECtiClientDatabaseLib;
using ECtiClientLib;
using Microsoft.Win32;
using NLog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Jallavik.Client.WindowsStoreConnector
{
    /// <summary>
    /// The add-in over the Windows contact store: one store for the whole add-in, searched by its
    /// search node; contacts are opened and created in the People app.
    /// </summary>
    [Guid("3A4BD486-1501-4EE2-8592-294F6D7C6EA0")]
    [ComVisible(true)]
    public sealed class WindowsStoreConnector : ICOMAddInDatabase, ICOMDatabaseContactBase, ICOMDatabaseContactInspector
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
        private const string CategoryGUID = "{670679F1-B7B9-4D4B-9206-F6C5F0189CBD}";
        internal const string DB_ID = "DB38";

        internal WindowsContactsStore Store { get; private set; }

        #region ctor

        [ComRegisterFunction]
        public static void RegisterFunction(string regKey)
        {
            Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(string regKey)
        {
            Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }

        #endregion

        #region ICOMAddInDatabase Member

        /// <summary>
        /// The store needs no configuration, so the node is set up without asking.
        /// </summary>
        ICOMDatabaseSearchNode ICOMAddInDatabase.AutoConfigureSearchNode()
        {
            return new SearchNode(this);
        }

        ICOMDatabaseSearchNode ICOMAddInDatabase.CreateSearchNode()
        {
            return new SearchNode(this);
        }

        void ICOMAddInDatabase.Exit()
        {
            Store?.Close();
        }

        string ICOMAddInDatabase.GetDatabaseGroup()
        {
            return "";
        }

        string ICOMAddInDatabase.GetDatabaseID()
        {
            return DB_ID;
        }

        string ICOMAddInDatabase.GetDatabaseName()
        {
            return Translations.IDS_WCS_DATABASENAME;
        }

        string ICOMAddInDatabase.GetDatabaseStoreID()
        {
            return "";
        }

        void ICOMAddInDatabase.GetFromXML(string bstrXMLNode)
        {
        }

        object ICOMAddInDatabase.GetIcon()
        {
            return null;
        }

        /// <summary>
        /// Returns when the store is opened and its contacts are read. The awaits run off the
        /// caller's thread, so they never wait for it.
        /// </summary>
        void ICOMAddInDatabase.Init()
        {
            _log.Info("Init");
            _log.Info(string.Format("Translations.LoadTranslation: {0}", Translations.LoadTranslation()));
            Store = new WindowsContactsStore();
            Task.Run(async () =>
            {
                await Store.Init();
                await Store.LoadAsync();
            }).Wait();
        }

        int ICOMAddInDatabase.IsConfigurable()
        {
            return 0;
        }

        void ICOMAddInDatabase.SetToXML(out string pbstrXMLNode)
        {
            pbstrXMLNode = "";
        }

        void ICOMAddInDatabase.GetAddInSystemInformations(out object pvarProperties)
        {
            Array result = Array.CreateInstance(typeof(string), 2, 2);
            result.SetValue("Contacts", 0, 0);
            result.SetValue(Store.Count.ToString(), 1, 0);
            result.SetValue("AreContactsAvailable", 0, 1);
            result.SetValue(Store.AreContactsAvailable.ToString(), 1, 1);
            pvarProperties = result;
        }

        #endregion

        #region ICOMDatabaseContactBase Member

        /// <summary>
        /// Fills the host's contact from the cache; the entry id alone names a contact of the store.
        /// </summary>
        void ICOMDatabaseContactBase.GetContactByEntryID(string bstrEntryID, string bstrEntryIDStore, object pContact)
        {
            var found = Store.FirstOrDefault(x => x.EntryID == bstrEntryID);
            if (found == null)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            found.CopyTo((IECOMContact4)pContact);
        }

        void ICOMDatabaseContactBase.IsContactFromOwnInformationStore(object pContact)
        {
            if (((IECOMContact4)pContact).EntryIDDB != DB_ID)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        #endregion

        #region ICOMDatabaseContactInspector Member

        void ICOMDatabaseContactInspector.CreateContact(object pContact, string bstrFolderEntryID, string bstrFolderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            Task.Run(() => Store.CreateContact((IECOMContact4)pContact)).GetAwaiter().GetResult();
        }

        void ICOMDatabaseContactInspector.IsContactFieldAvailable(uint ulPropertyTag, string bstrFolderEntryID, string bstrFolderStoreID) { }

        /// <summary>
        /// Contacts are shown in the People app, so the inspector is there only when the People app
        /// handles ms-people.
        /// </summary>
        void ICOMDatabaseContactInspector.IsContactInspectorAvailable()
        {
            if (!Store.AreContactsAvailable)
                throw Marshal.GetExceptionForHR(-1);
        }

        void ICOMDatabaseContactInspector.OpenContact(object pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            Task.Run(() => Store.OpenContact(((IECOMContact4)pContact).EntryID)).GetAwaiter().GetResult();
        }

        #endregion
    }
}
