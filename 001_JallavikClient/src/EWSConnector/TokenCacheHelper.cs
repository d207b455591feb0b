/*
 * Attaches file persistence to an MSAL token cache. Before each access the cache is loaded from a
 * file protected for the current user with DPAPI, and after an access that changed it the cache is
 * written back.
 */
using System.IO;
using System.Security.Cryptography;
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Identity.Client;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Keeps the sign-in token cache between sessions in a file of the client's local directory,
    /// encrypted for the current user.
    /// </summary>
    internal static class TokenCacheHelper
    {
        private static readonly object _fileLock = new object();

        /// <summary>
        /// When the registry value is missing, Path.Combine with "" leaves the bare file name,
        /// which resolves against the current directory.
        /// </summary>
        private static string CacheFilePath => Path.Combine(PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory") ?? "", "msalcache.bin3");

        public static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // Reads and writes share one lock, so a load in this process never sees a file that
            // another thread is still writing.
            lock (_fileLock)
            {
                // When there is no file yet, null is passed to the deserializer.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
                    ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                    : null);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // A cache that was only read is not written back, which avoids a file write on every
            // token lookup.
            if (args.HasStateChanged)
            {
                lock (_fileLock)
                {
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }
    }
}
