using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Exchange.WebServices.Data;

using ECtiClientLib;
using ECtiClientDatabaseLib;

using Jallavik.Client.DatabaseAddinCommons;
using Jallavik.Settings.EWSConnector;
using JallavikProCall.EWSConnector;
using NLog;
using EOConnector;

namespace Jallavik.Client.EWSConnector
{
    [Guid("4BA06E34-44E6-4367-9334-3AFF71704167")]
    [ComVisible(true)]
    public partial class SearchNode : ICOMDatabaseSearchNode, IEOSearchNode, IEWSSearchNode
    {
        private static Logger _log = LogManager.GetCurrentClassLogger();
        private string _folderPathInternal;

        private string _folderPath;
        private string _folderName;
        private string _storeID;
        private FolderId _folderID;
        private bool _includeSubfolders;
        private EWSConnector _owningEWSConnector;

        /// <summary>
        /// Built lazily on first use from the folder, store, path, property set and subfolder flag
        /// current at that moment; SetConfig and FieldNames drop it so that it is built again from
        /// the new configuration, other config changes only call Invalidate.
        /// </summary>
        private ContactsCache Cache
        {
            get
            {
                if (_cache == null)
                {
                    _cache = new ContactsCache(_folderID, GetStoreID(), _folderPathInternal, GetPropertySet(), _includeSubfolders);
                }
                return _cache;
            }

            set => _cache = value;
        }

        private List<string> _fieldnamesForSearch = new List<string>();
        private bool _isRemovable = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchNode" /> class.
        /// </summary>
        public SearchNode(EWSConnector owningEWSConnector)
        {
            _log.Trace("Created SearchNode");
            _owningEWSConnector = owningEWSConnector;
        }

        /// <summary>
        ///     Autoconfigure
        /// </summary>
        /// <param name="mailbox">
        ///     Emailadress may be null (self)
        /// </param>
        public void AutoConfigure(string mailbox)
        {
            _log.Trace("auto configure searchnode: {0}", mailbox);
            // A null mailbox means the signed-in user; the marker is resolved to a real address
            // later by GetStoreID.
            if (mailbox == null) mailbox = "CurrentUser";

            _storeID = mailbox;
            _folderID = new FolderId(WellKnownFolderName.Contacts);
            // Must run after _storeID and _folderID are set, because a null path makes
            // SetFolderPath bind the folder on the server to get its display name.
            SetFolderPath(null);
            _includeSubfolders = true;
            Cache.Invalidate();
        }

        public void SetConfig(string storeID, FolderId folderID, string path, bool includeSubfolders)
        {
            _log.Trace("set config searchnode: {0}, {1}", storeID, folderID);

            _storeID = storeID;
            _folderID = folderID;
            SetFolderPath(path);
            _includeSubfolders = includeSubfolders;
            Cache = null;
            Cache.Invalidate();
        }

        public string GetStoreID()
        {
            // The "CurrentUser" marker is replaced by the real address only when the object model
            // is available; otherwise the marker itself is returned.
            if (_storeID == "CurrentUser" && EWSConnector.IsObjectModelAvailable)
            {
                String exceptionString;
                // Overwrites the stored ID, so the lookup happens once per node; on failure an
                // empty string is returned while _storeID keeps whatever the call produced.
                _storeID = PCObjectModel.GetCurrentUserEmail(out exceptionString);
                if (exceptionString != null)
                {
                    _log.Error($"GetStoreID failed: {exceptionString}");
                    return "";
                }
            }
            return _storeID;
        }

        /// <summary>
        ///     Find contact by id
        /// </summary>
        /// <param name="id">id of contact</param>
        /// <returns>Contact object</returns>
        public COMContact FindContactByID(string id)
        {
            // Refresh before the lookup so an ID of a recently added contact can be found.
            Cache.UpdateCache();
            return Cache.FindContactByID(id);
        }

