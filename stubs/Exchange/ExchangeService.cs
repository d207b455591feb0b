// Stands in for the EWS Managed API's ExchangeService, answering from an in-process stand-in Exchange server kept in a mailbox data file.
//
// Where the data is: ExchangeService.Url names it. A file: URL (file:///path/mailbox.xml) is the data file itself. Any other
// URL (https://mail.contoso.test/EWS/Exchange.asmx) is served by the data file, among those listed in the environment variable
// EWS_MAILBOX_DATA (paths separated by the system's path separator), whose <Url> has the same host; none -> the request fails
// as an unreachable server would (ServiceRequestException with a WebException). AutodiscoverUrl(email) finds the file of
// EWS_MAILBOX_DATA that has a <Mailbox Email="email"> and sets Url to its first <Url> (else to the file's own file: URL).
//
// The data file (XML; see sample-mailbox.xml; missing Id attributes are filled in and written back on first read):
//   <Exchange Version="Exchange2013_SP1" Build="15.0.1497.2">    server version: a newer RequestedServerVersion fails with
//                                                                  ServiceVersionException; Build gives ServerInfo
//     <Url>https://mail.contoso.test/EWS/Exchange.asmx</Url>       URLs (hosts) this server answers
//     <Autodiscover>https://autodiscover.contoso.test/...</Autodiscover>  optional redirection passed to the validation callback
//     <User Name="CONTOSO\anna" Email="anna@contoso.test" Password="secret" Windows="true" Token="..." Locked="https://unlock"
//           DisplayName="Anna Berg" LegacyDN="/o=Contoso/ou=.../cn=anna"/>
//         The directory (ResolveName) and the sign-ins the server accepts: user name (or e-mail) and password, Windows default
//         credentials only for a user with Windows="true", an OAuth token equal to Token. Anything else fails with the 401
//         ServiceRequestException; Locked gives AccountIsLockedException. A signed-in user may open every mailbox of the file.
//     <Mailbox Email="anna@contoso.test">                          the user's own mailbox is the one with the user's Email
//       <Folder WellKnown="Root" DisplayName="Root">                well-known folders by WellKnown (Root, MsgFolderRoot, Inbox,
//         <Folder WellKnown="Contacts" DisplayName="Contacts">       Contacts, Calendar, Tasks, Journal, Drafts, ...); FolderClass
//                                                                    defaults from WellKnown (IPF.Contact, ...), else IPF.Note
//           <Contact Id="..." DisplayName="..." GivenName="..." Surname="..." CompanyName="..." JobTitle="..." Sensitivity="Private">
//             <Phone Key="BusinessPhone">+46 8 123 456</Phone> <Email Key="EmailAddress1" Name="...">x@y</Email> <Im Key="ImAddress1">..</Im>
//             <Address Key="Business" Street="" City="" State="" PostalCode="" CountryOrRegion=""/> <Body>text</Body>
//             <Attachment Name="ContactPicture.jpg" File="photos/anna.jpg"/>   (File relative to the data file, or base64 content;
//                                                                                a contact's "*ContactPicture*" is its photo)
//             <Extended Set="PublicStrings" Name="EPCPhoneNumber" Type="String">...</Extended>   (or Tag="0x3A4A", or Set/Guid with
//                                                                                Id="0x802B"; Binary values in hex)
//           <Task Subject="" Status="InProgress" Categories="a;b" StartDate="2026-12-14T08:00:00Z" DueDate="" IsReminderSet="true"/>
//           <Appointment Subject="" Start="..Z" End="..Z" Location="" AppointmentType="Single" RecurringMasterId="" ICalUid="">
//             <Organizer Name="..">x@y</Organizer> <RequiredAttendees>x@y</RequiredAttendees>
//           <Message Subject="" IsRead="false"> <ToRecipients>x@y</ToRecipients> ...      (Item ItemClass=".." Associated="true" for
//                                                                                           associated items, e.g. in "Common Views")
//   <PublicFolders> <Folder ...> </PublicFolders>   optional, for public folder id conversions
// Attribute names are the EWS property names; times are UTC (ISO 8601).
//
// What the code writes (Save, Update, Delete, Move) goes back into the file. Sync states list the ids a client has seen with a
// hash of their content, so SyncFolderItems/SyncFolderHierarchy report what changed in the file since. Subscriptions get the
// events (Created, NewMail for a new message, Modified, Moved, Deleted, folder Modified with UnreadCount) computed by comparing the data before
// and after every change, whether the service made it or the file was edited (a FileSystemWatcher reads it again).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);
}

namespace Microsoft.Exchange.WebServices.Data
{
    public sealed class ExchangeService
    {
        ExchangeCredentials _credentials;
        bool _useDefaultCredentials;

        public ExchangeService(ExchangeVersion requestedServerVersion) : this(requestedServerVersion, TimeZoneInfo.Local) { }
        public ExchangeService(ExchangeVersion requestedServerVersion, TimeZoneInfo timeZone) { RequestedServerVersion = requestedServerVersion; TimeZone = timeZone; }

        public ExchangeVersion RequestedServerVersion { get; }
        public TimeZoneInfo TimeZone { get; }
        public Uri Url { get; set; }
        public ExchangeServerInfo ServerInfo { get; internal set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; } = TraceFlags.All;
        public bool TraceEnabled { get; set; }
        public bool TraceEnablePrettyPrinting { get; set; }

        public ExchangeCredentials Credentials
        {
            get => _credentials;
            set { _credentials = value; if (value != null) _useDefaultCredentials = false; }
        }

