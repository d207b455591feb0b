/*
 * Wraps an existing IFindOptions4. The constructor reads each search value into this object's own
 * settable properties, and every method is passed on to the wrapped object. Later changes to these
 * properties stay in this object and never reach the wrapped one, so the passed-on methods see the
 * wrapped object's state. A null orgFindOptions fails with a NullReferenceException on its first
 * property read.
 */
namespace Jallavik.Client.DatabaseAddinCommons
{
    using ECtiClientLib;

    public class COMFindOptions : IFindOptions4
    {
        /// <summary>
        /// Target of every method call; set once in the constructor.
        /// </summary>
        private IFindOptions4 _orgFindOptions;

        /// <summary>
        /// Takes each property value once from the wrapped object; later changes on either side are
        /// not reflected in the other.
        /// </summary>
        public COMFindOptions(IFindOptions4 orgFindOptions)
        {
            _orgFindOptions = orgFindOptions;
            this.Company = orgFindOptions.Company;
            this.CustomerID = orgFindOptions.CustomerID;
            this.CustomFields = orgFindOptions.CustomFields;
            this.DatabaseName = orgFindOptions.DatabaseName;
            this.Department = orgFindOptions.Department;
            this.DisplayNameFormat = orgFindOptions.DisplayNameFormat;
            this.EMail = orgFindOptions.EMail;
            this.FirstName = orgFindOptions.FirstName;
            this.Flags = orgFindOptions.Flags;
            this.LastName = orgFindOptions.LastName;
            this.MaxNumEntries = orgFindOptions.MaxNumEntries;
            this.PhoneNo = orgFindOptions.PhoneNo;
            this.StreetAddress = orgFindOptions.StreetAddress;
            this.UserName = orgFindOptions.UserName;
            this.ZIPCodeOrCity = orgFindOptions.ZIPCodeOrCity;
        }

        public string Company
        {
            get;
            set;
        }

        public string CustomerID
        {
            get;
            set;
        }

        public object CustomFields
        {
            get;
            set;
        }

        public string DatabaseName
        {
            get;
            set;
        }

        public string Department
        {
            get;
            set;
        }

        public int DisplayNameFormat
        {
            get;
            set;
        }

        public string EMail
        {
            get;
            set;
        }

        public string FirstName
        {
            get;
            set;
        }

        public int Flags
        {
            get;
            set;
        }

        public string LastName
        {
            get;
            set;
        }

        public int MaxNumEntries
        {
            get;
            set;
        }

        public string PhoneNo
        {
            get;
            set;
        }

        public string StreetAddress
        {
            get;
            set;
        }

        public string UserName
        {
            get;
            set;
        }

        public string ZIPCodeOrCity
        {
            get;
            set;
        }

        /// <summary>
        /// Clears the wrapped object only; the values held in this object's properties stay as they
        /// are.
        /// </summary>
        public void Clear()
        {
            _orgFindOptions.Clear();
        }

        public void GetAreaCodeAndCity(out string pbstrAreaCode, out string pbstrCity)
        {
            _orgFindOptions.GetAreaCodeAndCity(out pbstrAreaCode, out pbstrCity);
        }

        /// <summary>
        /// Reads from the wrapped object, so a value changed only through this object's properties
        /// is not seen here.
        /// </summary>
        public string GetFieldValue(string bstrKey)
        {
            return _orgFindOptions.GetFieldValue(bstrKey);
        }

        public string GetFindHash()
        {
            return _orgFindOptions.GetFindHash();
        }

        public void GetStreetNameAndHouseNumber(out string pbstrStreetName, out string pbstrHouseNumber)
        {
            _orgFindOptions.GetStreetNameAndHouseNumber(out pbstrStreetName, out pbstrHouseNumber);
        }

        public int IsDatabaseIncluded(string bstrDatabaseName, int lExactMatch)
        {
            return _orgFindOptions.IsDatabaseIncluded(bstrDatabaseName, lExactMatch);
        }

        public int IsEmpty()
        {
            return _orgFindOptions.IsEmpty();
        }

        public int IsLastNameMultifiedSearch()
        {
            return _orgFindOptions.IsLastNameMultifiedSearch();
        }

        public int IsPhoneNumberSearch()
        {
            return _orgFindOptions.IsPhoneNumberSearch();
        }

        /// <summary>
        /// Writes to the wrapped object; this object's properties are not updated.
        /// </summary>
        public void SetFieldValue(string bstrKey, string bstrValue)
        {
            _orgFindOptions.SetFieldValue(bstrKey, bstrValue);
        }
    }
}
