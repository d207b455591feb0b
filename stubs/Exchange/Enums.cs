// Stands in for the enumerations of the EWS Managed API (Microsoft.Exchange.WebServices.Data).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

    public enum WellKnownFolderName
    {
        Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks, MsgFolderRoot, PublicFoldersRoot, Root,
        JunkEmail, SearchFolders, VoiceMail, RecoverableItemsRoot, RecoverableItemsDeletions, RecoverableItemsVersions, RecoverableItemsPurges,
        ArchiveRoot, ArchiveMsgFolderRoot, ArchiveDeletedItems, ArchiveRecoverableItemsRoot, ArchiveRecoverableItemsDeletions,
        ArchiveRecoverableItemsVersions, ArchiveRecoverableItemsPurges, SyncIssues, Conflicts, LocalFailures, ServerFailures, RecipientCache,
        QuickContacts, ConversationHistory, ToDoSearch, MyContacts, Archive, AdminAuditLogs, PeopleConnect, Directory, IMContactList, Favorites
    }

    public enum Importance { Low, Normal, High }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }
    public enum EventType { Status, NewMail, Deleted, Modified, Moved, Copied, Created, FreeBusyChanged }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum ChangeType { Create, Update, Delete, ReadFlagChange }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
    public enum DefaultExtendedPropertySet { Meeting, Appointment, Common, PublicStrings, Address, InternetHeaders, CalendarAssistant, UnifiedMessaging, Task, Sharing }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum ImAddressKey { ImAddress1, ImAddress2, ImAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum FolderTraversal { Shallow, Deep, SoftDeleted }
    public enum ItemTraversal { Shallow, SoftDeleted, Associated }
    public enum IdFormat { EwsLegacyId, EwsId, EntryId, HexEntryId, StoreId, OwaId }
    public enum LogicalOperator { And, Or }
    public enum MapiPropertyType { ApplicationTime, ApplicationTimeArray, Binary, BinaryArray, Boolean, CLSID, CLSIDArray, Currency, CurrencyArray, Double, DoubleArray, Error, Float, FloatArray, Integer, IntegerArray, Long, LongArray, Null, Object, ObjectArray, Short, ShortArray, SystemTime, SystemTimeArray, String, StringArray }
    public enum PhoneNumberKey
    {
        AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone, HomePhone2,
        Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone, BusinessMobile, BusinessAssistantPhone, HomeMobile, Other
    }
    public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }
    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum ServiceResult { Success, Warning, Error }
    public enum SyncFolderItemsScope { NormalItems, NormalAndAssociatedItems }
    /// <summary>
    /// The library's ServiceError enumeration lists a great many error codes, but this stub keeps
    /// only the ten named here, so any other code the real API reports cannot be expressed.
    /// </summary>
    public enum ServiceError
    {
        NoError, ErrorAccessDenied, ErrorFolderExists, ErrorFolderNotFound, ErrorInvalidIdMalformed, ErrorInvalidSyncStateData,
        ErrorItemNotFound, ErrorNonExistentMailbox, ErrorSubscriptionNotFound, ErrorInvalidServerVersion
    }

    [Flags]
    public enum TraceFlags : long
    {
        None = 0, EwsRequest = 1, EwsResponse = 2, EwsResponseHttpHeaders = 4, AutodiscoverRequest = 8, AutodiscoverResponse = 16,
        AutodiscoverResponseHttpHeaders = 32, AutodiscoverConfiguration = 64, DebugMessage = 128, All = long.MaxValue
    }
}
