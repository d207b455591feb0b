/*
 * Represents one Google account as a search node that the host client can save, restore,
 * initialize and search for contacts. A node is either created fresh or restored by GetFromXML,
 * which reads its email and Id, queues it on the owning connector and sets it to Unknown.
 * InitAsync then signs it in: it builds the contacts and calendar services that Statics allows,
 * obtains an OAuth credential stored in a folder named after Id, initializes the services, sets
 * Available and registers the node with the owner. FindContacts answers queries from the contacts
 * cache only while the node is Available, and SetToXML writes the email and Id back out.
 */
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Util.Store;
using Google.GData.Client;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using FindOptions = Jallavik.Client.DatabaseAddinCommons.COMFindOptions;

namespace Jallavik.Client.GoogleConnector
{
    internal class SearchNode : ICOMDatabaseSearchNode
    {
        /// <summary>
        /// Receives this node in ValidSearchnodes after a successful InitAsync, and in
        /// NodesToInitialize after a successful GetFromXML.
        /// </summary>
        private GoogleConnector _owningGoogleConnector;
        /// <summary>
        /// Created only by InitAsync, and only when Statics.EnableCalendar is set; otherwise it
        /// stays null.
        /// </summary>
        private CalendarSvc _calendarService;
        /// <summary>
        /// Created only by InitAsync, and only when Statics.EnableContacts is set; searches, the
        /// tooltip and email discovery all return early or do nothing while this is null.
        /// </summary>
        private ContactsSvc _contacts;
        private static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gates the node: FindContacts does nothing unless this is Available, and Initialize
        /// throws for UserDeclined, DisabledByAdmin and Unknown.
        /// </summary>
        internal GoogleConnectorState State { get; private set; }
        /// <summary>
        /// Names this node's token folder under GoogleAuthStorePath, so replacing it through
        /// GetFromXML points the node at a different stored credential.
        /// </summary>
        internal Guid Id { get; private set; }
        /// <summary>
        /// Used as the display name, the folder suffix and the equality key; UpdateEmail fills it
        /// from the account only while it is empty or "Default".
        /// </summary>
        internal String _email = "";
        /// <summary>
        /// Set by HandleError and never cleared in this class, so once it is set, every later
        /// Initialize call throws with this text.
        /// </summary>
        internal String LastGlobalDisplayError;

        /// <summary>
        /// A new Guid gives each fresh node its own empty token folder until GetFromXML replaces
        /// the Id with a saved one.
        /// </summary>
        public SearchNode(GoogleConnector owningGoogleConnector, GoogleConnectorState state = GoogleConnectorState.Invalid)
        {
            Id = Guid.NewGuid();
            _owningGoogleConnector = owningGoogleConnector;
            State = state;
        }

        public string GetAuthStorePath()
        {
            return Path.Combine(Statics.GoogleAuthStorePath, Id.ToString());
        }

        public ContactsSvc GetContactsSvc()
        {
            return _contacts;
        }

        public CalendarSvc GetCalendarSvc()
        {
            return _calendarService;
        }

