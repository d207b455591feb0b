/*
 * A COM-visible contact that DataContractSerializer can store, as the contact cache does. Its
 * fixed fields are properties; extra string and binary fields live in dictionaries keyed by name.
 * GetFieldValue checks the string dictionary before the fixed properties. The CustomFields and
 * CustomBinaryFields getters turn the dictionaries into two-row arrays, which CopyTo uses to push
 * custom fields into another IECOMContact4.
 */
namespace Jallavik.Client.DatabaseAddinCommons
{
    using ECtiClientLib;

    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Only members marked DataMember are written; the two array views are marked IgnoreDataMember.
    /// </summary>
    [ComVisible(true)]
    [DataContract]
    public class COMContact :
        IECOMContact4
    {
        /// <summary>
        /// EmitDefaultValue=false leaves null strings and zero integers out of the stored data;
        /// they read back as null and 0.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        public string AssistantTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Body { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BusinessAddressCity { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BusinessAddressCountry { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BusinessAddressPostalCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BusinessAddressState { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BusinessAddressStreet { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CallbackTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CarTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Company { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CompanyMainTelephoneNumber { get; set; }

        /// <summary>
        /// Integer flag; a value of 0 is not written and reads back as 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int CopyProtected { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int CtiServerUser { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CtiServerUserName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string CustomerID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DatabaseName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Department { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DirectWebLink { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EMail { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EMail2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EMail3 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EntryID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EntryIDDB { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string EntryIDStore { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string FaxBusiness { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string FaxHome { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string FirstName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ISDNTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string JobTitle { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LastName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OfficeRoomNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherAddressCity { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherAddressCountry { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherAddressPostalCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherAddressState { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherAddressStreet { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string OtherTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PagerTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneBusiness { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneBusiness2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneHome { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneHome2 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneMobile { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrimaryTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivateAddressCity { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivateAddressCountry { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivateAddressPostalCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivateAddressState { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string PrivateAddressStreet { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public int PrivateContact { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string RadioTelephoneNumber { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string SIPAddress { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string TTYTTDTelephoneNumber { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public string WebPageURL { get; set; }

        /// <summary>
        /// Custom string fields set through SetFieldValue. DataContractSerializer does not run
        /// field initializers when it reads, so these dictionaries are non-null after loading only
        /// because they are always written.
        /// </summary>
        [DataMember]
        public Dictionary<string, string> _fields = new Dictionary<string, string>();

        /// <summary>
        /// Custom binary fields; a key can map to null when SetBinaryFieldValue was given null.
        /// </summary>
        [DataMember]
        public Dictionary<string, byte[]> _binaryfields = new Dictionary<string, byte[]>();

        /// <summary>
        /// Keys and values are typed object, so their runtime types must be known to the
        /// serializer. GetFieldValue and CopyTo do not read this dictionary.
        /// </summary>
        [DataMember]
        public Dictionary<object, object> InternalAdditionalProperties = new Dictionary<object, object>();


        /// <summary>
        /// Returns null when there are no binary fields, otherwise a two-row object array built
        /// from the dictionary.
        /// </summary>
        [IgnoreDataMember]
        public object CustomBinaryFields
        {
            get 
            {
                if (_binaryfields.Count == 0)
                    return null;

                // Shape is [2, count]: row 0 holds keys and row 1 holds values, one column per
                // entry, in the dictionary's enumeration order.
                var arr = System.Array.CreateInstance(typeof(object), 2, _binaryfields.Count);

                int i = 0;
                foreach (var item in _binaryfields)
                {
                    arr.SetValue(item.Key, 0, i);
                    arr.SetValue(item.Value, 1, i);
                    i++;
                }
                return arr;
            }
            set
            {

            }
        }

        /// <summary>
        /// Returns null when there are no custom string fields. Otherwise it returns a string array
        /// of shape [2, count]. For example, {"A":"1","B":"2"} gives [0,0]="A", [1,0]="1",
        /// [0,1]="B", [1,1]="2", with GetLength(1) = 2.
        /// </summary>
        [IgnoreDataMember]
        public object CustomFields
        {
            get
            {
                if (_fields.Count == 0)
                    return null;

                var arr = System.Array.CreateInstance(typeof(string), 2, _fields.Count);

                int i = 0;
                foreach (var item in _fields)
                {
                    arr.SetValue(item.Key, 0, i);
                    arr.SetValue(item.Value, 1, i);
                    i++;
                }
                return arr;
            }
            set
            {}
        }

        /// <summary>
        /// A key never set throws KeyNotFoundException; a key set to null returns null.
        /// </summary>
        public object GetBinaryFieldValue(string bstrKey)
        {
            return _binaryfields[bstrKey];
        }

        /// <summary>
        /// Looks in the custom string fields first, then in the fixed properties. Integer
        /// properties are returned as decimal text, so a PrivateContact of 0 gives "0".
        /// </summary>
        public string GetFieldValue(string bstrKey)
        {
            // A custom field named like a property hides it. After SetFieldValue("Company", "X"),
            // this returns "X" while the Company property is unchanged.
            if (_fields.ContainsKey(bstrKey))
                return _fields[bstrKey];

            switch (bstrKey)
            {
                case "AssistantTelephoneNumber": return this.AssistantTelephoneNumber;
                case "Body": return this.Body;
                case "BusinessAddressCity": return this.BusinessAddressCity;
                case "BusinessAddressCountry": return this.BusinessAddressCountry;
                case "BusinessAddressPostalCode": return this.BusinessAddressPostalCode;
                case "BusinessAddressState": return this.BusinessAddressState;
                case "BusinessAddressStreet": return this.BusinessAddressStreet;
                case "CallbackTelephoneNumber": return this.CallbackTelephoneNumber;
                case "CarTelephoneNumber": return this.CarTelephoneNumber;
                case "Company": return this.Company;
                case "CompanyMainTelephoneNumber": return this.CompanyMainTelephoneNumber;
                case "CopyProtected": return this.CopyProtected.ToString();
                case "CtiServerUser": return this.CtiServerUser.ToString();
                case "CtiServerUserName": return this.CtiServerUserName;
                case "CustomerID": return this.CustomerID;
                case "DatabaseName": return this.DatabaseName;
                case "Department": return this.Department;
                case "DirectWebLink": return this.DirectWebLink;
                case "DisplayName": return this.DisplayName;
                case "EMail": return this.EMail;
                case "EMail2": return this.EMail2;
                case "EMail3": return this.EMail3;
                case "EntryID": return this.EntryID;
                case "EntryIDDB": return this.EntryIDDB;
                case "EntryIDStore": return this.EntryIDStore;
                case "FaxBusiness": return this.FaxBusiness;
                case "FaxHome": return this.FaxHome;
                case "FirstName": return this.FirstName;
                case "ISDNTelephoneNumber": return this.ISDNTelephoneNumber;
                case "JobTitle": return this.JobTitle;
                case "LastName": return this.LastName;
                case "OfficeRoomNumber": return this.OfficeRoomNumber;
                case "OtherAddressCity": return this.OtherAddressCity;
                case "OtherAddressCountry": return this.OtherAddressCountry;
                case "OtherAddressPostalCode": return this.OtherAddressPostalCode;
                case "OtherAddressState": return this.OtherAddressState;
                case "OtherAddressStreet": return this.OtherAddressStreet;
                case "OtherTelephoneNumber": return this.OtherTelephoneNumber;
                case "PagerTelephoneNumber": return this.PagerTelephoneNumber;
                case "PhoneBusiness": return this.PhoneBusiness;
                case "PhoneBusiness2": return this.PhoneBusiness2;
                case "PhoneHome": return this.PhoneHome;
                case "PhoneHome2": return this.PhoneHome2;
                case "PhoneMobile": return this.PhoneMobile;
                case "PrimaryTelephoneNumber": return this.PrimaryTelephoneNumber;
                case "PrivateAddressCity": return this.PrivateAddressCity;
                case "PrivateAddressCountry": return this.PrivateAddressCountry;
                case "PrivateAddressPostalCode": return this.PrivateAddressPostalCode;
                case "PrivateAddressState": return this.PrivateAddressState;
                case "PrivateAddressStreet": return this.PrivateAddressStreet;
                case "PrivateContact": return this.PrivateContact.ToString();
                case "RadioTelephoneNumber": return this.RadioTelephoneNumber;
                case "SIPAddress": return this.SIPAddress;
                case "TTYTTDTelephoneNumber": return this.TTYTTDTelephoneNumber;
                case "WebPageURL": return this.WebPageURL;

                // Unknown names give an empty string, whereas a known but unset string property
                // gives null.
                default: return "";
            }
        }

        /// <summary>
        /// Assigns every fixed property to the target, then replays the binary fields and the
        /// string fields through the target's own setters, one call per array column.
        /// </summary>
        public void CopyTo(IECOMContact4 target)
        {
            target.AssistantTelephoneNumber = AssistantTelephoneNumber;
            target.Body = Body;
            target.BusinessAddressCity = BusinessAddressCity;
            target.BusinessAddressCountry = BusinessAddressCountry;
            target.BusinessAddressPostalCode = BusinessAddressPostalCode;
            target.BusinessAddressState = BusinessAddressState;
            target.BusinessAddressStreet = BusinessAddressStreet;
            target.CallbackTelephoneNumber = CallbackTelephoneNumber;
            target.CarTelephoneNumber = CarTelephoneNumber;
            target.Company = Company;
            target.CompanyMainTelephoneNumber = CompanyMainTelephoneNumber;
            target.CopyProtected = CopyProtected;
            target.CtiServerUser = CtiServerUser;
            target.CtiServerUserName = CtiServerUserName;
            target.CustomerID = CustomerID;
            target.DatabaseName = DatabaseName;
            target.Department = Department;
            target.DirectWebLink = DirectWebLink;
            target.DisplayName = DisplayName;
            target.EMail = EMail;
            target.EMail2 = EMail2;
            target.EMail3 = EMail3;
            target.EntryID = EntryID;
            target.EntryIDDB = EntryIDDB;
            target.EntryIDStore = EntryIDStore;
            target.FaxBusiness = FaxBusiness;
            target.FaxHome = FaxHome;
            target.FirstName = FirstName;
            target.ISDNTelephoneNumber = ISDNTelephoneNumber;
            target.JobTitle = JobTitle;
            target.LastName = LastName;
            target.OfficeRoomNumber = OfficeRoomNumber;
            target.OtherAddressCity = OtherAddressCity;
            target.OtherAddressCountry = OtherAddressCountry;
            target.OtherAddressPostalCode = OtherAddressPostalCode;
            target.OtherAddressState = OtherAddressState;
            target.OtherAddressStreet = OtherAddressStreet;
            target.OtherTelephoneNumber = OtherTelephoneNumber;
            target.PagerTelephoneNumber = PagerTelephoneNumber;
            target.PhoneBusiness = PhoneBusiness;
            target.PhoneBusiness2 = PhoneBusiness2;
            target.PhoneHome = PhoneHome;
            target.PhoneHome2 = PhoneHome2;
            target.PhoneMobile = PhoneMobile;
            target.PrimaryTelephoneNumber = PrimaryTelephoneNumber;
            target.PrivateAddressCity = PrivateAddressCity;
            target.PrivateAddressCountry = PrivateAddressCountry;
            target.PrivateAddressPostalCode = PrivateAddressPostalCode;
            target.PrivateAddressState = PrivateAddressState;
            target.PrivateAddressStreet = PrivateAddressStreet;
            target.PrivateContact = PrivateContact;
            target.RadioTelephoneNumber = RadioTelephoneNumber;
            target.SIPAddress = SIPAddress;
            target.TTYTTDTelephoneNumber = TTYTTDTelephoneNumber;
            target.WebPageURL = WebPageURL;

            // The getters return null when their dictionary is empty, so the null check skips
            // empty collections.
            System.Array arr = CustomBinaryFields as System.Array;
            if (arr != null && arr.Rank == 2)
            {
                for (int i = 0; i < arr.GetLength(1); i++)
                {
                    // Row 0 holds the key and row 1 holds the value of column i.
                    target.SetBinaryFieldValue((string)arr.GetValue(0, i), arr.GetValue(1, i));
                }
            }

            arr = CustomFields as System.Array;
            if (arr != null && arr.Rank == 2)
            {
                for (int i = 0; i < arr.GetLength(1); i++)
                {
                    target.SetFieldValue((string)arr.GetValue(0, i), (string)arr.GetValue(1, i));
                }
            }
        }

        /// <summary>
        /// Null is stored as an explicit null entry. A byte[] is stored as given. Any other type is
        /// ignored without error and leaves the existing entry in place.
        /// </summary>
        public void SetBinaryFieldValue(string bstrKey, object varValue)
        {
            if (varValue == null)
            {
                _binaryfields[bstrKey] = null;
                return;
            }

            if (!(varValue is byte[]))
                return;

            _binaryfields[bstrKey] = (byte[])varValue;
        }

        /// <summary>
        /// Adds or overwrites the entry. A stored null is returned as null by GetFieldValue instead
        /// of falling back to the property.
        /// </summary>
        public void SetFieldValue(string bstrKey, string bstrValue)
        {
            _fields[bstrKey] = bstrValue;
        }
    }
}
