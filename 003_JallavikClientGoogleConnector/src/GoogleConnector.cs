/*
 * Exposes Google accounts to the host CTI client as a COM database add-in for contacts and
 * calendars. The host calls Init first, which loads translations, creates the LocationManager and
 * reads the stored calendar selection. It then calls CompleteInit, which reads the admin's client
 * ID and secret and starts initializing the nodes queued in NodesToInitialize. Contact and
 * calendar requests are routed to the entry in ValidSearchnodes whose _email equals the folder or
 * store ID passed in. EnabledCalendars holds (email, calendar id) pairs and is shared by Init,
 * appointment notification and the calendar picker. Errors reach the COM caller as thrown
 * exceptions, which become failure HRESULTs.
 */
using Jallavik.Client.DatabaseAddinCommons;
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Google.Apis.Auth.OAuth2;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace Jallavik.Client.GoogleConnector
{
    [Guid("9CC7936A-30F4-4315-B95D-6F558A45BF15")]
    [ComVisible(true)]
    public sealed class GoogleConnector : ICOMAddInDatabase, ICOMAddInDatabaseLateInit, ICOMDatabaseAppointmentBase,
        ICOMDatabaseCalendarFolder, ICOMDatabaseFolderBase, ICOMDatabaseContactBase, ICOMDatabaseContactInspector,
        ICOMDatabaseContactFolder, ICOMDatabaseFolderChooser, ICOMDatabaseContactSearch, ICOMDatabaseFolderNavigator
    {
        /// <summary>
        /// Created in Init and disposed in Exit, so Exit expects Init to have run first.
        /// </summary>
        private static ECtiClientLogger _ectilogger = null;
        private static Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so every instance shares one token; Exit cancels it, and it is not recreated
        /// afterwards.
        /// </summary>
        internal static CancellationTokenSource CancelToken = new CancellationTokenSource();

        /// <summary>
        /// Nodes waiting to be initialized with ClientID; InitAsync awaits them one at a time, in
        /// list order.
        /// </summary>
        internal List<SearchNode> NodesToInitialize = new List<SearchNode>();
        /// <summary>
        /// Nodes are looked up here by _email, which doubles as the store ID in the folder and
        /// contact calls below.
        /// </summary>
        internal List<SearchNode> ValidSearchnodes = new List<SearchNode>();
        private LocationManager _locManager = null;
        internal bool HasValidSearchnode = false;
        private const string CategoryGUID = "{670679F1-B7B9-4D4B-9206-F6C5F0189CBD}";

        /// <summary>
        /// Static event raised by Exit, so listeners can shut down with the add-in.
        /// </summary>
        internal static event Action ProCallExit;

        /// <summary>
        /// Client ID (Item1) and client secret (Item2); set only by CompleteInit and null until it
        /// succeeds.
        /// </summary>
        internal Tuple<string, string> ClientID { get; private set; }
        #region ctor

        [ComRegisterFunction]
        public static void RegisterFunction(string regKey)
        {
            // Writes the category GUID under the class's "Implemented Categories" key, which marks
            // this COM class as an implementer of that category.
            Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(string regKey)
        {
            // Removes the same category subkey that RegisterFunction created.
            Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + "\\Implemented Categories\\" + CategoryGUID);
        }


        public GoogleConnector()
        {
            // Each instance adds one more handler to the shared AppDomain event.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        /// <summary>
        /// Resolves the listed assemblies by simple name when the runtime fails to find the
        /// requested version; any other name returns null, leaving the failure as it was.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The two longer names must be checked before "System.Net.Http", because that prefix
            // also matches them and would load the wrong assembly.
            if (args.Name.StartsWith("System.Net.Http.Primitives")) return Assembly.Load("System.Net.Http.Primitives");
            if (args.Name.StartsWith("System.Net.Http.Extensions")) return Assembly.Load("System.Net.Http.Extensions");
            if (args.Name.StartsWith("System.Net.Http")) return Assembly.Load("System.Net.Http");
            if (args.Name.StartsWith("Newtonsoft.Json")) return Assembly.Load("Newtonsoft.Json");
            return null;
        }

        #endregion

        #region LoadRegisteredObjects
        /// <summary>
        /// Pairs of (account email, calendar id). The registry value stores them as "email:id"
        /// entries joined by '§'.
        /// </summary>
        internal List<Tuple<string, string>> EnabledCalendars = new List<Tuple<string, string>>();

        /// <summary>
        /// Parses the admin setting "GoogleSettings", laid out as "flag§§§clientId§§§secret". For
        /// example, "1§§§abc§§§def" yields ("abc", "def"), while a flag of "0" or any malformed
        /// value yields null.
        /// </summary>
        private Tuple<string, string> LoadClientIDFromASN()
        {
            _log.Debug("begin");
            string result = PCObjectModel.GetRegistryString("GoogleSettings");
            // Values of 10 characters or fewer are rejected before splitting.
            if (result == null || result.Length <= 10)
            {
                _log.Debug("Result from ASN: " + result);
                return null;
            }
            // Empty entries are dropped, so a missing part leaves fewer than 3 pieces and is
            // rejected by the next check.
            string[] split = result.Split(new[] { "§§§" }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length != 3 || string.IsNullOrEmpty(split[0]) || string.IsNullOrEmpty(split[1]) || string.IsNullOrEmpty(split[2]))
            {
                _log.Warn("invalid result from ASN (length {0})", result.Length);
                return null;
            }

            int enabled = 0;
            if (!Int32.TryParse(split[0], out enabled))
            {
                _log.Warn("failed to parse");
                _log.Warn("invalid result from ASN (length {0})", result.Length);
                return null;
            }
            // Only the exact value 1 enables the connector.
            if (enabled != 1)
            {
                _log.Info("disabled by admin.");
                return null;
            }
            return new Tuple<string, string>(split[1], split[2]);
        }

        [Obsolete]
        private Tuple<string, string> LoadClientIDFromFile()
        {
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Google.Json.dll");
            _log.Trace("current dir: {0} fqn:{1}", Directory.GetCurrentDirectory(), path);
            if (!System.IO.File.Exists(path))
            {
                throw new Exception("Google.Json.dll not found.");
            }

            var json = System.IO.File.ReadAllText(path);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // GoogleClientSecrets.Load takes a stream, so the text is wrapped in a UTF-8 memory
            // stream.
            var clientSecrets = GoogleClientSecrets.Load(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            var clientId = clientSecrets.Secrets.ClientId;
            var secret = clientSecrets.Secrets.ClientSecret;
            if (string.IsNullOrEmpty(clientId))
                throw new Exception("client_id == null");
            if (string.IsNullOrEmpty(secret))
                throw new Exception("client_secret == null");
            return new Tuple<string, string>(clientId, secret);
        }

        #endregion LoadRegisteredObjects

        #region ICOMAddInDatabase Member

        /// <summary>
        /// Returning null reports that this add-in cannot configure a node automatically.
        /// </summary>
        ICOMDatabaseSearchNode ICOMAddInDatabase.AutoConfigureSearchNode()
        {
            return null;
        }

        ICOMDatabaseSearchNode ICOMAddInDatabase.CreateSearchNode()
        {
            // New nodes start in the Invalid state; AddSearchNode is the path that starts one in
            // Unknown and runs the browser sign-in.
            if (Statics.EnableContacts)
                return new SearchNode(this, GoogleConnectorState.Invalid);
            throw new Exception("Contact support was disabled by your administrator.");
        }

        void ICOMAddInDatabase.Exit()
        {
            // Cancel the shared token before the location manager and listeners shut down, so
            // running work sees the cancellation.
            CancelToken.Cancel();
            _locManager?.Exit();
            ProCallExit?.Invoke();
            _ectilogger.Dispose();
        }

        string ICOMAddInDatabase.GetDatabaseGroup()
        {
            return "";
        }

        string ICOMAddInDatabase.GetDatabaseID()
        {
            return Statics.DB_ID;
        }

        string ICOMAddInDatabase.GetDatabaseName()
        {
            return Statics.DatabaseName;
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
            // Loads the embedded globe icon from the assembly's manifest resources.
            return SharedFunctions.LoadIconsFromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Jallavik.Client.GoogleConnector.Resources.globe.ico"));
        }

        /// <summary>
        /// Initializes the queued nodes in order with the loaded client ID. The first exception
        /// stops the loop, so later nodes stay uninitialized, and it is logged rather than passed
        /// on.
        /// </summary>
        internal async void InitAsync()
        {
            try
            {
                // Without a client ID no node can authenticate, so nothing is done.
                if (ClientID == null) { return; }
                foreach (var node in NodesToInitialize)
                {
                    await node.InitAsync(ClientID);
                }
            }
            catch (Exception ex)
            {
                _log.Fatal("Failed to initialize: {0}", ex.Message);
            }
        }

        /// <summary>
        ///   This method is called when the DB plugin is loaded.
        /// </summary>
        void ICOMAddInDatabase.Init()
        {
            _ectilogger = new ECtiClientLogger();
            _log.Info("Init");
            // Throwing here makes the host's Init call fail, so the add-in does not load.
            if(!Statics.IsGoogleEnabled)
                throw new Exception("Google disabled in registry!");

            _log.Info(string.Format("Translations.LoadTranslation: {0}", Translations.LoadTranslation()));
            
            _locManager = new LocationManager();
            var storedCals = PCObjectModel.GetRegistryString("CalendarFolderEntryID");
            _log.Info("Calendars: " + storedCals);
            try
            {
                if (!string.IsNullOrEmpty(storedCals))
                {
                    foreach (var s in storedCals.Split(new[] { '§' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!s.Contains(":") && !(s.Contains("@")))
                        {
                            _log.Warn("invalid tuple: " + s);
                            continue;
                        }
                        var split = s.Split(':');
                        EnabledCalendars.Add(new Tuple<string, string>(split[0], string.Join(":", split.Skip(1))));
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("error loading selected calendars: {0}", e.Message);
                // On any parse error the whole selection is discarded, not just the bad entry.
                EnabledCalendars = new List<Tuple<string, string>>();
            }
        }

        /// <summary>
        /// Called after Init. It detaches notifications and forgets the current valid nodes before
        /// reloading the client ID, so old nodes stop delivering appointments.
        /// </summary>
        void ICOMAddInDatabaseLateInit.CompleteInit()
        {
            foreach (var v in ValidSearchnodes)
            {
                v.GetCalendarSvc()?.DetachNotify();
            }
            ValidSearchnodes.Clear();
            ClientID = this.LoadClientIDFromASN();
            if (ClientID == null)
            {
                // With no usable client ID the host gets a failure HRESULT and no node
                // initialization starts.
                Marshal.ThrowExceptionForHR(unchecked((int)0xE0123456));
            }
            // Node initialization runs off the calling thread, so CompleteInit returns before
            // sign-in finishes.
            Task.Factory.StartNew(() =>
            {
                this.InitAsync();
            });
        }

        int ICOMAddInDatabase.IsConfigurable()
        {
            return 1;
        }

        void ICOMAddInDatabase.SetToXML(out string pbstrXMLNode)
        {
            pbstrXMLNode = "";
        }

        #endregion

        #region ICOMDatabaseAppointmentBase Member

        /// <summary>
        /// Registers the host's appointment sink with each valid node's calendar service, after
        /// pruning the selection to calendars of accounts that still exist.
        /// </summary>
        void ICOMDatabaseAppointmentBase.AttachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify, int lDaysSpan, object pAppointments)
        {
            // With no valid nodes the selection is left untouched and no sink is attached.
            if (ValidSearchnodes.Count == 0) { return; }
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (var i = EnabledCalendars.Count - 1; i >= 0; i--)
            {
                if (!ValidSearchnodes.Any(x => x._email == EnabledCalendars[i].Item1))
                {
                    _log.Trace("enabledCalendar " + EnabledCalendars[i].Item1 + ":" + EnabledCalendars[i].Item2 + " does not exist any more, removing");
                    EnabledCalendars.RemoveAt(i);
                }
            };
            // If nothing is left, each node's primary calendar is enabled. The enabled list is
            // therefore only empty here when no node has a calendar service
            // with a primary calendar.
            if (EnabledCalendars.Count == 0)
            {
                _log.Info("No calendars enabled, using primaries");
                foreach (var v in ValidSearchnodes)
                {
                    if (v.GetCalendarSvc() != null)
                    {
                        var primary = v.GetCalendarSvc().GetPrimaryCalendar();
                        if (primary != null)
                            EnabledCalendars.Add(new Tuple<string, string>(v._email, primary.Id));
                    }
                }
            }
            // Each node gets the same sink, day span and appointment container; nodes without a
            // calendar service are skipped.
            foreach (var v in ValidSearchnodes)
            {
                v.GetCalendarSvc()?.AttachNotify(pAppointmentNotify, lDaysSpan, pAppointments);
            }
        }

        /// <summary>
        /// Detaches every node's calendar notification; the sink argument is not used to pick which
        /// one.
        /// </summary>
        void ICOMDatabaseAppointmentBase.DetachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify)
        {
            foreach (var v in ValidSearchnodes)
            {
                v.GetCalendarSvc()?.DetachNotify();
            }
        }

        #endregion

        #region ICOMDatabaseCalendarFolder Member

        /// <summary>
        /// Returning without an exception reports success to the COM caller, i.e. the calendar
        /// folder is available.
        /// </summary>
        void ICOMDatabaseCalendarFolder.IsCalendarFolderAvailable() { }

        void ICOMDatabaseCalendarFolder.IsOpenUserCalendarFolderAllowed(object pContact)
        {
            // Always fails, so the host is told opening another user's calendar is not allowed.
            throw Marshal.GetExceptionForHR(-1);
        }

        void ICOMDatabaseCalendarFolder.OpenCalendarFolder()
        {
            // Opens Google Calendar's web view in the default browser.
            Process.Start("https://calendar.google.com/calendar/render");
        }

        void ICOMDatabaseCalendarFolder.OpenUserCalendarFolder(object pContact) { }

        #endregion

        #region ICOMDatabaseFolderBase Member

        /// <summary>
        /// Maps folder type 1 to "contacts" and 3 to "calendar"; any other type throws. The store
        /// ID is the first valid node's email, or empty when there are none.
        /// </summary>
        void ICOMDatabaseFolderBase.GetDefaultFolder(int lFolderType, out string pbstrFolderEntryID, out string pbstrFolderStoreID)
        {
            pbstrFolderEntryID = "";
            pbstrFolderStoreID = "";
            //1 = contact folder
            //3 = calendar folder
            if (lFolderType == 1)
            {
                pbstrFolderEntryID = "contacts";
            }
            else if (lFolderType == 3)
            {
                pbstrFolderEntryID = "calendar";
            }
            else
            {
                throw new NotImplementedException();
            }

            if (ValidSearchnodes.Count > 0)
            {
                pbstrFolderStoreID = ValidSearchnodes[0]._email;
            }

        }

        /// <summary>
        /// Inverse of GetDefaultFolder's entry IDs, giving localized names. The store name is the
        /// store ID itself, i.e. the account email.
        /// </summary>
        void ICOMDatabaseFolderBase.GetFolderName(string bstrFolderEntryID, string bstrFolderStoreID, out string pbstrFolderName, out string pbstrStoreName)
        {
            if (bstrFolderEntryID == "contacts")
            {
                pbstrFolderName = Translations.IDS_CONTACTS;
            }
            else if (bstrFolderEntryID == "calendar")
            {
                pbstrFolderName = Translations.IDS_CATEGORY_CALENDAR;
            }
            else
            {
                pbstrFolderName = Translations.IDS_UNKNOWN;
            }
            pbstrStoreName = bstrFolderStoreID;
        }

        ICOMDatabaseFolderChooser ICOMDatabaseFolderBase.GetFolderChooser()
        {
            return this;
        }

        void ICOMDatabaseFolderBase.GetFolderType(string bstrFolderEntryID, string bstrFolderStoreID, out int plFolderType)
        {
            // Unknown entry IDs map to type 0 instead of throwing.
            if (bstrFolderEntryID == "contacts") plFolderType = 1;
            else if (bstrFolderEntryID == "calendar") plFolderType = 3;
            else plFolderType = 0;
        }

        #endregion

        #region ICOMDatabaseContactInspector and ICOMDatabaseContactFolder Member

        /// <summary>
        /// Creates a Google contact from the host contact in the account named by
        /// bstrFolderEntryID, then opens it in the browser.
        /// </summary>
        void ICOMDatabaseContactInspector.CreateContact(object pContact, string bstrFolderEntryID, string bstrFolderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            SearchNode sn = null;
            if (!ValidSearchnodes.Any(x => x._email == bstrFolderEntryID))
            {
                // An unknown folder ID falls back to the first valid node; with no nodes at all
                // the call fails.
                if (ValidSearchnodes.Count > 0)
                {
                    _log.Error("could not find sn " + bstrFolderEntryID + " using " + ValidSearchnodes[0]._email + " ");
                    sn = ValidSearchnodes[0];
                }
                else
                {
                    _log.Error("could not find sn " + bstrFolderEntryID + ", and there is no other");
                    Marshal.ThrowExceptionForHR(-1);
                }

            }

            if (sn == null)
                sn = ValidSearchnodes.First(x => x._email == bstrFolderEntryID);

            // The contact is placed in the node's default contact group.
            var contact = ((ECtiClientLib.IECOMContact4)pContact).ToGoogleContact(sn.GetContactsSvc().GetDefaultGroup());
            byte[] imgBuffer = null;
            try
            {
                var jpegPhotoStream = (IStream)((ECtiClientLib.IECOMContact4)pContact).GetBinaryFieldValue("jpegPhoto");
                System.Runtime.InteropServices.ComTypes.STATSTG stat;
                // Stat gives the stream's size in cbSize, which sets how many bytes to read. A
                // zero size means no photo, and imgBuffer stays null.
                jpegPhotoStream.Stat(out stat, 0);
                var length = (int)stat.cbSize;
                if (length != 0)
                {
                    imgBuffer = new byte[length];
                    // IStream.Read writes the count of bytes read through this pointer, so 4 bytes
                    // of unmanaged memory are allocated for it and freed right after the read.
                    var lengthRead = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int))); //contains the number of bytes read from the stream (needs 4byte)
                    jpegPhotoStream.Read(imgBuffer, length, lengthRead);
                    Marshal.FreeCoTaskMem(lengthRead);
                }
            }
            catch (Exception e)
            {
                // A failed photo read is logged and the contact is still saved, just without a
                // photo.
                _log.Error("Failed reading picture-bytestream: {0}", e.Message);
            }
            var created = sn.GetContactsSvc().SaveContactToGoogle(contact, imgBuffer);
            // A null result means the save produced no contact, so no browser page is opened.
            if (created == null) return;
            Process.Start(sn.GetContactsSvc().GetUriForContact(created.FromGoogleContact(sn._email)));
        }

        void ICOMDatabaseContactInspector.IsContactFieldAvailable(uint ulPropertyTag, string bstrFolderEntryID, string bstrFolderStoreID) { }

        void ICOMDatabaseContactInspector.IsContactInspectorAvailable() { }

        /// <summary>
        /// Opens the contact's web page for the node whose email matches the contact's
        /// EntryIDStore; an unknown store is logged and ignored.
        /// </summary>
        void ICOMDatabaseContactInspector.OpenContact(object pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {

            if (!ValidSearchnodes.Any(x => x._email == ((ECtiClientLib.IECOMContact4)pContact).EntryIDStore))
            {
                _log.Warn("cannot find SN with ID " + (((ECtiClientLib.IECOMContact4)pContact).EntryIDStore));
                return;
            }
            Process.Start(ValidSearchnodes.First(x => x._email == ((ECtiClientLib.IECOMContact4)pContact).EntryIDStore).GetContactsSvc().GetUriForContact((ECtiClientLib.IECOMContact4)pContact));
        }

        void ICOMDatabaseContactFolder.IsContactFolderAvailable()
        {
            // Always fails, reporting to the host that no contact folder is available.
            throw Marshal.GetExceptionForHR(-1);
        }

        void ICOMDatabaseContactFolder.OpenContactFolder(object pContact)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ICOMDatabaseFolderChooser

        /// <summary>
        /// Type 1 goes to the host's generic folder chooser with this add-in as the source; type 3
        /// shows the add-in's own calendar picker; other types throw.
        /// </summary>
        void ICOMDatabaseFolderChooser.OpenFolderChooser(int lFolderType, int lhWndParent, ref string pbstrFolderEntryID, ref string pbstrFolderStoreID)
        {
            if (lFolderType == 1)
            {
                PCObjectModel.OpenFolderChooser(this, lhWndParent, ref pbstrFolderEntryID, ref pbstrFolderStoreID, 1, true);
            }
            else if (lFolderType == 3)
            {
                ConfigureCalendarPicker(lhWndParent, ref pbstrFolderEntryID, ref pbstrFolderStoreID);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Shows the calendar picker. When nothing is selected yet, it first fills EnabledCalendars
        /// with each node's primary calendar so the picker opens with them preselected.
        /// </summary>
        private void ConfigureCalendarPicker(int lhWndParent, ref string pbstrFolderEntryID, ref string pbstrFolderStoreID)
        {
            _log.Debug("Calenders selected : " + string.Join("; ", EnabledCalendars));
            if (EnabledCalendars.Count == 0)
            {
                _log.Trace("No calendars enabled");
                foreach (var v in ValidSearchnodes)
                {
                    if (v.GetCalendarSvc() != null)
                    {
                        var primary = v.GetCalendarSvc().GetPrimaryCalendar();
                        if(primary!=null)
                        { 
                            EnabledCalendars.Add(new Tuple<string, string>(v._email, primary.Id));
                            _log.Debug("Adding primary: " + primary.Id + " for " + v._email);
                        }
                    }
                }
                _log.Debug("Calenders selected2 : " + string.Join("; ", EnabledCalendars));
            }
            using (var picker = new CalendarPicker(ValidSearchnodes, EnabledCalendars))
            {
                picker.ShowDialog(new WindowWrapper((System.IntPtr)lhWndParent));
                // On cancel the entry ID is left unchanged, although primaries added above stay in
                // EnabledCalendars.
                if (picker.DialogResult == DialogResult.OK)
                {
                    EnabledCalendars = picker.GetSelectedItems().ToList();
                    // Serializes in the "email:id" / '§' format that Init parses back from the
                    // registry value.
                    pbstrFolderEntryID = string.Join("§", EnabledCalendars.Select(x => x.Item1 + ":" + x.Item2));
                }

            }
        }

        #endregion

        #region ICOMDatabaseFolderNavigator Member

        /// <summary>
        /// Wraps the host's raw window handle so WinForms dialogs can be shown modal to the host
        /// window.
        /// </summary>
        private class WindowWrapper : IWin32Window
        {
            public IntPtr Handle { get; private set; }

            public WindowWrapper(IntPtr hwnd)
            {
                Handle = hwnd;
            }
        }

        /// <summary>
        ///   This method is called from the CTICall client and is used to retrieve all
        ///   root folders for the address book.
        /// </summary>
        public object GetRootFolders()
        {
            // Each root folder uses the account email as both its ID and its display name.
            var result = new List<Tuple<string, string>>();
            foreach (var i in ValidSearchnodes)
                result.Add(new Tuple<string, string>(i._email, i._email));
            return ConvertTo2DSafearray2(result.ToArray());
        }

        public object GetChildFolders(string bstrFolderID, string bstrFolderStoreID)
        {
            throw new NotImplementedException();
        }

        public void GetParentFolder(string bstrFolderEntryID, string bstrFolderStoreID,
          out string pbstrParentFolderEntryID, out string pbstrParentFolderStoreID)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Builds a 2×n string array, with row 0 holding the keys and row 1 the values. For
        /// example, [("a","1"),("b","2")] gives [0,0]="a", [1,0]="1", [0,1]="b", [1,1]="2".
        /// </summary>
        public static System.Array ConvertTo2DSafearray(Tuple<string, string>[] infos)
        {
            Array result = Array.CreateInstance(typeof(string), new int[] { 2, infos.Length });
            int i = 0;
            foreach (var v in infos)
            {
                result.SetValue(v.Item1, new int[] { 0, i });
                result.SetValue(v.Item2, new int[] { 1, i });
                i++;
            }

            return result;
        }

        /// <summary>
        /// Same data as ConvertTo2DSafearray but transposed to n×2, one row per pair. For example,
        /// [("a","1")] gives [0,0]="a" and [0,1]="1".
        /// </summary>
        public static System.Array ConvertTo2DSafearray2(Tuple<string, string>[] infos)
        {
            Array result = Array.CreateInstance(typeof(string), new int[] { infos.Length, 2 });
            int i = 0;
            foreach (var v in infos)
            {
                result.SetValue(v.Item1, new int[] { i, 0 });
                result.SetValue(v.Item2, new int[] { i, 1 });
                i++;
            }

            return result;
        }

        /// <summary>
        /// Reports the update rate followed by one (email, state) row per valid node, using the 2×n
        /// layout.
        /// </summary>
        void ICOMAddInDatabase.GetAddInSystemInformations(out object pvarProperties)
        {
            var properties = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("GoogleUpdateRate", Statics.GoogleUpdateRate.ToString())
            };
            properties.AddRange(ValidSearchnodes.Select(x => new Tuple<string, string>(x._email, x.State.ToString())));

            pvarProperties = ConvertTo2DSafearray(properties.ToArray());
        }

        #region ICOMDatabaseContactSearch Member

        /// <summary>
        /// Adds a Google account interactively. It requires a loaded client ID, so CompleteInit
        /// must have succeeded first.
        /// </summary>
        ICOMDatabaseSearchNode ICOMDatabaseContactSearch.AddSearchNode(int lWndParent)
        {
            if(ClientID==null)
            {
                throw new Exception("clientid == null");
            }

            if (Statics.EnableContacts)
            {
                SearchNode sn = new SearchNode(this, GoogleConnectorState.Unknown);
                // The flag is set before the sign-in dialog runs.
                this.HasValidSearchnode = true;
                // Placeholder email until sign-in runs.
                sn._email = "Default";
                // The dialog is given the node's InitAsync and the client ID; only an OK result
                // returns the node to the host, and anything else returns null.
                var dialog = new WaitForBrowserMsgBox(sn.InitAsync, ClientID);
                var res = dialog.ShowDialog(new WindowWrapper((IntPtr)lWndParent));
                if (res != DialogResult.OK)
                    return null;
                return sn;
            }
            throw new Exception("Contact support was disabled by your administrator.");
        }


        #endregion

        #region ICOMDatabaseContactBase Member

        /// <summary>
        /// Looks up a contact in the cache of the node whose email equals the store ID. A missing
        /// node, contacts service or cached entry all end in E_FAIL.
        /// </summary>
        void ICOMDatabaseContactBase.GetContactByEntryID(string bstrEntryID, string bstrEntryIDStore, object pContact)
        {
            var sn = ValidSearchnodes.FirstOrDefault(x => x._email == bstrEntryIDStore);
            if (sn != null)
            {
                if (sn.GetContactsSvc() != null)
                {
                    var contact = sn.GetContactsSvc().GetCache().FirstOrDefault(x => x.EntryID == bstrEntryID);
                    if (contact != null)
                    {
                        // Fills the host's contact object with the cached contact.
                        contact.CopyTo((ECtiClientLib.IECOMContact4)pContact);
                        return;
                    }
                }
            }
            throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        void ICOMDatabaseContactBase.IsContactFromOwnInformationStore(object pContact)
        {
            // Contacts whose EntryIDDB is not this add-in's database ID are reported as foreign
            // through E_FAIL.
            if (((ECtiClientLib.IECOMContact4)pContact).EntryIDDB != Statics.DB_ID)
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        #endregion
    }
}