        private void SetFolderPath(string strFolderPath)
        {
            _folderPathInternal = strFolderPath;
            // With no path, the name comes from the bound folder; if binding yields null, the
            // account address serves as both path tail and name.
            if (string.IsNullOrEmpty(_folderPathInternal))
            {
                var accountEmail = EWSService.GetAccountEMail(_storeID);

                var folder = EWSService.Execute(() => Folder.Bind(EWSService.GetExchangeService(_storeID), _folderID), _storeID);
                if (folder == null)
                {
                    _folderPath = "Exchange Web Services/" + accountEmail;
                    _folderName = accountEmail;
                }
                else
                {
                    _folderPath = "Exchange Web Services/" + accountEmail + "/" + folder.DisplayName;
                    _folderName = folder.DisplayName;
                }
            }
            else
            {
                _folderPath = "Exchange Web Services/" + strFolderPath;
                // With no "/" LastIndexOf gives -1, so the whole path becomes the name, e.g.
                // "Contacts" stays "Contacts" and "A/B" gives "B".
                var lastsep = strFolderPath.LastIndexOf("/");
                _folderName = strFolderPath.Substring(lastsep + 1);
            }
        }

        #region Implementation of ICOMDatabaseSearchNode

        /// <summary>
        /// Returns a pointer to the clone, this means:
        /// - Another ICOMDatabaseSearchNode object with exactly
        /// the same configuration
        /// </summary>
        public ICOMDatabaseSearchNode Clone()
        {
            _log.Trace($"Cloning SearchNode {_storeID}:{_folderPathInternal}");
            // The field list and cache are shared by reference with the clone, not copied, so
            // Invalidate on one affects both; the null owner is replaced by the copied
            // _owningEWSConnector.
            return new SearchNode(null)
            {
                _fieldnamesForSearch = _fieldnamesForSearch,
                _folderID = _folderID,
                _folderPathInternal = _folderPathInternal,
                _folderPath = _folderPath,
                _folderName = _folderName,
                _includeSubfolders = _includeSubfolders,
                _storeID = _storeID,
                _cache = _cache,
                _isRemovable = _isRemovable,
                _owningEWSConnector = _owningEWSConnector
            };
        }

        /// <summary>
        /// Gets contacts for a number, a last name or a free search options
        /// </summary>
        /// <param name="pFindOptions"></param>
        /// <param name="pContacts"></param>
        /// <param name="pFindResponse"></param>
        public void FindContacts(object pFindOptions, object pContacts, object pFindResponse)
        {
            try
            {
                var findOptions = new COMFindOptions((IFindOptions4)pFindOptions);
                var contacts = (IECOMContacts4)pContacts;

                // Nothing is searched unless the caller included this database by its
                // Statics.DatabaseName.
                if (findOptions.IsDatabaseIncluded(Statics.DatabaseName, 0) != (int)BOOL.True) return;
                _log.Trace($"Search for lastname:{findOptions.LastName}, tel:{findOptions.PhoneNo} in folder {GetStoreID()}/{_folderPathInternal}, includesubfolders:{_includeSubfolders}");
                // Updated outside the lock; the lock only guards the enumeration and searches
                // below.
                Cache.UpdateCache();
                lock (Cache)
                {
                    using (new MeasureExecutionTime($"Search for lastname:{findOptions.LastName}, tel:{findOptions.PhoneNo} in folder {GetStoreID()}/{_folderPathInternal}, includesubfolders:{_includeSubfolders}"))
                    {
                        // An empty or "*" multifield search lists every cached contact up to
                        // MaxNumEntries.
                        if (findOptions.IsLastNameMultifiedSearch() == (int)BOOL.True && (findOptions.IsEmpty() == (int)BOOL.True || findOptions.LastName == "*"))
                        {
                            foreach (var contact in Cache)
                            {
                                if (contacts.Count >= findOptions.MaxNumEntries) return;

                                contacts.Add(contact);
                            }
                        }
                        else if (findOptions.IsLastNameMultifiedSearch() == (int)BOOL.True)
                        {
                            Cache.DoMultifieldSearch(findOptions, contacts, _fieldnamesForSearch);
                        }
                        else if (findOptions.IsLastNameMultifiedSearch() != (int)BOOL.True && findOptions.IsPhoneNumberSearch() != (int)BOOL.True)
                        {
                            Cache.DoDetailSearch(findOptions, contacts);
                            _log.Trace($"Finished search for {findOptions.LastName} in folder {GetStoreID()}/{_folderPathInternal}, inculdesubfolders:{_includeSubfolders} RESULT: {contacts.Count}");
                        }
                        else if (findOptions.IsPhoneNumberSearch() == (int)BOOL.True)
                        {
                            Cache.DoPhoneSearch(findOptions, contacts);
                            _log.Trace($"Finished search for {findOptions.LastName} in folder {GetStoreID()}/{_folderPathInternal}, inculdesubfolders:{_includeSubfolders} RESULT: {contacts.Count}");
                        }
                    }
                }
            }
            finally
            {
                // Releases the caller's COM wrappers even when a search throws; pFindResponse is
                // not released here.
                if (Marshal.IsComObject(pFindOptions)) Marshal.ReleaseComObject(pFindOptions);
                if (Marshal.IsComObject(pContacts)) Marshal.ReleaseComObject(pContacts);
            }
        }

