/*
 * Keeps a local, file-backed copy of the contacts in one Exchange folder, and optionally in its
 * contact subfolders, and brings it up to date through EWS incremental synchronization. The
 * constructor loads the cache file along with the stored folder list and hierarchy sync state.
 * UpdateCache then starts a background task that refreshes the folder list, using
 * SyncFolderHierarchy or a recursive FindFolders walk as a fallback. For each folder it pages
 * through SyncFolderItems, loads the properties and pictures of new or changed contacts, converts
 * them to COM contacts and stores them. Fields touched from both the caller and the task are
 * guarded by lock(this), and Invalidate resets everything so the next update resyncs from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Exchange.WebServices.Data;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    public partial class ContactsCache : AddinContactsCache
    {
        [DataContract]
        public partial class FolderIDSyncStateTuple
        {
            /// <summary>
            /// A FolderId is not written directly; before serialization it is flattened into the
            /// string field serialized, and after deserialization it is rebuilt from that string,
            /// so the round trip depends on EWSConverter.FolderIdFromString accepting
            /// FolderId.ToString() output.
            /// </summary>
            [OnSerializing]
            private void OnSerializing(StreamingContext context)
            {
                serialized = FolderID.ToString();
            }

            [OnDeserialized]
            private void OnDeserialized(StreamingContext context)
            {
                FolderID = EWSConverter.FolderIdFromString(serialized);
            }
        }

        /// <summary>
        /// Compares contacts by their EWS item Id, so the HashSet of items to load keeps a single
        /// entry per Id even if a page reports the same item more than once. Two contacts that both
        /// have a null Id count as equal.
        /// </summary>
        private class ContactComparer : IEqualityComparer<Contact>
        {
            public bool Equals(Contact x, Contact y)
            {
                if (x == null && y == null)
                {
                    return true;
                }

                if (x == null || y == null)
                {
                    return false;
                }

                if (x.Id == null && y.Id == null)
                {
                    return true;
                }

                if (x.Id == null || y.Id == null)
                {
                    return false;
                }

                return x.Id.Equals(y.Id);
            }

            public int GetHashCode(Contact obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Write-only; the new value takes effect the next time UpdateFolderHierarchy runs, which
        /// walks subfolders only when it is true.
        /// </summary>
        public bool SearchSubfolders
        {
            set => _searchSubFolders = value;
        }

        /// <summary>
        /// The cache file name is built in the base call before the body runs, so it uses the
        /// mailbox argument as passed: for mailbox "CurrentUser" the name contains "CurrentUser"
        /// rather than the resolved address. Slashes in the mailbox and folder id become
        /// underscores so they stay valid in a file name.
        /// </summary>
        public ContactsCache(FolderId folderID, string mailbox, string path, PropertySet propset, bool searchSubfolders)
            : base(System.IO.Path.Combine(PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory"), $"ews_cache_{mailbox.Replace('/', '_')}_{folderID.ToString().Replace('/', '_')}.xml"), new[] { typeof(FolderIDSyncStateTuple), typeof(List<FolderIDSyncStateTuple>) })
        {
            // The placeholder mailbox "CurrentUser" is replaced by the signed-in user's address;
            // if that lookup reports an error, the constructor stops before any field is set or
            // the cache is loaded.
            if (mailbox == "CurrentUser")
            {
                string error = null;
                mailbox = PCObjectModel.GetCurrentUserEmail(out error);
                if (error != null)
                {
                    _log.Fatal("Error {0} while trying to get UserEmail", error);
                    return;
                }
            }

            // DateTime.MinValue makes the first UpdateCache call pass its freshness check.
            _lastAccess = DateTime.MinValue;
            _baseFolderId = folderID;
            _propertiesToLoad = propset;
            _searchSubFolders = searchSubfolders;
            _mailbox = mailbox;
            _path = path;

            // Each constructed cache registers its own handler, so Close runs for every instance
            // when the event fires.
            EWSConnector.ProCallExit += () => { Close(); };

            _log.Info("Creating ContactsCache. FolderID: {0}, mailbox: {1}, path: {2}", _baseFolderId.ToString(), _mailbox, _path);
            Load();
            // If no folder list is stored this yields null, and the first update task then seeds
            // the list with the base folder.
            _folderIds = GetAdditionalData<List<FolderIDSyncStateTuple>>("folderIDs");
            _hierarchySyncState = GetAdditionalData<string>("hierarchySyncState");
        }

        /// <summary>
        /// Depth-first accumulation into the shared result list, recursing only into folders whose
        /// ChildFolderCount is above zero, which is why the caller adds that property to the view.
        /// A failed FindFolders call ends only that branch of the walk.
        /// </summary>
        void GetFoldersRecursive(ref List<Folder> result, FolderView view, string mailbox, FolderId id)
        {
            var findResult = EWSService.Execute(() => EWSService.GetExchangeService(mailbox).FindFolders(id, view), mailbox, false);
            if (findResult?.Folders != null)
            {
                result.AddRange(findResult.Folders);
                foreach (var folder in findResult.Where(x => x.ChildFolderCount > 0))
                {
                    GetFoldersRecursive(ref result, view, mailbox, folder.Id);
                }
            }
        }

        /// <summary>
        /// Fallback used when SyncFolderHierarchy fails: it lists the whole tree under the base
        /// folder, drops tracked folders that no longer exist along with their contacts, and adds
        /// untracked contact folders.
        /// </summary>
        IEnumerable<FolderIDSyncStateTuple> UpdateFolderHierarchyRecursive(FolderView view)
        {
            // Shallow traversal per call, with recursion done by GetFoldersRecursive, so each
            // FindFolders request covers one level.
            view.Traversal = FolderTraversal.Shallow;
            view.PropertySet.Add(FolderSchema.ChildFolderCount);

            List<Folder> folderHierarchy = new List<Folder>();
            GetFoldersRecursive(ref folderHierarchy, view, _mailbox, _baseFolderId);
            if (folderHierarchy.Count == 0)
            {
                _log.Warn("FolderSync failed.");
                return null;
            }

            // Walks backwards because RemoveAt shifts later entries; the base folder is never
            // removed even though the walk does not list it.
            for (int i = _folderIds.Count - 1; i >= 0; i--)
            {
                var f = _folderIds[i];
                if (f.FolderID.Equals(_baseFolderId))
                {
                    continue;
                }

                if (!folderHierarchy.ToList().Exists(x => x.Id.Equals(f.FolderID)))
                {
                    // Removes cached contacts whose parent folder id matches the vanished folder.
                    var count = RemoveAll(x => EWSConverter.FolderIdFromString(x.GetParentFolderId()).Equals(f.FolderID));
                    _log.Trace("Removed folder {0} with {1} contact(s) (id: {2})", f.FolderName, count, f.FolderID);
                    _folderIds.RemoveAt(i);
                }
            }

            // Only folders of class IPF.Contact are tracked; a new folder starts with an empty
            // SyncState, so its first SyncFolderItems call begins from the start of the folder.
            foreach (var f in folderHierarchy.Where(x => x.FolderClass == "IPF.Contact"))
            {
                if ((f.Id != _baseFolderId) && (!_folderIds.Exists(x => x.FolderID.Equals(f.Id))))
                {
                    _folderIds.Add(new FolderIDSyncStateTuple()
                    {
                        FolderID = f.Id,
                        SyncState = "",
                        FolderName = f.DisplayName
                    });

                    _log.Trace("Added new folder to hierarchy: {0} (id: {1})", f.DisplayName, f.Id.UniqueId);
                }
            }

            // Returns the live _folderIds list, which the caller appends to its own copy of the
            // same entries.
            return _folderIds;
        }

        /// <summary>
        /// Returns the folders whose items should be synced: a copy of the tracked folders plus any
        /// newly created ones. It also updates _folderIds and _hierarchySyncState as a side effect.
        /// </summary>
        IEnumerable<FolderIDSyncStateTuple> UpdateFolderHierarchy()
        {
            _log.Trace("Updating FolderHierarchy: {0}:{1}", _mailbox, _path);
            // Without subfolder search the tracked list holds only the base folder, so no
            // hierarchy request is made.
            if (!_searchSubFolders)
            {
                return _folderIds;
            }

            FolderView view = new FolderView(Settings.EWSPageSize);
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, FolderSchema.FolderClass);

            // Uses the stored hierarchy state so that only changes since the last call are
            // returned; after Invalidate the state is empty and the full hierarchy is reported.
            var hierarchyChanges = EWSService.Execute(() => EWSService.GetExchangeService(_mailbox).SyncFolderHierarchy(_baseFolderId, view.PropertySet, _hierarchySyncState), _mailbox, false);

            List<FolderIDSyncStateTuple> updateFolderIds = new List<FolderIDSyncStateTuple>(_folderIds.Count);
            updateFolderIds.AddRange(_folderIds);

            // No hierarchy changes: only the sync state advances, and the unchanged folder copy is
            // returned.
            if (hierarchyChanges != null && hierarchyChanges.Count == 0)
            {
                _hierarchySyncState = hierarchyChanges.SyncState;
                return updateFolderIds;
            }

            if (hierarchyChanges == null)
            {
                _log.Warn("SyncFolderHierarchy failed. Fallback to recursive");
                var foldersToUpdate = UpdateFolderHierarchyRecursive(view);
                if (foldersToUpdate != null)
                {
                    updateFolderIds.AddRange(foldersToUpdate);
                }

                return updateFolderIds;
            }

            foreach (var removed in hierarchyChanges.Where(x => x.ChangeType == ChangeType.Delete))
            {
                // Contacts are purged only when the deleted folder was actually tracked; the count
                // from the base RemoveAll goes to the trace log.
                if (_folderIds.RemoveAll(x => x.FolderID.Equals(removed.FolderId)) > 0)
                {
                    int countRemoved = RemoveAll(x => EWSConverter.FolderIdFromString(x.GetParentFolderId()).Equals(removed.FolderId));
                    _log.Trace("Removed folder {0} with {1} contact(s) (id: {2})", removed.Folder?.DisplayName, countRemoved, removed.FolderId);
                }
            }

            foreach (var added in hierarchyChanges.Where(x => x.ChangeType == ChangeType.Create && x.Folder.FolderClass == "IPF.Contact"))
            {
                var newFolder = new FolderIDSyncStateTuple()
                {
                    FolderID = added.FolderId,
                    SyncState = "",
                    FolderName = added.Folder.DisplayName
                };

                // The tuple goes into the update list even when the folder is already tracked, but
                // _folderIds gets it only once.
                if (!_folderIds.Any(x => x.FolderID.Equals(added.FolderId)))
                {
                    _folderIds.Add(newFolder);
                }

                updateFolderIds.Add(newFolder);

                _log.Trace("Added new folder to hierarchy: {0} (id: {1})", added.Folder.DisplayName, added.FolderId.UniqueId);
            }

            // Updates only rename folders; the name feeds the database name given to contacts
            // converted later.
            foreach (var modified in hierarchyChanges.Where(x => x.ChangeType == ChangeType.Update && x.Folder.FolderClass == "IPF.Contact"))
            {
                var knownFolder = _folderIds.Find(x => x.FolderID.Equals(modified.FolderId));
                if ((knownFolder != null) && (modified.Folder != null))
                {
                    knownFolder.FolderName = modified.Folder.DisplayName;
                }
            }

            _hierarchySyncState = hierarchyChanges.SyncState;
            return updateFolderIds;
        }

        /// <summary>
        /// Starts at most one update task at a time and skips the update if the last folder
        /// finished recently; the caller then waits up to five seconds for the task.
        /// </summary>
        public void UpdateCache()
        {
            lock (this)
            {
                if (_updateTask != null && !_updateTask.IsCompleted)
                {
                    _log.Trace("task still running, not updating.");
                    return;
                }

                // Example with MinSecondsToUpdate = 60: if the last folder finished 30 seconds
                // ago, now minus 60 seconds is earlier than _lastAccess, so nothing happens.
                if (DateTime.Now.AddSeconds(-Settings.MinSecondsToUpdate) <= _lastAccess)
                {
                    _log.Trace("Cache still new, not updating.");
                    return;
                }

                // The task is created and started inside the lock, so two callers cannot both pass
                // the checks and each start a task.
                _updateTask = new System.Threading.Tasks.Task(() =>
                {
                    using (new MeasureExecutionTime(string.Format("Updating Cache{0}:{1}", _mailbox, _path)))
                    {
                        bool changes = false;

                        // Null after Invalidate or when no folder list was stored; the base folder
                        // is seeded with _path as its name and an empty sync state so it is synced
                        // from the beginning.
                        if (_folderIds == null)
                        {
                            _log.Trace("Initializing sub folders {0}:{1}", _mailbox, _path);
                            // Runs on the task thread; its lock waits until UpdateCache has left
                            // its own lock block after starting the task.
                            Invalidate();
                            _folderIds = new List<FolderIDSyncStateTuple>();
                            _folderIds.Add(new FolderIDSyncStateTuple()
                            {
                                FolderID = _baseFolderId,
                                SyncState = "",
                                FolderName = _path
                            });
                        }

                        IEnumerable<FolderIDSyncStateTuple> foldersToUpdate;
                        using (new MeasureExecutionTime(string.Format("UpdateFolderHierarchy {0}:{1}", _mailbox, _baseFolderId)))
                        {
                            var folderHierarchy = UpdateFolderHierarchy();
                            // An empty list means no folder is tracked, so the task ends without
                            // storing any state.
                            if ((folderHierarchy == null) || folderHierarchy.Count() == 0)
                            {
                                return; // already up to date
                            }

                            // Distinct compares FolderIDSyncStateTuple by reference, so only repeats of
                            // one tuple are dropped; a folder from a create change or the recursive
                            // fallback that is also in the copy of _folderIds stays twice.
                            foldersToUpdate = folderHierarchy.Distinct();
                        }

                        if (foldersToUpdate == null)
                        {
                            _log.Error("foldersToUpdate == null");
                            foldersToUpdate = _folderIds;
                        }

                        _log.Trace("Updating {0} folders.", foldersToUpdate.Count());
                        foreach (var currentFolder in foldersToUpdate)
                        {
                            ChangeCollection<ItemChange> results = null;
                            // Pages through the folder's changes, at most EWSPageSize per request,
                            // until the server reports no more changes or a request fails and
                            // yields null.
                            do
                            {
                                results = EWSService.Execute(() =>
                                {
                                    // Only ids are requested here; full properties are fetched
                                    // later, in one batch per page, for the contacts that need
                                    // them.
                                    return EWSService.GetExchangeService(_mailbox).SyncFolderItems(currentFolder.FolderID, new PropertySet(BasePropertySet.IdOnly), null, Settings.EWSPageSize, SyncFolderItemsScope.NormalItems, currentFolder.SyncState);
                                }, _mailbox, false);

                                if (results != null && results.Count != 0)
                                {
                                    changes = true;

                                    HashSet<Contact> itemsToLoad = new HashSet<Contact>(new ContactComparer());

                                    _log.Debug("results.Count: {0}", results.Count);
                                    // The removals and lookups run under the same lock as
                                    // FindContactByID and Invalidate, so readers see either all or
                                    // none of a page's removals.
                                    lock (this)
                                    {
                                        foreach (ItemChange item in results)
                                        {
                                            if (item != null)
                                            {
                                                var contact = item.Item as Contact;
                                                if ((item.ChangeType == ChangeType.Create) && (contact != null))
                                                {
                                                    itemsToLoad.Add(contact);
                                                }
                                                else if ((item.ChangeType == ChangeType.Update) && (contact != null))
                                                {
                                                    // An updated contact is handled as a removal of the
                                                    // cached copy followed by a fresh load, so the new
                                                    // version is added along with the created ones
                                                    // further down.
                                                    itemsToLoad.Add(contact);
                                                    var comContact = Find(x => x.EntryID == item.ItemId.UniqueId);
                                                    if (comContact == null || !Remove(comContact))
                                                    {
                                                        _log.Warn("Unable to remove(u) contact item {0}.", item.ItemId.UniqueId);
                                                    }
                                                }
                                                else if (item.ChangeType == ChangeType.Delete)
                                                {
                                                    var comContact = Find(x => x.EntryID == item.ItemId.UniqueId);
                                                    if (comContact == null || !Remove(comContact))
                                                    {
                                                        _log.Warn("Unable to remove contact item {0}.", item.ItemId.UniqueId);
                                                    }
                                                }
                                                else
                                                {
                                                    _log.Debug("Dropping item, wrong type: {0} (id: {1})", item.GetType().ToString(), item.ItemId != null ? item.ItemId.ToString() : "error");
                                                }
                                            }
                                        }
                                    }

                                    _log.Debug("itemsToLoad.Count: {0}", itemsToLoad.Count);

                                    // A page holding only deletions or other item types still
                                    // advances the sync state; continue jumps to the loop
                                    // condition, so paging goes on.
                                    if (itemsToLoad.Count == 0)
                                    {
                                        currentFolder.SyncState = results.SyncState;
                                        continue;
                                    }

                                    ServiceResponseCollection<ServiceResponse> response = EWSService.Execute(() => { return EWSService.GetExchangeService(_mailbox).LoadPropertiesForItems(itemsToLoad, _propertiesToLoad); }, _mailbox, false);

                                    if (response == null || response.OverallResult == ServiceResult.Error)
                                    {
                                        _log.Warn("LoadPropertiesForItems failed");
                                        // The sync state is not advanced and this folder's paging ends
                                        // here, so the next update asks for the same changes again.
                                        // Contacts removed above for updates stay removed until that
                                        // retry.
                                        break;
                                    }

                                    string hash = EWSService.GetAccountHash(_mailbox);
                                    // The database name is the account email alone when the folder
                                    // has no name, otherwise the email, a comma and the folder
                                    // name, for example "<email>, Team".
                                    string databaseName = string.IsNullOrEmpty(currentFolder.FolderName) ? $"{EWSService.GetAccount(hash).Email}" : $"{EWSService.GetAccount(hash).Email}, {currentFolder.FolderName}";
                                    var comContacts = EWSConverter.EWSContactsToCOMContacts(itemsToLoad, databaseName, _mailbox);

                                    using (new MeasureExecutionTime("Loading ContactPictures"))
                                    {
                                        // Collects the picture attachments that the conversion
                                        // marked as pending and fetches them all in one
                                        // GetAttachments call.
                                        var attachmentsToLoad = comContacts.Where(x => x.GetPictureToLoad() != null).Select(x => x.GetPictureToLoad()).ToArray();
                                        if (attachmentsToLoad.Length > 0)
                                        {
                                            _log.Trace("Loading {0} contact pictures", attachmentsToLoad.Length);
                                            ServiceResponseCollection<GetAttachmentResponse> attachmentsResponse = null;
                                            EWSService.Execute(() =>
                                            {
                                                return attachmentsResponse = EWSService.GetExchangeService(_mailbox).GetAttachments(attachmentsToLoad, BodyType.HTML, null);
                                            }, _mailbox, false);

                                            if (attachmentsResponse != null)
                                            {
                                                _log.Trace("Received {0} contact pictures", attachmentsResponse.Count);
                                                foreach (var attachment in attachmentsResponse)
                                                {
                                                    if (attachment.Attachment is FileAttachment file)
                                                    {
                                                        // find COM contact (linear search per attachment)
                                                        var comContact = comContacts.Find(x => x.GetPictureToLoad() != null && x.GetPictureToLoad().Id == file.Id);
                                                        if (comContact != null)
                                                        {
                                                            // The picture bytes are stored as jpegPhoto, and the
                                                            // pending marker is cleared so the contact is not
                                                            // matched again.
                                                            comContact.SetBinaryFieldValue("jpegPhoto", file.Content);
                                                            comContact.SetPictureToLoad(null);
                                                        }
                                                        else
                                                        {
                                                            _log.Warn("Could not find contact for attachment: {0}", file.Id);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // When the batch fails, contacts are still added,
                                                // but without their pictures.
                                                _log.Warn("Failed loading pictures");
                                            }
                                        }
                                    }

                                    // Adding under the lock keeps a page's new contacts from
                                    // appearing halfway through a concurrent lookup.
                                    lock (this)
                                    {
                                        AddRange(comContacts);
                                    }

                                    // Advanced only after the contacts are stored, so a failure
                                    // earlier in the page leaves the old state in place for the
                                    // next run.
                                    currentFolder.SyncState = results.SyncState;
                                }
                            } while (results != null && results.MoreChangesAvailable);

                            lock (this)
                            {
                                _lastAccess = DateTime.Now; // after each folder, so the ui doesn't need to wait
                            }
                        }

                        // Folder states and the hierarchy state are handed to the base data on
                        // every run; Save is called only when at least one page had changes.
                        SetAdditionalData("folderIDs", _folderIds);
                        SetAdditionalData("hierarchySyncState", _hierarchySyncState);

                        if (changes)
                            Save(false);
                    }
                });
                _updateTask.Start();
            }
            // Runs outside the lock, so the task's own lock sections can proceed; after five
            // seconds the caller returns while the task continues in the background.
            _updateTask.Wait(5000);
        }

        /// <summary>
        /// Lookup by EWS unique id, the value compared against EntryID when sync changes are
        /// applied.
        /// </summary>
        public COMContact FindContactByID(string id)
        {
            lock (this)
            {
                return Find(x => x.EntryID == id);
            }
        }

        /// <summary>
        /// Clears the cached contacts and resets every sync marker, so the next UpdateCache passes
        /// the freshness check, reseeds the base folder and resyncs both the hierarchy and the
        /// items from the start.
        /// </summary>
        public void Invalidate()
        {
            lock (this)
            {
                _lastAccess = DateTime.MinValue;

                _folderIds = null;
                _hierarchySyncState = "";
                Clear();
            }
        }
    }
}
