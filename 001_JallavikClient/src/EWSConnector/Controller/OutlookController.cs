/*
 * Connects the client to a locally running Outlook through COM interop: it discovers Exchange
 * accounts from Outlook's profile and opens Outlook windows for mails, journal entries, tasks,
 * contacts, appointments and calendars. Most instance methods first get the Outlook Application
 * through GetApplication, which attaches to a running Outlook or starts one, and they return or
 * throw when none is available. Some of them also show a tray balloon through
 * ThrowOutlookInteropSystemError before returning. Identifiers arrive either as Outlook entry ids
 * or as EWS ids, and EWSConverter translates between the two, with mailbox data taken from
 * EWSService. The only state the class holds is the static logger.
 */
using ECtiClientLib;
using ECtiClientDatabaseLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Concurrent;
using System.Xml.Linq;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using Jallavik.Client.DatabaseAddinCommons;
using Microsoft.Office.Interop.Outlook;
using Jallavik.Settings.EWSConnector;
using Microsoft.Win32;
using static Jallavik.Client.DatabaseAddinCommons.NativeMethods;
using Exception = System.Exception;

namespace Jallavik.Client.EWSConnector.Controller
{
    /// <summary>
    /// Implements IOfficeController with Outlook interop; it has no instance fields, so every
    /// instance behaves the same.
    /// </summary>
    class OutlookController : IOfficeController
    {
        #region static

