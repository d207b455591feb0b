// Stand-in for the Outlook interop assembly (Microsoft.Office.Interop.Outlook): declarations only, as the interop assembly declares them; no Outlook runs behind them.
namespace Microsoft.Office.Interop.Outlook
{
	using System;
	using System.Collections;

	public interface Application
	{
		string DefaultProfileName { get; }
		NameSpace Session { get; }
		object CreateItem(OlItemType ItemType);
		object ActiveWindow();
		Explorer ActiveExplorer();
	}

	public interface NameSpace
	{
		Accounts Accounts { get; }
		MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null);
		object GetItemFromID(string EntryIDItem, object EntryIDStore = null);
		MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
		Recipient CreateRecipient(string RecipientName);
		MAPIFolder GetSharedDefaultFolder(Recipient Recipient, OlDefaultFolders FolderType);
	}

	/// <summary>
	/// Only enumeration is declared here; the interop Accounts collection also has Count and an
	/// Item indexer, which code built on this stub cannot call.
	/// </summary>
	public interface Accounts : IEnumerable { }

	public interface Account
	{
		OlAccountType AccountType { get; }
		string DisplayName { get; }
		string AutoDiscoverXml { get; }
		string SmtpAddress { get; }
	}

	public interface Explorer
	{
		Selection Selection { get; }
		NavigationPane NavigationPane { get; }
		MAPIFolder CurrentFolder { get; set; }
		void Display();
		void Activate();
	}

	public interface Selection : IEnumerable
	{
		int Count { get; }
	}

	public interface Inspector
	{
		object CurrentItem { get; }
		void Activate();
		void Display(object Modal = null);
		void Close(OlInspectorClose SaveMode);
	}

	public interface NavigationPane
	{
		NavigationModules Modules { get; }
		NavigationModule CurrentModule { get; set; }
	}

	public interface NavigationModules
	{
		NavigationModule GetNavigationModule(OlNavigationModuleType ModuleType);
	}

	public interface NavigationModule { }

	public interface CalendarModule : NavigationModule
	{
		NavigationGroups NavigationGroups { get; }
	}

	public interface NavigationGroups
	{
		NavigationGroup GetDefaultNavigationGroup(OlGroupType DefaultFolderGroup);
		int Count { get; }
		NavigationGroup this[object Index] { get; }
	}

	public interface NavigationGroup
	{
		string Name { get; }
		NavigationFolders NavigationFolders { get; }
	}

	public interface NavigationFolders
	{
		NavigationFolder Add(MAPIFolder Folder);
		int Count { get; }
		NavigationFolder this[object Index] { get; }
	}

	public interface NavigationFolder
	{
		bool IsSelected { get; set; }
		string DisplayName { get; }
		MAPIFolder Folder { get; }
	}

	public interface MAPIFolder
	{
		Items Items { get; }
		Explorer GetExplorer(object DisplayMode = null);
		string EntryID { get; }
		string StoreID { get; }
		void Display();
	}

	public interface Folder : MAPIFolder { }

	public interface Items
	{
		dynamic Add(object Type = null);
		object Find(string Filter);
	}

	public interface MailItem
	{
		string To { get; set; }
		string BCC { get; set; }
		string CC { get; set; }
		string HTMLBody { get; set; }
		string Body { get; set; }
		string Subject { get; set; }
		bool ReadReceiptRequested { get; set; }
		bool OriginatorDeliveryReportRequested { get; set; }
		OlImportance Importance { get; set; }
		Attachments Attachments { get; }
		void Display(object Modal = null);
	}

	public interface Attachments
	{
		Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null);
		Attachment this[object Index] { get; }
	}

	public interface Attachment
	{
		void SaveAsFile(string Path);
	}

	public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_BeforeAutoSaveEventHandler(ref bool Cancel);
	public delegate void ItemEvents_10_BeforeDeleteEventHandler(object Item, ref bool Cancel);
	public delegate void ItemEvents_10_UnloadEventHandler();

	public interface JournalItem
	{
		OlSensitivity Sensitivity { get; set; }
		DateTime Start { get; set; }
		DateTime End { get; set; }
		int Duration { get; set; }
		string Type { get; set; }
		string Subject { get; set; }
		string Body { get; set; }
		string Categories { get; set; }
		string EntryID { get; }
		UserProperties UserProperties { get; }
		Inspector GetInspector { get; }
		void Display(object Modal = null);
		event ItemEvents_10_WriteEventHandler Write;
		event ItemEvents_10_UnloadEventHandler Unload;
	}

	public interface TaskItem
	{
		string Subject { get; set; }
		string Categories { get; set; }
		string Body { get; set; }
		UserProperties UserProperties { get; }
		DateTime StartDate { get; set; }
		DateTime DueDate { get; set; }
		OlTaskStatus Status { get; set; }
		OlImportance Importance { get; set; }
		OlSensitivity Sensitivity { get; set; }
		bool ReminderSet { get; set; }
		DateTime ReminderTime { get; set; }
		string ReminderSoundFile { get; set; }
		bool Complete { get; set; }
		DateTime DateCompleted { get; set; }
		void Display(object Modal = null);
		void MarkComplete();
	}

	public interface AppointmentItem
	{
		string Subject { get; set; }
		string Body { get; set; }
		bool AllDayEvent { get; set; }
		int Duration { get; set; }
		DateTime End { get; set; }
		DateTime Start { get; set; }
		OlImportance Importance { get; set; }
		string Location { get; set; }
		OlSensitivity Sensitivity { get; set; }
		OlMeetingStatus MeetingStatus { get; set; }
		Recipients Recipients { get; }
		bool IsRecurring { get; }
		OlRecurrenceState RecurrenceState { get; }
		Inspector GetInspector { get; }
		RecurrencePattern GetRecurrencePattern();
		void Display(object Modal = null);
	}

	public interface Recipients
	{
		Recipient Add(string Name);
	}

	/// <summary>
	/// Declares no members, unlike the interop Recipient, which has Resolve, Resolved, Name and
	/// Address among others.
	/// </summary>
	public interface Recipient { }

	public interface RecurrencePattern
	{
		AppointmentItem GetOccurrence(DateTime StartDate);
	}

	public interface ContactItem
	{
		string EntryID { get; }
		object Parent { get; }
		bool HasPicture { get; }
		Attachments Attachments { get; }
		Inspector GetInspector { get; }
		void AddPicture(string Path);
		void Display(object Modal = null);
		void Save();
		event ItemEvents_10_BeforeAutoSaveEventHandler BeforeAutoSave;
		event ItemEvents_10_BeforeDeleteEventHandler BeforeDelete;
		event ItemEvents_10_UnloadEventHandler Unload;
		event ItemEvents_10_WriteEventHandler Write;
		string BusinessTelephoneNumber { get; set; }
		string Business2TelephoneNumber { get; set; }
		string CompanyMainTelephoneNumber { get; set; }
		string AssistantTelephoneNumber { get; set; }
		string HomeTelephoneNumber { get; set; }
		string Home2TelephoneNumber { get; set; }
		string PrimaryTelephoneNumber { get; set; }
		string MobileTelephoneNumber { get; set; }
		string CarTelephoneNumber { get; set; }
		string RadioTelephoneNumber { get; set; }
		string PagerNumber { get; set; }
		string OtherTelephoneNumber { get; set; }
		string CallbackTelephoneNumber { get; set; }
		string ISDNNumber { get; set; }
		string TTYTDDTelephoneNumber { get; set; }
		string BusinessFaxNumber { get; set; }
		string HomeFaxNumber { get; set; }
		string JobTitle { get; set; }
		string CompanyName { get; set; }
		string Department { get; set; }
		string OfficeLocation { get; set; }
		string CustomerID { get; set; }
		string BusinessAddressStreet { get; set; }
		string BusinessAddressCity { get; set; }
		string BusinessAddressPostalCode { get; set; }
		string BusinessAddressCountry { get; set; }
		string BusinessAddressState { get; set; }
		string HomeAddressStreet { get; set; }
		string HomeAddressCity { get; set; }
		string HomeAddressPostalCode { get; set; }
		string HomeAddressCountry { get; set; }
		string HomeAddressState { get; set; }
		string OtherAddressStreet { get; set; }
		string OtherAddressCity { get; set; }
		string OtherAddressPostalCode { get; set; }
		string OtherAddressCountry { get; set; }
		string OtherAddressState { get; set; }
		string FullName { get; set; }
		string FirstName { get; set; }
		string LastName { get; set; }
		string Email1Address { get; set; }
		string Email2Address { get; set; }
		string Email3Address { get; set; }
		string IMAddress { get; set; }
		string WebPage { get; set; }
		string Subject { get; set; }
		string Body { get; set; }
	}

	public interface PostItem
	{
		string Subject { get; set; }
		string SenderName { get; }
		string SenderEmailAddress { get; }
	}

	/// <summary>
	/// Declares no members, unlike the interop NoteItem, which has Body, Subject and Display among
	/// others.
	/// </summary>
	public interface NoteItem { }

	public interface UserProperties
	{
		UserProperty Find(string Name, object Custom = null);
		UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null);
	}

	public interface UserProperty
	{
		object Value { get; set; }
	}

	public enum OlAccountType { olExchange = 0, olImap = 1, olPop3 = 2, olHttp = 3, olEas = 4, olOtherAccount = 5 }
	public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olJournalItem = 4, olNoteItem = 5, olPostItem = 6, olDistributionListItem = 7 }
	public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
	public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }
	public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
	public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
	/// <summary>
	/// Holds four of the interop enum's values, with the same numbers; others such as
	/// olFolderSentMail (5) and olFolderTasks (13) are absent, so casting those numbers gives
	/// unnamed values.
	/// </summary>
	public enum OlDefaultFolders { olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderJournal = 11 }
	/// <summary>
	/// The interop enum has more modules, such as olModuleTasks; only these three are named here.
	/// </summary>
	public enum OlNavigationModuleType { olModuleMail = 0, olModuleCalendar = 1, olModuleContacts = 2 }
	public enum OlGroupType { olCustomFoldersGroup = 0, olMyFoldersGroup = 1, olPeopleFoldersGroup = 2 }
	public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1 }
	public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
	public enum OlUserPropertyType { olText = 1, olNumber = 3 }
	public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
}
