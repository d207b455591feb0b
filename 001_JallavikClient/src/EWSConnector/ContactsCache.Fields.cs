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
    public partial class ContactsCache : AddinContactsCache
    {
        #region Fields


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
        private System.Threading.Tasks.Task _updateTask;

        #endregion Fields

        public partial class FolderIDSyncStateTuple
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
        }
    }
}
