using System.Runtime.CompilerServices;
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Mailbox data kept on a cached contact: the picture attachment still to fetch (in memory
    /// only, never written to the cache file) and the parent folder id (saved with the contact).
    /// </summary>
    internal static class COMContactExtensions
    {
        private const string ParentFolderIdKey = "ParentFolderId";
        private static readonly ConditionalWeakTable<COMContact, FileAttachment> _picturesToLoad = new ConditionalWeakTable<COMContact, FileAttachment>();

        public static void SetPictureToLoad(this COMContact contact, FileAttachment attachment)
        {
            _picturesToLoad.Remove(contact);
            if (attachment != null)
                _picturesToLoad.Add(contact, attachment);
        }

        public static FileAttachment GetPictureToLoad(this COMContact contact)
        {
            return _picturesToLoad.TryGetValue(contact, out var attachment) ? attachment : null;
        }

        public static void SetParentFolderId(this COMContact contact, string folderId)
        {
            contact.InternalAdditionalProperties[ParentFolderIdKey] = folderId;
        }

        public static string GetParentFolderId(this COMContact contact)
        {
            return contact.InternalAdditionalProperties.TryGetValue(ParentFolderIdKey, out var id) ? id as string : null;
        }
    }
}
