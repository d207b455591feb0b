/*
 * Keeps the Exchange Web Services accounts a user configured. On disk each AccountTuple is
 * identified by an MD5 hash of its e-mail and EWS host, and in memory by a fresh GUID. The
 * COM-visible controller fills a list of temporary accounts, either by testing a login in
 * TestAccount or by reading the registry or Outlook in GetAccounts, and hands their GUIDs to the
 * caller as parallel arrays. SaveAccounts takes GUIDs back, so it only finds accounts that an
 * earlier call on the same instance put in the list. Settings live in one registry subkey per
 * hash, and passwords live in the Windows credential store under a prefix plus the same hash.
 */
using Jallavik.Client.DatabaseAddinCommons;
using Jallavik.Client.EWSConnector;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Jallavik.Settings.EWSConnector
{
    class SharedStore
    {
        public string OwnerDisplayName;
        public string OwnerEMail;
        public string LinkedAccountHash;
        public List<string> FolderEWSIds;
    }
    class AccountTuple
    {
        /// <summary>
        /// The numeric values are what SaveAccount writes to, and Internal_GetAccounts reads from,
        /// the UseWindowsLogin registry value.
        /// </summary>
        internal enum eAccountLoginMode
        {
            Unknown = 0,
            WindowsLogin = 1,
            UsernamePassword = 2,
            OAuth2 = 3,
        }

        /// <summary>
        /// Flag bits: Autoconfigure marks an account taken from Outlook whose settings still have to be detected.
        /// </summary>
        internal static class account_flags
        {
            public const int Autoconfigure = 2;
        }

        public string Email;
        public Uri EwsUri;
        /// <summary>
        /// Extra endpoint strings; GetAllURIs puts them before EwsUri.
        /// </summary>
        public string[] AlternativeEwsUris;
        public NetworkCredential Credentials;
        public ExchangeVersion Version;
        public eAccountLoginMode LoginMode;
        /// <summary>
        /// Bit field: 2 is Autoconfigure, and AccountTuplesToBstrArrays passes bit 4 through to the
        /// caller.
        /// </summary>
        public int Flags;
        /// <summary>
        /// Set only for OAuth2 accounts here, either from the signed-in username in TestAccount or
        /// from the LoginHint registry value.
        /// </summary>
        public string LoginHint;

        /// <summary>
        /// New for every instance and not part of equality or the hash, so the same account read
        /// twice gets different IDs; callers use it only to refer back to entries of
        /// _temporaryAccounts.
        /// </summary>
        public readonly Guid guid;


        /// <summary>
        /// Set by Internal_GetAccounts when an "override" registry subkey exists (cleared by every
        /// such read and when SaveAccounts deletes the subkeys), and applied to every AccountTuple
        /// built meanwhile, including accounts created in TestAccount.
        /// </summary>
        public static AccountTuple _overrideTuple = null;
        /// <summary>
        /// Each field prefers the override when it carries a value. Email and EwsUri are both taken
        /// from it only when its Email is non-empty, Version unless it is Exchange2007_SP1,
        /// LoginMode unless Unknown, Flags unless 0, and AlternativeEwsUris whenever non-null;
        /// Credentials are never overridden. Example: an override with Flags 4 and Version
        /// Exchange2007_SP1 turns Version Exchange2013, Flags 2 into Exchange2013, Flags 4.
        /// </summary>
        public AccountTuple(string Email, Uri EwsUri, NetworkCredential Credentials, ExchangeVersion Version, eAccountLoginMode LoginMode, int Flags = 0, IEnumerable<string> AlternativeEwsUris =  null)
        {
            this.Email = !string.IsNullOrEmpty(_overrideTuple?.Email) ? _overrideTuple?.Email : Email;
            this.EwsUri = !string.IsNullOrEmpty(_overrideTuple?.Email) ? _overrideTuple?.EwsUri : EwsUri;
            this.Credentials = Credentials;
            this.Version = _overrideTuple != null && _overrideTuple.Version != ExchangeVersion.Exchange2007_SP1 ? _overrideTuple.Version : Version;
            this.LoginMode = _overrideTuple != null && _overrideTuple.LoginMode != eAccountLoginMode.Unknown ? _overrideTuple.LoginMode : LoginMode;
            this.Flags = _overrideTuple != null && _overrideTuple.Flags != 0 ? _overrideTuple.Flags : Flags;

            this.AlternativeEwsUris = AlternativeEwsUris?.ToArray();
            if (_overrideTuple?.AlternativeEwsUris != null)
            {
                this.AlternativeEwsUris = _overrideTuple.AlternativeEwsUris;
            }

            guid = Guid.NewGuid();
        }


        #region GetHash
        internal static string GetHashForAccount(AccountTuple tuple)
        {
            return GetHashForAccount(tuple.Email, tuple.EwsUri);
        }

        internal static string GetHashForAccount(string email, Uri uri)
        {
            return GetHashForAccount(email, uri.Host);
        }

        /// <summary>
        /// Lower-cases the e-mail and keeps only the URI host, so scheme, port and path do not
        /// change the key. Example: e-mail "Ab" with a URI on host "h" hashes the UTF-8 bytes of
        /// "ab h". The Base64 of the 16-byte digest names the registry subkey and suffixes the
        /// credential-store target.
        /// </summary>
        private static string GetHashForAccount(string email, string hostname)
        {
            string s = email.ToLower() + " " + hostname;
            MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();

            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(s);
            return Convert.ToBase64String(md.ComputeHash(buffer));
        }

        public string GetHash()
        {
            return GetHashForAccount(this);
        }
        #endregion

        #region Equality
        /// <summary>
        /// Built from the hash, which lower-cases the e-mail and keeps only the host, so tuples
        /// equal under == also hash alike; the GUID plays no part.
        /// </summary>
        public override int GetHashCode()
        {
            return this.GetHash().GetHashCode();
        }

        /// <summary>
        /// The reference check comes first, so two nulls are equal. Otherwise the e-mails must
        /// match ignoring case and EwsUri must match under Uri equality. Equals uses the same rule,
        /// which List.Contains and Remove in AddAccountToTemp depend on.
        /// </summary>
        public static bool operator ==(AccountTuple t1, AccountTuple t2)
        {
            if ((object)t1 == (object)t2)
            {
                return true;
            }
            if ((object)t1 == null || (object)t2 == null)
            {
                return false;
            }
            return (string.Equals(t1.Email, t2.Email, StringComparison.CurrentCultureIgnoreCase) && t1.EwsUri == t2.EwsUri);
        }

        public static bool operator !=(AccountTuple t1, AccountTuple t2)
        {
            return !(t1 == t2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            AccountTuple tuple = obj as AccountTuple;
            if ((object)tuple == null)
            {
                return false;
            }
            return (string.Equals(Email, tuple.Email, StringComparison.CurrentCultureIgnoreCase) && EwsUri == tuple.EwsUri);
        }
        #endregion

        /// <summary>
        /// Alternatives come first and the primary comes last: ["a", "b"] gives ["a", "b", EwsUri].
        /// </summary>
        public string[] GetAllURIs()
        {
            if (AlternativeEwsUris == null)
            {
                return new string[] { EwsUri.ToString() };
            }
            return AlternativeEwsUris.Concat(new[] { EwsUri.ToString() }).ToArray();
        }
    }



    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.GuidAttribute("605833F2-6428-49D9-9583-BA7620848FA7")]
    public class EWSAccountControllerImpl : EOConnector.IEWSAccountController
    {
        /// <summary>
        /// Accounts the caller refers to by GUID; GetAccounts replaces or extends them, TestAccount
        /// appends, and SaveAccounts searches them.
        /// </summary>
        internal List<AccountTuple> _temporaryAccounts = new List<AccountTuple>();

        /// <summary>
        /// Ends with a backslash so SaveAccount can append an account hash to form the subkey path.
        /// </summary>
        public static string RegBaseKey
        {
            get
            {
                return System.IO.Path.Combine(Statics.BaseRegistryKey, @"EWS Profiles\");
            }
        }

        /// <summary>
        /// Tries three ways in order and stops at the first that binds the mailbox root: OAuth2 on
        /// the fixed Office 365 URL when eOffice365 is set, default Windows credentials unless
        /// eForceEnterPassword is set, then a username and password prompt. bstrArrayOemStrings
        /// needs at least three texts: prompt caption, prompt message and login-failed message. A
        /// URL given in pbstrUrl skips autodiscovery. On success pbstrUrl gets the URL used and
        /// pbstrID the new account's GUID, which SaveAccounts later matches.
        /// </summary>
        public void TestAccount(string bstrEmail, int hwnd, EOConnector.ENUM_TESTACCOUNTFLAGS flags, string[] bstrArrayOemStrings, ref string pbstrUrl, ref string pbstrID)
        {
            if (!Jallavik.Client.EWSConnector.Settings.EWSNoTLS12)
            {
                // If switching to TLS 1.2 fails, the error is ignored and the current protocol
                // setting stays.
                try
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                }
            }
            ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
            service.UseDefaultCredentials = true;
            string promptCaption = bstrArrayOemStrings[0];
            string promptMessage = bstrArrayOemStrings[1];
            string loginFailedMessage = bstrArrayOemStrings[2];
            if (!string.IsNullOrEmpty(pbstrUrl))
            {
                service.Url = new Uri(pbstrUrl);
            }
            if(flags.HasFlag(EOConnector.ENUM_TESTACCOUNTFLAGS.eOffice365))
            {
                service.UseDefaultCredentials = false;
                service.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
                AccountTuple temp = new AccountTuple(bstrEmail, service.Url, null, ExchangeVersion.Exchange2013,AccountTuple.eAccountLoginMode.OAuth2);
                // Blocks on the asynchronous sign-in; a null result (error or user cancel) is
                // reported as E_ABORT.
                var result = EWSService.AskCredsOAuthAsync(temp, true).Result;
                if(result == null)
                {
                    throw new System.Runtime.InteropServices.COMException("OAuth2 error/User cancel", unchecked((int)0x80004004));
                }
                service.Credentials = new OAuthCredentials(result.AccessToken);
                temp.LoginHint = result.Account.Username;
                // Binding the root folder is the actual access test; the account is recorded only
                // if it returns, and any exception reaches the caller.
                Folder.Bind(service, WellKnownFolderName.Root);
                AddAccountToTemp(temp);
                pbstrUrl = service.Url.ToString();
                pbstrID = temp.guid.ToString();
                return;
            }
            if (!flags.HasFlag(EOConnector.ENUM_TESTACCOUNTFLAGS.eForceEnterPassword))
            {
                try
                {
                    // Autodiscovery runs only when no URL was supplied.
                    if (service.Url == null || string.IsNullOrEmpty(service.Url.ToString()))
                    {
                        service.AutodiscoverUrl(bstrEmail, EWSService.RedirectionUrlValidationCallback);
                    }
                    Folder.Bind(service, WellKnownFolderName.Root);
                    AccountTuple a = new AccountTuple(bstrEmail, service.Url, null, TryParseVersion(service.ServerInfo), AccountTuple.eAccountLoginMode.WindowsLogin);
                    AddAccountToTemp(a);
                    pbstrUrl = service.Url.ToString();
                    pbstrID = a.guid.ToString();
                    return;
                }
                catch (Exception ex)
                {
                    // EWS errors fall through to the password prompt, and a URL found by
                    // autodiscovery stays on the service for that attempt; any other exception
                    // propagates.
                    if (ex is Microsoft.Exchange.WebServices.Data.ServiceLocalException || ex is Microsoft.Exchange.WebServices.Data.ServiceRemoteException)
                    {
                        //try again below
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            // The prompt is parented to the caller's window handle; a null result means the user
            // cancelled and is reported as E_ABORT.
            NetworkCredential cred = WinAPICredentialManager.GetCredentialsFromUserVista(promptCaption, promptMessage, bstrEmail, new IntPtr(hwnd));
            if (cred == null)
            {
                throw new System.Runtime.InteropServices.COMException("User canceled", unchecked((int)0x80004004));
            }
            service.UseDefaultCredentials = false;
            service.Credentials = cred;

            try
            {
                // Only a null URL triggers autodiscovery; a URL supplied or discovered earlier is
                // reused.
                if (service.Url == null)
                {
                    service.AutodiscoverUrl(bstrEmail, EWSService.RedirectionUrlValidationCallback);
                }
                Folder.Bind(service, WellKnownFolderName.Root);
                AccountTuple a = new AccountTuple(bstrEmail, service.Url, cred, TryParseVersion(service.ServerInfo), AccountTuple.eAccountLoginMode.UsernamePassword);
                AddAccountToTemp(a);
                pbstrUrl = service.Url.ToString();
                pbstrID = a.guid.ToString();
            }
            catch (Exception ex)
            {
                // EWS errors become E_FAIL with the caller's login-failed text; other exceptions
                // pass through unchanged.
                if (ex is Microsoft.Exchange.WebServices.Data.ServiceLocalException || ex is Microsoft.Exchange.WebServices.Data.ServiceRemoteException)
                {
                    throw new System.Runtime.InteropServices.COMException(loginFailedMessage, unchecked((int)0x80004005));
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// Fills four arrays in the order of accounts. In each entry's flags, bit 1 marks the
        /// default: the account whose hash equals DefaultAccount, or else the first one. Bit 2 is
        /// set for every entry when lUseInterop is 1 and for accounts with Autoconfigure, and bit 4
        /// copies bit 4 of the account's Flags. Example: a non-default account with Flags 6 and
        /// lUseInterop 0 gets 2 | 4 = 6. Empty input gives four empty arrays.
        /// </summary>
        private void AccountTuplesToBstrArrays(IEnumerable<AccountTuple> accounts, out string[] bstrArrayIDs, out string[] bstrArrayAccounts, out string[] bstrArrayUrls, out int[] lArrayAccountFlags, int lUseInterop)
        {
            AccountTuple dfAcc = accounts.FirstOrDefault(x => x.GetHash() == DefaultAccount);
            if (dfAcc == null && accounts.Count() > 0)
            {
                dfAcc = accounts.First();
            }

            bstrArrayIDs = new string[accounts.Count()];
            bstrArrayAccounts = new string[accounts.Count()];
            bstrArrayUrls = new string[accounts.Count()];
            lArrayAccountFlags = new int[accounts.Count()];

            int i = 0;
            foreach (AccountTuple a in accounts)
            {
                bstrArrayIDs[i] = a.guid.ToString();
                bstrArrayAccounts[i] = a.Email;
                bstrArrayUrls[i] = a.EwsUri.ToString();

                int f = 0;
                if (dfAcc != null && a.guid == dfAcc.guid)
                {
                    f |= 1;
                }
                if (lUseInterop == 1)
                {
                    f |= 2;
                }
                if ((a.Flags & AccountTuple.account_flags.Autoconfigure) > 0)
                {
                    f |= 2;
                }
                if ((a.Flags & 4) > 0)
                {
                    f |= 4;
                }
                lArrayAccountFlags[i] = f;
                ++i;
            }
        }

        /// <summary>
        /// With lUseInterop 1 the result lists only Outlook's accounts. When there are any, they
        /// replace the Autoconfigure-flagged temporaries, and other temporaries stay available to
        /// SaveAccounts. Otherwise the temporaries are reset to the registry contents, which drops
        /// tested accounts that were never saved.
        /// </summary>
        public void GetAccounts(out string[] bstrArrayIDs, out string[] bstrArrayAccounts, out string[] bstrArrayUrls, out int[] lArrayAccountFlags, int lUseInterop)
        {
            List<AccountTuple> accounts = null;
            if (lUseInterop == 1)
            {
                accounts = Jallavik.Client.EWSConnector.Controller.OutlookController.GetAccountsFromOutlook();
                if(accounts != null && accounts.Count>0)
                {
                    this._temporaryAccounts.RemoveAll(x => (x.Flags & AccountTuple.account_flags.Autoconfigure) > 0);
                    this._temporaryAccounts.AddRange(accounts);
                }
                // GetAccountsFromOutlook answers an empty list, never null, when Outlook has none.
                AccountTuplesToBstrArrays(accounts, out bstrArrayIDs, out bstrArrayAccounts, out bstrArrayUrls, out lArrayAccountFlags, 1);
                return;
            }
            _temporaryAccounts.Clear();
            _temporaryAccounts.AddRange(Internal_GetAccounts());
            AccountTuplesToBstrArrays(_temporaryAccounts, out bstrArrayIDs, out bstrArrayAccounts, out bstrArrayUrls, out lArrayAccountFlags, 0);
        }

        /// <summary>
        /// Replaces the whole stored set. Every subkey, including override, is deleted first, and
        /// only listed GUIDs found in _temporaryAccounts are written back. DefaultAccount is a
        /// value on the base key, so it survives the deletion and keeps its old hash unless an
        /// entry with flag bit 1 replaces it.
        /// </summary>
        public void SaveAccounts(string[] bstrArrayIDs, int[] lArrayAccountFlags)
        {
            var rkSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey, true);
            if (rkSub == null)
            {
                rkSub = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegBaseKey, Microsoft.Win32.RegistryKeyPermissionCheck.Default);
            }
            if (rkSub != null)
            {
                using (rkSub)
                {
                    foreach (string sname in rkSub.GetSubKeyNames())
                    {
                        rkSub.DeleteSubKey(sname);
                    }
                }
                AccountTuple._overrideTuple = null;
            }
            else
            {
                throw new Exception("Could not write to registry");
            }
            // A null or empty ID list leaves the registry with no accounts at all.
            if (bstrArrayIDs == null)
            {
                return;
            }
            if (bstrArrayIDs.Length == 0)
            {
                return;
            }
            if (bstrArrayIDs.Length != lArrayAccountFlags.Length)
            {
                throw new ArgumentException("length");
            }
            for (int i = 0; i < bstrArrayIDs.Length; ++i)
            {
                // IDs not found among the temporaries are skipped.
                AccountTuple t = _temporaryAccounts.Find(x => (x.guid.ToString() == bstrArrayIDs[i]));
                if (t != null)
                {
                    if ((lArrayAccountFlags[i] & 1) > 0)
                    {
                        DefaultAccount = t.GetHash();
                    }
                    if(t.LoginMode == AccountTuple.eAccountLoginMode.OAuth2)
                    {
                        t.Flags &= ~AccountTuple.account_flags.Autoconfigure;//remove flag for interoped accounts - we dont save interop accounts
                    }
                    SaveAccount(t);
                }
            }
        }

        /// <summary>
        /// Returns 1 unless the integration setting is false.
        /// </summary>
        public int IsOutlookInteropAllowed()
        {
            if (Jallavik.Client.EWSConnector.Settings.IsEWSOutlookAccountIntegrationEnabled != false)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Holds the default account's hash, not its GUID, so it stays valid across reads. The
        /// getter returns null when the key or value is missing, and the setter creates the base
        /// key if needed.
        /// </summary>
        public static string DefaultAccount
        {
            get
            {
                using var rkSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey, false);
                return rkSub?.GetValue("DefaultAccount") as string;
            }
            set
            {
                var rkSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey, true);
                if (rkSub == null)
                {
                    rkSub = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegBaseKey);
                }
                using (rkSub)
                {
                    rkSub.SetValue("DefaultAccount", value);
                }
            }
        }

        /// <summary>
        /// Clears the override first, so the override tuple itself is built from raw registry
        /// values. It then sets the override before any account subkey is read, so every account
        /// built afterwards carries it. The (int) casts need DWORD values. Any exception ends the
        /// read and reaches the caller without a partial list.
        /// </summary>
        internal static List<AccountTuple> Internal_GetAccounts()
        {
            AccountTuple._overrideTuple = null;
            using (var rkSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey, false))
            {
                if (rkSub == null)
                {
                    return new List<AccountTuple>();
                }
                List<AccountTuple> accounts = new List<AccountTuple>();
                try
                {
                    if (rkSub.GetSubKeyNames().Contains("override"))
                    {
                        using (var orSub = rkSub.OpenSubKey("override"))
                        {
                            var o_email = orSub.GetValue("EMail", "") as string;
                            var o_url = orSub.GetValue("Url", null) is string ? new Uri((orSub.GetValue("Url", null) as string)) : null;
                            // Missing (-1) maps to Unknown, meaning no override; 1 maps to
                            // WindowsLogin, and any other number maps to UsernamePassword, so an
                            // override of 3 yields UsernamePassword, not OAuth2.
                            var o_type = (AccountTuple.eAccountLoginMode)((int)orSub.GetValue("UseWindowsLogin", -1) == -1 ? 0 : (int)orSub.GetValue("UseWindowsLogin", -1) == 1 ? 1 : 2);
                            var o_version = (ExchangeVersion)(orSub.GetValue("Version", 0));
                            var o_flags = (int)orSub.GetValue("Flags", 0);
                            string[] o_alturis = null;
                            var o_alturistring = orSub.GetValue("AlternativeURIs", null) as string;
                            if (!string.IsNullOrEmpty(o_alturistring))
                            {
                                // Stored as one string joined with '§', as SaveAccount writes it.
                                o_alturis = o_alturistring.Split(new[] { '§' });
                            }

                            AccountTuple._overrideTuple = new AccountTuple(o_email, o_url, null, o_version, o_type, o_flags, o_alturis);
                        }
                    }
                    foreach (string s in rkSub.GetSubKeyNames())
                    {
                        if (s == "override")
                        {
                            continue;
                        }
                        using (var accSub = rkSub.OpenSubKey(s))
                        {
                            string email = accSub.GetValue("EMail", null) as string;
                            // A subkey without EMail or UseWindowsLogin aborts the whole read.
                            if (email == null)
                            {
                                throw new Exception("Could not read email");
                            }
                            Uri url = new Uri((accSub.GetValue("Url", null) as string));
                            if (url == null)
                            {
                                throw new Exception("Could not read Url");
                            }
                            int loginMode = (int)accSub.GetValue("UseWindowsLogin", -1);
                            if (loginMode == -1)
                            {
                                throw new Exception("Could not read UseWindowsLogin");
                            }
                            string[] alturis = null;
                            string altstring = accSub.GetValue("AlternativeURIs", null) as string;
                            if (!string.IsNullOrEmpty(altstring))
                            {
                                alturis = altstring.Split(new[] { '§' });
                            }

                            ExchangeVersion ver = (ExchangeVersion)accSub.GetValue("Version", 0);

                            int flags = (int)accSub.GetValue("Flags", 0);

                            // Modes 1 and 3 need no password; every other number, including 0,
                            // loads as UsernamePassword.
                            if (loginMode == (int)AccountTuple.eAccountLoginMode.WindowsLogin)
                            {
                                accounts.Add(new AccountTuple(email, url, null, ver, AccountTuple.eAccountLoginMode.WindowsLogin, flags, alturis));
                            }
                            else if(loginMode == (int)AccountTuple.eAccountLoginMode.OAuth2)
                            {
                                var acc = new AccountTuple(email, url, null, ver, AccountTuple.eAccountLoginMode.OAuth2, flags, alturis);
                                acc.LoginHint = accSub.GetValue("LoginHint", null) as string;
                                accounts.Add(acc);
                            }
                            else
                            {
                                // Looks up the password under the same hash SaveAccount used;
                                // without one, the account still loads with the e-mail as user
                                // name and an empty password.
                                NetworkCredential cred = WinAPICredentialManager.GetCredentialsFromStore(Statics.CredStoreTargetPrefix + AccountTuple.GetHashForAccount(email, url));
                                if (cred == null)
                                {
                                    cred = new NetworkCredential(email, "");
                                }
                                accounts.Add(new AccountTuple(email, url, cred, ver, AccountTuple.eAccountLoginMode.UsernamePassword, flags, alturis));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                return accounts;
            }
        }

        internal static string Internal_GetDefault()
        {
            using var rkSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey, false);
            return rkSub?.GetValue("DefaultAccount") as string;
        }

        /// <summary>
        /// Contains and Remove use Equals, so retesting a listed account (same e-mail ignoring
        /// case, same URI) replaces the old entry and its GUID.
        /// </summary>
        void AddAccountToTemp(AccountTuple acc)
        {
            if (_temporaryAccounts == null)
            {
                return;
            }
            if (_temporaryAccounts.Contains(acc))
            {
                _temporaryAccounts.Remove(acc);
            }
            _temporaryAccounts.Add(acc);
        }

        /// <summary>
        /// Writes to the subkey named by the hash, creating it if needed. The Uri is stored in
        /// string form, missing alternatives are stored as an empty string (read back as none), and
        /// LoginHint is written only when non-empty. Without Credentials, any password stored under
        /// this hash is deleted, so Windows or OAuth2 accounts keep none.
        /// </summary>
        internal static void SaveAccount(AccountTuple acc)
        {
            string sHash = acc.GetHash();
            var accSub = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegBaseKey + sHash, true);
            if (accSub == null)
            {
                accSub = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegBaseKey + sHash);
            }
            using (accSub)
            {
                accSub.SetValue("EMail", acc.Email);
                accSub.SetValue("Url", acc.EwsUri);
                accSub.SetValue("UseWindowsLogin", (int)acc.LoginMode);
                accSub.SetValue("Version", (int)acc.Version);
                accSub.SetValue("Flags", acc.Flags);
                accSub.SetValue("AlternativeURIs", acc.AlternativeEwsUris==null ? "" : String.Join("§",acc.AlternativeEwsUris));
                if(!string.IsNullOrEmpty(acc.LoginHint))
                {
                    accSub.SetValue("LoginHint", acc.LoginHint);
                }
            }
            if (acc.Credentials != null)
            {
                WinAPICredentialManager.SaveCredentialsToStore(acc.Credentials, Statics.CredStoreTargetPrefix + sHash);
            }
            else
            {
                WinAPICredentialManager.DeleteCredentialsFromStore(Statics.CredStoreTargetPrefix + sHash);
            }
        }

        /// <summary>
        /// First tries the server's version string as an ExchangeVersion name; otherwise 14.1 or
        /// later maps to Exchange2010_SP1 and anything older to Exchange2007_SP1. Example: 15.0
        /// with an unmatched string gives Exchange2010_SP1, and 14.0 gives Exchange2007_SP1. Any
        /// exception, such as null server info, also yields Exchange2007_SP1.
        /// </summary>
        internal static ExchangeVersion TryParseVersion(ExchangeServerInfo info)
        {
            try
            {
                if (Enum.TryParse(info.VersionString, out ExchangeVersion ver))
                {
                    return ver;
                }
                else if (info.MajorVersion > 14 || (info.MajorVersion == 14 && info.MinorVersion >= 1))
                {
                    return ExchangeVersion.Exchange2010_SP1;
                }
                return ExchangeVersion.Exchange2007_SP1;
            }
            catch (Exception)
            {
                return ExchangeVersion.Exchange2007_SP1;
            }

        }

    }

}