        /// <summary>
        /// Used by both the static account discovery and the instance methods.
        /// </summary>
        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        [HandleProcessCorruptedStateExceptions] // Also catch corrupted exceptions.
        public static List<AccountTuple> GetAccountsFromOutlook()
        {
            List <AccountTuple> foundAccounts = new List<AccountTuple>();
            
            _log.Trace("Trying to read Outlook configuration.");
            // No argument is passed, so GetApplicationStatic may start Outlook when none is
            // running; null means that both attaching and starting failed.
            Microsoft.Office.Interop.Outlook.Application app = GetApplicationStatic();
            if(null == app)
            {
                _log.Trace("could not find Outlook");
                return new List<AccountTuple>();
            }
            // An empty default profile name ends discovery before app.Session is read, and an
            // empty list is returned.
            if(string.IsNullOrEmpty(app.DefaultProfileName))
            {
                _log.Trace("DefaultProfileName nullOrEmpty, aborting.");
                return new List<AccountTuple>();
            }
            Microsoft.Office.Interop.Outlook.Accounts outlookSessionAccounts = app.Session.Accounts;

            // Every element in the autodiscover response is looked up in this XML namespace. XName
            // compares namespace and local name together, so a lookup without the namespace would
            // find nothing.
            const string autoDiscoverNS = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

            // When set, this value replaces every EWS URL found below. All SSL protocols then
            // carry the same URL, and the duplicate removal leaves a single entry, which takes the
            // one-URL branch.
            string forcedServerUri = Settings.EWSForceServerURI;

            foreach (Microsoft.Office.Interop.Outlook.Account outAccount in outlookSessionAccounts)
            {
                // Only Exchange accounts go on; every other account type is logged and skipped.
                if (outAccount.AccountType == OlAccountType.olExchange)
                {
                    _log.Debug("Found account: {0}", outAccount.DisplayName);
                }
                else
                {
                    _log.Debug("Skipping account: {0}, type was: {1}",outAccount.DisplayName, Enum.GetName(typeof(Microsoft.Office.Interop.Outlook.OlAccountType),outAccount.AccountType));
                    continue;
                }

                string autoDiscoverXml = null;
                // Reading AutoDiscoverXml can throw; such an account is skipped, and the loop
                // continues with the remaining accounts.
                try
                {
                    autoDiscoverXml = outAccount.AutoDiscoverXml;
                }
                catch
                {
                    _log.Warn("Caught autoDiscoverXml exception. If you use Outlook 2007 this is expected. Please add account manually.");
                    continue;//as we can't continue in this case anyways go to the next account.
                }
                
                // With no autodiscover data, the account is probed directly through TestAccount,
                // which receives urlOutlook by reference. A non-empty URL afterwards adds a tuple
                // with Exchange2010 as version and 6 as flags.
                if(string.IsNullOrEmpty(autoDiscoverXml))
                {
                    _log.Debug("AutoDiscoverXml was null.");
                    // fallback to find out if basic authentication is possible
                    EWSAccountControllerImpl accountController = new EWSAccountControllerImpl();

                    string[] oemStrings = { "ProCall", "Enter your credentials", "Login failed." };
                    string urlOutlook = null;
                    string email = null;
                    string dummy;
                    
                    try 
                    {
                        // If SmtpAddress throws, the display name stands in as the address, so
                        // both the probe and the resulting tuple use that name.
                        email = outAccount.SmtpAddress;
                    }
                    catch(Exception ex)
                    {
                        _log.Warn("Exception while reading smtp address: {0}",ex.Message);
                        _log.Warn("Using displayname: {0} as email.", outAccount.DisplayName);
                        email = outAccount.DisplayName;
                    }
                    //try with outlook provided data might work with email/password
                   _log.Debug("Trying TestAccount");
                    dummy = ""; //unused ignore
                    // An exception here skips this account and keeps the accounts collected so far.
                    try
                    {
                        accountController.TestAccount(email, 0, EOConnector.ENUM_TESTACCOUNTFLAGS.eNone, oemStrings, ref urlOutlook, ref dummy);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("TestAccount failed for {0}: {1}", email, ex.Message);
                        continue;
                    }
                    _log.Debug("URL: {0}", urlOutlook);
                    // An empty URL after a successful probe adds nothing. The continue below ends
                    // handling of this account either way, so the XML path further down is never
                    // reached for it.
                    if (!string.IsNullOrEmpty(urlOutlook))
                    {
                        AccountTuple accountToAdd = new AccountTuple(email, new Uri(urlOutlook), null, Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010,
                            AccountTuple.eAccountLoginMode.Unknown, 6);
                        foundAccounts.Add(accountToAdd);
                    }
                    continue;
                }

                XDocument xmlDoc = null;
                try
                {
                    // A malformed document raises XmlException, which is logged, and the account
                    // is skipped.
                    xmlDoc = XDocument.Parse(autoDiscoverXml);
                }
                catch(XmlException ex)
                {
                    _log.Error(ex.Message);
                    continue;
                }

                if (null == xmlDoc)
                {
                    _log.Warn("AutoDiscoverXml null");
                    continue;
                }

                //visit Account-Element below the Response-Element
                XElement xmlAccount;
                try
                {
                    // The chained Element calls throw when Response is missing, and that is caught
                    // here. A missing Account under an existing Response yields null instead,
                    // which is checked next.
                    xmlAccount = xmlDoc.Root.Element(XName.Get("Response", autoDiscoverNS)).Element(XName.Get("Account", autoDiscoverNS));
                }
                catch(Exception)
                {
                    _log.Warn("response null");
                    continue;
                }
                if (null == xmlAccount)
                {
                    _log.Warn("xmlAccount null");
                    continue;
                }

                //aquire email address
                string autoDiscoverEmail = null;
                try
                {
                    // The chain throws when any element is missing. The empty catch leaves autoDiscoverEmail
                    // null, and the fallback below handles it.
                    autoDiscoverEmail = xmlDoc.Root.Element(XName.Get("Response", autoDiscoverNS)).Element(XName.Get("User", autoDiscoverNS)).Element(XName.Get("AutoDiscoverSMTPAddress", autoDiscoverNS)).Value;
                }
                catch (Exception)
                { }
                // An empty AutoDiscoverSMTPAddress element counts as missing too and takes the
                // same fallback.
                if (string.IsNullOrEmpty(autoDiscoverEmail))
                {
                    _log.Warn("could not read email, fallback to Account.SmtpAddress. This will trigger user confirmation dialogues in some cases.");
                    autoDiscoverEmail = outAccount.SmtpAddress;
                }
                // Candidate EWS URLs in priority order: index 0 becomes the account's primary URL,
                // and the rest become backups below.
                List<string> potentialUrls = new List<string>();
                //aquire the ewsUrl
                foreach (XElement protocolXml in xmlAccount.Descendants(XName.Get("Protocol", autoDiscoverNS)))
                {
                    // Protocols whose SSL element is missing or not exactly "On" are ignored, as
                    // are protocols without a non-empty EwsUrl.
                    if (protocolXml.Element(XName.Get("SSL", autoDiscoverNS)) != null && protocolXml.Element(XName.Get("SSL", autoDiscoverNS)).Value == "On") // we only use ssl tls url
                    {
                        string ewsUrl = (protocolXml.Element(XName.Get("EwsUrl", autoDiscoverNS)) != null) ? protocolXml.Element(XName.Get("EwsUrl", autoDiscoverNS)).Value : null;
                        if (!string.IsNullOrEmpty(ewsUrl))
                        {
                            if (!string.IsNullOrEmpty(forcedServerUri))
                            {
                                _log.Info("EWSForceServerURI was set: {0} -> {1}", ewsUrl, forcedServerUri);
                                ewsUrl = forcedServerUri;
                            }
                            //note - services on an ntlm server will also accept basic (if enabled) so we preorder them here
                            if (protocolXml.Element(XName.Get("AuthPackage", autoDiscoverNS)) != null && protocolXml.Element(XName.Get("AuthPackage", autoDiscoverNS)).Value == "Ntlm")
                            {
                                // Each NTLM protocol goes to the front and every other protocol to
                                // the back. Example: protocols A (Basic), B (Ntlm) and C (Ntlm) in
                                // document order give [A], then [B, A], then [C, B, A], so the
                                // last NTLM entry ends up first.
                                potentialUrls.Insert(0, ewsUrl);
                            }
                            else
                            {
                                potentialUrls.Add(ewsUrl);
                            }
                            _log.Debug("Found EwsUrl: {0}", ewsUrl);
                        }
                    }
                }

                if (potentialUrls.Count == 0)
                {
                    _log.Debug("Could not find an EwsUrl, skipping.");
                    continue;
                }
                
                //Remove Duplicates
                potentialUrls = potentialUrls.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();

                // Any candidate containing the Office 365 EWS address switches this account to a
                // probe with the Office 365 flag; the other candidate URLs are not used for it.
                if(potentialUrls.Any(x => x.Contains("https://outlook.office365.com/EWS/Exchange.asmx")))
                {
                    EWSAccountControllerImpl accountController = new EWSAccountControllerImpl();

                    string[] oemStrings = { "ProCall", "Enter your credentials", "Login failed." };
                    string urlOutlook = "https://outlook.office365.com/EWS/Exchange.asmx";
                    // guidStr is passed by reference, and its value afterwards is compared with
                    // the guids of the controller's _temporaryAccounts to pick the account to
                    // return.
                    string guidStr = "";
                    try
                    {
                        accountController.TestAccount(autoDiscoverEmail, 0, EOConnector.ENUM_TESTACCOUNTFLAGS.eOffice365, oemStrings, ref urlOutlook, ref guidStr);
                    }
                    catch
                    {
                        _log.Debug("test failed.");
                        continue;
                    }

                    AccountTuple office365Account = accountController._temporaryAccounts.Find(x => x.guid.ToString() == guidStr);
                    // Flags 4 is one of the two bits that IsOutlookResponsible tests.
                    office365Account.Flags = 4;//enforce this mailbox to be valid.
                    foundAccounts.Add(office365Account);
                }
                else if (potentialUrls.Count == 1)
                {
                    // A single candidate becomes the account's only URL. These tuples get
                    // Exchange2007_SP1 and flags 6, which has bit 2 set.
                    AccountTuple accountToAdd = new AccountTuple(autoDiscoverEmail, new Uri(potentialUrls[0]), null, Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1,
                        AccountTuple.eAccountLoginMode.Unknown, 6);
                    foundAccounts.Add(accountToAdd);
                }
                else
                {
                    // With several candidates, index 0 is the primary URL and the rest keep their
                    // order as backups. Example: [C, B, A] gives primary C and GetRange(1, 2) =
                    // [B, A].
                    List<string> backUpUrls = potentialUrls.GetRange(1, potentialUrls.Count - 1);
                    AccountTuple accountToAdd = new AccountTuple(autoDiscoverEmail, new Uri(potentialUrls[0]), null, Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1,
                        AccountTuple.eAccountLoginMode.Unknown, 6, backUpUrls);
                    foundAccounts.Add(accountToAdd);
                }
            }
            return foundAccounts;
        }


        #endregion static

