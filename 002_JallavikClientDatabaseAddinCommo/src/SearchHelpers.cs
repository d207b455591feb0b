namespace Jallavik.Client.DatabaseAddinCommons
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The matching rules behind AddinContactsCache's multifield, detail and phone searches.
    /// Text compares ignore case; '*' in a pattern stands for any run of characters.
    /// </summary>
    public static class SearchHelpers
    {
        /// <summary>
        /// Every blank-separated term of the pattern must match at least one of the values as a
        /// whole. "Mül*" matches "Müller"; "Hans Mül*" needs one value matching each term.
        /// </summary>
        public static bool MultifieldWildcardCompare(string pattern, string[] values)
        {
            var terms = (pattern ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return terms.Length > 0 && terms.All(t => values.Any(v => WildcardMatch(t, v)));
        }

        /// <summary>
        /// Each criterion the find options carry must match the contact; criteria left empty are
        /// ignored. A find without any criterion matches nothing.
        /// </summary>
        public static bool DoDetailSearch(COMContact item, ECtiClientLib.IFindOptions4 findOptions)
        {
            string street, houseNumber, zip, city;
            findOptions.GetStreetNameAndHouseNumber(out street, out houseNumber);
            findOptions.GetAreaCodeAndCity(out zip, out city);
            var streets = new[] { item.BusinessAddressStreet, item.PrivateAddressStreet, item.OtherAddressStreet };
            var checks = new Func<bool>[]
            {
                Criterion(findOptions.FirstName, item.FirstName),
                Criterion(findOptions.LastName, item.LastName),
                Criterion(findOptions.Company, item.Company),
                Criterion(findOptions.Department, item.Department),
                Criterion(findOptions.CustomerID, item.CustomerID),
                Criterion(findOptions.EMail, item.EMail, item.EMail2, item.EMail3),
                // The street field holds the street name followed by the house number.
                IsEmpty(street) ? null : Criterion(street.Trim() + "*", streets),
                IsEmpty(houseNumber) ? null : (Func<bool>)(() => streets.Any(s => s != null && Regex.IsMatch(s, @"(^|\s)" + Regex.Escape(houseNumber) + @"\b", RegexOptions.IgnoreCase))),
                Criterion(zip, item.BusinessAddressPostalCode, item.PrivateAddressPostalCode, item.OtherAddressPostalCode),
                Criterion(city, item.BusinessAddressCity, item.PrivateAddressCity, item.OtherAddressCity),
            }.Where(c => c != null).ToList();
            return checks.Count > 0 && checks.All(c => c());
        }

        /// <summary>
        /// The searched number matches when one of the contact's phone numbers is the same number
        /// once both are normalised (see NormalisePhoneNumber).
        /// </summary>
        public static bool DoPhoneSearch(COMContact item, ECtiClientLib.IFindOptions4 findOptions)
        {
            var wanted = NormalisePhoneNumber(findOptions.PhoneNo);
            if (wanted == null)
                return false;
            var numbers = new[]
            {
                item.PhoneBusiness, item.PhoneBusiness2, item.PhoneHome, item.PhoneHome2, item.PhoneMobile,
                item.PrimaryTelephoneNumber, item.CompanyMainTelephoneNumber, item.AssistantTelephoneNumber,
                item.CallbackTelephoneNumber, item.CarTelephoneNumber, item.ISDNTelephoneNumber, item.OtherTelephoneNumber,
                item.PagerTelephoneNumber, item.RadioTelephoneNumber, item.TTYTTDTelephoneNumber, item.FaxBusiness, item.FaxHome,
            };
            return numbers.Select(NormalisePhoneNumber).Any(n => n != null && SameNumber(wanted, n));
        }

        /// <summary>
        /// Keeps the digits; an international prefix ("+" or "00") becomes "+", a national trunk
        /// "0" is kept. "+49 (30) 123-45" gives "+493012345", "0049 30 12345" the same, "030 12345"
        /// gives "03012345". Null when no digit is left.
        /// </summary>
        private static string NormalisePhoneNumber(string number)
        {
            if (number == null)
                return null;
            var digits = new string(number.Where(char.IsDigit).ToArray());
            if (digits.Length == 0)
                return null;
            if (number.TrimStart().StartsWith("+"))
                return "+" + digits;
            return digits.StartsWith("00") ? "+" + digits.Substring(2) : digits;
        }

        private static bool SameNumber(string a, string b)
        {
            if (a == b)
                return true;
            // A national number ("0" trunk prefix) matches an international one whose country
            // code (one to three digits) is followed by the same digits.
            var intl = a.StartsWith("+") ? a : b;
            var national = a.StartsWith("+") ? b : a;
            if (!intl.StartsWith("+") || !national.StartsWith("0") || national.StartsWith("00"))
                return false;
            var rest = national.Substring(1);
            var countryCodeLength = intl.Length - 1 - rest.Length;
            return countryCodeLength >= 1 && countryCodeLength <= 3 && intl.EndsWith(rest);
        }

        private static Func<bool> Criterion(string pattern, params string[] values)
        {
            if (IsEmpty(pattern))
                return null;
            return () => values.Any(v => WildcardMatch(pattern.Trim(), v));
        }

        private static bool IsEmpty(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        private static bool WildcardMatch(string pattern, string value)
        {
            if (value == null)
                return false;
            var regex = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(value.Trim(), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
