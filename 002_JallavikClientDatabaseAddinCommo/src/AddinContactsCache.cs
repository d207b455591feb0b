/*
 * Keeps a list of COMContact objects in memory, exposes it through IList<COMContact>, and stores
 * it in one file with a key/value bag using DataContractSerializer. Every member that changes the
 * list sets a dirty flag. A one-minute timer calls Save, which writes only when the flag is set;
 * Clear forces an immediate write, and Close stops the timer and makes a final save. Load replaces
 * the list and the bag with the file's contents and rejects files written under another format
 * version, so callers load before editing. The three search methods scan the list in order and
 * append matches to a caller's COM collection until its entry cap is reached.
 */
namespace Jallavik.Client.DatabaseAddinCommons
{
    using NLog;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Timers;

    public class AddinContactsCache : IList<COMContact>
    {
        /// <summary>
        /// One logger shared by every instance of the cache.
        /// </summary>
        private static Logger _log = NLog.LogManager.GetCurrentClassLogger();

        const bool bEncrypt = false;
        const bool bSaveBinary = false;

        /// <summary>
        /// Values are typed object, so their runtime types must be among the known types passed to
        /// the constructor to be serialized. Load can leave this null when the file has no
        /// AdditionalData element, which is why the accessors and Clear test for null.
        /// </summary>
        private Dictionary<string, object> _additionalData = new Dictionary<string, object>();

        /// <summary>
        /// Load replaces this list as a whole rather than refilling it.
        /// </summary>
        private List<COMContact> _data = new List<COMContact>();

        /// <summary>
        /// A null file name turns Load and Save into no-ops, giving a purely in-memory cache.
        /// </summary>
        private string _filename;

        /// <summary>
        /// Root object of the cache file: the contact list, the additional-data bag and the format
        /// version.
        /// </summary>
        [DataContract]
        class StorageContract
        {
            /// <summary>
            /// Written into every saved file and compared exactly on load, so a file carrying "1.1"
            /// is refused and the cache starts empty.
            /// </summary>
            public static string CurrentVersion = "1.2";

            /// <summary>
            /// A null bag is left out of the file and reads back as null.
            /// </summary>
            [DataMember(EmitDefaultValue = false)]
            public Dictionary<string, object> AdditionalData;

            [DataMember]
            public List<COMContact> Data;

            [DataMember]
            public string Version;
        }

        /// <summary>
        /// Built once in the constructor; the known types extend the types it can write for
        /// object-typed values.
        /// </summary>
        DataContractSerializer _serializer;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so timed saves run beside
        /// calls made on the caller's thread; only Save takes the lock.
        /// </summary>
        Timer _writeTimer;

        /// <summary>
        /// Set by every mutating member and cleared by Save before writing; a failed write sets it
        /// again.
        /// </summary>
        private bool IsDirty
        {
            get;
            set;
        }

        /// <summary>
        /// With null knownTypes, the serializer handles only types reachable from StorageContract's
        /// declared members. The timer starts here, so periodic saving is active before any Load.
        /// </summary>
        public AddinContactsCache(string fileName, IEnumerable<Type> knownTypes)
        {
            _filename = fileName;

            if (knownTypes == null)
            {
                _serializer = new DataContractSerializer(typeof(StorageContract));
            }
            else
            {
                _serializer = new DataContractSerializer(typeof(StorageContract), knownTypes);
            }

            _writeTimer = new Timer();
            _writeTimer.Elapsed += WriteTimer_Elapsed;
            // One minute is 60000 ms between save checks.
            _writeTimer.Interval = TimeSpan.FromMinutes(1).TotalMilliseconds;
            _writeTimer.Start();
        }

