using System;

namespace Jallavik.Client.EWSConnector
{
    static class Statics
    {
        public const string DatabaseName = "Exchange Web Services";

        /// <summary>
        /// Name of the SearchNode Node to identify saved SearchNode Configurations
        /// </summary>
        public const string SearchNodeXMLNodeName = "EWSSearchNode";

        public static string BaseRegistryKey
        {
            get
            {
                // Built once and cached; the field is null only before the first read.
                return _baseRegistryKey ?? (_baseRegistryKey = @"Software\JALLAVIK\UCServer4\Client" );
            }
        }

        private static string _baseRegistryKey = null;

        /// <summary>
        /// String that will be replaced with serveraddress
        /// </summary>
        public const string StringToReplaceWithEmail = "CurrentUser";

        /// <summary>
        /// Wait time before EWSService starts making attempts to reconnect to exchange server
        /// </summary>
        public const double WaitTimeBetweenReconnectAttempts = (60 * /* s->milliseconds */ 1000);

        /// <summary>
        /// Category used for journal entries
        /// </summary>
        public static string PCCategory
        {
            get
            {
                // Read from the OEM string table on first use and kept for the process lifetime.
                return _pccategory ?? (_pccategory = Shared.Pcoem.OEMGetString("PN_CTICLIENT_JOURNAL_CATEGORY"));
            }
        }

        private static string _pccategory = null;
        public static readonly Object EWSLock = new Object();
        /// <summary>
        /// Prefix for credential store targets holding EWS credentials.
        /// </summary>
        public const string CredStoreTargetPrefix = "JallavikProCall_EWS_";
        public const string RootFolderClassName = "jallavik.root";

        /// <summary>
        /// GUID identifing Inbox searchNode in MapiAdressbook
        /// </summary>
        public const string EntryIDOwnStores = "jallavik.ownstores";

        /// <summary>
        /// GUID identifing SharedStore searchnode in MApiAdressbook
        /// </summary>
        public const string EntryIDSharedStores = "jallavik.sharedstores";

        /// <summary>
        /// Storeid of root( create new searchnode window)
        /// </summary>
        public const string StoreIDRoot = "jallavik.root";

        /// <summary>
        /// Storeid of SharedStore searchnode in create new searchnode window
        /// </summary>
        public const string StoreIDSharedStore = "jallavik.sharedstore";

        #region exception messages

        /// <summary>
        /// Exception descriptions:
        /// </summary>
        public const string UrlMustBeSet = "The Url property on the ExchangeService object must be set.";

        #endregion
        
        /// <summary>
        /// Default url to use if we cannot detect an url for user-mailbox.
        /// </summary>
        public static readonly Uri Office365EWSUri = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

        public const string SETTING_FAXINTEGRATION_DOMAIN = "FaxIntegrationDomain";
    }
}
