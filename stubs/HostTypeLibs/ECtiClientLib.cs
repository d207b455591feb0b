// Stand-in for the host client's ECtiClientLib type library: interfaces as its interop assembly declares them, nothing that runs.
namespace ECtiClientLib
{
	using System;

	/// <summary>
	/// These interfaces lack the ComImport and Guid attributes an interop assembly gives them, so a
	/// COM object cannot be cast to them.
	/// </summary>
	public interface IECOMContact4
	{
		string AssistantTelephoneNumber { get; set; }
		string Body { get; set; }
		string BusinessAddressCity { get; set; }
		string BusinessAddressCountry { get; set; }
		string BusinessAddressPostalCode { get; set; }
		string BusinessAddressState { get; set; }
		string BusinessAddressStreet { get; set; }
		string CallbackTelephoneNumber { get; set; }
		string CarTelephoneNumber { get; set; }
		string Company { get; set; }
		string CompanyMainTelephoneNumber { get; set; }
		int CopyProtected { get; set; }
		int CtiServerUser { get; set; }
		string CtiServerUserName { get; set; }
		string CustomerID { get; set; }
		string DatabaseName { get; set; }
		string Department { get; set; }
		string DirectWebLink { get; set; }
		string DisplayName { get; set; }
		string EMail { get; set; }
		string EMail2 { get; set; }
		string EMail3 { get; set; }
		string EntryID { get; set; }
		string EntryIDDB { get; set; }
		string EntryIDStore { get; set; }
		string FaxBusiness { get; set; }
		string FaxHome { get; set; }
		string FirstName { get; set; }
		string ISDNTelephoneNumber { get; set; }
		string JobTitle { get; set; }
		string LastName { get; set; }
		string OfficeRoomNumber { get; set; }
		string OtherAddressCity { get; set; }
		string OtherAddressCountry { get; set; }
		string OtherAddressPostalCode { get; set; }
		string OtherAddressState { get; set; }
		string OtherAddressStreet { get; set; }
		string OtherTelephoneNumber { get; set; }
		string PagerTelephoneNumber { get; set; }
		string PhoneBusiness { get; set; }
		string PhoneBusiness2 { get; set; }
		string PhoneHome { get; set; }
		string PhoneHome2 { get; set; }
		string PhoneMobile { get; set; }
		string PrimaryTelephoneNumber { get; set; }
		string PrivateAddressCity { get; set; }
		string PrivateAddressCountry { get; set; }
		string PrivateAddressPostalCode { get; set; }
		string PrivateAddressState { get; set; }
		string PrivateAddressStreet { get; set; }
		int PrivateContact { get; set; }
		string RadioTelephoneNumber { get; set; }
		string SIPAddress { get; set; }
		string TTYTTDTelephoneNumber { get; set; }
		string WebPageURL { get; set; }
		object CustomBinaryFields { get; set; }
		object CustomFields { get; set; }
		object GetBinaryFieldValue(string bstrKey);
		string GetFieldValue(string bstrKey);
		void SetBinaryFieldValue(string bstrKey, object varValue);
		void SetFieldValue(string bstrKey, string bstrValue);
	}

	public interface IECOMContacts4
	{
		int Count { get; }
		void Add(object pContact);
	}

	public interface IFindOptions4
	{
		string Company { get; set; }
		string CustomerID { get; set; }
		object CustomFields { get; set; }
		string DatabaseName { get; set; }
		string Department { get; set; }
		int DisplayNameFormat { get; set; }
		string EMail { get; set; }
		string FirstName { get; set; }
		int Flags { get; set; }
		string LastName { get; set; }
		int MaxNumEntries { get; set; }
		string PhoneNo { get; set; }
		string StreetAddress { get; set; }
		string UserName { get; set; }
		string ZIPCodeOrCity { get; set; }
		void Clear();
		void GetAreaCodeAndCity(out string pbstrAreaCode, out string pbstrCity);
		string GetFieldValue(string bstrKey);
		string GetFindHash();
		void GetStreetNameAndHouseNumber(out string pbstrStreetName, out string pbstrHouseNumber);
		int IsDatabaseIncluded(string bstrDatabaseName, int lExactMatch);
		int IsEmpty();
		int IsLastNameMultifiedSearch();
		int IsPhoneNumberSearch();
		void SetFieldValue(string bstrKey, string bstrValue);
	}

	public interface IECOMMail
	{
		string GetRecipients();
		string GetRecipientsBcc();
		string GetRecipientsCc();
		string BodyHTML { get; }
		string BodyPlainText { get; }
		string Subject { get; }
		bool ReadReceiptRequested { get; }
		bool OriginatorDeliveryReportRequested { get; }
		int Importance { get; }
		object Attachments { get; }
	}

	public interface IECOMAppointment
	{
		int AllDay { get; set; }
		string Body { get; set; }
		string Category { get; set; }
		string DataSource { get; set; }
		int Duration { get; set; }
		DateTime End { get; set; }
		string EntryID { get; set; }
		int Importance { get; set; }
		string InstanceKey { get; set; }
		string Location { get; set; }
		string OwnerName { get; set; }
		int Sensitivity { get; set; }
		DateTime Start { get; set; }
		int Status { get; set; }
		string Subject { get; set; }
		string GetFieldValue(string bstrKey);
	}

	public interface ECOMAppointment : IECOMAppointment
	{
	}

	public interface IECOMAppointments
	{
		int Count { get; }
		void Add(object pAppointment);
		void Clear();
	}

	public interface IECOMTask
	{
		string TaskID { get; set; }
		string EntryIDStore { get; set; }
		string InstanceKey { get; set; }
		int ReminderActive { get; set; }
		DateTime ReminderTime { get; set; }
		int State { get; set; }
		object DatabaseContact { get; }
		string Subject { get; set; }
		string CallPhoneNumber { get; set; }
	}

	public interface IECOMTasks
	{
		void Add(object pTask);
	}

	public interface IUIHelper
	{
		string LoadResString(int id);
	}
}
