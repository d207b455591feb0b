using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Win32;
using System;
using System.Linq;


namespace Jallavik.Client.EWSConnector
{
    internal static class Settings
    {
        /// <summary>
        /// EWS Support is currently disabled and only enabled on customer requests
        /// so that only these customers get the current build.
        /// </summary>
        public static bool IsEWSEnabled {
            get
            {
                try
                {
                    // Read from HKLM and defaults to off; any read error also counts as off.
                    return PCObjectModel.GetRegistryDWORD("EnableEWS", 0, true, PCObjectModel.RegistryHive.LocalMachine, 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// EWS Support for wndows mode disabled. Online seems fine, we don't want to cause any problems
        /// especially for EWS not set up yet
        /// </summary>
        public static bool IsEnableEWSInbox
        {
            get
            {
                try
                {
                    return PCObjectModel.GetRegistryDWORD("EnableEWSInbox", 0, true, PCObjectModel.RegistryHive.LocalMachine, 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Setting for disabling the usage of the accounts outlook has setup.
        /// The Connector uses a seperate account store / Credential store
        /// </summary>
        public static bool IsEWSOutlookAccountIntegrationEnabled
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    if (key == null)
                        return true;
                    // The switch is inverted: a value of 1 disables Outlook accounts, and a
                    // missing key, missing value or read error leaves integration on.
                    return (int)key.GetValue("DisableEWSOLAccounts", 0) == 0;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Disables the usage of the Pagesize Setting of Exchange, instead an always high value is choosen to
        /// get all searchresults at once.
        /// </summary>
        public static int EWSPageSize = 500; // Also needed by EWSService

        public static bool IsEWSTraceEnabled
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    if (key == null) return false;
                    // A non-DWORD value throws on the cast and falls back to false, as in the
                    // other switches below.
                    return (int)key.GetValue("EnableEWSTrace", 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Will be set as KnownUri at startup.
        /// </summary>
        public static string EWSForceServerURI
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    // Returns null when the key or value is missing or the value is not a string.
                    return key?.GetValue("EWSForceServerURI", null) as string;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Overrides the .NET Framework's default security protocol to be TLS 1.0. This may be necessary
        /// with the Exchange Web Services Managed API, version 1.2.1. Versions later than 2.0 default to only
        /// newer secure TLS version. For more information, please see our documentation on the EWS FAQ for the
        /// Managed API.
        /// https://github.com/OfficeDev/ews-managed-api/blob/master/FAQ.md#1-how-do-i-connect-via-tlsssl-or-why-am-i-getting-a-could-not-create-ssltls-secure-channel-exception
        /// </summary>
        public static bool EWSNoTLS12
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    if (key == null) return false;
                    return (int)key.GetValue("EWSNoTLS12", 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Bool flag to react on SubscriptionTimeout and use Unread Count in Database change
        /// </summary>
        public static bool EWSUseSubscriptionUnreadCount
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    if (key == null) return false;
                    return (int)key.GetValue("EWSUseSubscriptionUnreadCount", 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Flag to allow EWS to try finding legacy OWA Controlls instead of outlook.com
        /// </summary>
        public static bool FallbackOldOWAURI
        {
            get
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Statics.BaseRegistryKey);
                    if (key == null) return false;
                    return (int)key.GetValue("FallbackOldOWAURI", 0) == 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the timeout for the EWS Subscription after wich a new subscription needs to be made on client side.
        /// </summary>
        public static int SubscriptionTimeout = 1;

        /// <summary>
        /// Timeout replacement for Subscription events / app.isclosing
        /// </summary>
        public static int CacheUpdateTimeout = 10000;

        /// <summary>
        /// Reduces EWS Calls by preventing making them within this intervall
        /// </summary>
        public static float MinSecondsToUpdate = 30;

        /// <summary>
        /// The port that is listened at for push notifications from exchange over http
        /// </summary>
        public static int PushListenPort = 8880;
    }
}