        /// <summary>
        /// Returns the folder path of the node independently
        /// from the GetName() value
        /// </summary>
        public string GetFolderPath() { return _folderPath; }

        /// <summary>
        /// A -descriptive- name
        /// </summary>
        public string GetName() { return _folderName; }

        /// <summary>
        /// Property pages (CLSIDs) for the config options
        /// for this database search
        /// </summary>
        public object GetPropertyPages(int lFlags)
        {
            // A string array comes back to COM as a SAFEARRAY of BSTRs, one CLSID per property
            // page.
            var ret = Array.CreateInstance(typeof(string), 3);
            ret.SetValue("{0730ECEC-40FD-45CD-B9F0-3A37DC25236E}", 0);
            ret.SetValue("{CEA6A9BA-A44C-44DC-9743-C50E65E02616}", 1);
            ret.SetValue("{D499D636-4FF4-4078-B97C-73DAE75C9188}", 2);
            return ret;
        }

        /// <summary>
        /// Tooltip for the config dialog
        /// </summary>
        public string GetToolTipText()
        {
            var account = EWSService.GetAccount(EWSService.GetAccountHash(_storeID));
            var sb = new StringBuilder();
            sb.AppendLine(_folderName);
            sb.AppendLine($"{Translations.IDS_SERVER_URL}: {account.EwsUri}");
            sb.AppendLine($"{Translations.IDS_PROFILE}: {account.Email}");
            if (!string.IsNullOrEmpty(_folderPathInternal))
                sb.AppendLine($"{Translations.IDS_PATH}: {_folderPathInternal}");
            return sb.ToString();
        }

        /// <summary>
        /// Reserved name for the DBSearchNode node
        /// </summary>
        public string GetXMLNodeName() { return Statics.SearchNodeXMLNodeName; }

