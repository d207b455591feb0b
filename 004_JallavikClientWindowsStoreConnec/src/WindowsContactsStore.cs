/*
 * Mirrors the Windows contact store into this contacts cache and hands contacts to the People app.
 * Init requests read-only access to all contacts and sets AreContactsAvailable when an ms-people
 * scheme handler belongs to the msPeoplePFN package. It then subscribes to change events. Each
 * change event starts a background Update unless one is still running. Update reads every contact
 * in batches, converts it, and replaces the cache contents under a lock on this instance. Init
 * must run first, because the store field is null until then.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.ApplicationModel.Contacts;
using Jallavik.Client.DatabaseAddinCommons;
using Windows.Foundation;
using Windows.Storage.Streams;
using Jallavik.Client.WindowsStoreConnector.Extensions;
using System.Linq;
using ECtiClientLib;
using Windows.System;

namespace Jallavik.Client.WindowsStoreConnector
{
    public partial class WindowsContactsStore : AddinContactsCache
    {
        /// <summary>
        /// Null until Init completes; GetAllContacts, GetContactLists and the change handler all
        /// depend on it.
        /// </summary>
        ContactStore _contactsStore;
        /// <summary>
        /// Shared by both launch calls; Init sets its target package so the URIs open in that app.
        /// </summary>
        LauncherOptions _options;

        public WindowsContactsStore() : base(null, null)
        {
            _options = new LauncherOptions();
        }

        public async Task Init()
        {
            _contactsStore = await ContactManager.RequestStoreAsync(ContactStoreAccessType.AllContactsReadOnly);
            _options.TargetApplicationPackageFamilyName = msPeoplePFN;
            var appInfos = await global::Windows.System.Launcher.FindUriSchemeHandlersAsync("ms-people");
            foreach (var appInfo in appInfos)
            {
                if (appInfo.PackageFamilyName == msPeoplePFN)
                {
                    // Only ever set to true here; nothing in this method clears it when no handler
                    // matches.
                    AreContactsAvailable = true;
                }
            }
            // Nothing here loads contacts; the cache is filled only by Update, which runs in
            // response to change events.
            _contactsStore.ContactChanged += this.ContactsStore_ContactChanged;
        }

        private IEnumerable<COMContact> GetAllContacts()
        {
            var reader = _contactsStore.GetContactReader();
            // Reads batches until the reader returns an empty one; .Result blocks the enumerating
            // thread on each batch.
            while (true)
            {
                var batch = ReadContactBatch(reader).Result;
                if (batch.Count == 0)
                    yield break;
                foreach (var contact in batch)
                {
                    yield return WCSConverter.FromWinContact(contact);
                }
            }
        }

        private void Update()
        {
            using (new MeasureExecutionTime("Updating WCSStore"))
            {
                // Materialised before taking the lock, so the slow read and conversion don't hold
                // it. Code that also locks on this instance sees either the old or the new full
                // set.
                List<COMContact> contacts = GetAllContacts().ToList();
                lock (this)
                {
                    Clear();

                    this.AddRange(contacts);
                }
            }
        }

        private void ContactsStore_ContactChanged(ContactStore sender, ContactChangedEventArgs args)
        {
            lock (this)
            {
                // While an update is still running, further events start nothing and are not
                // queued.
                if (_updateTask == null || _updateTask.IsCompleted)
                {
                    _updateTask = Task.Run(() => Update());
                }
            }
        }

        private async Task<IReadOnlyList<Contact>> ReadContactBatch(ContactReader reader)
        {
            ContactBatch batch = await reader.ReadBatchAsync();
            return batch.Contacts;
        }

        private async Task<IEnumerable<ContactList>> FindContactListsAsync()
        {
            return await _contactsStore.FindContactListsAsync();
        }

        internal IEnumerable<ContactList> GetContactLists()
        {
            // The iterator body runs lazily, so this blocking lookup happens when enumeration
            // begins, not when the method is called.
            var contactLists = FindContactListsAsync().Result;
            foreach (var contactList in contactLists)
                yield return contactList;
        }

        //! Open a WCS contact
        internal async Task OpenContact(string id)
        {
            var uri = new Uri("ms-people:viewcontact?ContactId=" + Uri.EscapeDataString(id));
            var launched = await Launcher.LaunchUriAsync(uri, _options);
            if (launched == false)
            {
                // Asks whether the URI is supported, only so that the exception message can report
                // it.
                var status = await Launcher.QueryUriSupportAsync(uri, LaunchQuerySupportType.Uri);
                throw new Exception(String.Format("Could not launch OpenContactURI, supported:{0}", status));
            }
        }
        //! Create a new contact
        internal async Task CreateContact(IECOMContact4 contact)
        {
            //first off we have to create a Windows Contact
            Contact winContact = WCSConverter.ToWinContact(contact);
            // The second argument caps the generated vCard at 2000 bytes.
            RandomAccessStreamReference vcardReference = await ContactManager.ConvertContactToVCardAsync(winContact, 2000);

            string vcard;
            using (IRandomAccessStreamWithContentType stream = await vcardReference.OpenReadAsync())
            using (var dataReader = new DataReader(stream.GetInputStreamAt(0)))
            {
                // Loads the whole stream from position 0 in one call, then reads it as a string.
                uint bytes = await dataReader.LoadAsync((uint)stream.Size);
                vcard = dataReader.ReadString(bytes);
            }

            // The escaped vCard text is embedded in the query string, so the URI length grows with
            // the contact's contents.
            var uri = new Uri("ms-people:viewcontact?Contact=" + Uri.EscapeDataString(vcard));
            var launched = await Launcher.LaunchUriAsync(uri, _options);
            if (launched == false)
            {
                var status = await Launcher.QueryUriSupportAsync(uri, LaunchQuerySupportType.Uri);
                throw new Exception(String.Format("Could not launch CreateContactURI, supported:{0}", status));
            }
        }
    }
}
