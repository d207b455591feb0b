/*
 * Keeps a per-search-node copy of a Google account's contacts in an on-disk cache, and writes new
 * contacts back to Google. The constructor ties the cache file to the search node and closes it on
 * application exit. InitService must run next, because every Google call returns early while no
 * request object exists. InitService restores the disk cache, then either fetches groups and
 * contacts at once or lets the timer start right away; after that the timer repeats both fetches
 * every GoogleUpdateRate minutes. The group and contact fetches lock on the instance, so timer
 * ticks and direct calls of these two do not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using NLog;

namespace Jallavik.Client.GoogleConnector
{
    partial class ContactsSvc
    {
        /// <summary>
        /// 	Objekt für die Abfrage der APIs.
        /// </summary>
        ContactsRequest contactsRequest;

        /// <summary>
        /// 	Logger
        /// </summary>
        static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 	Periodischer Contacts-Refresh
        /// </summary>
        Timer _timer;

        /// <summary>
        /// 	Haupt-GoogleConnector
        /// </summary>
        GoogleConnector _owningGoogleConnector;

        /// <summary>
        /// 	Owner
        /// </summary>
        SearchNode _owningSN;

        /// <summary>
        /// Group list from the last non-empty group feed; it stays null until a fetch returns at
        /// least one group, and an empty feed leaves the previous list in place.
        /// </summary>
        private List<Group> _contactGroups;

        /// <summary>
        /// Default-Constructor
        /// </summary>
        /// <param name="owningGoogleConnector"></param>
        /// <param name="owningSN"> </param>
        public ContactsSvc(GoogleConnector owningGoogleConnector, SearchNode owningSN)
        {
            _owningSN = owningSN;
            _owningGoogleConnector = owningGoogleConnector;

            // The cache file is named per search node, so a node with Id 3 uses googleCache3.xml
            // in the client's local directory; the extra type is the same dictionary type later
            // stored as the "PhotoCache" additional data.
            _contacts = new AddinContactsCache(Path.Combine(PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory"),
                "googleCache" + _owningSN.Id + ".xml"), new[] { typeof(Dictionary<string, byte[]>) });

            // Closes the cache when the static ProCallExit event fires; the event keeps this
            // instance reachable through the handler.
            GoogleConnector.ProCallExit += () => _contacts.Close();
        }


        /// <summary>
        /// 	Initialisiert den Dienst mit den OAuth2-Parametern.
        /// </summary>
        /// <param name="parameters"></param>
        public void InitService(OAuth2Parameters parameters)
        {
            // Loading from disk runs on a worker task so the request setup below proceeds in
            // parallel; its result is awaited before choosing how to refresh.
            var loadCacheTask = System.Threading.Tasks.Task.Factory.StartNew(() => _contacts.Load());
            
            RequestSettings rs = new RequestSettings("Google", parameters);
            contactsRequest = new ContactsRequest(rs);
            // With auto-paging, a feed enumeration follows every page, asking for 1000 entries per
            // page request.
            contactsRequest.Settings.PageSize = 1000;
            contactsRequest.Settings.AutoPaging = true;

            // Created with no due time or period, so nothing fires until Change is called in a
            // branch below; each tick fetches groups before contacts because contact conversion
            // uses the group list and UserEmail.
            _timer = new Timer((x) =>
            {
                GetAllContactGroupsFromGoogle();
                GetContactsFromGoogle();
            });
            // Wait for contacts to be loaded from disk
            loadCacheTask.Wait();
            // A false result means no cache was loaded, so data is fetched synchronously and
            // InitService returns only after the first full fetch.
            if (loadCacheTask.Result == false)
            {
                _photoCache = new Dictionary<string, byte[]>();
                // Contacts must be completely retrieved once before anything is done here.
                GetAllContactGroupsFromGoogle();
                GetContactsFromGoogle();

                // The first tick waits a full period because a fetch just ran; with a rate of 15
                // the next refresh comes 15 minutes later.
                _timer.Change(TimeSpan.FromMinutes(Statics.GoogleUpdateRate), TimeSpan.FromMinutes(Statics.GoogleUpdateRate));
            }
            else
            {
                // Only update every once in a while and try to get from cache first time
                _photoCache = _contacts.GetAdditionalData<Dictionary<string, byte[]>>("PhotoCache") ?? new Dictionary<string, byte[]>();
                // The photo cache is restored from the file's additional data, or started empty;
                // cached contacts are usable at once, and a due time of zero starts a background
                // refresh immediately.
                _timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(Statics.GoogleUpdateRate));
            }

        }

        internal AddinContactsCache GetCache()
        {
            return _contacts;
        }

        /// <summary>
        /// Fetches groups once on demand when none are held; if that fails or finds no groups,
        /// callers get a new empty list instead of null.
        /// </summary>
        internal List<Group> GetAllContactGroups()
        {
            if (_contactGroups != null)
            {
                return _contactGroups;
            }
            GetAllContactGroupsFromGoogle();
            if (_contactGroups != null)
            {
                return _contactGroups;
            }
            else
            {
                return new List<Group>();
            }
        }

        /// <summary>
        /// Besides the groups, it records UserEmail from the feed's Atom Id, which
        /// GetContactsFromGoogle passes to each conversion. Failures are logged and handed to the
        /// search node's HandleError instead of being thrown.
        /// </summary>
        private void GetAllContactGroupsFromGoogle()
        {
            lock (this)
            {
                if (contactsRequest == null)
                {
                    _log.Trace("contactsrequest == null");
                    return;
                }


                try
                {
                    var groupFeed = contactsRequest.GetGroups();
                    UserEmail = groupFeed.AtomFeed.Id.Uri.Content;
                    if ((groupFeed.Entries).Count() > 0)
                    {
                        _contactGroups = groupFeed.Entries.ToList();
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Failed to get ContactLists: {0}", e.Message);
                    _owningSN.HandleError(e);
                }
            }
        }

        public string UserEmail = null;
        /// <summary>
        /// 	CACHE!!!!
        /// </summary>
        private Dictionary<string, byte[]> _photoCache;

        /// <summary>
        /// Returns the system group "Contacts", fetching groups first when none are held; returns
        /// null with a warning when groups cannot be loaded or no such group exists.
        /// </summary>
        internal Group GetDefaultGroup()
        {
            if (_contactGroups == null)
            {
                GetAllContactGroupsFromGoogle();
            }

            var group = _contactGroups != null ? _contactGroups.FirstOrDefault(x => x.SystemGroup == "Contacts") : null;
            if (group == null)
            {
                _log.Warn("Could not get default contact group");
                return null;
            }
            else
            {
                return group;
            }
        }

        

        internal string GetUriForContact(IECOMContact4 contact)
        {
            // Registry value 1 forces the per-account URL, and -1 uses it only when more than one
            // valid search node exists; any other value, or -1 with a single node, yields the
            // plain URL.
            if (Statics.IsMultiUserModeEnforcedInRegistry == 1 || (Statics.IsMultiUserModeEnforcedInRegistry == -1 && _owningGoogleConnector.ValidSearchnodes.Count > 1))
            {
                return "https://www.google.com/contacts/u/" + _owningSN._email + "/#contact/" + contact.EntryID;
            }
            return "https://www.google.com/contacts/#contact/" + contact.EntryID;
        }

        /// <summary>
        /// 	Speichert einen Google-Kontakt.
        /// 	<seealso cref="ContactsService#Insert(System.Uri,Google.Contacts.Contact)"/>
        /// </summary>
        /// <param name="contact"> Zu speichernde Daten. </param>
        /// <param name="photo"> </param>
        internal Contact SaveContactToGoogle(Contact contact, byte[] photo)
        {
            try
            {
                // The contact is inserted into the "default" user's feed, that is the
                // authenticated account.
                Uri postUri = new Uri(ContactsQuery.CreateContactsUri("default"));

                Contact created = contactsRequest.Insert(postUri, contact);
                // The photo can only be set after Insert, since SetPhoto needs the created entry;
                // an exception in either step is logged, passed to HandleError and returns null.
                if (photo != null)
                {
                    using (var stream = new MemoryStream(photo))
                    {
                        contactsRequest.SetPhoto(created, stream);
                    }
                }

                return created;
            }
            catch (Exception ex)
            {
                _log.Error("Failed saving contact: {0}", ex.Message);
                _owningSN.HandleError(ex);
                return null;
            }
        }

        /// <summary>
        /// 	Returns all contacts from Google.
        /// </summary>
        internal void GetContactsFromGoogle()
        {
            // Shares the instance lock with the group fetch, so the group list and UserEmail used
            // for conversion are not replaced mid-run.
            lock (this)
            {
                using (new MeasureExecutionTime("GetContactsFromGoogle"))
                {
                    if (contactsRequest == null)
                    {
                        _log.Fatal("Cannot get contacts, request == null");
                        return;
                    }

                    try
                    {
                        var contactFeed = contactsRequest.GetContacts();
                        _log.Trace("Got {0} contacts, converting.", contactFeed.Entries.Count());
                        // Each entry is converted with the account e-mail and current group list;
                        // if groups were never fetched, null is passed for the list.
                        var converted = contactFeed.Entries.Select(x => x.FromGoogleContact(UserEmail, _contactGroups)).ToList();

                        if (converted == null)
                        {
                            _log.Error("contacts was null");
                            return;
                        }

                        // The cache is replaced wholesale, so contacts removed in Google drop out
                        // on the next successful refresh.
                        _contacts.Clear();
                        _contacts.AddRange(converted);

                        // Photos are keyed by etag, so an unchanged photo comes from the cache and
                        // only new or changed ones are downloaded; entries are only ever added to
                        // the dictionary.
                        foreach (var contact in converted.Where(x => !string.IsNullOrEmpty(x.GetPhotoEtag())))
                        {
                            if (_photoCache.ContainsKey(contact.GetPhotoEtag()))
                            {
                                contact._binaryfields.Add("jpegPhoto", _photoCache[contact.GetPhotoEtag()]);
                            }
                            else
                            {
                                // Each download waits 200 ms first to throttle requests; 50
                                // uncached photos add at least 10 seconds to the refresh.
                                try
                                {
                                    // Save us from being beaten with google spam protection
                                    Thread.Sleep(200);
                                    using (var stream = contactsRequest.Service.Query(contact.GetPhotoUri()))
                                    {
                                        byte[] photo;
                                        // The response stream is copied into memory to get the
                                        // whole photo as one byte array, which goes on the contact
                                        // and into the photo cache.
                                        using (var memoryStream = new MemoryStream(4096))
                                        {
                                            stream.CopyTo(memoryStream);
                                            photo = memoryStream.ToArray();
                                            contact._binaryfields.Add("jpegPhoto", photo);
                                            _photoCache[contact.GetPhotoEtag()] = photo;
                                            _log.Trace("Adding photo {0} to cache", contact.GetPhotoEtag());
                                        }
                                    }
                                }
                                catch (GDataRequestException ex)
                                {
                                    // An over-quota reply skips this photo after a two-second
                                    // pause, and since nothing is cached, the next refresh retries
                                    // it. Any other request error is rethrown to the outer
                                    // handler, which ends the refresh without saving the photo
                                    // cache.
                                    if (ex.ResponseString != null && ex.ResponseString.Contains("The user is over quota."))
                                    {
                                        // DAMN SPAM PROTECTION
                                        _log.Warn("Caught in Google spam-protection, waiting...");
                                        Thread.Sleep(2000);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                        }

                        // Storing the dictionary as additional data lets it persist in the cache
                        // file, where InitService reads it back.
                        _contacts.SetAdditionalData("PhotoCache", _photoCache);

                        _log.Trace("# Contacts: {0}", converted.Count);
                    }
                    catch (GDataRequestException e)
                    {
                        // Every failure kind is logged and passed to the search node's HandleError
                        // and none propagate, so a timer tick does not throw from here.
                        _log.Error("Failed getting contacts: {0} - {1}", e.Message, e.InnerException != null ? e.InnerException.Message : "");
                        _owningSN.HandleError(e);
                    }
                    catch (Google.GoogleApiException e)
                    {
                        _owningSN.HandleError(e);
                        _log.Error("Failed getting contacts: {0}. ({1})", e.Message, e.ServiceName);
                    }
                    catch (WebException e)
                    {
                        _owningSN.HandleError(e);
                        _log.Error("WebException getting contacts: {0}.", e.Message);
                    }
                    catch (Exception e)
                    {
                        _owningSN.HandleError(e);
                        _log.Error("Failed getting contacts: {0}.", e.Message);
                    }
                }
            }
        }
    }
}
