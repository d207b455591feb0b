/*
 * Implements the COM add-in the host client loads to reach Exchange mailboxes through EWS. The
 * host calls Init first, which builds the EWSService, OfficeController and LocationManager and
 * loads the accounts. CompleteInit then loads shared folders and starts the change subscriptions,
 * and Exit tears both down. Folder, contact and calendar calls read mailboxes through the static
 * EWSService members, wrapping each request in EWSService.Execute and treating a null result as
 * failure or as no data. Inspector and folder-opening calls go to the OfficeController, and
 * several calls report failure to the host by throwing E_FAIL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// The Exchange add-in the host client loads: owns the mailbox services, the Office routing and
    /// the search nodes, and answers the host's database, folder, contact and calendar calls.
    /// </summary>
    [Guid("2D2A3F4E-8C1B-4E5A-9F3D-6B7C8E9A0B1C")]
    [ComVisible(true)]
    public sealed partial class EWSConnector : ICOMAddInDatabase, ICOMAddInDatabaseLateInit, ICOMDatabaseAppointmentBase,
        ICOMDatabaseCalendarFolder, ICOMDatabaseFolderBase, ICOMDatabaseContactBase, ICOMDatabaseContactInspector,
        ICOMDatabaseContactFolder, ICOMDatabaseFolderChooser, ICOMDatabaseContactSearch, ICOMDatabaseFolderNavigator
    {
        /// <summary>
        /// Static; created at the start of Init and disposed as the last step of Exit.
        /// </summary>
        private static ECtiClientLogger _ectilogger = null;
        private static Logger _log = LogManager.GetCurrentClassLogger();
        private const string CategoryGUID = "{670679F1-B7B9-4D4B-9206-F6C5F0189CBD}";
        private const string DatabaseID = "DB37";

        /// <summary>
        /// The constructor sets it, so it refers to the most recently constructed connector.
        /// </summary>
        internal static EWSConnector theConnector;
        /// <summary>
        /// Raised once per Exit call, after UnSubscribe and the location manager's Exit. With no
        /// handlers attached, the null-conditional invoke does nothing.
        /// </summary>
        internal static event Action ProCallExit;
        /// <summary>
        /// Becomes true partway through Init, after the EnableEWS check and the translation load,
        /// and Exit clears it. If Init throws on the EWS check, the value is left unchanged.
        /// </summary>
        internal static bool IsObjectModelAvailable { get; private set; }

        /// <summary>
        /// GetContactByEntryID looks through these nodes before binding a contact from the mailbox,
        /// matching each node by the account hash of its store id.
        /// </summary>
        internal List<SearchNode> SearchNodes = new List<SearchNode>();
        private EWSService _ewsService;
        private OfficeController _officeController;
        private LocationManager _locManager;

        #region ctor

        [ComRegisterFunction]
        public static void RegisterFunction(string regKey)
        {
            // Registers the class under the host's add-in category: the first 18 characters of the
            // key passed by COM registration are dropped, and the Implemented Categories subkey is
            // created under Registry.ClassesRoot.
            Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(string regKey)
        {
            // Removes the same category subkey on unregistration. DeleteSubKey throws when that
            // subkey does not exist.
            Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }

        public EWSConnector()
        {
            // The constructor only records this instance; all mailbox and Office setup waits for
            // Init.
            theConnector = this;
        }

        #endregion

        internal OfficeController GetOfficeController() { return _officeController; }

        internal EWSService GetEWSService() { return _ewsService; }

        #region ICOMAddInDatabase Member

        /// <summary>
        /// Loads the accounts (registry, Outlook when allowed) into the mailbox services; throws when
        /// EnableEWS is not set.
        /// </summary>
        void ICOMAddInDatabase.Init()
        {
            _ectilogger = new ECtiClientLogger();
            _log.Info("Init");
            // Stops the load before any service is created. The exception reaches the host as a
            // failed Init call.
            if (!Settings.IsEWSEnabled)
                throw new Exception("EWS disabled in registry!");
            _log.Info("Translations.LoadTranslation: {0}", Translations.LoadTranslation());

            IsObjectModelAvailable = true;
            _locManager = new LocationManager();
            // ServicePointManager is process-wide, so this certificate check covers every HTTPS
            // request in the process. It is set before any EWS service exists, so the first
            // connection already uses it.
            ServicePointManager.ServerCertificateValidationCallback = EWSService.CertificateValidationCallBack;
            _ewsService = new EWSService();
            // The controller is built before the accounts load because LoadAndInitAllServices
            // receives it.
            _officeController = new OfficeController(this);
            _ewsService.LoadAndInitAllServices(_officeController);
        }

        void ICOMAddInDatabaseLateInit.CompleteInit()
        {
            // Runs after Init has loaded the accounts: shared folders are read first, then the
            // inbox, calendar and tasks subscriptions start. Subscribe skips everything when no
            // default mailbox was found.
            EWSService.InitSharedFolders();
            Subscribe();
        }

        void ICOMAddInDatabase.Exit()
        {
            _log.Info("Exit");
            // Subscriptions and their event handlers go first, then the location manager and the
            // ProCallExit listeners. The flag and the host logger are reset last. _locManager is
            // null-checked because Init can throw before creating it.
            UnSubscribe();
            _locManager?.Exit();
            ProCallExit?.Invoke();
            IsObjectModelAvailable = false;
            _ectilogger?.Dispose();
        }

        ICOMDatabaseSearchNode ICOMAddInDatabase.AutoConfigureSearchNode()
        {
            // Without a default mailbox, no node is configured and the host receives null.
            if (EWSService.DefaultMailbox == null)
                return null;
            var node = new SearchNode(this);
            node.AutoConfigure(EWSService.DefaultMailbox);
            return node;
        }

        ICOMDatabaseSearchNode ICOMAddInDatabase.CreateSearchNode()
        {
            return new SearchNode(this);
        }

        string ICOMAddInDatabase.GetDatabaseGroup() { return ""; }

        string ICOMAddInDatabase.GetDatabaseID() { return DatabaseID; }

        string ICOMAddInDatabase.GetDatabaseName() { return Statics.DatabaseName; }

        string ICOMAddInDatabase.GetDatabaseStoreID() { return ""; }

        void ICOMAddInDatabase.GetFromXML(string bstrXMLNode) { }

        void ICOMAddInDatabase.SetToXML(out string pbstrXMLNode) { pbstrXMLNode = ""; }

        object ICOMAddInDatabase.GetIcon() { return null; }

        int ICOMAddInDatabase.IsConfigurable() { return 1; }

        /// <summary>
        /// [2, n]: the default mailbox, then one column per account (address, server URL).
        /// </summary>
        void ICOMAddInDatabase.GetAddInSystemInformations(out object pvarProperties)
        {
            // Builds one column per entry. Column 0 is ("DefaultMailbox", the default mailbox or
            // ""), then one column per account holds its Email and its EWS URL, or null when
            // EwsUri is null. With two accounts, infos has 3 entries and the result is a 2x3
            // array: row 0 holds the names, row 1 the values.
            var infos = new[] { Tuple.Create("DefaultMailbox", EWSService.DefaultMailbox ?? "") }
                .Concat(EWSService.GetAccounts().Select(x => Tuple.Create(x.Email, x.EwsUri?.ToString()))).ToArray();
            // Array.CreateInstance produces a rectangular string array, so the host receives one
            // two-dimensional array rather than an array of pairs.
            var result = Array.CreateInstance(typeof(string), 2, infos.Length);
            for (int i = 0; i < infos.Length; i++)
            {
                result.SetValue(infos[i].Item1, 0, i);
                result.SetValue(infos[i].Item2, 1, i);
            }
            pvarProperties = result;
        }

        #endregion

        #region ICOMDatabaseAppointmentBase Member

        private ICOMDatabaseAppointmentNotify _appointmentNotify;
        private int _appointmentDaysSpan;
        private object _appointments;

        /// <summary>
        /// Sends the default calendar's appointments from today over the day span, and again after
        /// every change the calendar subscription reports.
        /// </summary>
        void ICOMDatabaseAppointmentBase.AttachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify, int lDaysSpan, object pAppointments)
        {
            // Keeps the sink, the day span and the host's appointment collection. That same
            // collection object is cleared and refilled by every later reload.
            _appointmentNotify = pAppointmentNotify;
            _appointmentDaysSpan = lDaysSpan;
            _appointments = pAppointments;
            // The new handler ignores the event batch it receives: any calendar event, whatever it
            // contains, triggers a full reload.
            SubscriptionList.AppointmentNotification = x => ReloadAppointments();
            ReloadAppointments();
        }

        void ICOMDatabaseAppointmentBase.DetachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify)
        {
            // The stored collection and span are kept. Once the sink is null, any later
            // ReloadAppointments, including the one after a subscription reconnect, returns at
            // once.
            SubscriptionList.AppointmentNotification = null;
            _appointmentNotify = null;
        }

        private void ReloadAppointments()
        {
            // The sink is read once, so the sink checked here is the same one notified at the end,
            // even if Detach clears the field in between.
            var notify = _appointmentNotify;
            if (notify == null || EWSService.DefaultExchangeService == null)
                return;
            // The window starts at today's local midnight. With a span of 7, a call at any hour of
            // day D covers D 00:00 to D+7 00:00; a span of 0 gives an empty window.
            var view = new CalendarView(DateTime.Today, DateTime.Today.AddDays(_appointmentDaysSpan));
            var found = EWSService.Execute(() => EWSService.DefaultExchangeService.FindAppointments(WellKnownFolderName.Calendar, view));
            // A null result from Execute leaves the host's collection and sink untouched, so the
            // collection keeps its previous contents.
            if (found == null)
                return;
            var appointments = (IECOMAppointments)_appointments;
            // The collection is cleared and refilled in place, so the host receives the same
            // object it passed to AttachAppointmentNotify.
            appointments.Clear();
            foreach (var appointment in found)
                appointments.Add(EWSConverter.EWSAppointmentToCOMAppointment(appointment));
            notify.OnAppointmentsReload(appointments);
        }

        #endregion

        #region ICOMDatabaseCalendarFolder Member

        void ICOMDatabaseCalendarFolder.IsCalendarFolderAvailable() { }

        void ICOMDatabaseCalendarFolder.IsOpenUserCalendarFolderAllowed(object pContact)
        {
            if (!_officeController.IsOpenUserCalendarFolderAllowed((IECOMContact4)pContact))
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        void ICOMDatabaseCalendarFolder.OpenCalendarFolder()
        {
            _officeController.OpenCalendarFolder();
        }

        void ICOMDatabaseCalendarFolder.OpenUserCalendarFolder(object pContact)
        {
            _officeController.OpenUserCalendarFolder((IECOMContact4)pContact);
        }

        #endregion

        #region ICOMDatabaseFolderBase Member

        /// <summary>
        /// The default mailbox's folder of the type (ContactFactoryWrapper.ControlFlags): its EWS
        /// unique id and the account hash as store id.
        /// </summary>
        void ICOMDatabaseFolderBase.GetDefaultFolder(int lFolderType, out string pbstrFolderEntryID, out string pbstrFolderStoreID)
        {
            WellKnownFolderName name;
            // The host's type flag selects the well-known folder. Only contact, appointment and
            // mail types are mapped; any other value throws NotImplementedException.
            switch ((ContactFactoryWrapper.ControlFlags)lFolderType)
            {
                case ContactFactoryWrapper.ControlFlags.TypeContact: name = WellKnownFolderName.Contacts; break;
                case ContactFactoryWrapper.ControlFlags.TypeAppoinment: name = WellKnownFolderName.Calendar; break;
                case ContactFactoryWrapper.ControlFlags.TypeMail: name = WellKnownFolderName.Inbox; break;
                default: throw new NotImplementedException();
            }
            // The folder is always bound in the default mailbox. A failed bind is reported as
            // E_FAIL instead of returning empty ids.
            var folder = EWSService.Execute(() => Folder.Bind(EWSService.DefaultExchangeService, name));
            if (folder == null)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            pbstrFolderEntryID = folder.Id.UniqueId;
            pbstrFolderStoreID = EWSService.DefaultMailbox;
        }

        void ICOMDatabaseFolderBase.GetFolderName(string bstrFolderEntryID, string bstrFolderStoreID, out string pbstrFolderName, out string pbstrStoreName)
        {
            pbstrStoreName = "";
            // The two virtual root entries from GetRootFolders are named from translations and get
            // an empty store name.
            if (bstrFolderEntryID == Statics.EntryIDOwnStores)
            {
                pbstrFolderName = Translations.IDS_MY_MAILBOXES;
            }
            else if (bstrFolderEntryID == Statics.EntryIDSharedStores)
            {
                pbstrFolderName = Translations.IDS_SHARED_MAILBOXES;
            }
            else if (bstrFolderStoreID == Statics.StoreIDSharedStore)
            {
                // For a shared store, the entry id is the shared store's key. An unknown key falls
                // back to IDS_UNKNOWN as the name and an empty store name.
                var store = EWSService.GetSharedStore(bstrFolderEntryID);
                pbstrFolderName = store?.OwnerDisplayName ?? Translations.IDS_UNKNOWN;
                pbstrStoreName = store?.OwnerEMail ?? "";
            }
            else
            {
                // Any other pair is a real folder in an account. When the store is not a valid
                // mailbox or the bind fails, the name is IDS_UNKNOWN, while the store name still
                // comes from GetAccountEMail.
                var folder = BindFolder(bstrFolderEntryID, bstrFolderStoreID);
                pbstrFolderName = folder?.DisplayName ?? Translations.IDS_UNKNOWN;
                pbstrStoreName = EWSService.GetAccountEMail(bstrFolderStoreID);
            }
        }

        ICOMDatabaseFolderChooser ICOMDatabaseFolderBase.GetFolderChooser()
        {
            return this;
        }

        void ICOMDatabaseFolderBase.GetFolderType(string bstrFolderEntryID, string bstrFolderStoreID, out int plFolderType)
        {
            // The folder class decides the type. A folder that cannot be bound (null) or has any
            // other class, such as IPF.Task, gives 0.
            switch (BindFolder(bstrFolderEntryID, bstrFolderStoreID)?.FolderClass)
            {
                case "IPF.Contact": plFolderType = (int)ContactFactoryWrapper.ControlFlags.TypeContact; break;
                case "IPF.Appointment": plFolderType = (int)ContactFactoryWrapper.ControlFlags.TypeAppoinment; break;
                case "IPF.Note": plFolderType = (int)ContactFactoryWrapper.ControlFlags.TypeMail; break;
                default: plFolderType = 0; break;
            }
        }

        private static Folder BindFolder(string folderID, string storeID)
        {
            // An invalid store id returns null without sending a request. Otherwise the bind runs
            // through Execute for that store, and a null result there also means no folder.
            if (!EWSService.IsMailboxValid(storeID))
                return null;
            return EWSService.Execute(() => Folder.Bind(EWSService.GetExchangeService(storeID), EWSConverter.FolderIdFromString(folderID)), storeID);
        }

        #endregion

        #region ICOMDatabaseContactBase Member

        /// <summary>
        /// Fills pContact with the contact of that EWS id: from a search node over the account,
        /// else bound from the mailbox; throws E_FAIL when the account has no such contact.
        /// </summary>
        void ICOMDatabaseContactBase.GetContactByEntryID(string bstrEntryID, string bstrEntryIDStore, object pContact)
        {
            // Both the argument and each node's store id are reduced with GetAccountHash before
            // comparing. Matching nodes are asked in list order, and the first non-null contact
            // wins.
            string account = EWSService.GetAccountHash(bstrEntryIDStore);
            var contact = SearchNodes.Where(x => EWSService.GetAccountHash(x.GetStoreID()) == account)
                .Select(x => x.FindContactByID(bstrEntryID)).FirstOrDefault(x => x != null);
            // A direct bind is tried only when no node knows the contact and the hashed account is
            // a valid mailbox. The bind loads PropertyDefinitions.ContactPropertySet.
            if (contact == null && EWSService.IsMailboxValid(account))
            {
                var ewsContact = EWSService.Execute(() => Contact.Bind(EWSService.GetExchangeService(account), new ItemId(bstrEntryID), PropertyDefinitions.ContactPropertySet), account);
                // The converted contact gets the account's e-mail and the caller's original store
                // id, not the hash.
                if (ewsContact != null)
                    contact = EWSConverter.EWSContactToCOMContact(ewsContact, EWSService.GetAccountEMail(account), bstrEntryIDStore);
            }
            if (contact == null)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            // The result is copied into the host's object rather than returned, because the host
            // passes in the object to fill.
            contact.CopyTo((IECOMContact4)pContact);
        }

        void ICOMDatabaseContactBase.IsContactFromOwnInformationStore(object pContact)
        {
            // A contact counts as this add-in's own when EntryIDDB equals DatabaseID, the same
            // value GetDatabaseID returns. Any other value, including null, throws E_FAIL.
            if (((IECOMContact4)pContact).EntryIDDB != DatabaseID)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        #endregion

        #region ICOMDatabaseContactInspector Member

        void ICOMDatabaseContactInspector.CreateContact(object pContact, string bstrFolderEntryID, string bstrFolderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            _officeController.CreateContactInspector((IECOMContact4)pContact, bstrFolderEntryID, bstrFolderStoreID, pEventSinkHandler);
        }

        void ICOMDatabaseContactInspector.IsContactFieldAvailable(uint ulPropertyTag, string bstrFolderEntryID, string bstrFolderStoreID) { }

        void ICOMDatabaseContactInspector.IsContactInspectorAvailable()
        {
            if (!_officeController.IsContactInspectorAvailable())
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        void ICOMDatabaseContactInspector.OpenContact(object pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            _officeController.ShowContact((IECOMContact4)pContact, pEventSinkHandler);
        }

        #endregion

        #region ICOMDatabaseContactFolder Member

        void ICOMDatabaseContactFolder.IsContactFolderAvailable() { }

        /// <summary>
        /// Without a contact the own contacts folder opens, with one that contact's user folder.
        /// </summary>
        void ICOMDatabaseContactFolder.OpenContactFolder(object pContact)
        {
            if (pContact == null)
                _officeController.OpenContactsFolder();
            else
                _officeController.OpenUserContactFolder((IECOMContact4)pContact);
        }

        #endregion

        #region ICOMDatabaseFolderChooser, ICOMDatabaseContactSearch Member

        void ICOMDatabaseFolderChooser.OpenFolderChooser(int lFolderType, int lhWndParent, ref string pbstrFolderEntryID, ref string pbstrFolderStoreID)
        {
            PCObjectModel.OpenFolderChooser(this, lhWndParent, ref pbstrFolderEntryID, ref pbstrFolderStoreID, lFolderType, true);
        }

        /// <summary>
        /// A node over the contact folder the user picks in the folder chooser, subfolders included;
        /// null when the chooser is cancelled.
        /// </summary>
        ICOMDatabaseSearchNode ICOMDatabaseContactSearch.AddSearchNode(int lWndParent)
        {
            string folderID = null, storeID = null;
            // The chooser is limited to contact folders. If folderID is still null or empty after
            // it returns, no node is created.
            PCObjectModel.OpenFolderChooser(this, lWndParent, ref folderID, ref storeID, (int)ContactFactoryWrapper.ControlFlags.TypeContact, true);
            if (string.IsNullOrEmpty(folderID))
                return null;
            var node = new SearchNode(this);
            // The chooser's folder id string is turned into an EWS FolderId, and the node is
            // configured with the chooser's store id.
            node.SetConfig(storeID, EWSConverter.FolderIdFromString(folderID), null, true);
            return node;
        }

        #endregion

        #region ICOMDatabaseFolderNavigator Member

        /// <summary>
        /// [n, 2] rows of (entry id, store id): "my mailboxes", and "shared mailboxes" when there are any.
        /// </summary>
        public object GetRootFolders()
        {
            // The own-mailboxes root is always listed. The shared root appears only when at least
            // one shared store id exists, and both roots use StoreIDRoot as their store id.
            var roots = new List<Tuple<string, string>> { Tuple.Create(Statics.EntryIDOwnStores, Statics.StoreIDRoot) };
            if (EWSService.GetSharedStoreIds().Count > 0)
                roots.Add(Tuple.Create(Statics.EntryIDSharedStores, Statics.StoreIDRoot));
            return EWSConverter.ConvertTo2DSafearray(roots.ToArray());
        }

        /// <summary>
        /// Under "my mailboxes" each account's top folder, under "shared mailboxes" each shared
        /// mailbox, under a shared mailbox its shared folders, under any other folder its subfolders.
        /// </summary>
        public object GetChildFolders(string bstrFolderID, string bstrFolderStoreID)
        {
            // Each account becomes a row of (MsgFolderRoot name, account hash). That hash is the
            // store id the host passes back when asking for the account's subfolders.
            if (bstrFolderID == Statics.EntryIDOwnStores)
                return EWSConverter.ConvertTo2DSafearray(EWSService.GetAccounts().Select(x => Tuple.Create(WellKnownFolderName.MsgFolderRoot.ToString(), x.GetHash())).ToArray());
            if (bstrFolderID == Statics.EntryIDSharedStores)
                return EWSConverter.ConvertTo2DSafearray(EWSService.GetSharedStoreIds().Select(x => Tuple.Create(x, Statics.StoreIDSharedStore)).ToArray());
            // Shared folders carry the shared store's key as their store id, not
            // StoreIDSharedStore, so a request for their children goes to the mailbox branch
            // below.
            if (bstrFolderStoreID == Statics.StoreIDSharedStore)
                return EWSConverter.ConvertTo2DSafearray(EWSService.GetSharedStore(bstrFolderID).FolderEWSIds.Select(x => Tuple.Create(x, bstrFolderID)).ToArray());

            // FindFolders uses a FolderView of Settings.EWSPageSize, so one request returns up to
            // that many direct subfolders. A null result becomes an empty array instead of an
            // error.
            var found = EWSService.Execute(() => EWSService.GetExchangeService(bstrFolderStoreID).FindFolders(EWSConverter.FolderIdFromString(bstrFolderID), new FolderView(Settings.EWSPageSize)), bstrFolderStoreID);
            return EWSConverter.ConvertTo2DSafearray(found?.Folders ?? Enumerable.Empty<Folder>(), bstrFolderStoreID);
        }

        public void GetParentFolder(string bstrFolderEntryID, string bstrFolderStoreID, out string pbstrParentFolderEntryID, out string pbstrParentFolderStoreID)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
