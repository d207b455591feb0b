using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Exchange.WebServices.Data;
using NLog;
using Jallavik.Client.DatabaseAddinCommons;


namespace Jallavik.Client.EWSConnector
{
    public class ContactsCache : AddinContactsCache
    {
        #region Fields (5)


        private static Logger _log = LogManager.GetCurrentClassLogger();

        private DateTime _lastAccess;

        // Contains all properties to load for an contact that should be cached
        private PropertySet _propertiesToLoad;

		// EWS ID of the folder where the contacts are cached from
		private FolderId _baseFolderId;

		// Name of the mailbox where the cache is in use
		private string _mailbox;

		/* a unique string to identify this cache (for the display in automapping) */
		private string _path;

		/// <summary>
		/// Contains the last hierarchy SyncState, used for SyncFolderHierarchy
		/// </summary>
        private string _hierarchySyncState;

        private bool _searchSubFolders;
        private List<FolderIDSyncStateTuple> _folderIds;

        #endregion Fields


        #region Properties (1)


        // Property for searchSubFolders used in Constructor
        public bool SearchSubfolders
        {
            set { _searchSubFolders = value; }
        }

        #endregion Properties

		/// <summary>
		/// Initializes the ContactsCache.
		/// Call Load afterwards
		/// </summary>
		/// <param name="folderID">The folder on the server to cache</param>
		/// <param name="propset">The properties to cache</param>
        public ContactsCache(FolderId folderID, string mailbox, string path, PropertySet propset, bool searchSubfolders)
            : base(Path.Combine(PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory"), string.Format("ews_cache_{0}_{1}.xml", mailbox.Replace('/', '_'), folderID.ToString().Replace('/', '_'))), 
            new Type[] { typeof(FolderIDSyncStateTuple), typeof(List<FolderIDSyncStateTuple>) })
        {
            // "CurrentUser" is resolved to the signed-in user's address; if that fails the cache
            // stays unconfigured and nothing is loaded.
            if (mailbox == "CurrentUser")
            {
                string err;
                mailbox = PCObjectModel.GetCurrentUserEmail(out err);
                if (err != null)
                {
                    _log.Fatal("Error {0} while trying to get UserEmail", err);
                    return;
                }
            }

            _lastAccess = DateTime.MinValue;
            _baseFolderId = folderID;
            _propertiesToLoad = propset;
            _searchSubFolders = searchSubfolders;
            _mailbox = mailbox;
            _path = path;

            // Closes the cache when the client signals exit.
            EWSConnector.ProCallExit += () => Close();
            _log.Info("Creating ContactsCache. FolderID: {0}, mailbox: {1}, path: {2}", _baseFolderId.ToString(), _mailbox, _path);

            Load();
            // Restores the folder list and hierarchy state saved with the cache; when absent,
            // UpdateCache starts a full synchronisation.
            _folderIds = GetAdditionalData<List<FolderIDSyncStateTuple>>("folderIDs");
            _hierarchySyncState = GetAdditionalData<String>("hierarchySyncState");
        }

        /// <summary>
        /// Fetches all folders recursively
        /// </summary>
        private void GetFoldersRecursive(ref List<Folder> result, FolderView view, string mailbox, FolderId id)
        {

            var r = EWSService.Execute<FindFoldersResults>(() => { 
                return EWSService.GetExchangeService(mailbox).FindFolders(id, view); 
                }, mailbox);
          
            if (r != null && r.Folders != null)
            {
                result.AddRange(r.Folders);
                // Only folders reporting children cost another FindFolders call.
                foreach (Folder f in r.Where(x => x.ChildFolderCount > 0))
                {
                    GetFoldersRecursive(ref result, view, mailbox, f.Id);
                }
            }

            return;
        }


        private IEnumerable<FolderIDSyncStateTuple> UpdateFolderHierarchyRecursive(FolderView view)
        {
            // Traversal is shallow because recursion is done by hand; ChildFolderCount is needed
            // to decide which folders to descend into.
            view.Traversal = FolderTraversal.Shallow;
            view.PropertySet.Add(FolderSchema.ChildFolderCount);


            // Fetch all folders
            List<Folder> folders = new List<Folder>();
            GetFoldersRecursive(ref folders, view, _mailbox, _baseFolderId);


            if (folders.Count == 0)
            {
                _log.Warn("FolderSync failed.");
                return null;
            }
            /*Remove old folders*/
            // For casted iteration remove bacward to avoid index depletion
            for (int i = _folderIds.Count - 1; i >= 0; i--)
            {
                var f = _folderIds[i];
                // The base folder is never removed, since it is not returned by a search beneath
                // itself.
                if (!f.FolderID.Equals(_baseFolderId) && !folders.ToList().Exists(x => x.Id.Equals(f.FolderID)))
                {
                    // Contacts belong to a folder through their parent folder ID, so all contacts
                    // of a vanished folder are removed with it.
                    int removed = RemoveAll(x => EWSConverter.FolderIdFromString(x.GetParentFolderId()).Equals(f.FolderID));
                    _log.Trace("Removed folder {0} with {1} contact(s) (id: {2})", f.FolderName, removed, f.FolderID);
                    _folderIds.RemoveAt(i);
                }
            }

            /*Add new folders*/
            foreach (Folder f in folders.Where(x => x.FolderClass == "IPF.Contact"))
            {
                // The root is already seeded in UpdateCache.
                if (f.Id != _baseFolderId) //Do not add root folder
                {
                    if (!_folderIds.Exists(x => x.FolderID.Equals(f.Id)))
                    {
                         _folderIds.Add(new FolderIDSyncStateTuple { FolderID = f.Id, SyncState = "", FolderName = f.DisplayName });
                        _log.Trace("Added new folder to hierarchy: {0} (id: {1})", f.DisplayName, f.Id.UniqueId);
                    }
                }
            }

            return _folderIds;

        }

        private IEnumerable<FolderIDSyncStateTuple> UpdateFolderHierarchy()
        {
            _log.Trace("Updating FolderHierarchy: {0}:{1}", _mailbox, _path); 
             // Exit if we are doing nothing
            if (!_searchSubFolders)
                return _folderIds; 

             // FolderView size
             FolderView view = new FolderView(Settings.EWSPageSize);
             // Only ID, display name and folder class are needed; the class selects contact
             // folders.
             view.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, FolderSchema.FolderClass);

             // Create SyncFolderHierarchy
             var changes = EWSService.Execute<ChangeCollection<FolderChange>>(() => { return EWSService.GetExchangeService(_mailbox).SyncFolderHierarchy(_baseFolderId, view.PropertySet, _hierarchySyncState); }, _mailbox);

             // Copy current List of folders
             List<FolderIDSyncStateTuple> res = new List<FolderIDSyncStateTuple>(_folderIds.Count);
             res.AddRange(_folderIds);

             // Nothing changed, but the new sync state is stored so the next call starts from
             // here.
             if (changes != null && changes.Count == 0)
             {
                 _hierarchySyncState = changes.SyncState;
                 return res;
             }

             //Just for safety
             if (changes == null)
             {
                 _log.Warn("SyncFolderHierarchy failed. Fallback to recursive");
                 IEnumerable<FolderIDSyncStateTuple> r = UpdateFolderHierarchyRecursive(view);
                 if (r != null)
                    res.AddRange(r);
                 return res;
             }


             /*~~~~~~~~~~~~~~~
              * Remove Folders
              * ~~~~~~~~~~~~~~~*/
             foreach (var removed in changes.Where(x => x.ChangeType == ChangeType.Delete))
             {
                // Contacts are removed only when the deleted folder was being tracked.
                if (_folderIds.RemoveAll(x => x.FolderID.Equals(removed.FolderId)) > 0)
                {
                    int removedCount = RemoveAll(x => EWSConverter.FolderIdFromString(x.GetParentFolderId()).Equals(removed.FolderId));
                    _log.Trace("Removed folder {0} with {1} contact(s) (id: {2})", removed.Folder != null ? removed.Folder.DisplayName : "", removedCount, removed.FolderId);

                }
              }


              /*~~~~~~~~~~~~
               * Add Folders
               * ~~~~~~~~~~~~*/
             foreach (var added in changes.Where(x => x.ChangeType == ChangeType.Create && x.Folder.FolderClass == "IPF.Contact"))
             {

                 // appned
                 FolderIDSyncStateTuple newFolder = new FolderIDSyncStateTuple { FolderID = added.FolderId, SyncState = "", FolderName = added.Folder.DisplayName };
                 // A folder already tracked is not added twice to the persisted list.
                 if (!_folderIds.Any(x => x.FolderID.Equals(added.FolderId)))
                     _folderIds.Add(newFolder);
                 /*there could be a problem here: since we are going to update the new folders directly after returning we should return them as well (? -> test)*/
                 res.Add(newFolder);
                 _log.Trace("Added new folder to hierarchy: {0} (id: {1})", added.Folder.DisplayName, added.FolderId.UniqueId);
             }

             /*~~~~~~~~~~~~~~~
              * Rename Folders
              * ~~~~~~~~~~~~~~~*/
             foreach (var modified in changes.Where(x => x.ChangeType == ChangeType.Update && x.Folder.FolderClass == "IPF.Contact"))
             {

                 // A rename changes only the display name; the folder keeps its sync state, so its
                 // contacts are not reloaded.
                 FolderIDSyncStateTuple f = _folderIds.Find(x => x.FolderID.Equals(modified.FolderId));
                 if (f != null && modified.Folder != null)
                 {
                     f.FolderName = modified.Folder.DisplayName;
                 }

             }

             _hierarchySyncState = changes.SyncState;

             return res;
		}