        public bool UseDefaultCredentials
        {
            get => _useDefaultCredentials;
            set { _useDefaultCredentials = value; if (value) _credentials = null; }
        }

        #region requests

        internal void Trace(TraceFlags flag, string type, string text)
        {
            if (TraceEnabled && TraceListener != null && (TraceFlags & flag) != 0)
                TraceListener.Trace(type, $"<Trace Tag=\"{type}\" Tid=\"{Thread.CurrentThread.ManagedThreadId}\" Time=\"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\" Version=\"{RequestedServerVersion}\">{text}</Trace>");
        }

        /// <summary>One request: the data file behind Url, the user of the credentials, then the operation; traced when tracing is on.</summary>
        internal T Call<T>(string request, Func<Session, T> operation)
        {
            Trace(TraceFlags.EwsRequest, "EwsRequest", request + " @ " + Url);
            try
            {
                var r = MailboxData.For(Url).Run(this, operation);
                Trace(TraceFlags.EwsResponse, "EwsResponse", request + ": " + (r is IEnumerable e ? e.Cast<object>().Count() + " result(s)" : "Success"));
                return r;
            }
            catch (Exception ex)
            {
                Trace(TraceFlags.EwsResponse, "EwsResponse", request + ": " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
        }

        internal void RequireVersion(ExchangeVersion minimum, string what)
        {
            if (RequestedServerVersion < minimum) throw new ServiceVersionException($"{what} is only valid for Exchange Server version {minimum} or later versions.");
        }

        internal T BindItem<T>(ItemId id, PropertySet propertySet) where T : Item => Call("GetItem " + id, s => s.Materialize<T>(s.ItemElement(id.UniqueId), propertySet));

        #endregion

        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            Trace(TraceFlags.AutodiscoverRequest, "AutodiscoverRequest", emailAddress);
            var data = MailboxData.ForMailbox(emailAddress) ?? throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
            Url = data.Autodiscover(emailAddress, validateRedirectionUrlCallback == null ? null : new Func<string, bool>(validateRedirectionUrlCallback));
            Trace(TraceFlags.AutodiscoverResponse, "AutodiscoverResponse", emailAddress + ": " + Url);
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view) => FindFolders(parentFolderId, null, view);
        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view) => Call("FindFolder " + parentFolderId, s => s.FindFolders(parentFolderId, searchFilter, view));
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ViewBase view) => Call("FindItem " + parentFolderId, s => s.FindItems(parentFolderId, searchFilter, (ItemView)view));

        public FindItemsResults<Appointment> FindAppointments(FolderId parentFolderId, CalendarView calendarView) => Call("FindItem (calendar) " + parentFolderId, s => s.FindAppointments(parentFolderId, calendarView));

        public ServiceResponseCollection<ServiceResponse> LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet) =>
            Call("GetItem (load)", s => new ServiceResponseCollection<ServiceResponse>(items.Select(i =>
            {
                try { s.Reload(i, propertySet); return new ServiceResponse(); }
                catch (ServiceResponseException ex) { return new ServiceResponse(ex); }
            }).ToList()));

        public ServiceResponseCollection<GetItemResponse> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet) =>
            Call("GetItem (bind)", s => new ServiceResponseCollection<GetItemResponse>(itemIds.Select(id =>
            {
                try { return new GetItemResponse(s.Materialize<Item>(s.ItemElement(id.UniqueId), propertySet), null); }
                catch (ServiceResponseException ex) { return new GetItemResponse(null, ex); }
            }).ToList()));

        public ServiceResponseCollection<GetAttachmentResponse> GetAttachments(Attachment[] attachments, BodyType? bodyType, IEnumerable<PropertyDefinitionBase> additionalProperties) =>
            Call("GetAttachment", s => s.GetAttachments(attachments));

        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails) =>
            Call("ResolveNames " + nameToResolve, s => s.ResolveName(nameToResolve));

        public AlternateIdBase ConvertId(AlternateIdBase id, IdFormat destinationFormat) => Call("ConvertId " + destinationFormat, s => s.ConvertId(id, destinationFormat));

        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState) =>
            Call("SyncFolderItems " + syncFolderId, s => s.SyncFolderItems(syncFolderId, propertySet, ignoredItemIds, maxChangesReturned, syncScope, syncState));

        public ChangeCollection<FolderChange> SyncFolderHierarchy(FolderId syncFolderId, PropertySet propertySet, string syncState) =>
            Call("SyncFolderHierarchy " + syncFolderId, s => s.SyncFolderHierarchy(syncFolderId, propertySet, syncState));

        public PullSubscription SubscribeToPullNotifications(IEnumerable<FolderId> folderIds, int timeout, string watermark, params EventType[] eventTypes) =>
            Call("Subscribe (pull)", s => s.Subscribe(folderIds, f => new PullSubscription(this, f, eventTypes)));

        public PushSubscription SubscribeToPushNotifications(IEnumerable<FolderId> folderIds, Uri url, int frequency, string watermark, params EventType[] eventTypes) =>
            Call("Subscribe (push) " + url, s => s.Subscribe(folderIds, f => new PushSubscription(this, f, eventTypes, url, frequency)));

        public StreamingSubscription SubscribeToStreamingNotifications(IEnumerable<FolderId> folderIds, params EventType[] eventTypes) =>
            Call("Subscribe (streaming)", s => s.Subscribe(folderIds, f => new StreamingSubscription(this, f, eventTypes)));
    }
}
