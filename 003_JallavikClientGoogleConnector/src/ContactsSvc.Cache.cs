using Jallavik.Client.DatabaseAddinCommons;

namespace Jallavik.Client.GoogleConnector
{
    partial class ContactsSvc
    {
        /// <summary>
        /// 	The account's contacts, mirrored to the disk cache file.
        /// </summary>
        AddinContactsCache _contacts;
    }
}