        /// <summary>
        /// Imports the configuration from the XML bufer
        /// The XML is expected to be the contents of
        /// the SearchNode tag
        /// </summary>
        /// <param name="bstrXMLNode"></param>
        public void GetFromXML(string bstrXMLNode)
        {
            try
            {
                var xml = XElement.Parse(bstrXMLNode);

                if (xml.Element("Supplied") != null)
                {
                    if (Int32.TryParse(xml.Element("Supplied").Value, out int supplied))
                    {
                        // Nodes marked as supplied cannot be removed by the user; a missing or
                        // non-numeric value keeps the node removable.
                        _isRemovable = supplied != (int)BOOL.True;
                    }
                }

                if (xml.Element("StoreID") != null)
                    _storeID = xml.Element("StoreID").Value;
                // "DefaultMailbox" is a placeholder resolved to the configured default mailbox
                // when loading.
                if (_storeID == "DefaultMailbox")
                    _storeID = EWSService.DefaultMailbox;
                if (String.IsNullOrEmpty(_storeID))
                    throw new XmlException("storeId cannot be empty");

                var fid = xml.Element("FolderID");
                // Without a FolderID element, the node defaults to the mailbox's Contacts folder.
                if (fid == null)
                {
                    _folderID = WellKnownFolderName.Contacts;
                }
                else if (fid.Attribute("UniqueID") != null)
                {
                    _folderID = new FolderId(fid.Attribute("UniqueID").Value);
                }
                else if (fid.Attribute("WKFName") != null)
                {
                    if (Enum.TryParse(fid.Attribute("WKFName").Value, out WellKnownFolderName wkf))
                    {
                        _folderID = new FolderId(wkf);
                    }
                    else
                    {
                        _log.Error("Invalid WellKnownFolderName: {0}", fid.Attribute("WKFName").Value);
                        // An HRESULT of -1 is thrown as a COM exception, so a bad folder ID aborts
                        // loading through the catch below.
                        Marshal.ThrowExceptionForHR(-1);
                    }
                }
                else
                {
                    _log.Error("Invalid FolderID: {0}", fid.ToString());
                    Marshal.ThrowExceptionForHR(-1);
                }

                SetFolderPath(xml.Element("Folder") == null ? "" : xml.Element("Folder").Value);
                // A missing element means false; a present but non-boolean value throws
                // FormatException.
                _includeSubfolders = xml.Element("IncludeSubfolders") != null && bool.Parse(xml.Element("IncludeSubfolders").Value);
                _fieldnamesForSearch = xml.Element("FieldNames") == null ? new List<string>() : xml.Element("FieldNames").Value.Split(';').Where(x => x != "").ToList();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                throw;
            }
            _log.Debug("storeid: {0} id: {1}", _storeID, _folderID);
            // Runs outside the try, so an unknown account surfaces as E_FAIL without the generic
            // error log.
            var accountHash = EWSService.GetAccountHash(_storeID);
            if (!EWSService.GetAccounts().Any(x => x.GetHash() == accountHash))
            {
                _log.Error("unknown storeId: {0}", _storeID);
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }

            _log.Trace("Adding valid node: {0}", _storeID);
            // The node registers itself with its owner only after loading succeeds; an owner that
            // is null, as on a clone made with a null one, throws here.
            _owningEWSConnector.SearchNodes.Add(this);

            // Mailboxes not flagged as user accounts are persisted to the registry so they are
            // known next start.
            if ((EWSService.GetAccount(accountHash).Flags & (int)AccountFlags.User) == 0)
            {
                _owningEWSConnector.GetEWSService().SaveMailboxToRegistryIfNecessary(accountHash);
            }
        }

        /// <summary>
        /// Exports the configuration to an XML (the string returned
        /// does not include the XML declaration and contains only
        /// the XML tag
        /// </summary>
        /// <param name="pbstrXMLNode"></param>
        public void SetToXML(out string pbstrXMLNode)
        {
            var xmlElements = new List<XElement>(10)
            {
                new XElement("StoreID", _storeID),
                new XElement("Folder", _folderPathInternal),
                new XElement("IncludeSubfolders", _includeSubfolders),
                new XElement("FieldNames", string.Join(";", _fieldnamesForSearch))
            };

            var xmlFolderId = new XElement("FolderID");
            {
                // A well-known folder is saved by name so it maps to the right folder in any
                // mailbox; other folders by unique ID. GetFromXML reads both forms back.
                if (_folderID.FolderName != null)
                {
                    xmlFolderId.SetAttributeValue("WKFName", _folderID.FolderName.ToString());
                }
                else
                {
                    xmlFolderId.SetAttributeValue("UniqueID", _folderID.UniqueId);
                }
            }
            xmlElements.Add(xmlFolderId);

            pbstrXMLNode = new XElement(GetXMLNodeName(), xmlElements).ToString();
        }