        #region COutlookPlugin
        /// <summary>
        /// Builds a new unsent mail from the IECOMMail fields and shows it in an inspector.
        /// Recipient fields are set only when non-empty, and the HTML body wins over plain text
        /// whenever it has any characters. Failures after Outlook is found are logged and rethrown
        /// to the caller.
        /// </summary>
        public void CreateEmailInspector(IECOMMail pMail)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                // This call only shows a tray balloon and does not throw, so the return after it
                // is what ends the method.
                ThrowOutlookInteropSystemError();
                return;
            }
            try
            {
                Microsoft.Office.Interop.Outlook.MailItem explicitMail = (Microsoft.Office.Interop.Outlook.MailItem)app.CreateItem(OlItemType.olMailItem);
                if (!String.IsNullOrEmpty(pMail.GetRecipients()))
                {
                    explicitMail.To = pMail.GetRecipients();
                }
                if (!String.IsNullOrEmpty(pMail.GetRecipientsBcc()))
                {
                    explicitMail.BCC = pMail.GetRecipientsBcc();
                }
                if (!String.IsNullOrEmpty(pMail.GetRecipientsCc()))
                {
                    explicitMail.CC = pMail.GetRecipientsCc();
                }
                // BodyHTML is read through Length, so a null value throws and goes to the
                // rethrowing catch. An empty HTML body falls back to BodyPlainText.
                if (pMail.BodyHTML.Length > 0)
                {
                    explicitMail.HTMLBody = pMail.BodyHTML;
                }
                else
                {
                    explicitMail.Body = pMail.BodyPlainText;
                }
                explicitMail.Subject = pMail.Subject;
                explicitMail.ReadReceiptRequested = pMail.ReadReceiptRequested;
                explicitMail.OriginatorDeliveryReportRequested = pMail.OriginatorDeliveryReportRequested;
                // Importance codes: 1 maps to high and 2 to low. Any other value leaves the new
                // item's default importance untouched.
                switch (pMail.Importance)
                {
                    case 1: //high
                        explicitMail.Importance = OlImportance.olImportanceHigh;
                        break;
                    case 2: //low
                        explicitMail.Importance = OlImportance.olImportanceLow;
                        break;
                    default: //normal
                        break;
                }
                // Attachments arrive as a two-dimensional array with one column per attachment:
                // row 0 holds the file name and row 1 an IStream with the content. Example: two
                // attachments give GetLength(1) = 2 and the columns (name0, stream0) and (name1,
                // stream1).
                Array forwardMailAttachments = (Array)pMail.Attachments;
                if (forwardMailAttachments.Rank == 2)
                {
                    for (int i = 0; i < forwardMailAttachments.GetLength(1); i++)
                    {
                        string filename = forwardMailAttachments.GetValue(0, i) as string;
                        if (!string.IsNullOrEmpty(filename))
                        {
                            // Only the last path segment is kept, so the temporary copy lands
                            // directly inside the temp folder. Empty, "." and ".." names are
                            // refused before Combine.
                            string attachmentFileName = System.IO.Path.GetFileName(filename);
                            if (string.IsNullOrEmpty(attachmentFileName) || attachmentFileName == "." || attachmentFileName == "..")
                            {
                                _log.Error("Invalid attachment file name: {0}", filename);
                                continue;
                            }
                            string writeFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), attachmentFileName);

                            // SharedFunctions.ReadIStream yields the whole content as a byte
                            // array, which is then copied into a temp file. File.Create overwrites
                            // a file of the same name if one exists.
                            using (MemoryStream attachmentStream = new MemoryStream(SharedFunctions.ReadIStream(forwardMailAttachments.GetValue(1, i) as IStream)))
                            {
                                //Write attachment to file
                                using (FileStream fileStream = System.IO.File.Create(writeFilePath))
                                {
                                    attachmentStream.Seek(0, SeekOrigin.Begin);
                                    attachmentStream.CopyTo(fileStream);
                                }
                            }

                            //Add file to mail as attachment
                            explicitMail.Attachments.Add(writeFilePath, OlAttachmentType.olByValue, 1, filename);
                            //cleanup in tempfoldger
                            System.IO.File.Delete(writeFilePath);
                        }
                    }
                }
                else
                {
                    _log.Error("Invalid rank in attachment array got {0}, expected 2", forwardMailAttachments.Rank);
                }

                // Display without arguments opens the inspector non-modally; the mail is neither
                // saved nor sent here.
                explicitMail.Display();
            }
            catch (Exception ex)
            {
                _log.Error("Could not show Outlook email inspector: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Creates a phone-call journal entry for a connection, fills the connector's user
        /// properties and the call times, and opens it. It tries the folder named by folderentryID
        /// and folderStoreID first and falls back to app.CreateItem. Every exception is logged and
        /// swallowed, so the out values stay empty when a step fails before they are set.
        /// </summary>
        public void CreateJournalInspector(
            string bstrConnectionID, string bstrMSN,
            string bstrCurrentNumberSC, string bstrSubject,
            DateTime dtConnected, DateTime dtEnd, object pContact,
            string bstrProvider, string bstrProjectPIN,
            int bPrivateCall, string bstrNote, string bstrCategory, int bSave,
            out string pbstrEntryID, out string pbstrStoreID,
            string folderentryID, string folderStoreID
            )
        {
            // Both outputs are assigned first, because out parameters must be set on every path,
            // including the early return and the catch.
            pbstrStoreID = "";
            pbstrEntryID = "";
            try
            {
                Microsoft.Office.Interop.Outlook.Application app = GetApplication();
                if (null == app)
                {
                    ThrowOutlookInteropSystemError();
                    return;
                }
                Microsoft.Office.Interop.Outlook.JournalItem jrItem = null;
                try
                {
                    if (!string.IsNullOrEmpty(folderentryID))
                    {
                        // The folder id arrives as an EWS id and is converted to an entry id for
                        // GetFolderFromID. A failed lookup is only logged and leaves jrItem null
                        // for the fallback below.
                        var id = EWSConverter.EWSIDToEntryID(folderentryID, folderStoreID);
                        Microsoft.Office.Interop.Outlook.MAPIFolder folder = app.Session.GetFolderFromID(id);
                        if (null != folder)
                        {
                            jrItem = folder.Items.Add(OlItemType.olJournalItem);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Warn("Error trying to get MAPI folder: {0} :{1}", folderentryID, e.Message);
                }

                if (null == jrItem)
                {
                    jrItem = (Microsoft.Office.Interop.Outlook.JournalItem)app.CreateItem(OlItemType.olJournalItem);
                }

                // pContact must implement IECOMContact4; any other type makes the cast throw, and
                // the outer catch only logs it.
                ECtiClientLib.IECOMContact4 myContact = (ECtiClientLib.IECOMContact4)pContact;

                #region set stuff

                // Only the value 1 marks the call private; 0 or any other value gives normal
                // sensitivity.
                jrItem.Sensitivity = (bPrivateCall == 1) ? OlSensitivity.olPrivate : OlSensitivity.olNormal;
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCConnectionID, bstrConnectionID);
                // Stores the email of the account that EWSService resolves for folderStoreID, even
                // when the item fell back to the default location.
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.User, EWSService.GetAccount(folderStoreID).Email);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCContactDBEntryID, myContact.EntryIDDB);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCContactEntryID, myContact.EntryID);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCContactStoreEntryID, myContact.EntryIDStore);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCPhoneNumber, bstrCurrentNumberSC);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCContactName, myContact.DisplayName);

                jrItem.Start = dtConnected;
                jrItem.End = dtEnd;
                // Minutes are rounded up: connected at 10:00:00 and ended at 10:02:10 gives 2.17
                // minutes, stored as 3. Equal times give 0.
                jrItem.Duration = (int)Math.Ceiling((dtEnd - dtConnected).TotalMinutes);
                // Phone call, Business, ...
                jrItem.Type = "Phone call";

                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCMSN, bstrMSN);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCPhoneJournal, 1);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCProvider, bstrProvider);
                jrItem.SetUserProperty(PropertyDefinitions.Mapi.EPCProjectPin, bstrProjectPIN);

                jrItem.Subject = bstrSubject;

                jrItem.Body = bstrNote;
                // Empty names are dropped before joining. Example: category "A" with an empty
                // bstrCategory gives "A", and "A" with "B" gives "A;B".
                jrItem.Categories = String.Join(";", new string[] { Statics.PCCategory, bstrCategory }.Where(x => !String.IsNullOrEmpty(x)));

                // The store id output is a fixed non-empty string rather than the item's store;
                // only the entry id comes from the item itself.
                pbstrStoreID = "NOT_NULL";
                pbstrEntryID = jrItem.EntryID;

                jrItem.Display();
                #endregion set stuff

            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
        }

        /// <summary>
        /// Opens a new task prefilled with the subject, the connector category, and the contact's
        /// identifiers and number. The task is displayed unsaved, and exceptions after Outlook is
        /// found are only logged.
        /// </summary>
        public void CreateTaskInspector(ECtiClientLib.IECOMContact4 contact, string number, string subject)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                ThrowOutlookInteropSystemError();
                return;
            }
            try
            {
                // set item to task item
                TaskItem objectNewTask = (TaskItem)app.CreateItem(OlItemType.olTaskItem);

                objectNewTask.Subject = subject;
                objectNewTask.Categories = Statics.PCCategory;
                objectNewTask.SetUserProperty(PropertyDefinitions.Mapi.EPCContactName, contact.DisplayName);
                objectNewTask.SetUserProperty(PropertyDefinitions.Mapi.EPCContactEntryID, contact.EntryID);
                objectNewTask.SetUserProperty(PropertyDefinitions.Mapi.EPCContactStoreEntryID, contact.EntryIDStore);
                objectNewTask.SetUserProperty(PropertyDefinitions.Mapi.EPCContactDBEntryID, contact.EntryIDDB);
                objectNewTask.SetUserProperty(PropertyDefinitions.Mapi.EPCPhoneNumber, number);

                objectNewTask.Display();
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
        }

        /// <summary>
        /// Resolves an Outlook entry id to a contact through the object overload and stamps
        /// EntryIDDB on the result. Exceptions from GetItemFromID are not caught here and reach the
        /// caller.
        /// </summary>
        public IECOMContact4 GetLinkedContact(string entryID)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                return null;
            }
            dynamic entity = app.Session.GetItemFromID(entryID);
            if (entity != null)
            {
                // The call binds to the object overload at runtime. It returns null for item
                // types it does not handle, and then no contact is returned.
                IECOMContact4 contact = GetLinkedContact(entity);
                if (contact == null)
                {
                    return null;
                }
                contact.EntryIDDB = "DB37"; /* EWS: Indicates a recognized item */
                if(string.IsNullOrEmpty(contact.EntryID))
                {
                    // Only an empty EntryID is replaced; a contact resolved through EWS keeps the
                    // id it came back with.
                    contact.EntryID = entryID;//outlook items might have different entryids :/
                }
                return contact;
            }
            return null;
        }

        /// <summary>
        /// Adds the contacts linked to the current selection to pContacts, only appending to it. A
        /// null Application or window matches neither type pattern below, so nothing is added.
        /// </summary>
        public void GetSelectedContacts(ECtiClientLib.IECOMContacts4 pContacts)
        {
            // The active window may be an Explorer or an Inspector, and each is handled
            // separately.
            object activeWindow = this.GetApplication()?.ActiveWindow();

            // Outlook in general
            if (activeWindow is Microsoft.Office.Interop.Outlook.Explorer explorer)
            {
                // An empty selection returns without touching pContacts. Otherwise each selected
                // item that GetLinkedContact can map is added, and the rest are skipped.
                if (explorer.Selection == null || explorer.Selection.Count == 0)
                {
                    return;
                }
                foreach (object entity in explorer.Selection)
                {
                    IECOMContact4 contact = GetLinkedContact(entity);
                    if (null != contact)
                    {
                        pContacts.Add(contact);
                    }
                }
            }

            // Inspector (e.g. called by contact item context-menue)
            if (activeWindow is Microsoft.Office.Interop.Outlook.Inspector eventInspector)
            {
                // if no item is selection pContacts.pContactItem must not set NULL, so do nothing
                dynamic contact = GetLinkedContact(eventInspector.CurrentItem);
                if (null != contact)
                {
                    pContacts.Add(contact);
                }
            }
        }

        /// <summary>
        /// Always reports availability without contacting Outlook; IsJournalInspectorAvailable and
        /// IsOpenUserCalendarFolderAllowed below do the same.
        /// </summary>
        public bool IsContactInspectorAvailable()
        {
            return true;
        }

        /// <summary>
        /// A new contact in an Outlook contact inspector, saved into folderID of folderStoreID
        /// when the user writes it.
        /// </summary>
        public void CreateContactInspector(IECOMContact4 contact, string folderID, string folderStoreID, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                ThrowOutlookInteropSystemError();
                return;
            }
            new OutlookContactInspector().Display(app, contact, null, folderID, folderStoreID, pEventSinkHandler);
        }

        /// <summary>
        /// The contact in an Outlook contact inspector; the user's write updates it in its mailbox.
        /// </summary>
        public void ShowContact(IECOMContact4 pContact, ICOMDatabaseItemEvents pEventSinkHandler)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                ThrowOutlookInteropSystemError();
                return;
            }
            // For an existing contact, its EntryID and EntryIDStore are passed and the folder id
            // is null, the reverse of CreateContactInspector.
            new OutlookContactInspector().Display(app, pContact, pContact.EntryID, null, pContact.EntryIDStore, pEventSinkHandler);
        }

        /// <summary>
        /// Checks whether the foreground window belongs to a process whose name contains "outlook"
        /// in any case, such as OUTLOOK. GetApplication runs with its default, so this check may
        /// start Outlook and returns false only when that fails.
        /// </summary>
        public bool IsInForeground()
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                return false;
            }
            IntPtr hwnd = GetForegroundWindow();
            uint pid = 0;
            // GetWindowThreadProcessId fills pid with the id of the process that owns the
            // foreground window; that process's name decides the result.
            GetWindowThreadProcessId(hwnd, ref pid);
            var p = Process.GetProcessById((int)pid);
            if (p.ProcessName.ToLower().Contains("outlook"))
            {
                return true;
            }
            return false;
        }

        public bool IsJournalInspectorAvailable(string journalFolderStore)
        {
            return true;
        }

        /// <summary>
        /// Unknown stores give false with a warning. For a known mailbox, the account's Flags
        /// decide: bit 2 or bit 4 set gives true. Example: 6 and 4 from GetAccountsFromOutlook both
        /// pass (6 &amp; 2 = 2, 4 &amp; 4 = 4), while 1 or 8 would not.
        /// </summary>
        public bool IsOutlookResponsible(string storeID)
        {
            _log.Trace("Checking if OL is responsible for {0}...", storeID);
            if (EWSService.IsMailboxValid(storeID))
            {
                if ((EWSService.GetAccount(storeID).Flags & 2) > 0 || (EWSService.GetAccount(storeID).Flags & 4) > 0)
                {
                    _log.Trace("...yes");
                    return true;
                }
                _log.Trace("...no");
                return false;
            }
            else
            {
                _log.Warn("unknown mailbox!");
                return false;
            }
        }

        /// <summary>
        /// Switches an Outlook explorer to the calendar module and selects the given calendar
        /// folder, first opening an inbox explorer if none is active. strEMail is empty for the
        /// user's own calendar and holds the owner's address otherwise; SelectCalendarFolder uses
        /// it to pick the navigation group. Every failure, including a failed selection, is logged
        /// and not passed on.
        /// </summary>
        void ShowCalendarFolder(Microsoft.Office.Interop.Outlook.Application app, Microsoft.Office.Interop.Outlook.MAPIFolder folder, string strEMail)
        {
            _log.Trace("ShowCalendarFolder");
            try
            {
                Microsoft.Office.Interop.Outlook.Explorer explorer = app.ActiveExplorer();
                if (null == explorer)
                {
                    _log.Trace("no active Explorer, launching new one.");
                    // The new explorer is built on the inbox and displayed before its navigation
                    // pane is used.
                    explorer = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).GetExplorer();
                    explorer.Display();
                }

                _log.Trace("got explorer");

                Microsoft.Office.Interop.Outlook.CalendarModule calendarModule = explorer.NavigationPane.Modules.GetNavigationModule(OlNavigationModuleType.olModuleCalendar) as Microsoft.Office.Interop.Outlook.CalendarModule;
                if (null == calendarModule)
                {
                    // A missing calendar module is turned into an exception, so the shared catch
                    // logs it and the steps below are skipped.
                    throw new NullReferenceException("calendarModule");
                }
                _log.Trace("got calendarModule");


                explorer.NavigationPane.CurrentModule = calendarModule;

                //inform the explorer we want to see this calendar
                //asserumptions - a user may have mutiple groups containing a folder with the same displayname.
                //for example various groups containing the calendar folder for the selected account.
                //solution - check for a matching group and open the calendar from the users view instead of the other group.

                if (!SelectCalendarFolder(explorer, folder, strEMail))
                {
                    // A failed selection throws the COM exception for this HRESULT. The catch
                    // below logs it, and explorer.Activate is skipped.
                    throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
                }


                //finally make outlook show the minimized window!
                explorer.Activate();
                _log.Trace("activated");

            }
            catch (System.Exception ex)
            {
                _log.Error(ex.Message);
            }
        }


        /// <summary>
        /// Finds and selects a calendar folder in the calendar module's navigation tree and returns
        /// whether one ended up selected. EWSService supplies the group and folder display names
        /// under which the folder is expected; when it gives none, the folder is added to a default
        /// group instead. Otherwise groups and folders are matched by name and then confirmed by
        /// entry id and store id, because names alone can match several entries.
        /// </summary>
        private bool SelectCalendarFolder(Microsoft.Office.Interop.Outlook.Explorer explorer, Microsoft.Office.Interop.Outlook.MAPIFolder folder, string strEMail)
        {
            NavigationGroups navigationGroups = (explorer.NavigationPane.Modules.GetNavigationModule(OlNavigationModuleType.olModuleCalendar) as Microsoft.Office.Interop.Outlook.CalendarModule).NavigationGroups;
            string lookupEntryID = folder.EntryID;
            string lookupStoreID = folder.StoreID;
            string strNavigationGroup;
            string strNavigationFolder;
            EWSService.GetCalendarNavigationFolderName(lookupEntryID, lookupStoreID, strEMail, out strNavigationGroup, out strNavigationFolder);


            if (strNavigationGroup.Length == 0 || strNavigationFolder.Length == 0)
            {
                _log.Warn("Couldn't find calendar folder of user '{0}' in Outlook calendar navigation view. Probably the calender doesn't exist. Trying to add calendar folder...", strEMail);

                // An empty strEMail targets the My Folders group, and any address targets the
                // People group. Example: OpenCalendarFolder passes "" and gets olMyFoldersGroup.
                NavigationGroup navigationGroup = navigationGroups.GetDefaultNavigationGroup(strEMail.Length == 0 ? OlGroupType.olMyFoldersGroup : OlGroupType.olPeopleFoldersGroup);
                if (null == navigationGroup)
                {
                    _log.Warn("Couldn't get default navigation group ('{0}'). Using first group instead.", strEMail.Length == 0 ? "My calendars" : "Shared calendars");
                    // Outlook collections are 1-based, so index 1 is the first group.
                    navigationGroup = navigationGroups[1];
                }

                _log.Trace("got navigationGroup");

                NavigationFolders navigationFolders = navigationGroup.NavigationFolders;
                _log.Trace("got navigationFolders");

                // Add puts the folder into the group's tree; a null result ends the method with
                // false.
                NavigationFolder navigationFolder = navigationFolders.Add(folder);
                if (null == navigationFolder)
                {
                    _log.Error("Couldn't add calendar folder. Probably the user '{0}' didn't give the permission to open her/his calendar. Try adding/opening the calendar in Outlook directly first in order to request permissions.", strEMail);
                    return false;
                }
                _log.Trace("got navigationFolder");

                navigationFolder.IsSelected = true;
                return true;
            }

            _log.Debug("Found calendar '{0}' for e-mail {1} in group '{2}'.", strNavigationFolder, strEMail, strNavigationGroup);

            int iNavigationGroupCount = navigationGroups.Count;

            _log.Trace("navigationGroups.Count: {0}", iNavigationGroupCount);
            // Both loops run from 1 to Count inclusive, because the navigation collections are
            // 1-based.
            for (int i = 1; i <= iNavigationGroupCount; i++)
            {
                NavigationGroup navigationGroup = navigationGroups[i];
                _log.Trace("got item of navigationGroups at pos {0}", i);

                string strGroup = navigationGroup.Name;
                if (strGroup != strNavigationGroup)
                    continue;

                NavigationFolders navigationFolders = navigationGroup.NavigationFolders;
                _log.Trace("got item's naviationFolders");

                int iNavigationFolderCount = navigationFolders.Count;
                _log.Trace("item's navigationFolders count is {0}", iNavigationFolderCount);
                for (int j = 1; j <= iNavigationFolderCount; ++j)
                {
                    NavigationFolder navigationFolder = navigationFolders[j];
                    _log.Trace("got item's navigationFolder at pos {0}", j);

                    string strFolder = navigationFolder.DisplayName;
                    if (strFolder != strNavigationFolder)
                        continue;

                    //found it! from here, either navigationFolder or navigationFolder.Folder.EntryID can be used for opening Calendar
                    Microsoft.Office.Interop.Outlook.MAPIFolder pFolder = navigationFolder.Folder;
                    // An entry whose Folder is null cannot be compared by id, so it is skipped and
                    // the search goes on with the next entry.
                    if (null == pFolder)
                    {
                        _log.Debug("OpenSharedUserCalendar ({0} in group {1}).", strFolder, strGroup);
                        continue;
                    }

                    string strEntryID = pFolder.EntryID;
                    string strStoreID = pFolder.StoreID;
                    // Both ids must equal the requested folder's ids; a matching name alone does
                    // not select the entry.
                    if (strEntryID == lookupEntryID && strStoreID == lookupStoreID)
                    {
                        _log.Debug("Found calendar folder of user {0}. Selecting (opening) calendar now.", strEMail);
                        //after exactly identifying the calendar folder, open it ('select' it in terms of Outlook's navigation view treeview item selection):
                        //Note, the following lines are a workaround for a possible Outlook issue where explorerUI.ShowFolderContents(pFolder, RunAs) doesn't take effect when clicking 2nd time
                        navigationFolder.IsSelected = false;
                        navigationFolder.IsSelected = true;
                        return true;
                    }
                }
            }

            // Reached when no group and folder pair with matching names had the requested ids;
            // ShowCalendarFolder then raises and logs an error.
            return false;
        }

        /// <summary>
        /// Opens the current user's default calendar. The empty address makes SelectCalendarFolder
        /// treat it as the user's own calendar.
        /// </summary>
        public void OpenCalendarFolder()
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
                return;
            Microsoft.Office.Interop.Outlook.MAPIFolder defaultFolder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            if (null == defaultFolder)
            {
                _log.Error("Count not GetDefaultFolder");
                return;
            }
            ShowCalendarFolder(app, defaultFolder, "");
        }

        /// <summary>
        /// Displays the default contacts folder; any error is only logged.
        /// </summary>
        public void OpenContactsFolder()
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
                return;
            try
            {
                app.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Display();
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Reuses the active explorer by switching its folder to the inbox; without one, a new
        /// explorer on the inbox is created. Display is called in both cases.
        /// </summary>
        public void OpenInboxFolder()
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
                return;
            try
            {
                Microsoft.Office.Interop.Outlook.Explorer explorer = app.ActiveExplorer();
                if (null == explorer)
                {
                    _log.Trace("no active Explorer, launching new one.");
                    explorer = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).GetExplorer();
                }
                else
                {
                    explorer.CurrentFolder = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                }
                explorer.Display();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        public bool IsOpenUserCalendarFolderAllowed(IECOMContact4 pContact)
        {
            return true;
        }

        /// <summary>
        /// Opens another user's calendar by resolving pContact.EMail to a recipient and requesting
        /// that recipient's shared calendar. Every failure on the way throws the COM exception for
        /// the fixed HRESULT to the caller. Errors inside ShowCalendarFolder are still only logged.
        /// </summary>
        public void OpenUserCalendarFolder(IECOMContact4 pContact)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            Microsoft.Office.Interop.Outlook.Recipient recipient = app.Session.CreateRecipient(pContact.EMail);
            if (null == recipient)
            {
                _log.Error("Could not CreateRecipient");
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            _log.Debug("CreateRecipient OK for '" + pContact.EMail + "'");
            Microsoft.Office.Interop.Outlook.MAPIFolder defaultFolder = null;
            try
            {
                // An exception from GetSharedDefaultFolder is logged and leaves defaultFolder
                // null, so it ends in the same throw as a null result.
                defaultFolder = app.Session.GetSharedDefaultFolder(recipient, OlDefaultFolders.olFolderCalendar);
            }
            catch (Exception e)
            {
                _log.Warn("GetSharedDefaultFolder(olFolderCalendar) failed for '" + pContact.EMail + "' with error: '" + e.Message + "'. Note to support: if this error is about 'Reinstall Outlook', Outlook apparently throws this error for any reason, including non-existent users.");
            }
            if (null == defaultFolder)
            {
                _log.Error("Could not GetSharedDefaultFolder");
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            ShowCalendarFolder(app, defaultFolder, pContact.EMail);
        }

        /// <summary>
        /// Opens the folder that holds the given contact: the EWS id is converted to an entry id,
        /// the item is fetched, and its Parent folder is displayed. Each step that yields null or
        /// the wrong type throws the same COM exception.
        /// </summary>
        public void OpenUserContactFolder(IECOMContact4 pContact)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            string id = EWSConverter.EWSIDToEntryID(pContact.EntryID, pContact.EntryIDStore );
            if (null == id)
            {
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }

            Microsoft.Office.Interop.Outlook.ContactItem contact = app.Session.GetItemFromID(id) as Microsoft.Office.Interop.Outlook.ContactItem;
            if (null == contact)
            {
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            Microsoft.Office.Interop.Outlook.Folder folder = contact.Parent as Microsoft.Office.Interop.Outlook.Folder;
            if (null == folder)
            {
                throw Marshal.GetExceptionForHR(unchecked((int)0x80004005));
            }
            folder.Display();
        }

        public bool ShowJournalItem(string connectionId, string journalFolderStore)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                return false;
            }
            Microsoft.Office.Interop.Outlook.JournalItem journalItem = app.Session.GetDefaultFolder(OlDefaultFolders.olFolderJournal).Items.Find("@SQL=\"http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/EPCConnectionID\" = '" + (connectionId ?? "").Replace("'", "''") + "'") as Microsoft.Office.Interop.Outlook.JournalItem;
            if (null != journalItem)
            {
                journalItem.Display();
                return true;
            }
            return false;
        }

        /// <summary>
        /// TaskID is treated as an EWS id of the default mailbox and converted before the lookup.
        /// Items that are not tasks are ignored, and errors are logged.
        /// </summary>
        public void ShowTask(IECOMTask task)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                return;
            }
            var eid = EWSConverter.EWSIDToEntryID(task.TaskID, EWSService.DefaultMailbox);
            try
            {
                var taskItem = (app.Session.GetItemFromID(eid));
                if (taskItem is Microsoft.Office.Interop.Outlook.TaskItem taskItemTyped)
                {
                    taskItemTyped.Display();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
        #endregion COutlookPlugin

        #region application object
        /// <summary>
        /// Returns the running Outlook Application, or starts a new one when that is allowed; null
        /// means both failed. Any exception, including a failed start, is logged and turned into
        /// null.
        /// </summary>
        private static Microsoft.Office.Interop.Outlook.Application GetApplicationStatic(bool bCreateNewIfNeccessiary = true)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.Application app = null;

                try
                {
                    // for Outlook 2010, Function GetActiveObject() may cause E_FAIL error (see log)
                    app = Marshal.GetActiveObject("Outlook.Application") as Microsoft.Office.Interop.Outlook.Application;
                }
                catch (Exception e)
                {
                    // For now, just log
                    _log.Debug("GetActiveObject exception: " + e.Message);
                }

                // When creation is not allowed, the result of GetActiveObject is returned as is,
                // which may be null.
                if (bCreateNewIfNeccessiary && null == app)
                {
                    _log.Warn("Unable to get Outlook.Application, trying to create one");
                    // workaround if more than one mailbox present
                    using RegistryKey regkey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Exchange\\Client\\Options", true);
                    string regkeyValue = null;
                    if (null != regkey)
                    {
                        regkeyValue = regkey.GetValue("PickLogonProfile", "") as string;
                    }
                    // Only the exact string "1" takes this path. The value is set to "0" around
                    // the creation and restored to "1" in finally, even when creation throws.
                    if (regkeyValue == "1")
                    {
                        _log.Trace("PickLogonProfile set, disabling temporarily...");
                        try
                        {
                            regkey.SetValue("PickLogonProfile", "0");
                            // The COM class is instantiated from its CLSID and cast to
                            // Application; a failed creation or cast is caught by the outer
                            // handler.
                            app = (Microsoft.Office.Interop.Outlook.Application)System.Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(@"0006F03A-0000-0000-C000-000000000046")));
                        }
                        finally
                        {
                            regkey.SetValue("PickLogonProfile", "1");
                        }
                    }
                    else
                    {
                        // Create new
                        app = (Microsoft.Office.Interop.Outlook.Application)System.Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(@"0006F03A-0000-0000-C000-000000000046")));
                    }
                }
                return app;
            }
            catch (Exception e)
            {
                _log.Debug("create exception: " + e.Message);
                return null;
            }
        }
        #endregion application object
        /// <summary>
        /// Instance wrapper around GetApplicationStatic that also logs an error when no Application
        /// is obtained; the creation flag is passed through unchanged.
        /// </summary>
        internal Microsoft.Office.Interop.Outlook.Application GetApplication(bool bCreateNewIfNeccessiary = true)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplicationStatic(bCreateNewIfNeccessiary);
            if (null == app)
            {
                _log.Error("Unable to get Outlook.Application");
                return null;
            }
            return app;
        }

        /// <summary>
        /// Maps an Outlook item to a contact. Contact items are looked up in each EWS account in
        /// turn, with a direct conversion as fallback. Task, appointment, note and journal items
        /// use the EPCContactName user property and a bracketed number from the subject, and post
        /// items use a bracketed number or the sender. Any other input, including null, gives null.
        /// </summary>
        private IECOMContact4 GetLinkedContact(object input)
        {
            if (input is Microsoft.Office.Interop.Outlook.ContactItem)
            {
                Microsoft.Office.Interop.Outlook.ContactItem contactItem = input as Microsoft.Office.Interop.Outlook.ContactItem;
                foreach (var account in EWSService.GetAccounts())
                {
                    try
                    {
                        // The first account for which both the conversion and the lookup succeed
                        // wins; an exception in either step moves on to the next account.
                        string id = EWSConverter.EntryIDToEWSID(contactItem.EntryID, account.Email);

                        Jallavik.Client.DatabaseAddinCommons.COMContact contact = new DatabaseAddinCommons.COMContact();
                        ((ICOMDatabaseContactBase)EWSConnector.theConnector).GetContactByEntryID(id, account.GetHash(), contact);
                        return contact;
                    }
                    catch (Exception)
                    {
                        // not present in this account
                    }
                }
                //we end up here if the entryid searching previously failed....
                return EWSConverter.OfficeInteropContactToCOMContact(contactItem, null, null);
            }
            //generically handle all *Item Types
            if (input is Microsoft.Office.Interop.Outlook.TaskItem || input is Microsoft.Office.Interop.Outlook.AppointmentItem || input is Microsoft.Office.Interop.Outlook.NoteItem || input is Microsoft.Office.Interop.Outlook.JournalItem)
            {
                dynamic dynamicItem = input; //hide interop cast to spare line breaks
                Jallavik.Client.DatabaseAddinCommons.COMContact contact = new DatabaseAddinCommons.COMContact();
                // Find returns null when the item lacks the property, which gives an empty display
                // name.
                var userProperty = dynamicItem.UserProperties.Find(PropertyDefinitions.Mapi.EPCContactName);
                contact.DisplayName = (userProperty != null) ? userProperty.Value : "";
                //no company name ...
                string phone = GetPhoneNumberFromString(dynamicItem.Subject);
                if (!string.IsNullOrEmpty(phone))
                {
                    contact.PhoneBusiness = phone;
                }
                // Example: with no EPCContactName property and subject "Call [12345]", the contact
                // has PhoneBusiness "[12345]" and an empty name. A subject without brackets and no
                // property puts the whole subject into DisplayName.
                if(!string.IsNullOrEmpty(contact.PhoneBusiness) || !string.IsNullOrEmpty(contact.DisplayName))
                {
                    return contact;
                }
                else
                {
                    //use subject as name then.
                    contact.DisplayName = dynamicItem.Subject;
                    return contact;
                }
            }
            if(input is Microsoft.Office.Interop.Outlook.PostItem)
            {
                //probably something sent with the notification mailbox.
                COMContact contact = new DatabaseAddinCommons.COMContact();
                PostItem postItem = (PostItem)input; //cast to make code cleaner
                // Only subjects containing "<-" are searched for a bracketed number. Other post
                // items, and those where no number is found, take the sender's name and address.
                if(postItem.Subject.Contains("<-"))
                {
                    string phone = GetPhoneNumberFromString(postItem.Subject);
                    if (!string.IsNullOrEmpty(phone))
                    {
                        contact.PhoneBusiness = phone;
                        return contact;
                    }
                }

                //no number found, use sender as contact display name.
                contact.DisplayName = postItem.SenderName;
                contact.EMail = postItem.SenderEmailAddress;
                return contact;

            }
            return null;
        }

        /// <summary>
        /// Returns the first match of a greedy bracket pattern, brackets included, or an empty
        /// string when nothing matches. The match spans from the first [ to the last ], so "a [1] b
        /// [2]" gives "[1] b [2]". "[]" does not match, because at least one character is required
        /// inside.
        /// </summary>
        private string GetPhoneNumberFromString(string input)
        {
            return new Regex(@"\[(..*)\]").Match(input).Value;
        }

        /// <summary>
        /// taskId is used directly as an Outlook entry id, without the EWS conversion that ShowTask
        /// applies.
        /// </summary>
        public void MarkCompleteWithOutlookInterop(string taskId)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.Application app = GetApplication();
                if (null == app)
                {
                    return;
                }
                // Items that are not tasks are ignored; errors are logged.
                if (app.Session.GetItemFromID(taskId) is Microsoft.Office.Interop.Outlook.TaskItem task)
                {
                    task.MarkComplete();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Shows an error balloon from the tray icon with the translated failure text. It never
        /// throws: every exception is swallowed.
        /// </summary>
        private void ThrowOutlookInteropSystemError()
        {
            _log.Warn("Unable to get Interop with explicit user-interaction, informing user.");
            try
            {
                NotifyIconData systray = new NotifyIconData();
                //only change some parts of this according to help docs, it didn't seem to work with the rest
                //(it caused exceptions when one opened the download and left the icon in the systray)
                systray.uID = 1; //explicitly declare a single icon (we do not support editing/adding any other):
                // Shell_NotifyIcon reads cbSize to know the structure's layout, so it holds the
                // marshaled size of NotifyIconData.
                systray.cbSize = Marshal.SizeOf(systray);
                systray.uFlags = NIF_INFO;
                systray.szInfo = Translations.IDS_OUTLOOK_INTEROP_FAILURE;
                systray.dwInfoFlags = NIIF_ERROR; //This enables the big red X

                //we do not want to create a new one as it seems to cause exceptions.
                if (!Shell_NotifyIcon(NotifyIconMessage.NIM_MODIFY, ref systray))
                {
                    Shell_NotifyIcon(NotifyIconMessage.NIM_ADD, ref systray);
                }
            }
            //if we fail to show a message all we can do is log it.
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Opens a new unsaved appointment filled from comAppointment. When attendees are given, it
        /// becomes a meeting with each string added as a recipient. Errors after Outlook is found
        /// are only logged, including a null attendee list, whose Count() throws inside the try.
        /// </summary>
        public void CreateAppointmentInspector(IECOMAppointment comAppointment, IEnumerable<string> atendees)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
            {
                ThrowOutlookInteropSystemError();
                return;
            }
            try
            {
                Microsoft.Office.Interop.Outlook.AppointmentItem appointmentItem = (Microsoft.Office.Interop.Outlook.AppointmentItem)app.CreateItem(OlItemType.olAppointmentItem);

                appointmentItem.Subject = comAppointment.Subject;
                appointmentItem.Body = comAppointment.Body;
                // AllDay is an integer: any positive value sets an all-day event, while 0 or a
                // negative value does not.
                appointmentItem.AllDayEvent = comAppointment.AllDay > 0;
                appointmentItem.Duration = comAppointment.Duration;
                // An OLE date of 0 means the caller gave no date, so Outlook's default stays. Start
                // is set before End, because setting Start moves the item with its duration.
                if (comAppointment.Start.ToOADate() != 0)
                {
                    appointmentItem.Start = comAppointment.Start;
                }
                if (comAppointment.End.ToOADate() != 0)
                {
                    appointmentItem.End = comAppointment.End;
                }
                // Raw integers are copied only when they name a defined OlImportance or
                // OlSensitivity member; other values leave Outlook's defaults.
                if (Enum.IsDefined(typeof(OlImportance), comAppointment.Importance))
                {
                    appointmentItem.Importance = (OlImportance)comAppointment.Importance;
                }
                appointmentItem.Location = comAppointment.Location;
                if (Enum.IsDefined(typeof(OlSensitivity), comAppointment.Sensitivity))
                {
                    appointmentItem.Sensitivity = (OlSensitivity)comAppointment.Sensitivity;
                }

                if (atendees.Count() > 0)
                {
                    appointmentItem.MeetingStatus = OlMeetingStatus.olMeeting;
                    foreach (var item in atendees)
                    {
                        appointmentItem.Recipients.Add(item);
                    }
                }

                appointmentItem.Display();
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Opens an appointment from either an Outlook entry id or an EWS id. The id is first tried
        /// as an entry id and is converted from the default mailbox's EWS form only if that fails.
        /// For a recurring series, the occurrence at comAppointment.Start is opened when it is an
        /// exception; otherwise the series is opened. All errors are logged and not passed on.
        /// </summary>
        public void ShowAppointment(IECOMAppointment comAppointment)
        {
            Microsoft.Office.Interop.Outlook.Application app = GetApplication();
            if (null == app)
                return;
            try
            {
                Microsoft.Office.Interop.Outlook.AppointmentItem appo = null;
                try
                {
                    appo = app.Session.GetItemFromID(comAppointment.EntryID) as Microsoft.Office.Interop.Outlook.AppointmentItem;
                }
                catch (Exception)
                {
                    // Timeout (60s) is not thrown in some environments, other exception about access denied is thrown instead
                    appo = null;
                }
                if (appo == null)
                {
                    _log.Trace("could not GetItemFromID({0}), trying to convert", comAppointment.EntryID);
                    var eid = EWSConverter.EWSIDToEntryID(comAppointment.EntryID, EWSService.DefaultMailbox);
                    appo = app.Session.GetItemFromID(eid) as Microsoft.Office.Interop.Outlook.AppointmentItem;
                }

                if (appo != null)
                {
                    try
                    {
                        // Errors while examining the recurrence are logged, and the currently
                        // chosen item, series or occurrence, is still activated below.
                        if (appo.IsRecurring)
                        {
                            Microsoft.Office.Interop.Outlook.RecurrencePattern rp = appo.GetRecurrencePattern();
                            if (rp == null)
                            {
                                _log.Error("Appointment seems to be recurring but couldn't get recurrence pattern. Fallback: Opening entire appointment series instead.");
                            }
                            else
                            {
                                // GetOccurrence is given local time. A Start of Kind Local stays
                                // unchanged, while Kind Unspecified is treated as UTC and shifted.
                                DateTime dt = comAppointment.Start.ToLocalTime();
                                Microsoft.Office.Interop.Outlook.AppointmentItem occurrence = null;
                                try
                                {
                                    occurrence = rp.GetOccurrence(dt);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex.Message);
                                    occurrence = null;
                                }
                                if (occurrence == null)
                                {
                                    _log.Error("Couldn't find occurrence for {0} in appointment series.", dt);
                                }
                                else
                                {
                                    // Only olApptException replaces appo with the occurrence. A
                                    // regular occurrence keeps the series, and other states log a
                                    // warning and keep it too.
                                    Microsoft.Office.Interop.Outlook.OlRecurrenceState recurrenceState = occurrence.RecurrenceState;
                                    switch (recurrenceState)
                                    {
                                        case Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptOccurrence:  // regulärer Termin
                                            _log.Trace("Appointment occurrence for {0} is a regular occurrence. Opening entire appointment series item instead of single appointment in series.", dt);
                                            break;
                                        case Microsoft.Office.Interop.Outlook.OlRecurrenceState.olApptException:  // Termin mit Ausnahme
                                            _log.Trace("Appointment occurrence for {0} is an occurrence with exception. Opening this single appointment in series instead of entire appointment series.", dt);
                                            //actually the read comAppointment.Subject is for the series from all items and not the desired ones
                                            //this could be an issue in certain cases.
                                            appo = occurrence;
                                            break;
                                        default:
                                            _log.Warn("Appointment occurrence {0} has unexpected type {1}.", dt, recurrenceState);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex.Message);
                    }
                    // Activates the inspector of whichever item appo now holds, either the series
                    // or the exceptional occurrence.
                    appo.GetInspector.Activate();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }
    }
}