        public void UpdateCache()
        {

            lock (this)
            {
                // Throttles updates: with MinSecondsToUpdate = 60 and the last update finished at
                // 10:00:00, a call at 10:00:30 returns without contacting the server.
                if (DateTime.Now.AddSeconds(-Settings.MinSecondsToUpdate) <= _lastAccess)
                {
                    _log.Trace("Cache still new, not updating.");
                    return;
                }
            }

            using (MeasureExecutionTime met = new MeasureExecutionTime(string.Format("Updating Cache{0}:{1}", _mailbox, _path)))
            {
                // Initialize FolderHierarchy if its not set
                if (_folderIds == null)
                {
                    _log.Trace("Initializing sub folders {0}:{1}", _mailbox, _path);
                    // Without folder sync states the cached contacts cannot be matched to
                    // anything, so everything is dropped and all folders are synchronised from
                    // scratch.
                    Invalidate();
                    _folderIds = new List<FolderIDSyncStateTuple>();
                    // The base folder is always the first entry, named after the cache path; the
                    // hierarchy updates never add it themselves.
                    _folderIds.Add(new FolderIDSyncStateTuple { FolderID = _baseFolderId, SyncState = "", FolderName = _path });

                } 

                // Update FolderHierarchy
                IEnumerable<FolderIDSyncStateTuple> folderHierarchy;
                using (var folderHierarchyMet = new MeasureExecutionTime(string.Format("UpdateFolderHierarchy {0}:{1}", _mailbox, _baseFolderId)))
                    folderHierarchy = UpdateFolderHierarchy();
                // Returning here skips saving, so the stored folder list and hierarchy state stay
                // as they were.
                if (folderHierarchy == null || folderHierarchy.Count() == 0)
                    return;

                // The tuple does not override Equals, so Distinct drops only repeated references
                // to the same instance, such as a tuple present both in the copied list and in the
                // list returned by the recursive fallback.
                IEnumerable<FolderIDSyncStateTuple> foldersToUpdate = folderHierarchy.Distinct();

                if (foldersToUpdate == null) {
                    _log.Error("foldersToUpdate == null");
                    foldersToUpdate = _folderIds;
                }
                _log.Trace("Updating {0} folders.", foldersToUpdate.Count());

                foreach (var currentFolder in foldersToUpdate)
                {

                    ChangeCollection<ItemChange> changes = null;

                    do
                    {

                        // Each folder keeps its own SyncState; an empty state makes the server
                        // report every item as new, so a newly added folder is fully loaded. Only
                        // IDs are requested here; full properties are fetched in one batch below.
                        changes =
                            EWSService.Execute<ChangeCollection<ItemChange>>(
                                () =>
                                EWSService.GetExchangeService(_mailbox)
                                    .SyncFolderItems(currentFolder.FolderID, new PropertySet(BasePropertySet.IdOnly), null, Settings.EWSPageSize, SyncFolderItemsScope.NormalItems, currentFolder.SyncState),
                                _mailbox);

                        // SyncState is advanced only after the page has been applied to the cache,
                        // so a failed page leaves the old state and is fetched again on the next
                        // update.
                        if (changes != null && changes.Count > 0)
                        {

                            // List with content to load
                            var itemsToLoad = new HashSet<Contact>(new ContactComparer());
                            _log.Debug("results.Count: {0}", changes.Count);

                            // Add contacts to internal chache and get which items needs to be loaded
                            foreach (var item in changes)
                            {
                                if (item != null)
                                {
                                    var c = item.Item as Contact;
                                    if (item.ChangeType == ChangeType.Create && c != null)
                                    {
                                        itemsToLoad.Add(c);
                                    }
                                    else if (item.ChangeType == ChangeType.Update && c != null)
                                    {
                                        // An updated contact is removed from the cache and then
                                        // re-added from the freshly loaded properties, which
                                        // replaces the stale entry.
                                        itemsToLoad.Add(c);

                                        // Remove item
                                        var cachedItem = Find(x => x.EntryID == item.ItemId.UniqueId);
                                        if (cachedItem == null || !Remove(cachedItem))
                                            _log.Warn("Unable to remove(u) contact item {0}.", item.ItemId.UniqueId);
                                    }
                                    else if (item.ChangeType == ChangeType.Delete)
                                    {
                                        var cachedItem = Find(x => x.EntryID == item.ItemId.UniqueId);
                                        if (cachedItem == null || !Remove(cachedItem))
                                            _log.Warn("Unable to remove contact item {0}.", item.ItemId.UniqueId);

                                    }
                                    else
                                    {
                                        _log.Debug("Dropping item, wrong type: {0} (id: {1})", item.GetType().ToString(), item.ItemId != null ? item.ItemId.ToString() : "error");
                                    }
                                }
                            }

                            // Load contents
                            _log.Debug("itemsToLoad.Count: {0}", itemsToLoad.Count);
                            if (itemsToLoad.Count > 0)
                            {
                                // The contacts from the sync carry only their IDs; this loads the
                                // configured property set for the whole page in one request.
                                EWSService.Execute<ServiceResponseCollection<ServiceResponse>>(() => { return EWSService.GetExchangeService(_mailbox).LoadPropertiesForItems(itemsToLoad, _propertiesToLoad); }, _mailbox);

                                // Convert to COMContact and Add change
                                var displayName = string.IsNullOrEmpty(currentFolder.FolderName) 
                                    ? String.Format("{0}", EWSService.GetAccount(_mailbox).Email)
                                    : String.Format("{0}, {1}", EWSService.GetAccount(_mailbox).Email, currentFolder.FolderName);

                                // The source name is the mailbox address, followed by ", " and the
                                // folder name when the folder has one.
                                var cachedItems = EWSConverter.EWSContactsToCOMContacts(itemsToLoad, displayName, _mailbox);

                                
                                // Check if there are profile pictures to load
                                using (var picturesMet = new MeasureExecutionTime("Loading ContactPictures"))
                                {
                                    // Contacts whose photo is still to be fetched expose the
                                    // attachment here; all photos of the page are requested in one
                                    // call.
                                    var attachmentsToLoad = cachedItems.Where(x => x.GetPictureToLoad() != null).Select(x => x.GetPictureToLoad()).ToArray();
                                    if (attachmentsToLoad.Length > 0)
                                    {
                                        _log.Trace("Loading {0} contact pictures", attachmentsToLoad.Length);
                                        ServiceResponseCollection<GetAttachmentResponse> attachmentsResponse = null;
                                        // The response is captured by assignment inside the
                                        // lambda, so it is available even though the result of
                                        // Execute is not used.
                                        EWSService.Execute<ServiceResponseCollection<GetAttachmentResponse>>(() => { return attachmentsResponse = EWSService.GetExchangeService(_mailbox).GetAttachments(attachmentsToLoad, BodyType.HTML, null); }, _mailbox);
                                        if (attachmentsResponse != null)
                                        {
                                            _log.Trace("Received {0} contact pictures", attachmentsResponse.Count);
                                            foreach (var a in attachmentsResponse)
                                            {
                                                if (a.Attachment is FileAttachment)
                                                {
                                                    var file = (FileAttachment) a.Attachment;
                                                    var matchedContact =
                                                        cachedItems.Find(x => x.GetPictureToLoad() != null && x.GetPictureToLoad().Id == file.Id);

                                                    if (matchedContact != null)
                                                    {
                                                        matchedContact.SetBinaryFieldValue("jpegPhoto", file.Content);
                                                        // Clears the marker so the contact is not treated as
                                                        // still waiting for its picture.
                                                        matchedContact.SetPictureToLoad(null);
                                                    }
                                                    else
                                                        _log.Warn("Could not find contact for attachment: {0}", file.Id);
                                                }
                                            }
                                        }
                                        else
                                            _log.Warn("Failed loading pictures");
                                    }

                                }

                                // Add to existing contacts
                                AddRange(cachedItems);
                            }

                            // Set sync state for this folder
                            currentFolder.SyncState = changes.SyncState;
                        }

                    } while (changes != null && changes.MoreChangesAvailable);

                    // Save last access time
                    lock (this)
                    {
                        // Set after each folder, so a failure part-way still counts as a recent
                        // update for the throttle.
                        _lastAccess = DateTime.Now;
                    }

                }

                // Add additional data
                SetAdditionalData("folderIDs", _folderIds);
                SetAdditionalData("hierarchySyncState", _hierarchySyncState);
                
           }

        }