        /// <summary>
        /// Sign-in outcomes: success sets Available; an access_denied token response sets
        /// UserDeclined and returns null; any other token error propagates to the caller; every
        /// other exception, cancellation included, sets Unknown and returns null.
        /// </summary>
        private async Task<UserCredential> GetCredentialsAsync(Tuple<string,string> clientIdAndSecret)
        {
            try
            {
                var clientId     = clientIdAndSecret.Item1;
                var clientSecret = clientIdAndSecret.Item2;
                string user      = "default";
                // Scopes follow the Statics flags, so a node signed in with one feature disabled
                // holds a token without the other scope.
                var scopes       = new List<string>(4);
                if (Statics.EnableCalendar)
                {
                    scopes.Add(CalendarService.Scope.CalendarReadonly);
            }
                if (Statics.EnableContacts)
                {
                    scopes.Add("https://www.googleapis.com/auth/contacts");
                }

                try
                {
                    // FileDataStore is given a full path, so tokens land in this node's Id folder
                    // under the key "default"; the connector's shared token can cancel the wait.
                    var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(new ClientSecrets() { ClientId = clientId, ClientSecret = clientSecret }, scopes, user, GoogleConnector.CancelToken.Token, new FileDataStore(GetAuthStorePath(), true));
                    State = GoogleConnectorState.Available;
                    return credential;
                }
                catch (Google.Apis.Auth.OAuth2.Responses.TokenResponseException ex)
                {
                    if (ex.Error.Error == "access_denied")
                    {
                        _log.Fatal("User declined access.");
                        State = GoogleConnectorState.UserDeclined;
                        return null;
                    }
                    else
                        throw;
                }
                catch (Exception e)
                {
                    _log.Fatal("Could not get authorization: {0}", e.Message);
                    State = GoogleConnectorState.Unknown;
                    return null;
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Keeps a message to show the user: the HTTP status description for a GData request
        /// failure carrying an HttpWebResponse, or the message of a GoogleApiException; any other
        /// exception leaves the field unchanged.
        /// </summary>
        internal void HandleError(Exception ex)
        {
            if ((ex is GDataRequestException) && (((GDataRequestException)ex).Response is HttpWebResponse))
            {
                LastGlobalDisplayError = ((HttpWebResponse)((GDataRequestException)ex).Response).StatusDescription;
            }
            if(ex is Google.GoogleApiException)
            {
                LastGlobalDisplayError = ex.Message;
            }
        }

        /// <summary>
        /// Repackages the OAuth credential's token and the client id and secret into the older
        /// GData parameter type that the contacts service is initialized with.
        /// </summary>
        private OAuth2Parameters GetOldOauthCredentials(UserCredential creds, Tuple<string,string> clientID)
        {
            return new OAuth2Parameters()
                   {
                       ClientId     = clientID.Item1,
                       ClientSecret = clientID.Item2,
                       Scope        = creds.Token.Scope,
                       AccessToken  = creds.Token.AccessToken,
                       RefreshToken = creds.Token.RefreshToken,
                   };
        }

        /// <summary>
        /// Services are created before sign-in, so they exist even when sign-in fails; a null
        /// credential becomes a generic exception, and State keeps what GetCredentialsAsync set
        /// (UserDeclined or Unknown).
        /// </summary>
        internal async Task<UserCredential> InitAsync(Tuple<string,string> clientId)
        {
            try
            {
                if (Statics.EnableContacts)
                {
                    _contacts = new ContactsSvc(_owningGoogleConnector, this);
                }

                if (Statics.EnableCalendar)
                {
                    _calendarService = new CalendarSvc(_owningGoogleConnector, this);
                }

                UserCredential credential = await GetCredentialsAsync(clientId);
                if (credential == null)
                {
                    throw new Exception("Could not get Credentials");
                }
                OAuth2Parameters parameters = GetOldOauthCredentials(credential, clientId);

                if (_calendarService != null)
                {
                    _calendarService.InitService(credential);
                }
                if (_contacts != null)
                {
                    _contacts.InitService(parameters);
                    // The email must be known before UpdateEmail runs, so the group request has to
                    // come first.
                    _contacts.GetAllContactGroups();    // Request contact groups to get UserEmail out of the account
                    UpdateEmail();
                }

                State = GoogleConnectorState.Available;
                // The node is registered only after every service initialized without throwing.
                _owningGoogleConnector.ValidSearchnodes.Add(this);
                return credential;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public ICOMDatabaseSearchNode Clone()
        {
            _log.Trace("Cloning " + _email);
            // MemberwiseClone is shallow, so the clone shares this node's service objects and Id,
            // and with them the same token folder.
            return (SearchNode)MemberwiseClone();
        }

        public void FindContacts(
            [MarshalAs(UnmanagedType.IUnknown)] [In] object pFindOptions,
            [MarshalAs(UnmanagedType.IUnknown)] [In] object pContacts,
            [MarshalAs(UnmanagedType.IUnknown)] [In] [Out] object pFindResponse)
        {
            try
            {
                // Nodes not yet signed in, or that failed sign-in, return no results rather than
                // an error.
                if (State != GoogleConnectorState.Available)
                {
                    _log.Trace("state != available");
                    return;
                }
                UpdateEmail();
                // A node without contacts (contacts disabled) finds nothing.
                if (_contacts == null)
                    return;
                AddinContactsCache cache = _contacts.GetCache();
                IFindOptions4 pOps = (IFindOptions4) pFindOptions;
                IECOMContacts4 pContainer = (IECOMContacts4)pContacts;

                // Skips the search unless the caller included this database, matched by
                // Statics.DatabaseName.
                if(pOps.IsDatabaseIncluded(Statics.DatabaseName, 0) != 1)
                {
                    return;
                }

                using (new DatabaseAddinCommons.MeasureExecutionTime($"Search for lastname:{pOps.LastName}, tel:{pOps.PhoneNo}"))
                {
            
                    // A multifield search with empty options or last name "*" lists the cache in
                    // order; with MaxNumEntries 50 and an empty container, entries are added until
                    // the container reaches 50 and then the method returns.
                    if((pOps.IsLastNameMultifiedSearch() == 1) && ((pOps.IsEmpty() == 1) || (pOps.LastName == "*")))
                    {
                        foreach (DatabaseAddinCommons.COMContact c in cache)
                        {
                            if(pContainer.Count >= pOps.MaxNumEntries)
                                return;

                            pContainer.Add(c);
                        }
                        return;
                    }

                    // Otherwise exactly one search kind runs: multifield, then phone when the
                    // phone flag is set, and otherwise a detail search.
                    if (pOps.IsLastNameMultifiedSearch() == 1)
                    {
                        cache.DoMultifieldSearch(pOps, pContainer);
                    }
                    else if((pOps.IsLastNameMultifiedSearch() != 1) && (pOps.IsPhoneNumberSearch()!= 1))
                    {
                        cache.DoDetailSearch(pOps, pContainer);
                    }
                    else if(pOps.IsPhoneNumberSearch() == 1)
                    {
                        cache.DoPhoneSearch(pOps, pContainer);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, and releases only the options
                // and contacts objects; pFindResponse is left alone.
                if (Marshal.IsComObject(pFindOptions)) Marshal.ReleaseComObject(pFindOptions);
                if (Marshal.IsComObject(pContacts)) Marshal.ReleaseComObject(pContacts);
            }
        }

        public string GetFolderPath()
        {
            // An empty email yields just "Google/".
            return "Google/" + _email;
        }

        /// <summary>
        /// Expects the element that SetToXML writes, with Email and ID children; the root name is
        /// not checked.
        /// </summary>
        public void GetFromXML(string bstrXMLNode)
        {
            try
            {
                XElement element;
                element = XElement.Parse(bstrXMLNode);
                _email = element.Element("Email").Value;
                Id = Guid.Parse(element.Element("ID").Value);
                _owningGoogleConnector.NodesToInitialize.Add(this);
                // Unknown makes Initialize report "waiting for authorization" until InitAsync sets
                // Available.
                State = GoogleConnectorState.Unknown;
            }
            catch (Exception)
            {
                // A missing child or a bad Guid lands here: the email is cleared, while Id and
                // State keep whatever they held, possibly an email or Id already read.
                _email = "";
            }
            // Set whether or not parsing succeeded.
            _owningGoogleConnector.HasValidSearchnode = true;
        }

        public string GetName()
        {
            return _email;
        }

        public object GetPropertyPages(int lFlags)
        {
            // Returns a one-element string array holding a fixed GUID string; lFlags is not read.
            Array resarray = Array.CreateInstance(typeof(string), 1);
            resarray.SetValue("{0730ECEC-40FD-45CD-B9F0-3A37DC25236E}", 0);
            return resarray;
        }

        /// <summary>
        /// Empty unless Available with contacts. The contact groups are requested again on every call.
        /// </summary>
        public string GetToolTipText()
        {
            if (State == GoogleConnectorState.Available && _contacts != null)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(Translations.IDS_CONTACTGROUPS);
                foreach (Google.Contacts.Group c in _contacts.GetAllContactGroups())
                {
                    sb.AppendLine($"- {c.Title}");
                }

                return sb.ToString();
            }
            else
                return "";
        }

        public string GetXMLNodeName()
        {
            // Serves as the root element name that SetToXML writes.
            return "GOOGLESEARCHNODE";
        }

        public void Initialize()
        {

            // Checks run in a fixed order, and the first match wins; Invalid and Available pass
            // through to the stored-error check.
            if (State == GoogleConnectorState.UserDeclined)
            {
                throw new Exception(Translations.IDS_GOOGLE_E_DECLINED);
            }
            if (State == GoogleConnectorState.DisabledByAdmin)
            {
                throw new Exception(Translations.IDS_GOOGLE_E_DISABLED);
            }
            if (State == GoogleConnectorState.Unknown)
            {
                throw new Exception(Translations.IDS_GOOGLE_E_UNKNOWN);
            }
            if(!String.IsNullOrEmpty(LastGlobalDisplayError))
            {
                throw new Exception(LastGlobalDisplayError);                
            }
        }

        /// <summary>
        /// Signals the result COM-style: returning normally means equal, and an exception from
        /// HRESULT -1 means not equal; only the email is compared, so two nodes that both have an
        /// empty email match.
        /// </summary>
        public void IsNodeEqual(ICOMDatabaseSearchNode pSearchNode)
        {
            if ((pSearchNode is SearchNode) &&
                (((SearchNode)pSearchNode)._email == _email))
            {
                return;
            }
            Marshal.ThrowExceptionForHR(-1);
        }

        public int IsPhoneBook()
        {
            return 0;
        }

        public int IsRemovable()
        {
            return 1;
        }

        public void SetToXML(out string pbstrXMLNode)
        {
            // Runs first so that an address learned since sign-in is saved instead of a
            // placeholder.
            UpdateEmail();
            XElement element = new XElement(this.GetXMLNodeName());
            element.Add(new XElement("Email", _email));
            element.Add(new XElement("ID", Id.ToString()));
            pbstrXMLNode = element.ToString();
        }

        private void UpdateEmail()
        {
            if (_contacts != null && !String.IsNullOrEmpty(_contacts.UserEmail))
            {
                // A different address that is already set is kept even when the account reports
                // another one.
                if (String.IsNullOrEmpty(_email) || _email == "Default")
                {
                    _email = _contacts.UserEmail;
                }
            }
        }
    }
}
