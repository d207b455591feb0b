// Stand-in for the host client's ECtiClientDatabaseLib type library: interfaces and enums as its interop assembly declares them, nothing that runs.
namespace ECtiClientDatabaseLib
{
	using System;
	using System.Runtime.InteropServices;
	using ECtiClientLib;

	/// <summary>
	/// These interfaces carry no ComImport or Guid attributes, unlike those of an interop assembly,
	/// so a COM object cannot be cast to them.
	/// </summary>
	public interface ICOMDatabaseItemEvents
	{
	}

	public interface ICOMDatabaseSearchNode
	{
		ICOMDatabaseSearchNode Clone();
		void FindContacts([MarshalAs(UnmanagedType.IUnknown)][In] object pFindOptions, [MarshalAs(UnmanagedType.IUnknown)][In] object pContacts, [MarshalAs(UnmanagedType.IUnknown)][In][Out] object pFindResponse);
		string GetFolderPath();
		void GetFromXML(string bstrXMLNode);
		string GetName();
		string GetToolTipText();
		object GetPropertyPages(int lFlags);
		string GetXMLNodeName();
		void Initialize();
		void IsNodeEqual(ICOMDatabaseSearchNode pSearchNode);
		int IsPhoneBook();
		int IsRemovable();
		void SetToXML(out string pbstrXMLNode);
	}

	public interface ICOMAddInDatabase
	{
		ICOMDatabaseSearchNode AutoConfigureSearchNode();
		ICOMDatabaseSearchNode CreateSearchNode();
		void Exit();
		void Init();
		void GetAddInSystemInformations(out object pvarProperties);
		string GetDatabaseGroup();
		string GetDatabaseID();
		string GetDatabaseName();
		string GetDatabaseStoreID();
		void GetFromXML(string bstrXMLNode);
		void SetToXML(out string pbstrXMLNode);
		object GetIcon();
		int IsConfigurable();
	}

	public interface ICOMAddInDatabaseLateInit
	{
		void CompleteInit();
	}

	public interface ICOMDatabaseAppointmentNotify
	{
		void OnAppointmentsReload(object pAppointments);
	}

	public interface ICOMDatabaseAppointmentBase
	{
		void AttachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify, int lDaysSpan, object pAppointments);
		void DetachAppointmentNotify(ICOMDatabaseAppointmentNotify pAppointmentNotify);
	}

	public interface ICOMDatabaseCalendarFolder
	{
		void IsCalendarFolderAvailable();
		void IsOpenUserCalendarFolderAllowed(object pContact);
		void OpenCalendarFolder();
		void OpenUserCalendarFolder(object pContact);
	}

	public interface ICOMDatabaseFolderChooser
	{
		void OpenFolderChooser(int lFolderType, int lhWndParent, ref string pbstrFolderEntryID, ref string pbstrFolderStoreID);
	}

	public interface ICOMDatabaseFolderBase
	{
		void GetDefaultFolder(int lFolderType, out string pbstrFolderEntryID, out string pbstrFolderStoreID);
		void GetFolderName(string bstrFolderEntryID, string bstrFolderStoreID, out string pbstrFolderName, out string pbstrStoreName);
		ICOMDatabaseFolderChooser GetFolderChooser();
		void GetFolderType(string bstrFolderEntryID, string bstrFolderStoreID, out int plFolderType);
	}

	public interface ICOMDatabaseContactBase
	{
		void GetContactByEntryID(string bstrEntryID, string bstrEntryIDStore, object pContact);
		void IsContactFromOwnInformationStore(object pContact);
	}

	public interface ICOMDatabaseContactInspector
	{
		void CreateContact(object pContact, string bstrFolderEntryID, string bstrFolderStoreID, ICOMDatabaseItemEvents pEventSinkHandler);
		void IsContactFieldAvailable(uint ulPropertyTag, string bstrFolderEntryID, string bstrFolderStoreID);
		void IsContactInspectorAvailable();
		void OpenContact(object pContact, ICOMDatabaseItemEvents pEventSinkHandler);
	}

	public interface ICOMDatabaseContactFolder
	{
		void IsContactFolderAvailable();
		void OpenContactFolder(object pContact);
	}

	public interface ICOMDatabaseContactSearch
	{
		ICOMDatabaseSearchNode AddSearchNode(int lWndParent);
	}

	public interface ICOMDatabaseFolderNavigator
	{
		object GetRootFolders();
		object GetChildFolders(string bstrFolderID, string bstrFolderStoreID);
		void GetParentFolder(string bstrFolderEntryID, string bstrFolderStoreID, out string pbstrParentFolderEntryID, out string pbstrParentFolderStoreID);
	}

	public interface ICOMDatabaseTaskNotify
	{
		void OnTaskItemAdded(object pTask);
		void OnTaskItemModified(object pTask);
		void OnTaskItemRemoved(string bstrTaskID);
		void OnTasksReload(IECOMTasks pTasks);
	}

	[Flags]
	public enum eTaskSaveFlags
	{
		eTaskSaveFlagReminder = 1,
		eTaskSaveFlagState = 2,
		eTaskSaveFlagContact = 4,
	}
}

namespace ECtiClientDatabaseLib
{
	// The mail client routing the host calls on a database add-in: inbox, e-mail, task, appointment and journal inspectors, the selection.
	public interface ICOMDatabaseInboxFolder
	{
		void OpenInboxFolder();
	}

	public interface ICOMDatabaseEmailInspector
	{
		void CreateEmailInspector(object pEMail);
	}

	public interface ICOMDatabaseTaskInspector
	{
		void CreateTaskInspector(object pContact, string bstrNumber, string bstrSubject);
		void ShowTask(object pTask);
	}

	public interface ICOMDatabaseAppointmentInspector
	{
		void CreateAppointmentInspector(object pAppointment, string[] bstrArrayAttendees);
		void ShowAppointment(object pAppointment);
	}

	public interface ICOMDatabaseJournalInspector
	{
		void IsJournalInspectorAvailable(string bstrJournalFolderStoreID);
		void CreateJournalInspector(string bstrConnectionID, string bstrMSN, string bstrCurrentNumberSC, string bstrSubject, System.DateTime dtConnected, System.DateTime dtEnd, object pContact, string bstrProvider, string bstrProjectPIN, int bPrivateCall, string bstrNote, string bstrCategory, int bSave, out string pbstrEntryID, out string pbstrStoreID, string bstrFolderEntryID, string bstrFolderStoreID);
		int ShowJournalItem(string bstrConnectionID, string bstrJournalFolderStoreID);
	}

	public interface ICOMDatabaseSelection
	{
		void GetSelectedContacts(object pContacts);
		int IsInForeground();
	}
}

namespace ECtiClientDatabaseLib
{
	// The task list the host keeps from a database add-in: attach its notify sink and task container, write back, delete.
	public interface ICOMDatabaseTaskBase
	{
		void AttachTaskNotify(ICOMDatabaseTaskNotify pTaskNotify, object pTasks);
		void DetachTaskNotify(ICOMDatabaseTaskNotify pTaskNotify);
		void UpdateTask(object pTask, int lFlags);
		void DeleteTask(object pTask);
	}
}
