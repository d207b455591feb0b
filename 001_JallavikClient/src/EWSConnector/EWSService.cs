/*
 * Manages the EWS connection of each configured account. It builds one ExchangeService per
 * account, keyed by the account hash, from stored accounts and accounts detected in Outlook. EWS
 * calls then go through Execute, which serializes calls per account by locking that account's
 * service, records the last error and tries to recover. Recovery can rotate to an alternative EWS
 * URL, fall back to autodiscover, lower the requested server version, or queue a background
 * re-authentication that probes the URLs, asks for a password or an OAuth token and persists what
 * works. Nearly all state is static and shared by every instance, so InitServices has to run
 * before Execute or the lookup helpers can find any account. A second part reads Outlook's
 * shared-folder and calendar links from the associated items of the Common Views folder and parses
 * their binary store and address-book ids to find the owning mailbox. The results are kept as
 * shared stores.
 */
using Jallavik.Client.DatabaseAddinCommons;
using Jallavik.Settings.EWSConnector;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Jallavik.Client.EWSConnector
{
    internal class EWSService
    {
        static readonly private Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Services keyed by account hash (GetHash); ProcessAdministrativeAccounts adds entries
        /// keyed by email instead. InitServices never clears this dictionary, so entries from an
        /// earlier load stay reachable through IsMailboxValid.
        /// </summary>
        static private Dictionary<string, ExchangeService> _exchangeServices = new Dictionary<string, ExchangeService>();
        /// <summary>
        /// Last exception per account key as normalized by Execute. Calls made without an account
        /// are stored under the literal key "null", and a successful call stores null to clear the
        /// entry. Concurrent because re-authentication tasks call Execute from thread-pool threads.
        /// </summary>
        static private ConcurrentDictionary<string, Exception> _lastException = new ConcurrentDictionary<string, Exception>();
        /// <summary>
        /// Static, but every EWSService constructor creates a new one. Execute starts whichever
        /// timer was created last when the service URL is missing, and its handler retries the
        /// default inbox until it binds.
        /// </summary>
        static private System.Timers.Timer _reconnectTimer;
        /// <summary>
        /// Mailboxes with a re-authentication in progress; the list is also its own lock object.
        /// While a mailbox is listed, Execute skips calls for it unless forceTry is set.
        /// DispatchReAuth removes entries in its finally block, except after a top-level cancelled
        /// credential prompt.
        /// </summary>
        static private List<string> _currentlyRunningReAuthRequests = new List<string>();
        /// <summary>
        /// Configured accounts; InitServices replaces the whole list. GetAccount expects exactly
        /// one entry per hash.
        /// </summary>
        static private List<AccountTuple> _accounts = new List<AccountTuple>();
        /// <summary>
        /// Administrative accounts queued by CheckAdministrativeAccount for
        /// ProcessAdministrativeAccounts. Unlike the rest of the state it belongs to one instance,
        /// and nothing removes its entries.
        /// </summary>
        private List<AccountTuple> _lateAccountsToProcess = new List<AccountTuple>();
        /// <summary>
        /// Hashes of autodetected accounts that have a working service but have not yet been
        /// written out by SaveMailboxToRegistryIfNecessary.
        /// </summary>
        private static HashSet<string> _accountsUnsaved = new HashSet<string>();
        /// <summary>
        /// Hash of the default account; null until InitServices or ProcessAdministrativeAccounts
        /// sets it. Execute uses it when no account is passed.
        /// </summary>
        static private string _defaultMailbox = null;

        /// <summary>
        /// Shared stores keyed by the lower-case owner email, then AccountHashStoreIdMarker, then
        /// the hash of the account that sees the links. InitSharedFolders rebuilds it.
        /// </summary>
        static private Dictionary<string, SharedStore> _sharedStores = new Dictionary<string, SharedStore>();
        /// <summary>
        /// Separator between the owner email and the account hash inside a shared store id;
        /// GetAccountHash and GetAccountEMail split on it.
        /// </summary>
        static private string AccountHashStoreIdMarker = "§§§jallavik§§§";

        const int MAX_RETRIES = 5;

        /// <summary>
        /// Every instance replaces the static timer and subscribes its own handler. A timer from an
        /// earlier instance is neither stopped nor detached, and the new timer is not started here.
        /// </summary>
        public EWSService()
        {
            _reconnectTimer = new System.Timers.Timer(Statics.WaitTimeBetweenReconnectAttempts);
            _reconnectTimer.Elapsed += OnReconnectTimer_Elapsed;
        }

        static public ExchangeService DefaultExchangeService
        {
            get
            {
                // Null only when no default hash is set. A default hash that has no service throws
                // KeyNotFoundException from the indexer.
                if (_defaultMailbox != null)
                {
                    return _exchangeServices[_defaultMailbox];
                }
                else
                {
                    return null;
                }
            }
        }

        static public string DefaultMailbox
        {
            get
            {
                return _defaultMailbox;
            }
        }


        /// <summary>
        /// Accepts either an account hash or a shared store id, whose part after the marker is
        /// used. An unknown account throws KeyNotFoundException; Execute logs it when it happens
        /// inside a call.
        /// </summary>
        static public ExchangeService GetExchangeService(string mailbox)
        {
            mailbox = GetAccountHash(mailbox);
            return _exchangeServices[mailbox];
        }

        /// <summary>
        /// Same key conversion as GetExchangeService, but returns false instead of throwing. A null
        /// mailbox throws inside GetAccountHash, which is why Execute never passes one.
        /// </summary>
        static public bool IsMailboxValid(string mailbox) {
            mailbox = GetAccountHash(mailbox);
            return _exchangeServices.ContainsKey(mailbox);
        }

        /// <summary>
        /// Compares the raw string with GetHash and does not strip a shared store prefix. Single
        /// throws InvalidOperationException when no account or more than one account has that hash,
        /// so this never returns null.
        /// </summary>
        static public AccountTuple GetAccount(string mailbox)
        {
            return _accounts.Single(x => x.GetHash() == mailbox);
        }

        /// <summary>
        /// Returns the live list. InitServices assigns a new list, so a reference taken earlier
        /// keeps the old accounts.
        /// </summary>
        static public IEnumerable<AccountTuple> GetAccounts()
        {
            return _accounts;
        }

        /// <summary>
        /// Runs an EWS call for one account with shared error handling and returns its result, or
        /// null on any handled failure. A null therefore means failure, a skipped call or a null
        /// result. lockOnAccount may be an account hash or a shared store id and defaults to the
        /// default mailbox. Locking the account's ExchangeService serializes the calls, so recovery
        /// code can change the service URL or credentials without racing other calls on that
        /// account.
        /// </summary>
        public static T Execute<T>(Func<T> func, string lockOnAccount = null, bool forceTry = false) where T : class
        {
            if (lockOnAccount != null)
            {
                // Normalizes shared store ids to the account hash, so the lock, the re-auth list
                // and _lastException all use one key.
                lockOnAccount = GetAccountHash(lockOnAccount);
            }
            // The null-coalescing chain keeps null away from IsMailboxValid when neither an
            // account nor a default exists; unknown accounts return null before any lock is taken.
            if (!IsMailboxValid(lockOnAccount ?? DefaultMailbox ?? ""))
            {
                _log.Error("Tried to use unknown Account: {0}", (lockOnAccount ?? _defaultMailbox));
                return null;
            }
            // The lock object is the service instance itself, so a service replaced in the
            // ServiceVersionException branch brings a new lock object.
            lock (lockOnAccount == null ? DefaultExchangeService : GetExchangeService(lockOnAccount))
            {
                // Checked under the list's own lock because RequestReAuthentication and
                // DispatchReAuth change the list from background threads.
                lock (_currentlyRunningReAuthRequests)
                {
                    var mailbox = lockOnAccount == null ? DefaultMailbox : lockOnAccount;
                    if (_currentlyRunningReAuthRequests.Contains(mailbox))
                    {
                        // DispatchReAuth passes forceTry when it tests credentials while its own
                        // mailbox is still listed; without it those tests would always be skipped.
                        if (forceTry)
                        {
                            _log.Trace("re-auth for {0}, force executing EWS call", mailbox);
                        }
                        else
                        {
                            _log.Trace("re-auth for {0} in process, not executing EWS call", mailbox);
                            // A skipped call returns null like a failed one and is not queued for
                            // later.
                            return null;
                        }
                    }
                }

                try
                {
                    _log.Trace("EWS-Call: {0} on {1}", func.Method, func.Target);
                    var result = func();
                    // Success clears the stored error for this key, so GetErrorForMailbox reports
                    // nothing for it afterwards.
                    _lastException[lockOnAccount ?? "null"] = null;
                    return result;
                }
                catch (ServiceRemoteException exSRE)
                {
                    _lastException[lockOnAccount ?? "null"] = exSRE;
                    // A locked account returns at once; neither URL rotation nor re-authentication
                    // is tried.
                    if (exSRE is AccountIsLockedException)
                    {
                        _log.Error("User account locked.");
                        return null;
                    }
                    else if (exSRE is ServiceResponseException && (exSRE as ServiceResponseException).ErrorCode == ServiceError.ErrorFolderExists)
                    {
                        // ErrorFolderExists is only logged at debug level, but it still goes
                        // through the recovery checks below.
                        _log.Debug("Remote error: " + exSRE.Message);
                    }
                    else
                    {
                        _log.Error("Remote error: " + exSRE.Message);
                    }

                    // Transport failures try recovery in a fixed order: the next alternative URL,
                    // then autodiscover. The first non-null result becomes this call's result, and
                    // both helpers run while the account lock is held.
                    if (exSRE.InnerException is WebException)
                    {
                        _log.Debug("Trying to recover: Alternative URIs");
                        var retVal = RetryWithAlternativeURI(lockOnAccount, func);
                        if (retVal != null)
                        {
                            return retVal;
                        }
                        else
                        {
                            _log.Debug("Trying to recover: Autodiscover");
                            retVal = RetryWithAutodiscover(lockOnAccount, func);
                            if (retVal != null)
                            {
                                return retVal;
                            }
                        }
                    }

                    // A 401 is detected either in the message text or in the inner
                    // HttpWebResponse. In both cases a background re-authentication is queued and
                    // this call still returns null.
                    if (exSRE.Message.Contains("(401) Unauthorized"))
                    {
                        RequestReAuthentication(lockOnAccount ?? DefaultMailbox);
                    }
                    else if (exSRE.InnerException != null &&
                        exSRE.InnerException is WebException)
                    {
                        WebException wex = (WebException)exSRE.InnerException;
                        if (wex.Response is HttpWebResponse &&
                            ((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            RequestReAuthentication(lockOnAccount ?? DefaultMailbox);
                        }
                    }
                }
                catch (ServiceVersionException)
                {
                    // Finds the account of this call and falls back to the first account; First
                    // throws when no accounts exist.
                    var acc = _accounts.FirstOrDefault(x => x.GetHash() == (lockOnAccount ?? DefaultMailbox)) ?? _accounts.First();

                    // special case for Microsoft Exchange 2010 SP1 (especially) in connection with German "LÃ¤nderversion"
                    // or potentially AutoDiscover bug: http://support.microsoft.com/kb/2600994/en-us
                    if (acc.Version == ExchangeVersion.Exchange2013)
                    {
                        // Only Exchange2013 is lowered, to Exchange2010. CreateExchangeService
                        // leaves Exchange2010 unchanged, so the retry runs with the lower version.
                        // A second ServiceVersionException at Exchange2010 is rethrown below
                        // instead of looping.
                        acc.Version = ExchangeVersion.Exchange2010;
                        if (lockOnAccount != null)
                        {
                            GetExchangeService(lockOnAccount);
                        }
                        else
                        {
                            _ = DefaultExchangeService;
                        }
                        // The new service replaces the old one under the same hash, and the
                        // recursive Execute then locks the new instance.
                        _exchangeServices[acc.GetHash()] = CreateExchangeService(acc);
                        // Retries the same call once with the rebuilt service and the same
                        // forceTry.
                        return Execute(func, lockOnAccount, forceTry);
                    }
                    else
                    {
                        // Unlike the other handlers, this one lets the exception reach the caller.
                        throw;
                    }
                }
                catch (ServiceLocalException exSLE)
                {
                    _lastException[lockOnAccount ?? "null"] = exSLE;
                    _log.Error("Local error: " + exSLE.Message);
                    // A missing service URL starts the reconnect timer, which keeps retrying the
                    // default inbox until it succeeds.
                    if (exSLE.Message == Statics.UrlMustBeSet)
                    {
                        _reconnectTimer.Start();
                    }
                    // OAuth2 accounts treat local errors as a token problem and queue
                    // re-authentication. The lookup compares GetHash with lockOnAccount directly,
                    // so calls made without an account use the first account's login mode.
                    if ((_accounts.FirstOrDefault(x => x.GetHash() == lockOnAccount) ?? _accounts.First()).LoginMode == AccountTuple.eAccountLoginMode.OAuth2)
                    {
                        RequestReAuthentication(lockOnAccount ?? DefaultMailbox);
                    }
                }
                catch (KeyNotFoundException knfex)
                {
                    // Only a KeyNotFoundException raised from GetExchangeService is logged; others
                    // are swallowed silently. In both cases null is returned.
                    if (knfex.StackTrace.Contains("GetExchangeService(String mailbox)"))
                    {
                        _log.Error("Tried to use unknown Account: {0}", (lockOnAccount ?? _defaultMailbox));
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception is logged as fatal and swallowed, so the caller only
                    // sees null.
                    _log.Fatal("unhandled exception: {0}, {1}", ex.ToString(), ex.Message);
                }
            }
            return null;
        }

        static internal string GetErrorForMailbox(string mailbox)
        {
            // Keys are the normalized values that Execute stored. Errors from calls made without
            // an account sit under "null" and are not found by a mailbox hash.
            mailbox = GetAccountHash(mailbox);
            if (!_lastException.ContainsKey(mailbox))
            {
                return null;
            }
            if (_lastException[mailbox] == null) { return null; }
            // For a locked account the message and the unlock URL are joined by a newline; a
            // cleared or unknown key gives null above.
            if (_lastException[mailbox] is AccountIsLockedException)
            {
                var exc = _lastException[mailbox] as AccountIsLockedException;
                return string.Format("{0}:\n{1}", exc.Message, exc.AccountUnlockUrl);
            }
            return _lastException[mailbox].Message;
        }

        public static void Execute(Action act, string lockOnAccount = null, bool forceTry = false)
        {
            // The boxed 0 gives the lambda an object result to satisfy the class constraint. The
            // result is discarded, so callers of this overload cannot tell whether the action ran.
            Execute<object>((() => { act(); return 0; }), lockOnAccount, forceTry);
        }

        /// <summary>
        /// Queues at most one re-authentication per mailbox. Adding the mailbox and starting
        /// DispatchReAuth happen inside the same lock, so a concurrent second request finds the
        /// entry and returns. Unknown mailboxes are ignored, and the task is not awaited.
        /// </summary>
        static private void RequestReAuthentication(string mailbox)
        {
            if (IsMailboxValid(mailbox))
            {
                _log.Trace("RequestReAuthentication for {0}", mailbox);
                lock (_currentlyRunningReAuthRequests)
                {
                    if (_currentlyRunningReAuthRequests.Contains(mailbox))
                    {
                        _log.Trace("already in queue for {0}", mailbox);
                        return;
                    }
                    _currentlyRunningReAuthRequests.Add(mailbox);

                    // The list entry outlives this method; DispatchReAuth removes it when it
                    // finishes.
                    System.Threading.Tasks.Task.Factory.StartNew(() => { return DispatchReAuth(GetAccount(mailbox)); });
                }
            }
        }

        /// <summary>
        /// Gets an EWS access token through MSAL, silently from the token cache first. If MSAL
        /// demands UI and bTryInteractive is true, it then signs in interactively with the
        /// account's email as hint. Returns null when UI is needed but interaction is off, when the
        /// interactive sign-in fails, or on any other error. A malformed email throws from
        /// MailAddress before the try block.
        /// </summary>
        internal async static Task<AuthenticationResult> AskCredsOAuthAsync(AccountTuple acc, bool bTryInteractive = true)
        {
            var mailAddr = new MailAddress(acc.Email);
            var domain = mailAddr.Host;
            // The tenant id is the host part of the account's email address.
            var options = new PublicClientApplicationOptions
            {
                ClientId = "YOUR_CLIENT_ID",
                TenantId = domain,
            };
            // A new client is built on every call; tokens carry over between calls only through
            // the serialized user token cache.
            var pca = PublicClientApplicationBuilder.CreateWithApplicationOptions(options).Build();
            TokenCacheHelper.EnableSerialization(pca.UserTokenCache);

            // Only the delegated EWS scope is requested.
            string[] ewsScopes = new string[] { "https://outlook.office.com/EWS.AccessAsUser.All" };

            AuthenticationResult authResult;
            try
            {
                // The silent lookup uses LoginHint and falls back to the email.
                authResult = await pca.AcquireTokenSilent(ewsScopes, acc.LoginHint ?? acc.Email).ExecuteAsync();
            }
            catch (MsalUiRequiredException ex)
            {
                _log.Info("MsalUiRequiredException: {0} , bTryInteractive: {1}", ex, bTryInteractive);
                if (!bTryInteractive)
                {
                    return null;
                }
                // No token found in the cache or AAD insists that a form interactive auth is required (e.g. the tenant admin turned on MFA)
                // If you want to provide a more complex user experience, check out ex.Classification 
                try
                {
                    // Reached only when bTryInteractive is true; CreateExchangeService passes
                    // false so that building a service never opens a sign-in window.
                    authResult = await pca
                        .AcquireTokenInteractive(ewsScopes)
                        .WithLoginHint(acc.Email)
                        .ExecuteAsync();
                }
                catch (Exception exc)
                {
                    _log.Warn("Couldnt AcquireTokenInteractive, user aborted?", exc);
                    return null;
                }
            }
            catch (Exception ex2)
            {
                _log.Error("Unexpected OAuth error: ", ex2);
                return null;
            }
            return authResult;
        }

        /// <summary>
        /// Shows the Windows credential prompt, prefilled with the stored user name or else the
        /// email. Callers treat a null result as the user cancelling.
        /// </summary>
        private static NetworkCredential AskUserForCreds(AccountTuple acc)
        {
            return WinAPICredentialManager.GetCredentialsFromUserVista("Authenticate to EWS",
                string.Format("Failed to authenticate the account {0}, please re-enter your credentials.", acc.Email),
                acc.Credentials == null ? acc.Email : acc.Credentials.UserName);
        }

        /// <summary>
        /// Background re-authentication for one account, started by RequestReAuthentication.
        /// Returns true when no prompt is needed (unknown mailbox, Windows login, or the inbox
        /// already binds) or when new credentials work. Returns false when no URL answers 401, on
        /// cancel or on error. Only a 401 from a HEAD probe leads to a prompt, and wrong
        /// credentials recurse to probe and prompt again.
        /// </summary>
        static private bool DispatchReAuth(AccountTuple acc)
        {
            if (acc == null)
            {
                return false;
            }

            string mailbox = acc.GetHash();
            bool removeFromReAuthQueue = true;
            try
            {
                if (!IsMailboxValid(acc.GetHash()))
                {
                    _log.Warn("unknown mailbox {0}", acc.GetHash());
                    return true;
                }

                // Windows logins use the process identity, so there is nothing to ask for.
                if (acc != null && acc.LoginMode == AccountTuple.eAccountLoginMode.WindowsLogin)
                {
                    _log.Trace("LoginMode == AccountTuple.eAccountLoginMode.WindowsLogin");
                    return true;
                }

                _log.Trace("mailbox: {0}", acc.GetHash());

                #region dry run, hehe
                // Binds the inbox with forceTry because this mailbox is already in the re-auth
                // list. If the problem has cleared meanwhile, the re-authentication ends here. Any
                // exception, including a ServiceVersionException rethrown by Execute, is ignored.
                try
                {
                    if (Execute(() => Folder.Bind(GetExchangeService(acc.GetHash()), WellKnownFolderName.Inbox), acc.GetHash(), true) != null)
                    {
                        _log.Trace("aborting reAuth for {0}, not neccessiary.", mailbox);
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                #endregion


                // Probes each known URL with a HEAD request and stops at the first that answers
                // 401. That URL is put on the service, so the credential test below targets a
                // server that asked for authentication.
                var failed = false;
                //setting URL in service to null has odd impact on error messages, so we test them one by one.
                foreach (var uri in acc.GetAllURIs())
                {
                    var request = WebRequest.Create(uri) as HttpWebRequest;
                    request.Method = "HEAD";

                    // NoContent stays in place when no HTTP response arrives, for example when the
                    // connection fails, and it counts as not unauthorized.
                    HttpStatusCode hscStatus = HttpStatusCode.NoContent;
                    try
                    {
                        var response = request.GetResponse() as HttpWebResponse;
                        hscStatus = response.StatusCode;

                        response.Close();
                    }
                    catch (WebException ex)
                    {
                        // Error statuses arrive as WebException. The status is taken from its
                        // response, which is closed to release the connection.
                        if (ex != null)
                        {
                            var webresp = ex.Response as HttpWebResponse;
                            if (webresp != null)
                            {
                                hscStatus = webresp.StatusCode;
                                webresp.Close();
                            }
                        }
                    }

                    // Other statuses move on to the next URL.
                    if (hscStatus != HttpStatusCode.Unauthorized)
                    {
                        _log.Trace("Reconnect({0}) to {1} got status: {2}.", mailbox, uri, hscStatus);
                        continue;
                    }
                    else
                    {
                        //testing again, as previous error allowes to be null
                        GetExchangeService(mailbox).Url = new Uri(uri);
                        failed = true;
                        break;
                    }
                }

                // No URL asked for credentials, so no prompt is shown; the finally block still
                // removes the mailbox from the list.
                if (!failed)
                {
                    //Nobody else had this problem, no need to continue
                    return false;
                }

                _log.Trace("Asking for new credentials for {0}", mailbox);
                // dynamic because password logins produce a NetworkCredential and OAuth2 produces
                // an AuthenticationResult; the type checks below handle each.
                dynamic newCreds;
                if (acc.LoginMode != AccountTuple.eAccountLoginMode.OAuth2)
                {
                    newCreds = AskUserForCreds(acc);
                }
                else
                {
                    // Blocks this background thread on the async token request; interaction is
                    // allowed here.
                    newCreds = AskCredsOAuthAsync(acc).Result;
                }

                // A null result means the user cancelled the prompt.
                if (newCreds != null)
                {
                    // update mode
                    if (newCreds is AuthenticationResult)
                    {
                        // Only the access token is kept and wrapped in new OAuthCredentials.
                        GetExchangeService(mailbox).Credentials = new OAuthCredentials(newCreds.AccessToken);
                    }
                    else
                    {
                        GetExchangeService(mailbox).Credentials = newCreds;
                    }

                    // Tests the new credentials with forceTry, since this mailbox is still listed.
                    if (Execute(() => Folder.Bind(GetExchangeService(mailbox), WellKnownFolderName.Inbox), mailbox, true) != null)
                    {
                        _log.Info("Success");
                        // persist new creds to WinAPI Store?
                        if (newCreds is NetworkCredential)
                        {
                            // Only password credentials go to the Windows store, under the same
                            // prefix-plus-hash target that CreateExchangeServiceAutodetected
                            // reads.
                            WinAPICredentialManager.SaveCredentialsToStore(newCreds, Statics.CredStoreTargetPrefix + mailbox);
                        }
                        // save LoginMode
                        if (acc.LoginMode == AccountTuple.eAccountLoginMode.Unknown)
                        {
                            acc.LoginMode = AccountTuple.eAccountLoginMode.UsernamePassword;
                            if (acc.Version < ExchangeVersion.Exchange2010_SP1)
                            {
                                var ver = EWSAccountControllerImpl.TryParseVersion(GetExchangeService(mailbox).ServerInfo);
                                _log.Info("Trying to get Exchange version for {0}, got: {1}", mailbox, ver.ToString());
                                acc.Version = ver;
                            }
                            EWSAccountControllerImpl.SaveAccount(acc);
                        }
                        return true;
                    }
                    else
                    {
                        // Wrong credentials: recurse to probe and prompt again. The outer finally
                        // then runs with its flag still true, so the list entry is removed even
                        // when the inner call ended in a cancel.
                        return DispatchReAuth(acc);
                    }

                }
                else
                {
                    //User aborted
                    removeFromReAuthQueue = false;
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
            finally
            {
                // False only after a cancelled prompt at the top level. The mailbox then stays
                // listed, so non-forced Execute calls for it keep returning null; nothing else in
                // this class removes it.
                if (removeFromReAuthQueue)
                {
                    lock (_currentlyRunningReAuthRequests)
                    {
                        _log.Trace("removing {0}: {1}", mailbox, _currentlyRunningReAuthRequests.Remove(mailbox));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Autodiscover redirection check: accepts a redirect only when its scheme is https, and
        /// logs and rejects any other. A malformed URL throws from the Uri constructor.
        /// </summary>
        static internal bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }
            else
            {
                _log.Error("Illegal redirection to non-https site: {0} while trying to autodiscover.", redirectionUrl);
            }
            return result;
        }

        /// <summary>
        /// TLS certificate check: returns true only when there are no policy errors. The chain loop
        /// can return early, but every path after the first check returns false, so a certificate
        /// with any policy error, self-signed or not, is rejected.
        /// </summary>
        static internal bool CertificateValidationCallBack(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are not trusted either (see below).
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These are not trusted, as any
                // server could present one, so return false.
                return false;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }

        /// <summary>
        /// Probes an account by binding the Contacts folder of its mailbox and returns the service
        /// on success. On failure it tries each alternative URL with a copy of the account and
        /// ignores their errors. If none works it rethrows the first attempt's exception, so
        /// callers can react to its type, such as ServiceVersionException.
        /// </summary>
        private ExchangeService TestAutodetectAccountTuple(AccountTuple acc)
        {

            try
            {
                var service = CreateExchangeService(acc);
                _log.Debug("Trying: credentials: {0}, Version: {1}", acc.Credentials == null ? "null" : acc.Credentials.UserName, acc.Version.ToString());
                Folder.Bind(service, new FolderId(WellKnownFolderName.Contacts, new Mailbox(acc.Email)));
                _log.Debug("Success");
                return service;
            }
            catch (Exception ex)
            {
                _log.Debug("Failed: {0}, {1} reason: {2}", acc.Email, acc.EwsUri, ex.Message);

                // Alternatives are tried only after the primary URL fails, in list order.
                if (acc.AlternativeEwsUris != null)
                {
                    _log.Debug("Account {0} has alternate URI(s): {1}", acc.Email, String.Join(", ", acc.AlternativeEwsUris));

                    foreach (var altUrl in acc.AlternativeEwsUris)
                    {
                        try
                        {
                            _log.Debug("Trying: {0}", altUrl);

                            // The copy differs from acc only in its URL.
                            var tmpAcc = new AccountTuple(acc.Email, new Uri(altUrl), acc.Credentials, acc.Version, acc.LoginMode, acc.Flags, acc.AlternativeEwsUris);
                            var service = CreateExchangeService(tmpAcc);
                            _log.Debug("Trying: credentials: {0}, Version: {1}", acc.Credentials == null ? "null" : tmpAcc.Credentials.UserName, tmpAcc.Version.ToString());
                            Folder.Bind(service, new FolderId(WellKnownFolderName.Contacts, new Mailbox(tmpAcc.Email)));
                            _log.Debug("Success");
                            return service;
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Finds working settings for an autoconfigured account in a fixed order: credentials from
        /// the Windows store, then the Windows login, then repeated prompts. Each step tries
        /// Exchange2013 and, after a ServiceVersionException, Exchange2007_SP1. Returns the probed
        /// service with the tuple that worked, or null when the user cancels. An exception from the
        /// Exchange2007_SP1 retry is not caught by the sibling clauses and leaves the method.
        /// </summary>
        private Tuple<ExchangeService, AccountTuple> CreateExchangeServiceAutodetected(AccountTuple acc)
        {
            _log.Debug("Trying to create autodetected account: {0}, on {1}", acc.Email, acc.EwsUri);

            // Stored credentials sit in the Windows store under CredStoreTargetPrefix plus the
            // account hash, the same target that DispatchReAuth and the prompt loop below write.
            NetworkCredential cachedCreds = WinAPICredentialManager.GetCredentialsFromStore(Statics.CredStoreTargetPrefix + acc.GetHash());
            if (cachedCreds == null)
            {
                _log.Debug("Did not find stored credentials.");
            }
            else
            {
                _log.Debug("Found stored credentials.");
            }

            if (cachedCreds != null)
            {
                // Remote and other errors from the stored-credential attempt are only logged, and
                // the next step runs.
                _log.Debug("Assuming credentials are required.");
                try
                {
                    var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, cachedCreds, ExchangeVersion.Exchange2013, AccountTuple.eAccountLoginMode.UsernamePassword, acc.Flags, acc.AlternativeEwsUris);
                    return new Tuple<ExchangeService, AccountTuple>(TestAutodetectAccountTuple(tmpAcc), tmpAcc);
                }
                catch (ServiceVersionException)
                {
                    // Retried with Exchange2007_SP1 after a ServiceVersionException at
                    // Exchange2013.
                    var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, cachedCreds, ExchangeVersion.Exchange2007_SP1, AccountTuple.eAccountLoginMode.UsernamePassword, acc.Flags, acc.AlternativeEwsUris);
                    return new Tuple<ExchangeService, AccountTuple>(TestAutodetectAccountTuple(tmpAcc), tmpAcc);
                }
                catch (ServiceRemoteException sre)
                {
                    _log.Warn(sre.Message);
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                }
            }

            _log.Debug("Trying DefaultCreds.");
            // Null credentials with WindowsLogin make CreateExchangeService use the process's
            // default credentials.
            try
            {
                // try with default credentials
                var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, null, ExchangeVersion.Exchange2013, AccountTuple.eAccountLoginMode.WindowsLogin, acc.Flags, acc.AlternativeEwsUris);
                return new Tuple<ExchangeService, AccountTuple>(TestAutodetectAccountTuple(tmpAcc), tmpAcc);
            }
            catch (ServiceVersionException)
            {
                var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, null, ExchangeVersion.Exchange2007_SP1, AccountTuple.eAccountLoginMode.WindowsLogin, acc.Flags, acc.AlternativeEwsUris);
                return new Tuple<ExchangeService, AccountTuple>(TestAutodetectAccountTuple(tmpAcc), tmpAcc);
            }
            catch (ServiceRemoteException sre)
            {
                _log.Warn(sre.Message);
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

            _log.Debug("Asking for creds");
            // Prompts until a test succeeds or the user cancels, and a ServiceRemoteException
            // loops back to the prompt. Credentials are stored only after a successful test, keyed
            // by the probe tuple's hash. Other exception types end the method.
            while (true)
            {
                NetworkCredential newCreds = AskUserForCreds(acc);
                if (newCreds == null)
                {
                    //abort loop
                    break;
                }

                try
                {
                    var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, newCreds, ExchangeVersion.Exchange2013, AccountTuple.eAccountLoginMode.UsernamePassword, acc.Flags, acc.AlternativeEwsUris);
                    var service = TestAutodetectAccountTuple(tmpAcc);
                    WinAPICredentialManager.SaveCredentialsToStore(newCreds, Statics.CredStoreTargetPrefix + tmpAcc.GetHash());
                    return new Tuple<ExchangeService, AccountTuple>(service, tmpAcc);
                }
                catch (ServiceVersionException)
                {
                    var tmpAcc = new AccountTuple(acc.Email, acc.EwsUri, newCreds, ExchangeVersion.Exchange2007_SP1, AccountTuple.eAccountLoginMode.UsernamePassword, acc.Flags, acc.AlternativeEwsUris);
                    var service = TestAutodetectAccountTuple(tmpAcc);
                    WinAPICredentialManager.SaveCredentialsToStore(newCreds, Statics.CredStoreTargetPrefix + tmpAcc.GetHash());
                    return new Tuple<ExchangeService, AccountTuple>(service, tmpAcc);
                }
                catch (ServiceRemoteException sre)
                {
                    _log.Warn(sre.Message);
                }
                // ask the user again.
            }

            // user abort
            return null;
        }

        /// <summary>
        /// Builds a service from an account without contacting the server. It changes acc:
        /// Exchange2010_SP1 becomes Exchange2013. WindowsLogin uses default credentials, and OAuth2
        /// takes a cached token silently, leaving credentials null if there is none. Every other
        /// mode uses acc.Credentials, or the email with an empty password.
        /// </summary>
        private static ExchangeService CreateExchangeService(AccountTuple acc)
        {
            if (acc.Version == ExchangeVersion.Exchange2010_SP1)
            {
                acc.Version = ExchangeVersion.Exchange2013;
                _log.Info("Upgrading version to Exchange2013");
            }

            // Unless EWSNoTLS12 is set, the process-wide ServicePointManager protocol list is set
            // to TLS 1.2 only, which affects every connection it governs, not just this service.
            if (!Settings.EWSNoTLS12)
            {
                try
                {
                    _log.Info("Forcing TLS1.2");
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                    _log.Warn("Failed to force TLS1.2, Exchange 2019 will not work!");
                }
            }

            // Times are exchanged in UTC.
            var returner = new ExchangeService(acc.Version, TimeZoneInfo.Utc);
            returner.Url = acc.EwsUri;

            switch (acc.LoginMode) {
                case AccountTuple.eAccountLoginMode.WindowsLogin:
                    returner.Credentials = null;
                    returner.UseDefaultCredentials = true;
                    break;
                case AccountTuple.eAccountLoginMode.OAuth2:
                    returner.UseDefaultCredentials = false;
                    returner.Credentials = null;
                    // Silent only. A missing token is left to Execute's error handling, which
                    // queues re-authentication for OAuth2 accounts.
                    var newCreds = AskCredsOAuthAsync(acc, false).Result;
                    if (newCreds != null)
                    {
                        if (!string.IsNullOrEmpty(newCreds.AccessToken))
                        {
                            returner.Credentials = new OAuthCredentials(newCreds.AccessToken);
                        }
                    }
                    break;
                default: // UsernamePassword etc
                    returner.UseDefaultCredentials = false;
                    // Without stored credentials the email is sent with an empty password, which
                    // typically provokes the 401 that starts re-authentication.
                    returner.Credentials = acc.Credentials ?? new NetworkCredential(acc.Email, "");
                    break;
            }

            if (Settings.IsEWSTraceEnabled)
            {
                // Tracing sends all EWS traffic, pretty printed, to a listener named after the
                // account hash.
                returner.TraceListener = new EWSTraceListener(acc.GetHash());
                returner.TraceFlags = TraceFlags.All;
                returner.TraceEnabled = true;
                returner.TraceEnablePrettyPrinting = true;
            }

            _log.Debug("CreateExchangeService: {0}, uri: {1}, creds: {2}, version: {3}", acc.Email, acc.EwsUri, acc.Credentials, acc.Version);
            return returner;
        }

        /// <summary>
        /// Collects Outlook accounts when that integration is enabled and passes them, or an empty
        /// list, to InitServices.
        /// </summary>
        public void LoadAndInitAllServices(OfficeController controller, bool reInit = false)
        {
            _log.Trace("start");
            List<AccountTuple> accounts = new List<AccountTuple>();
            if (Settings.IsEWSOutlookAccountIntegrationEnabled)
            {
                _log.Trace("Trying to read from OutlookInterop");
                accounts = controller.GetAccountsFromOutlook();
                _log.Trace("Found {0} accounts.", accounts.Count);
            }
            InitServices(accounts, reInit);
        }

        /// <summary>
        /// Rebuilds the account list and services from stored plus autodetected accounts and picks
        /// a default. Accounts without the Autoconfigure flag get a service directly. Autoconfigure
        /// accounts are probed through CreateExchangeServiceAutodetected, which may prompt and
        /// blocks until it returns. In each pass, a later account with the same hash overwrites the
        /// earlier service.
        /// </summary>
        public void InitServices(List<AccountTuple> autodetectedAccounts, bool reInitalize = false)
        {
            _accounts = new List<AccountTuple>();
            if (autodetectedAccounts == null)
            {
                autodetectedAccounts = new List<AccountTuple>();
            }

            _log.Trace("Exec Internal_GetAccounts");
            var storedAccounts = EWSAccountControllerImpl.Internal_GetAccounts();
            _log.Trace("count: {0}", storedAccounts.Count);
            _log.Trace("Exec Internal_GetDefault");
            // The default is loaded before the accounts are checked and is corrected below when no
            // account has that hash.
            _defaultMailbox = EWSAccountControllerImpl.Internal_GetDefault();
            _log.Trace(_defaultMailbox);
            _log.Info("Loaded {0} accounts from registry + {1} autodetected. Default mailbox: {2}, reinit: {3}", storedAccounts.Count, autodetectedAccounts.Count, _defaultMailbox, reInitalize);
            // With no accounts the method returns right after resetting _accounts, leaving the old
            // services and the loaded default in place.
            if (storedAccounts.Count + autodetectedAccounts.Count == 0)
            {
                _log.Warn("Found 0 accounts, doing nothing.");
                return;
            }

            // First pass: accounts without Autoconfigure, stored before autodetected.
            foreach (var acc in storedAccounts.Concat(autodetectedAccounts).Where(x => (x.Flags & AccountTuple.account_flags.Autoconfigure) == 0))
            {
                if (reInitalize && (acc.Flags & AccountTuple.account_flags.Autoconfigure) > 0)
                {
                    _log.Debug("Skipping {0} ({1}), needs to be synced from OL", acc.Email, acc.GetHash());
                    continue;
                }
                _exchangeServices[acc.GetHash()] = CreateExchangeService(acc);
                _accounts.Add(acc);
                _log.Info("Added (manual) account {0} with email: {1}, url: {2}, loginmode: {3}, flags: {4:x}", acc.GetHash(), acc.Email, acc.EwsUri, Enum.GetName(typeof(AccountTuple.eAccountLoginMode), acc.LoginMode), acc.Flags);
            }

            // Second pass: Autoconfigure accounts, autodetected before stored.
            foreach (var acc in autodetectedAccounts.Concat(storedAccounts).Where(x => (x.Flags & AccountTuple.account_flags.Autoconfigure) > 0))
            {
                // Actually, we should check against GetHash();
                // but for autoconfigure, maybe we can keep this
                if (_accounts.Contains(acc))
                {
                    _log.Debug("Skipping {0} ({1}), already configured", acc.Email, acc.GetHash());
                    continue;
                }
                // May show credential prompts; null means the user cancelled, and the account is
                // left out.
                var servAccTuple = CreateExchangeServiceAutodetected(acc);

                if (servAccTuple != null)
                {
                    // The results are copied onto the original object, so _accounts keeps the
                    // instance from the input list, not the probe tuple.
                    acc.LoginMode = servAccTuple.Item2.LoginMode;
                    acc.Credentials = servAccTuple.Item2.Credentials;
                    acc.Version = servAccTuple.Item2.Version;
                    acc.AlternativeEwsUris = servAccTuple.Item2.AlternativeEwsUris;
                    // Marks the account for SaveMailboxToRegistryIfNecessary. The probe tuple was
                    // built from acc.Flags, which carry the Autoconfigure flag that selected this
                    // account.
                    if ((servAccTuple.Item2.Flags & AccountTuple.account_flags.Autoconfigure) > 0)
                    {
                        _accountsUnsaved.Add(servAccTuple.Item2.GetHash());
                    }

                    // remove Autoconfigure from Flags in every case, otherwise it will always be active.
                    acc.Flags = servAccTuple.Item2.Flags & ~AccountTuple.account_flags.Autoconfigure;
                    _exchangeServices[acc.GetHash()] = servAccTuple.Item1;
                    _accounts.Add(acc);
                    _log.Info("Added (autodetected) account {0} with email: {1}, url: {2}.", acc.GetHash(), acc.Email, acc.EwsUri);
                }
            }
            // Distinct relies on AccountTuple's equality to drop duplicates added by the two
            // passes.
            _accounts = _accounts.Distinct().ToList();

            // Example: a stored default "h9" with accounts hashing to "h1" and "h2" becomes "h1",
            // the first account added.
            if (_accounts.Count > 0 && !_accounts.Any(x => x.GetHash() == _defaultMailbox))
            {
                _log.Error("non-existant mailbox was default: {0} selecting other mailbox: {1}", _defaultMailbox, _accounts.First().Email);
                _defaultMailbox = _accounts.First().GetHash();
            }

            // Also covers a null or empty default while services exist: the first account's hash
            // becomes the default.
            if (String.IsNullOrEmpty(_defaultMailbox))
            {
                if (_exchangeServices.Count > 0)
                {
                    _defaultMailbox = _accounts.First().GetHash();
                    _log.Error("there was no default mailbox, choosing: {0}", _defaultMailbox);
                }
            }

            _log.Info("default mailbox: {0}", _defaultMailbox);
        }

        /// <summary>
        /// Saves an autodetected account once. The hash leaves _accountsUnsaved before the save, so
        /// a second call does nothing, even if the save threw.
        /// </summary>
        public void SaveMailboxToRegistryIfNecessary(string mailbox)
        {
            if (String.IsNullOrEmpty(mailbox))
            {
                return;
            }

            if (_accountsUnsaved.Contains(mailbox))
            {
                _accountsUnsaved.Remove(mailbox);
                SaveMailboxToRegistry(mailbox);
            }
        }

        public void SaveMailboxToRegistry(string mailbox)
        {
            _log.Trace("Persisting account {0} to registry.", mailbox);
            // GetAccount throws InvalidOperationException when the hash matches no single account.
            AccountTuple acc = GetAccount(mailbox);
            if (acc != null)
            {
                EWSAccountControllerImpl.SaveAccount(acc);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at every interval. Execute returns null while the inbox
        /// cannot be bound, or while there is no valid default, so the timer keeps running. On
        /// success it stops the timer and raises DefaultMailboxConnectionEstablished with a null
        /// sender and null args.
        /// </summary>
        private void OnReconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Execute(() => Folder.Bind(DefaultExchangeService, WellKnownFolderName.Inbox)) != null)
            {
                _reconnectTimer.Stop();
                if (DefaultMailboxConnectionEstablished != null) DefaultMailboxConnectionEstablished(null, null);
            }
        }

        static public event EventHandler DefaultMailboxConnectionEstablished;

        /// <summary>
        /// Moves the service to the next URL in a cyclic list made of the primary URL followed by
        /// the alternatives, then tests the inbox and reruns func. Example: with list [A, B, C], a
        /// service on B moves to C and one on C moves to A. Each failure takes one step, and the
        /// new URL stays even if the test fails. Returns null without alternatives, when the
        /// current URL is not in the list, or when the test or func throws.
        /// </summary>
        static private T RetryWithAlternativeURI<T>(string lockOnAccount, Func<T> func) where T : class
        {
            var service = lockOnAccount == null ? DefaultExchangeService : GetExchangeService(lockOnAccount);
            AccountTuple acc = GetAccount(lockOnAccount == null ? DefaultMailbox : lockOnAccount);

            if (acc.AlternativeEwsUris == null || acc.AlternativeEwsUris.Length == 0)
            {
                _log.Debug("AlternativeEwsUris null or empty");
                return null;
            }

            var uriList = new List<String>(new String[] { acc.EwsUri.ToString() });
            uriList.AddRange(acc.AlternativeEwsUris);

            // Exact string comparison with the Uri.ToString form of the service URL.
            int i = uriList.FindIndex(x => x == service.Url.ToString());
            if (i >= 0)
            {
                // The modulo wraps from the last alternative back to the primary URL.
                i = (i + 1) % uriList.Count;

                _log.Info("changing ews uri for {0} from {1} -> {2}", lockOnAccount, service.Url, uriList[i]);
                service.Url = new Uri(uriList[i]);
            }
            else
            {
                _log.Error("Could not find {0} in {1}", service.Url.ToString(), string.Join(", ", uriList));
                return null;
            }

            _log.Debug("Trying to get inbox");
            try
            {
                Folder.Bind(service, WellKnownFolderName.Inbox);
                _log.Debug("Success!");
                // func runs outside Execute's handlers; its exceptions are caught below and give
                // null.
                return func();
            }
            catch (Exception ex)
            {
                _log.Debug("Failure: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Used only for accounts without a configured EWS URL. Autodiscover looks up the URL from
        /// the email and follows only https redirects; then the inbox is tested and func rerun. Any
        /// failure gives null.
        /// </summary>
        static private T RetryWithAutodiscover<T>(string lockOnAccount, Func<T> func) where T : class
        {
            var service = lockOnAccount == null ? DefaultExchangeService : GetExchangeService(lockOnAccount);
            AccountTuple acc = GetAccount(lockOnAccount ?? DefaultMailbox);

            if (!String.IsNullOrEmpty(acc.EwsUri?.ToString()))
            {
                _log.Debug("Uri set, dont retry.");
                return null;
            }
            
            try
            {
                service.AutodiscoverUrl(acc.Email, RedirectionUrlValidationCallback);
                Folder.Bind(service, WellKnownFolderName.Inbox);
                _log.Debug("Success!");
                return func();
            }
            catch (Exception ex)
            {
                _log.Debug("Failure: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// MAPI properties read from shared folder link items, with their tags given as decimal
        /// numbers.
        /// </summary>
        static ExtendedPropertyDefinition PidTagEntryID = new ExtendedPropertyDefinition(26700, MapiPropertyType.Binary);
        static ExtendedPropertyDefinition PidTagStoreID = new ExtendedPropertyDefinition(26702, MapiPropertyType.Binary);
        static ExtendedPropertyDefinition PidTagLinkType = new ExtendedPropertyDefinition(26697, MapiPropertyType.Integer);
        static ExtendedPropertyDefinition PidTagABEntryID = new ExtendedPropertyDefinition(26708, MapiPropertyType.Binary);
        static ExtendedPropertyDefinition PidTagLinkSection = new ExtendedPropertyDefinition(26706, MapiPropertyType.Integer);
        /// <summary>
        /// Values compared with the link type and link section properties in FindSharedFolders'
        /// filter.
        /// </summary>
        static long wblSharedFolder = 2;
        static long wbsidContacts = 4;

        /// <summary>
        /// Returns the shared folder links among the associated items of the account's Common Views
        /// folder. A link needs type wblSharedFolder and either both entry and store ids or link
        /// section wbsidContacts. Returns null when the Common Views lookup fails or does not yield
        /// exactly one folder. Only the first 1000 folders and items are requested, without paging.
        /// The item search runs outside Execute, so its exceptions reach the caller.
        /// </summary>
        private static Collection<Item> FindSharedFolders(AccountTuple account)
        {
            // From https://stackoverflow.com/questions/20835306/how-to-create-a-share-folder-link-in-ews

            // Bind to the Common Views Folder
            ExchangeService service = GetExchangeService(account.GetHash());
            FolderId rfRootFolderid = new FolderId(WellKnownFolderName.Root, account.Email);

            // Define the FolderView used for Export should not be any larger then 1000 folders due to throttling.  
            // Even though you define a service account to be able to have an MaxConcurrency of 30, you can't do all
            // 30 per a single user.  You would want to sub-divide them. The best practice would be to find 1000 items
            // and process them in 30 threads at a time.
            FolderView fvFolderView = new FolderView(1000);

            SearchFilter sfSearchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, "Common Views");

            // Execute FindFolders Operation
            FindFoldersResults rgFavoritesFolders = Execute(() => service.FindFolders(rfRootFolderid, sfSearchFilter, fvFolderView), account.GetHash());

            if (rgFavoritesFolders == null)
            {
                _log.Debug("Failed accessing common views table in account '{0}'.", account.Email);
                return null;
            }
            if (rgFavoritesFolders.Folders.Count != 1)
            {
                _log.Debug("Unexpected folders count of {0} for account '{1}'. Expected value of 1.", rgFavoritesFolders.Folders.Count, account.Email);
                return null;
            }


            // First-class properties plus the five link properties that the resolve helpers read
            // later.
            PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
            propSet.Add(PidTagEntryID);
            propSet.Add(PidTagStoreID);
            propSet.Add(PidTagLinkType);
            propSet.Add(PidTagABEntryID);
            propSet.Add(PidTagLinkSection);

            ItemView myView = new ItemView(1000);
            myView.PropertySet = propSet;
            // Associated traversal searches the folder's associated items, where the links are
            // kept, instead of its normal items.
            myView.Traversal = ItemTraversal.Associated;

            SearchFilter searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.And,
                new SearchFilter.SearchFilterCollection(LogicalOperator.Or,
                    new SearchFilter.SearchFilterCollection(LogicalOperator.And,
                        new SearchFilter.Exists(PidTagEntryID),
                        new SearchFilter.Exists(PidTagStoreID)
                    ),
                    new SearchFilter.IsEqualTo(PidTagLinkSection, wbsidContacts) // For some reason very few shared folder links have attribute wbsidContacts.
                ),
                new SearchFilter.IsEqualTo(PidTagLinkType, wblSharedFolder)
            );

            // To get the Subject of the folderlink ensure you use the FolderLink.FolderName property as it may be different then the item subject.
            return rgFavoritesFolders.Folders[0].FindItems(searchFilter, myView).Items;
        }

        /// <summary>
        /// Takes the text between the last zero byte and the final byte of the address-book entry
        /// id as the mailbox DN and resolves it. Example: an id of length n ending 0x00, 'A', 'B',
        /// 0x00 starts the scan at n-2, finds the zero at n-4 and reads "AB". Returns null when the
        /// property is missing, and logs errors and returns null.
        /// </summary>
        static private NameResolutionCollection ResolveAddressBookEntryByABEntryID(ExchangeService service, Item item)
        {
            /*
             * PidTagABEntryID Property (section 2.2.2.16)
             * http://msdn.microsoft.com/en-us/library/ee237547(v=EXCHG.80).aspx
             * ----------------
             * var entryID = item.GetProperty<byte[]>(PidTagABEntryID);
             * ||
             * || SteamOffset -> EC B1 A5 28 A3 1A 47 4D 98 41 87 E4 1D EB CD AD
             * || Contact Type -> 00 00
             * || Directory Friendly Name (Optional) -> 00
             * || Address Type (always "EX") -> 45 58 00
             * || EX address (always starts with "/O=") -> 2F 4F 3D 58 00
             * || Display Name -> 00 <- we will seek for this 00 until EOF to ignore optional part above
             * ||     X500 String
             * || Padding -> 00 00 00 00 CD CD CD CD
             * ---------------
             */

            try
            {
                byte[] entryID = null;
                if (!item.TryGetProperty(PidTagABEntryID, out entryID))
                {
                    return null;
                }

                int separatorPos = 0;
                string mailboxDN = "";
                // eventually we could also extract using the entry types and stream offset at the beginning?
                for (int i = entryID.Length - 2; i != 0; --i)
                {
                    // Setting i to 1 makes --i reach 0, ending the loop after the first match.
                    // Index 0 is never checked, and an id shorter than two bytes gives a negative
                    // start index that throws and is logged below.
                    if (entryID[i] == 0x00)
                    {
                        separatorPos = i;
                        // The length n - (pos + 2) leaves out both the separator and the final
                        // byte.
                        mailboxDN = System.Text.Encoding.ASCII.GetString(entryID, separatorPos + 1, entryID.Length - (separatorPos + 2));
                        i = 1;
                    }
                }

                return EWSService.ResolveAddressBookEntryByMailboxDN(service, mailboxDN);
            }
            catch (Exception ex)
            {
                _log.Error("Exception occured while checking e-mail addresses with known shared folder: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Resolves a DN against the directory only, with contact data. If the plain DN finds
        /// nothing, it retries with the "x500:" prefix. Returns null when neither matches or on
        /// error.
        /// </summary>
        private static NameResolutionCollection ResolveAddressBookEntryByMailboxDN(ExchangeService service, string mailboxDN)
        {
            try
            {
                NameResolutionCollection resolveResults = service.ResolveName(mailboxDN, ResolveNameSearchLocation.DirectoryOnly, true);
                if (resolveResults.Count > 0)
                {
                    return resolveResults;
                }

                resolveResults = service.ResolveName("x500:" + mailboxDN, ResolveNameSearchLocation.DirectoryOnly, true);
                if (resolveResults.Count > 0)
                {
                    return resolveResults;
                }

                _log.Debug("Couldn't resolve address book entry for {0}", mailboxDN);
            }
            catch (Exception ex)
            {
                _log.Error("Exception occured while checking e-mail addresses with known shared folder: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Walks the store entry id field by field. It checks a fixed 16-byte provider value and
        /// the DLL name, aligns to four bytes, and skips the wrapped flags and a second provider
        /// value. It then reads a body type and the display name, and finally the mailbox DN, which
        /// it resolves. Returns the resolution when its first entry has an address, otherwise null.
        /// A missing zero terminator makes a scan run past the array, which throws and is logged.
        /// </summary>
        static private NameResolutionCollection ResolveAddressBookEntryByStoreID(ExchangeService service, Item item)
        {
            /*
             * PidTagStoreEntryId Property (section 2.2.1.8)
             * http://msdn.microsoft.com/en-us/library/1825ff04-41fe-4b88-b01b-c76c70459a43.aspx
             * Structure Definition (section 2.2.1.8.1)
             * http://msdn.microsoft.com/en-us/library/7e585841-20ab-408f-9155-92d5816ff94a.aspx
             * ----------------
             * var entryID = item.GetProperty<byte[]>(PidTagStoreEntryId);
             * ||
             * || Always 00 00 00 00 ->
             * || Always 38 A1 BB 10 05 E5 10 1A A1 BB 08 00 2B 2A 56 C2 -> Provider uid
             * || Always 00 00 -> Reserved
             * || Always 0b 00 00 00 -> Specific version of the EMSMDB Provider
             * || Flags -> seems always 0
             * || Provider DLL Name: Always "emsmdb.dll" (might be followed by 1 to 3 zero bytes to ensure that Part1 is 32-bit (4 bytes) aligned.)
             * || Wrapped Flags -> N/A
             * || Type of the wrapped mailbox object -> N/A
             * || Offset of the mailbox's DN from the beginning of the structure -> N/A
             * || Wrapped Type -> N/A
             * || Display Name -> N/A
             * || Any values you want here, just needs to logically filter out Part 2 so we can reliably extract the Part 3.
             * || Version of the EMSMDB Provider -> Always 00 00 00 00
             * || Certificate Blob (optional) -> Seems never used
             * || Provider UID -> Always 1F 65 6C 68 F0 EB 79 48 8C 8B 87 07 51 34 23 68
             * || Reserved -> 05 00 06 00
             * || Filelocation Length -> N/A
             * || Mailbox Provider Version -> login.getVersion()
             * || Flags
             * || MailboxDN -> we will seek for the 00 part to ignore subsequent parts if available
             * || If flags == meta only?
             * ||     Meta offset
             * ||     Total size
             * ||     Display name
             * ||     Certificate blob (optional)
             * || Zero Termination -> 00 00 00
             * ----------------
             */

            try
            {
                byte[] entryID = null;
                if (!item.TryGetProperty(PidTagStoreID, out entryID))
                {
                    return null;
                }

                using (var stream = new System.IO.MemoryStream(entryID))
                {
                    // The MemoryStream serves as a cursor: single bytes are read from entryID at
                    // stream.Position, blocks through stream.Read, and both advance the same
                    // position.
                    stream.Position = 0;
                    byte part_Flags0 = entryID[stream.Position++];
                    byte part_Flags1 = entryID[stream.Position++];

                    // Two more bytes follow the first two; they are read and never checked.
                    byte[] part1_ProviderUID = new byte[2];
                    stream.Read(part1_ProviderUID, 0, part1_ProviderUID.Count());

                    byte[] part2_ProviderUID = new byte[16];
                    stream.Read(part2_ProviderUID, 0, part2_ProviderUID.Count());

                    byte[] expectedProviderUID = new byte[16] { 0x38, 0xA1, 0xBB, 0x10, 0x05, 0xE5, 0x10, 0x1A, 0xA1, 0xBB, 0x08, 0x00, 0x2B, 0x2A, 0x56, 0xC2 };
                    // A mismatch with the fixed 16-byte value logs that value and the whole id in
                    // hex and gives up.
                    if (!expectedProviderUID.SequenceEqual(part2_ProviderUID))
                    {
                        string partAsString = BitConverter.ToString(part2_ProviderUID).Replace("-", string.Empty);
                        _log.Error("Used unknown provider uid is not supported in this context. Expected message store provider uid but found this: {0}", partAsString);
                        _log.Debug("Complete problematic StoreID: {0}", BitConverter.ToString(entryID).Replace("-", string.Empty));
                        return null;
                    }

                    // One byte each for version and flags; neither is used further.
                    byte part_EMSMDBVersion = entryID[stream.Position++];

                    byte part_EMSMDBFlags = entryID[stream.Position++];

                    // Scans to the zero terminator. seekPos ends one past it, so seekPos -
                    // Position - 1 is the string length without the terminator.
                    Int64 seekPos = stream.Position;
                    while (entryID[(int)seekPos++] != 0x00)
                    {
                    }
                    string part_DLLFileName = System.Text.Encoding.ASCII.GetString(entryID, (int)stream.Position, (int)(seekPos - stream.Position) - 1);
                    // Compared ignoring case.
                    if (!part_DLLFileName.Equals("emsmdb.dll", StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Error("Only providers with emsmdb.dll are supported but found this: {0}", part_DLLFileName);
                        _log.Debug("Complete problematic StoreID: {0}", BitConverter.ToString(entryID).Replace("-", string.Empty));
                        return null;
                    }
                    // padding right
                    stream.Position = seekPos + (3 - ((seekPos + 3) % 4));

                    // The line above rounds seekPos up to a multiple of four, counted from the
                    // start of the id: 33 and 35 both become 36, and 36 stays 36. BitConverter
                    // reads in the machine's byte order and does not move the stream, hence the
                    // explicit += 4.
                    UInt32 part_WrappedFlags = BitConverter.ToUInt32(entryID, (int)stream.Position);
                    stream.Position += 4;

                    byte[] part_ProviderUID = new byte[16];
                    stream.Read(part_ProviderUID, 0, part_ProviderUID.Count());

                    UInt32 part_BodyType = BitConverter.ToUInt32(entryID, (int)stream.Position);
                    stream.Position += 4;

                    seekPos = stream.Position;
                    while (entryID[(int)seekPos++] != 0x00)
                    {
                    }
                    // The display name is read only to move past it.
                    string part_DisplayName = System.Text.Encoding.ASCII.GetString(entryID, (int)stream.Position, (int)(seekPos - stream.Position) - 1);
                    stream.Position = seekPos;

                    UInt32 part_WrappedType = 0;
                    // With body type bit 0x2 set, the wrapped type is read without moving the
                    // position.
                    if ((part_BodyType & 0x2) > 0)
                    {
                        part_WrappedType = BitConverter.ToUInt32(entryID, (int)stream.Position);
                    }

                    string mailboxDN = "";
                    // The DN is read when bit 0x2 is clear or the wrapped type is neither 1 nor 2.
                    // Otherwise mailboxDN stays empty, and the method logs the whole id and
                    // returns null.
                    if ((part_BodyType & 0x2) <= 0 || (part_WrappedType != 0x1 && part_WrappedType != 0x02))
                    {
                        seekPos = stream.Position;
                        while (entryID[(int)seekPos++] != 0x00)
                        {
                        }
                        mailboxDN = System.Text.Encoding.ASCII.GetString(entryID, (int)stream.Position, (int)(seekPos - stream.Position) - 1);
                        stream.Position = seekPos;

                        // Accepted only when the first match carries an address; a DN that
                        // resolves to nothing falls through to null without the dump below.
                        NameResolutionCollection resolveResults = ResolveAddressBookEntryByMailboxDN(service, mailboxDN);
                        if (resolveResults != null && resolveResults.Count > 0 && resolveResults[0].Mailbox.Address != null)
                        {
                            return resolveResults;
                        }
                    }

                    if (mailboxDN.Length == 0)
                    {
                        _log.Debug("Didn't find mailboxDN in StoreID. Dumping StoreID for debugging reasons: {0}", BitConverter.ToString(entryID).Replace("-", string.Empty));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception occured while reading linked store entry id: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Binds a shared folder link item again and converts its entry id, as upper-case hex
        /// without dashes, to an EWS id for the owner's email via EWSConverter. Returns null when
        /// the item has no entry id. The bind is not wrapped in Execute, so its exceptions reach
        /// the caller.
        /// </summary>
        static private string GetSharedFolderEWSID(ItemId id, string AccountHash, string EMail)
        {
            // Bind to the item using base64 EWS Id
            ExchangeService service = GetExchangeService(AccountHash);

            PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
            propSet.Add(PidTagEntryID);
            propSet.Add(PidTagStoreID); // apparently not needed...

            Item item = Item.Bind(service, id, propSet);

            // Convert the entryID back to EWS Id.
            byte[] entryID = null;
            if (!item.TryGetProperty(PidTagEntryID, out entryID))
            {
                return null;
            }

            return EWSConverter.EntryIDToEWSID(BitConverter.ToString(entryID).Replace("-", ""), EMail);
        }

        /// <summary>
        /// Finds the navigation link of a calendar folder among the Common Views associated items
        /// of the default mailbox. On a match it returns the link's subject as the calendar name
        /// and its group name. It first matches entry id and store id, given as hex strings and
        /// compared ignoring case. Failing that, and when strEMail is set, it resolves each link's
        /// store-id DN and matches the address. Both outputs are empty on false. Server lookups
        /// bypass Execute, so their exceptions reach the caller; per-item errors are only logged.
        /// </summary>
        public static bool GetCalendarNavigationFolderName(string strFolderEntryID, string strFolderStoreID, string strEMail, out string strGroupName, out string strCalendarName)
        {
            /*
             * The calendar folder hash table navigation shortcut in Outlook is stored in the associated content table
             * of the Commmon Views folder with the MessageClass "IPM.Microsoft.WunderBar.Link".
             * If that was not yet enough nerding I'd can add some background why Outlook stores these (see MSDN).
             * Apparently they don't want to disclose the full stored message so finding a EWS API for that won't be trivial.
             * We need custom logic to find the folder.
             * - No OOM / ActiveX objects: E.g. the addin may be run from another installtion that doesn't have OOM.
             * - We don't do XML deserialization to not rely on reflection magic 
             * - We don't do MAPI/EDK/EWS/Exchange as we use these already for our LastCall functionality and don't like to reuse for our own sake.
             * - So we are going for the PidTagWlinkCalendarColor tag for identification what we'd like to retrieve.
             */

            strGroupName = "";
            // Outputs start empty, so a false result always leaves both as empty strings.
            strCalendarName = "";

            // Bind to the Common Views Folder
            FolderView fvFolderView = new FolderView(1000);
            SearchFilter sfSearchFilter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, "Common Views");
            FindFoldersResults rgFavoritesFolders = DefaultExchangeService.FindFolders(WellKnownFolderName.Root, sfSearchFilter, fvFolderView);
            if (rgFavoritesFolders.Folders.Count != 1)
            {
                _log.Debug("Unexpected folders count of {0}. Expected value of 1.", rgFavoritesFolders.Folders.Count);
                return false;
            }

            // Extended MAPI properties
            ExtendedPropertyDefinition PidTagWlinkEntryId = new ExtendedPropertyDefinition(0x6884, MapiPropertyType.Binary);
            ExtendedPropertyDefinition PidTagWlinkStoreEntryId = new ExtendedPropertyDefinition(0x6892, MapiPropertyType.Binary);
            ExtendedPropertyDefinition PidTagWlinkSaveStamp = new ExtendedPropertyDefinition(0x6888, MapiPropertyType.Integer);
            ExtendedPropertyDefinition PidTagWlinkCalendarColor = new ExtendedPropertyDefinition(0x6891, MapiPropertyType.Integer);
            ExtendedPropertyDefinition PidTagWlinkGroupName = new ExtendedPropertyDefinition(0x6889, MapiPropertyType.String);
            ExtendedPropertyDefinition PidTagWlinkType = new ExtendedPropertyDefinition(0x684A, MapiPropertyType.Integer);
            ExtendedPropertyDefinition PidTagWlinkFlags = new ExtendedPropertyDefinition(0x6849, MapiPropertyType.Integer);
            ExtendedPropertyDefinition PidTagWlinkSection = new ExtendedPropertyDefinition(0x6842, MapiPropertyType.Integer);

            // Set extra MAPI properties.
            PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
            propSet.Add(PidTagWlinkEntryId);
            propSet.Add(PidTagWlinkStoreEntryId);
            propSet.Add(PidTagWlinkFlags);
            propSet.Add(PidTagWlinkGroupName);
            propSet.Add(PidTagWlinkSaveStamp);
            propSet.Add(PidTagWlinkCalendarColor);
            propSet.Add(PidTagWlinkType);


            // Navigation shortcut: (PidTagWlinkFlags == 0), navigation shortcut folder: (PidTagWlinkFlags == 3)
            // We'll just ignore the odd case of having the flags as "0" indicate equally a navigation shortcut and optimize for the 99.9% use case.
            ItemView myView = new ItemView(1000);
            myView.PropertySet = propSet;
            myView.Traversal = ItemTraversal.Associated;
            // Only links whose flags equal 3 are examined.
            SearchFilter searchFilter = new SearchFilter.IsEqualTo(PidTagWlinkFlags, 3);

            // Find results with the search filter.
            var findResults = rgFavoritesFolders.Folders[0].FindItems(searchFilter, myView);

            // Iterate results
            foreach (var item in findResults.Items)
            {
                try
                {
                    byte[] PidTagWlinkEntryIdResult = null; ;
                    byte[] PidTagWlinkStoreEntryResult = null;
                    string PidTagWlinkGroupNameResult = null;
                    object PidTagWlinkCalenderColorResult = null;
                    // All four properties must exist; the calendar color is required but never
                    // compared.
                    if (item.TryGetProperty(PidTagWlinkEntryId, out PidTagWlinkEntryIdResult) &&
                        item.TryGetProperty(PidTagWlinkStoreEntryId, out PidTagWlinkStoreEntryResult) &&
                        item.TryGetProperty(PidTagWlinkGroupName, out PidTagWlinkGroupNameResult) &&
                        item.TryGetProperty(PidTagWlinkCalendarColor, out PidTagWlinkCalenderColorResult))
                    {
                        // Create string representations for comparison with egde cases and verbose debugging information.
                        string enID = BitConverter.ToString(PidTagWlinkEntryIdResult).Replace("-", "");
                        // BitConverter gives upper-case hex with dashes; without dashes, this is
                        // the form strFolderEntryID and strFolderStoreID are compared in.
                        string storeID = BitConverter.ToString(PidTagWlinkStoreEntryResult).Replace("-", "");

                        // Find the item with the matching folder binary id.
                        if (strFolderEntryID.Equals(enID, StringComparison.OrdinalIgnoreCase))
                        {
                            // Also compare the stored id to also catch the edge case of having multiple Outlook accounts with delegate access to the same Exchange mailbox.
                            if (strFolderStoreID.Equals(storeID, StringComparison.OrdinalIgnoreCase))
                            {
                                _log.Debug("Found matching calendar folder '{0}' in group '{1}' in item {2}.", item.Subject, PidTagWlinkGroupNameResult, item.Id);

                                // The item subject serves as the calendar name.
                                strCalendarName = item.Subject;
                                strGroupName = PidTagWlinkGroupNameResult;
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Exception occured while iterating known user calendar: {0}", ex.Message);
                }
            }

            /*
             * In addition to the above we can check for FlagType == 2 and CalendarColor == 0
             * to detect a matching actual share user calendar WLink section and compare
             * if the EntryID includes (or equals?) the primary SMTP Eddress of the user.
             * in the PidTagWlinkEntryId.
             * 
             * In the rare case of a unlimited subscriptions due to optout from the limitation of 5 calendars a given mailbox
             * the folder entryID will be included in PidTagWlinkAddressBookEID.
             * 
             */

            if (strEMail != "")
            {
                // Fallback pass over the same results. Here the entry id is not required; the DN
                // is cut from the store id as in ResolveAddressBookEntryByABEntryID and must
                // resolve to strEMail, compared ignoring case.
                _log.Debug("Couldn't find matching calendar folder. Trying e-mail address as fallback.");

                // Try again for the second case...
                foreach (var item in findResults.Items)
                {
                    try
                    {
                        byte[] PidTagWlinkStoreEntryResult = null;
                        string PidTagWlinkGroupNameResult = null;
                        object PidTagWlinkCalenderColorResult = null;
                        if (item.TryGetProperty(PidTagWlinkStoreEntryId, out PidTagWlinkStoreEntryResult) &&
                            item.TryGetProperty(PidTagWlinkGroupName, out PidTagWlinkGroupNameResult) &&
                            item.TryGetProperty(PidTagWlinkCalendarColor, out PidTagWlinkCalenderColorResult))
                        {
                            int separatorPos = 0;
                            string mailboxDN = "";
                            // eventually we could also extract using the entry types and stream offset at the beginning?
                            for (int i = PidTagWlinkStoreEntryResult.Length - 2; i != 0; --i)
                            {
                                if (PidTagWlinkStoreEntryResult[i] == 0x00)
                                {
                                    separatorPos = i;
                                    mailboxDN = System.Text.Encoding.ASCII.GetString(PidTagWlinkStoreEntryResult, separatorPos + 1, PidTagWlinkStoreEntryResult.Length - (separatorPos + 2));
                                    i = 1;
                                }
                            }

                            // Only the plain DN is tried here, without the "x500:" retry of
                            // ResolveAddressBookEntryByMailboxDN.
                            NameResolutionCollection res = DefaultExchangeService.ResolveName(mailboxDN, ResolveNameSearchLocation.DirectoryOnly, true);
                            if (res.Count > 0 && res[0].Mailbox.Address != null && strEMail.Equals(res[0].Mailbox.Address, StringComparison.OrdinalIgnoreCase))
                            {
                                strCalendarName = item.Subject;
                                strGroupName = PidTagWlinkGroupNameResult;
                                return true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Exception occured while checking e-mail addresses with known user calendar: {0}", ex.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds _sharedStores over every configured account. Each shared folder link is
        /// resolved to its owner from the store id, or else from the address-book entry id, and
        /// links with no resolved address are skipped. Folders of the same owner seen through the
        /// same account join one SharedStore without duplicate ids. Returns whether any store was
        /// found. Exceptions from FindItems or Item.Bind are not caught and stop the rebuild
        /// partway.
        /// </summary>
        public static bool InitSharedFolders()
        {
            _sharedStores.Clear();
            _log.Debug("fetching shared stores...");
            foreach (var account in _accounts)
            {
                Collection<Item> items = FindSharedFolders(account);

                if (items == null)
                {
                    continue;
                }

                ExchangeService service = GetExchangeService(account.GetHash());
                foreach (Item item in items)
                {
                    // The store id is tried first; the address-book entry id is only a fallback.
                    var resolveResults = ResolveAddressBookEntryByStoreID(service, item);
                    if (resolveResults == null || resolveResults.Count <= 0 || resolveResults[0].Mailbox.Address == null)
                    {
                        resolveResults = EWSService.ResolveAddressBookEntryByABEntryID(service, item);
                    }

                    if (resolveResults == null || resolveResults.Count <= 0 || resolveResults[0].Mailbox.Address == null)
                    {
                        _log.Debug("Couldn't resolve address book entry '{0}'. Skipping shared folder. Consider cleaning up unused old folder share links in Outlook to avoid this message.", item.Subject);
                        continue;
                    }

                    // The key and OwnerEMail use the lower-cased address, while EWSConverter
                    // receives the address as resolved.
                    string eMail = resolveResults[0].Mailbox.Address.ToLower();
                    string itemID = GetSharedFolderEWSID(item.Id, account.GetHash(), resolveResults[0].Mailbox.Address);
                    // Example: owner address "X" seen through account hash "h1" gives
                    // "x§§§jallavik§§§h1", which GetAccountHash turns back into "h1". The same
                    // owner seen through two accounts yields two stores.
                    string hash = eMail + AccountHashStoreIdMarker + account.GetHash();
                    if (_sharedStores.ContainsKey(hash))
                    {
                        SharedStore store = _sharedStores[hash];
                        if (!store.FolderEWSIds.Contains(itemID))
                        {
                            store.FolderEWSIds.Add(itemID);
                        }
                    }
                    else
                    {
                        SharedStore store = new SharedStore();
                        store.OwnerDisplayName = resolveResults[0].Mailbox.Name;
                        store.OwnerEMail = eMail;
                        store.LinkedAccountHash = account.GetHash();
                        store.FolderEWSIds = new List<string>();
                        store.FolderEWSIds.Add(itemID);
                        _sharedStores[hash] = store;
                    }
                }
            }
            _log.Debug("fetched {0} stores in total.", _sharedStores.Count());

            return _sharedStores.Count() > 0;
        }

        /// <summary>
        /// Returns the store ids ordered by owner display name. OrderBy is stable, so ties keep the
        /// dictionary's enumeration order.
        /// </summary>
        public static List<string> GetSharedStoreIds()
        {
            List<KeyValuePair<string, string>> orderAdjuster = new List<KeyValuePair<string, string>>();
            foreach (var kvp in _sharedStores)
            {
                orderAdjuster.Add(new KeyValuePair<string, string>(kvp.Key, kvp.Value.OwnerDisplayName));
            }

            List<KeyValuePair<string, string>> ordered = orderAdjuster.OrderBy(x => x.Value).ToList();
            List<string> ids = new List<string>();

            foreach (var kvp in ordered)
            {
                ids.Add(kvp.Key);
            }

            return ids;
        }

        public static SharedStore GetSharedStore(string sharedStoreId)
        {
            // Returns null for an unknown id instead of throwing.
            if (!_sharedStores.ContainsKey(sharedStoreId))
            {
                return null;
            }
            return _sharedStores[sharedStoreId];
        }

        /// <summary>
        /// Returns the text after the first marker, or the input unchanged when there is none, so
        /// both account hashes and shared store ids are accepted. Example: "x§§§jallavik§§§h1"
        /// gives "h1", and "h1" gives "h1". A null input throws from IndexOf.
        /// </summary>
        public static string GetAccountHash(string storeId)
        {
            int idx = storeId.IndexOf(AccountHashStoreIdMarker);
            if (idx == -1)
            {
                return storeId; // assume it's the account hash already
            }
            return storeId.Substring(idx + AccountHashStoreIdMarker.Length);
        }

        /// <summary>
        /// Returns the text before the marker for a shared store id. A plain hash is looked up as
        /// an account instead, which throws unless exactly one account has that hash.
        /// </summary>
        public static string GetAccountEMail(string storeId)
        {
            int idx = storeId.IndexOf(AccountHashStoreIdMarker);
            if (idx == -1)
            {
                return GetAccount(storeId).Email; // assume it's the account hash already
            }
            return storeId.Substring(0, idx);
        }


        /// <summary>
        /// Queues an administrative account for ProcessAdministrativeAccounts unless an account or
        /// queued entry has the same email, compared exactly rather than by hash. The queued tuple
        /// has Unknown login mode, no flags and no alternative URLs. Its credentials are null with
        /// useDefaultCredentials and an empty NetworkCredential otherwise. A malformed url throws
        /// from the Uri constructor.
        /// </summary>
        public void CheckAdministrativeAccount(string mailbox, string url, bool useDefaultCredentials, ExchangeVersion version)
        {
            _log.Info("Found administrative account {0}, url: {1}, useWindowsLogin: {2}...", mailbox, url, useDefaultCredentials);
            if (_accounts.Any(x => x.Email == mailbox) || _lateAccountsToProcess.Any(x => x.Email == mailbox))
            {
                _log.Info("...did already exist.({0})", mailbox);
                return;
            }

            var tmpAcc = new AccountTuple(mailbox, new Uri(url), useDefaultCredentials ? null : new NetworkCredential(), version, AccountTuple.eAccountLoginMode.Unknown, 0, null);

            _lateAccountsToProcess.Add(tmpAcc);
            _log.Info("...waiting to be processed...");
        }

        /// <summary>
        /// Turns queued administrative accounts into live accounts. A placeholder email is replaced
        /// by the current user's address, and emails that are already configured are skipped. Each
        /// new account is saved and gets a service; if no default exists yet, it becomes the
        /// default and is persisted as such. The queue is not emptied, so a later call walks the
        /// same entries again and skips those now present.
        /// </summary>
        [Obsolete]
        public void ProcessAdministrativeAccounts()
        {
            if (_lateAccountsToProcess.Count == 0)
            {
                return;
            }
            string error = null;
            foreach (var acc in _lateAccountsToProcess)
            {
                if (acc.Email == Statics.StringToReplaceWithEmail)
                {
                    _log.Info("...processing {0}", acc.Email);
                    // acc.Email is assigned before the error check, so a failed lookup leaves the
                    // queued entry with whatever value it returned.
                    acc.Email = PCObjectModel.GetCurrentUserEmail(out error);
                    if(error != null)
                    {
                        _log.Fatal("Error {0} while trying to get UserEmail", error);
                        continue;
                    }
                }

                if (_accounts.Any(x => x.Email == acc.Email))
                {
                    _log.Info("...did already exist.({0})", acc.Email);
                    continue;
                }

                EWSAccountControllerImpl.SaveAccount(acc);
                // Keyed by the email rather than GetHash as in InitServices, so GetExchangeService
                // finds this service only when given the email.
                _exchangeServices[acc.Email] = CreateExchangeService(acc);
                _accounts.Add(acc);
                if (string.IsNullOrEmpty(_defaultMailbox))
                {
                    _log.Info("Set {0} as default.", acc.Email);
                    // The default is stored as the email, matching the key of the service added
                    // above.
                    _defaultMailbox = acc.Email;
                    EWSAccountControllerImpl.DefaultAccount = _defaultMailbox;
                }
            }
        }
    }
}