        private class ContactComparer : IEqualityComparer<Contact>
        {
            public bool Equals(Contact x, Contact y)
            {
                if (x == null && y == null) return true;
                if (x == null || y == null) return false;
                if (x.Id == null && y.Id == null) return true;
                if (x.Id == null || y.Id == null) return false;
                return x.Id.Equals(y.Id);

            }

            /// <summary>
            /// Hashes by item ID, consistent with Equals.
            /// </summary>
            public int GetHashCode(Contact obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        [DataContract]
        public class FolderIDSyncStateTuple
        {
            /// <summary>
            /// Excluded from serialization; the string field below carries the identity instead.
            /// </summary>
            [IgnoreDataMember]
            public FolderId FolderID;
            [DataMember]
            public string FolderName;
            [DataMember]
            public string SyncState;

            [DataMember]
            private string serialized;
            [OnSerializing]
            void OnSerializing(StreamingContext context)
            {
                // Mirrors FolderID into the serialized string just before writing; OnDeserialized
                // turns it back into a FolderId.
                serialized = FolderID.ToString();

            }
            [OnDeserialized]
            void OnDeserialized(StreamingContext context)
            {
                FolderID = EWSConverter.FolderIdFromString(serialized);

            }

        }


        /// <summary>
        /// Search a contact inside the addin cache
        /// </summary>
        /// <param name="id">the ExchangeId to search</param>
        /// <returns>The contact if found</returns>
        public COMContact FindContactByID(string id)
        {
            return Find(x => x.EntryID == id);
        }


        /// <summary>
        /// Invalidates the whole contact cache
        /// </summary>
        public void Invalidate()
        {
            // Resets the throttle too, so the next UpdateCache runs at once.
            _lastAccess = DateTime.MinValue;
            _folderIds = null;
            // An empty hierarchy state makes the next SyncFolderHierarchy report the full
            // hierarchy.
            _hierarchySyncState = "";
            Clear();
        }
    }

}