        public int Count
        {
            get { return _data.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public COMContact this[int index]
        {
            get
            {
                return _data[index];
            }
            set
            {
                // Marks the cache dirty even when the new value is the same object.
                IsDirty = true;
                _data[index] = value;
            }
        }

        public void Add(COMContact item)
        {
            IsDirty = true;
            _data.Add(item);
        }

        /// <summary>
        /// Marks the cache dirty even when the sequence is empty.
        /// </summary>
        public void AddRange(IEnumerable<COMContact> e)
        {
            IsDirty = true;
            _data.AddRange(e);
        }

        /// <summary>
        /// Empties the contacts and the bag, then forces a write so the file holds the empty state
        /// at once instead of after the next timer tick.
        /// </summary>
        public void Clear()
        {
            IsDirty = true;
            _data.Clear();
            _additionalData?.Clear();
            this.Save(true);
        }

        public bool Contains(COMContact item)
        {
            return _data.Contains(item);
        }

        public void CopyTo(COMContact[] array, int arrayIndex)
        {
            _data.CopyTo(array, arrayIndex);
        }

        public IEnumerable<COMContact> DoSearch()
        {
            return null;
        }

        public COMContact Find(Predicate<COMContact> p)
        {
            return _data.Find(p);
        }

        /// <summary>
        /// Returns null for a missing key, a null bag, or a value that is not a T. For example, a
        /// string stored under "x" and read as List&lt;string&gt; gives null.
        /// </summary>
        public T GetAdditionalData<T>(string key) where T : class
        {
            if (_additionalData == null)
                return null;

            if (_additionalData.ContainsKey(key))
                return _additionalData[key] as T;

            return null;
        }

        /// <summary>
        /// Recreates the bag if Load left it null.
        /// </summary>
        public void SetAdditionalData(string key, object value)
        {
            if (_additionalData == null)
                _additionalData = new Dictionary<string, object>();

            IsDirty = true;
            _additionalData[key] = value;
        }

        public IEnumerator<COMContact> GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        public int IndexOf(COMContact item)
        {
            return _data.IndexOf(item);
        }

        public void Insert(int index, COMContact item)
        {
            IsDirty = true;
            _data.Insert(index, item);
        }

        /// <summary>
        /// Returns true only when the file exists, deserializes and carries the current version. On
        /// any exception the list is reset to empty and false is returned, while the bag keeps its
        /// previous value.
        /// </summary>
        public bool Load()
        {
            if (_filename == null)
            {
                return false;
            }

            if (!File.Exists(_filename))
            {
                _log.Warn("Cache {0} not found.", _filename);
                return false;
            }
            try
            {
                using (new MeasureExecutionTime(string.Format("Loading {0} from disc.", _filename)))
                {
                    using (var fileStream = File.OpenRead(_filename))
                    {
                        var store = _serializer.ReadObject(fileStream) as StorageContract;

                        // Throwing here sends a version mismatch through the same catch, so it is
                        // logged and the list is emptied.
                        if (store.Version != StorageContract.CurrentVersion)
                            throw new Exception("Version mismatch.");

                        _data = store.Data;
                        this._additionalData = store.AdditionalData;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _log.Warn("Could not load cache, {0} : {1}", _filename, e.Message);
                _data = new List<COMContact>();
                return false;
            }
        }

        /// <summary>
        /// Sets the dirty flag even when the item is absent and false is returned.
        /// </summary>
        public bool Remove(COMContact item)
        {
            IsDirty = true;
            return _data.Remove(item);
        }

        public int RemoveAll(Predicate<COMContact> p)
        {
            IsDirty = true;
            return _data.RemoveAll(p);
        }

        public void RemoveAt(int index)
        {
            IsDirty = true;
            _data.RemoveAt(index);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        /// <summary>
        /// forceSave writes even when nothing is dirty. The lock makes timer-driven and explicit
        /// saves run one at a time.
        /// </summary>
        protected void Save(bool forceSave = false)
        {
            // save only if filename is set
            if (_filename == null) return;
            lock (this)
            {
                if (forceSave || this.IsDirty)
                {
                    try
                    {
                        // Cleared before the list is written, so a change made meanwhile sets it
                        // again; a failed write sets it back and keeps the changes pending.
                        this.IsDirty = false;
                        using (new MeasureExecutionTime(string.Format("Saving {0} to disc.", _filename)))
                        {
                            // File.Create overwrites any existing cache file.
                            using (var fileStream = File.Create(_filename))
                            {
                                var store = new StorageContract();
                                store.Version = StorageContract.CurrentVersion;
                                store.Data = _data;
                                store.AdditionalData = _additionalData;

                                _serializer.WriteObject(fileStream, store);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.IsDirty = true;
                        _log.Error("Error writing cache {0},: {1}", _filename, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on each timer tick; Save returns without writing when nothing changed.
        /// </summary>
        private void WriteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _log.Trace("Timer elapsed, checking cache {0}...", _filename);
            this.Save();
        }

        /// <summary>
        /// Stopping the timer first keeps a tick from starting another save after this one. The
        /// final save writes only if changes are pending.
        /// </summary>
        public void Close()
        {
            _writeTimer.Stop();
            this.Save();
        }

        #region Search

        /// <summary>
        /// Matches findOptions.LastName as a wildcard pattern against company, last, first and
        /// display name, plus each extra field read via GetFieldValue. The cap counts entries
        /// already in outContacts, so with MaxNumEntries 10 and 10 entries present, nothing is
        /// scanned; MaxNumEntries 0 returns at once.
        /// </summary>
        public void DoMultifieldSearch(ECtiClientLib.IFindOptions4 findOptions, ECtiClientLib.IECOMContacts4 outContacts, List<string> additionalFields = null)
        {
            foreach (COMContact item in _data)
            {
                if (outContacts.Count >= findOptions.MaxNumEntries)
                    return;

                List<string> values = new List<string>();
                values.AddRange(new String[] { item.Company, item.LastName, item.FirstName, item.DisplayName });
                if (additionalFields != null)
                {
                    foreach (string fieldName in additionalFields)
                        values.Add(item.GetFieldValue(fieldName));
                }
                if (SearchHelpers.MultifieldWildcardCompare(findOptions.LastName, values.ToArray()))
                {
                    outContacts.Add(item);
                }
            }
        }

        /// <summary>
        /// Same cap rule as the multifield search; SearchHelpers.DoDetailSearch decides each match.
        /// </summary>
        public void DoDetailSearch(ECtiClientLib.IFindOptions4 findOptions, ECtiClientLib.IECOMContacts4 outContacts)
        {
            foreach (COMContact item in _data)
            {
                if (outContacts.Count >= findOptions.MaxNumEntries)
                    return;

                if (SearchHelpers.DoDetailSearch(item, findOptions))
                    outContacts.Add(item);
            }
        }

        /// <summary>
        /// Same cap rule; SearchHelpers.DoPhoneSearch decides each match.
        /// </summary>
        public void DoPhoneSearch(ECtiClientLib.IFindOptions4 findOptions, ECtiClientLib.IECOMContacts4 outContacts)
        {
            foreach (COMContact item in _data)
            {
                if (outContacts.Count >= findOptions.MaxNumEntries)
                    return;

                if (SearchHelpers.DoPhoneSearch(item, findOptions))
                    outContacts.Add(item);
            }
        }

        #endregion
    }
}
