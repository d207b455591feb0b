/*
 * Holds the connector's constants and settings: the database name and id, two feature switches,
 * and properties that read the registry afresh on every get. Each registry-backed property
 * swallows exceptions and falls back to a default, so callers never see a registry failure.
 * SearchNode reads the feature switches when it builds scopes and services, and the auth store
 * path when it places each node's token folder.
 */
using Jallavik.Client.DatabaseAddinCommons;

namespace Jallavik.Client.GoogleConnector
{
    using System;
    using System.IO;

    using Microsoft.Win32;

    using Jallavik.Shared;

    internal static class Statics
    {
        internal const string DB_ID = "DB39";
        /// <summary>
        /// Matched against the caller's search options to decide whether this database takes part
        /// in a search.
        /// </summary>
        internal const string DatabaseName = "Google";
        /// <summary>
        /// Returned by GoogleUpdateRate whenever the key or value is missing or unreadable.
        /// </summary>
        private const int DefaultRefreshFrequency = 5;

        /// <summary>
        /// Mutable statics, read when a node signs in; changing them later does not affect services
        /// that a node already created.
        /// </summary>
        internal static bool EnableContacts = true;
        internal static bool EnableCalendar = true;

        /// <summary>
        /// Prefers the client's local directory from the registry. If that is empty, or the lookup
        /// or the combine throws, a folder under LocalApplicationData is used.
        /// </summary>
        internal static string GoogleAuthStorePath
        {
            get
            {
                try
                {
                    var localDirectory = PCObjectModel.GetRegistryString("ClientApplicationLocalDirectory");
                    if (!String.IsNullOrEmpty(localDirectory))
                        return Path.Combine(localDirectory, "GoogleAuthStore");
                }
                catch (Exception)
                {
                }

                // The fallback folder sits under the per-user LocalApplicationData folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jallavik", "ProCall 5", "GoogleAuthStore");
            }
        }

        public static bool IsGoogleEnabled
        {
            get
            {
                try
                {
                    var val = PCObjectModel.GetRegistryDWORD("EnableGoogle", 1, true, PCObjectModel.RegistryHive.CurrentUser, 0);

                    // Only a stored value of exactly 1 counts as enabled; any other value, or an
                    // exception, gives false.
                    return val == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static int IsMultiUserModeEnforcedInRegistry
        {
            get
            {
                try
                {
                    // Returns the raw DWORD rather than a bool, and -1 when the read throws.
                    return PCObjectModel.GetRegistryDWORD("GoogleMultiuserForced", -1, true, PCObjectModel.RegistryHive.CurrentUser, 0);
                }
                catch (Exception)
                {
                    return -1;
                }
            }
        }

        public static int GoogleUpdateRate
        {
            get
            {
                try
                {
                    using RegistryKey key = Registry.CurrentUser.OpenSubKey(Pcoem.OEMGetString(4u));
                    if (key == null)
                    {
                        // Missing key: 5.
                        return DefaultRefreshFrequency;
                    }
                    // A value that is not stored as a DWORD, such as a string or QWORD, fails the
                    // int unboxing, and the catch below turns that into the default.
                    return (int) key.GetValue("GoogleUpdateRate", DefaultRefreshFrequency);
                }
                catch (Exception)
                {
                    return DefaultRefreshFrequency;
                }
            }
        }
    }
}