        /// <summary>
        /// Whenever the thread where the DBSearchNode was created starts to
        /// pump messages, this function will be called to make sure all
        /// OLE DLL servers are ready to work
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Only touches the service to prove the mailbox is configured; a missing key
                // becomes a readable error.
                EWSService.GetExchangeService(_storeID);
            }
            catch (KeyNotFoundException)
            {
                throw new Exception($"Mailbox '{_storeID}' not found.");
            }

            string lastConnectionFailure = EWSService.GetErrorForMailbox(_storeID);
            if (!String.IsNullOrEmpty(lastConnectionFailure))
                throw new Exception(lastConnectionFailure);
        }

        /// <summary>
        /// After deciding whether to create a new node or to update an
        /// existing one (comparing it with existing ones with GetFolderPath())
        /// the client will ask for this function.
        /// - Note that maybe the node will not be present in the collection.
        /// - Even so, the pSearchNode will point to an node with the same
        /// configuration if a previous node that was not included in the
        /// DatabaseSearchNodes collection had been cloned.
        /// - Or a new one with the same configuration if this node was imported
        /// from the registry or the database.
        /// - However, it will be configured with a different XML configuration
        /// buffer if the user changed it.
        /// </summary>
        public void IsNodeEqual(ICOMDatabaseSearchNode pSearchNode)
        {
            if (!(pSearchNode is SearchNode))
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));

            var node = (SearchNode)pSearchNode;

            // Throwing E_FAIL signals "not equal"; equality is same store and same folder, and
            // other settings are ignored.
            if (_storeID != node._storeID || !_folderID.Equals(node._folderID))
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
        }

        public int IsPhoneBook()
        {
            return (int)BOOL.False;
        }

        public int IsRemovable()
        {
            return _isRemovable ? (int)BOOL.True : (int)BOOL.False;
        }

        #endregion

        #region Non-interface members

        public string FieldNames
        {
            get { return string.Join(";", _fieldnamesForSearch); }
            set
            {
                // Empty entries are dropped, so "a;;b;" gives two fields; a null value throws.
                _fieldnamesForSearch = value.Split(';').Where(x => x != "").ToList();
                Cache = null;
                Cache.Invalidate();
            }
        }

        /// <summary>
        /// Return the Property config set, used by the contactcache
        /// to request the properties that should be cached from the
        /// contacts in the folder.
        /// </summary>
        /// <returns></returns>
        private Microsoft.Exchange.WebServices.Data.PropertySet GetPropertySet()
        {
            var ret = new PropertySet(BasePropertySet.FirstClassProperties, PropertyDefinitions.ContactPropertySet) { RequestedBodyType = BodyType.Text};
            // HasPicture is requested only from servers at Exchange 2010 or later.
            if (EWSService.GetExchangeService(_storeID).RequestedServerVersion >= ExchangeVersion.Exchange2010)
                ret.Add(ContactSchema.HasPicture);
            foreach (var field in _fieldnamesForSearch)
                ret.Add(ExtendedPropertyDefinitions.ByFieldName[field]);
            return ret;
        }
        
        #endregion

        #region properties
        public bool IncludeSubfolders
        {
            get { return _includeSubfolders; }
            // Reading Cache here builds the cache if needed, so the null check never skips; the
            // flag is pushed to the cache and the cache invalidated.
            set { _includeSubfolders = value; if (Cache != null) { Cache.SearchSubfolders = value; Cache.Invalidate(); } }
        }

        public string EmailAddress
        {
            get
            {
                return EWSService.GetAccount(EWSService.GetAccountHash(GetStoreID())).Email;
            }
        }

        public string ServerUrl
        {
            get
            {
                return EWSService.GetExchangeService(GetStoreID()).Url.ToString();
            }
        }

        public string Path => _folderPathInternal;

        #endregion
    }
}
