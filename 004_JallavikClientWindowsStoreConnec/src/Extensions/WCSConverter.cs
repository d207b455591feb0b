/*
 * Converts contacts in both directions between the Windows contact store's Contact and the
 * client's contact fields. FromWinContact flattens the store's job infos, e-mails, phones and
 * addresses into the fixed fields of a COMContact and tags it with this add-in's database id and
 * name. ToWinContact builds a new store Contact, adding one list entry for each non-empty field.
 * First holds the "keep the first value" rule, while AddPhone and AddAddress hold the "skip empty"
 * rule. A round trip is not exact: e-mails come back with kind Other, and every unlisted phone
 * kind shares OtherTelephoneNumber.
 */
using System;
using System.Linq;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Windows.ApplicationModel.Contacts;

namespace Jallavik.Client.WindowsStoreConnector.Extensions
{
    /// <summary>
    /// Maps contacts between the Windows contact store and the client contact.
    /// </summary>
    public static class WCSConverter
    {
        /// <summary>
        /// The store's contact id becomes the EntryID and its contact list the store id. A number
        /// or address goes to the first empty field of its kind; what finds none is dropped.
        /// </summary>
        public static COMContact FromWinContact(Contact input)
        {
            // DatabaseName is the same translated name SearchNode returns from GetName. The web
            // page is the first website, or null when there is none or its Uri is null.
            COMContact outContact = new COMContact
            {
                EntryID = input.Id,
                EntryIDDB = WindowsStoreConnector.DB_ID,
                EntryIDStore = input.ContactListId,
                DatabaseName = Translations.IDS_WCS_DATABASENAME,
                FirstName = input.FirstName,
                LastName = input.LastName,
                DisplayName = input.DisplayName,
                Body = input.Notes,
                WebPageURL = input.Websites.FirstOrDefault()?.Uri?.ToString(),
            };

            // Only the first job info is mapped.
            ContactJobInfo job = input.JobInfo.FirstOrDefault();
            if (job != null)
            {
                outContact.Company = job.CompanyName;
                outContact.Department = job.Department;
                outContact.JobTitle = job.Title;
            }

            // The first three addresses in store order, whatever their kind.
            outContact.EMail = input.Emails.ElementAtOrDefault(0)?.Address;
            // ElementAtOrDefault gives null past the end. With one address, EMail2 and EMail3 stay
            // null, and a fourth address is dropped.
            outContact.EMail2 = input.Emails.ElementAtOrDefault(1)?.Address;
            outContact.EMail3 = input.Emails.ElementAtOrDefault(2)?.Address;

            foreach (ContactPhone phone in input.Phones)
            {
                // For Home and Work, the first number fills the main field and later ones compete
                // for the second. With Home numbers A, B and C, A goes to PhoneHome, B goes to
                // PhoneHome2, and C is dropped because First keeps B.
                switch (phone.Kind)
                {
                    case ContactPhoneKind.Home:
                        // IsNullOrEmpty treats an empty string as free, so a later Home number
                        // replaces an empty one.
                        if (string.IsNullOrEmpty(outContact.PhoneHome))
                            outContact.PhoneHome = phone.Number;
                        else
                            outContact.PhoneHome2 = First(outContact.PhoneHome2, phone.Number);
                        break;
                    case ContactPhoneKind.Work:
                        if (string.IsNullOrEmpty(outContact.PhoneBusiness))
                            outContact.PhoneBusiness = phone.Number;
                        else
                            outContact.PhoneBusiness2 = First(outContact.PhoneBusiness2, phone.Number);
                        break;
                    // Kinds with a single field keep their first number. With two Mobile numbers,
                    // the first one is kept.
                    case ContactPhoneKind.Mobile: outContact.PhoneMobile = First(outContact.PhoneMobile, phone.Number); break;
                    case ContactPhoneKind.BusinessFax: outContact.FaxBusiness = First(outContact.FaxBusiness, phone.Number); break;
                    case ContactPhoneKind.HomeFax: outContact.FaxHome = First(outContact.FaxHome, phone.Number); break;
                    case ContactPhoneKind.Pager: outContact.PagerTelephoneNumber = First(outContact.PagerTelephoneNumber, phone.Number); break;
                    case ContactPhoneKind.Company: outContact.CompanyMainTelephoneNumber = First(outContact.CompanyMainTelephoneNumber, phone.Number); break;
                    case ContactPhoneKind.Assistant: outContact.AssistantTelephoneNumber = First(outContact.AssistantTelephoneNumber, phone.Number); break;
                    case ContactPhoneKind.Radio: outContact.RadioTelephoneNumber = First(outContact.RadioTelephoneNumber, phone.Number); break;
                    // Other and every kind not listed above share this one field, and the first of
                    // them wins.
                    default: outContact.OtherTelephoneNumber = First(outContact.OtherTelephoneNumber, phone.Number); break;
                }
            }

            // Home is the private address, Work the business one.
            foreach (ContactAddress a in input.Addresses)
            {
                // A slot counts as taken once its street or city is non-empty. A first Home
                // address that has neither leaves the slot free, and a later Home address
                // overwrites its state, postal code and country.
                if (a.Kind == ContactAddressKind.Home && string.IsNullOrEmpty(outContact.PrivateAddressStreet + outContact.PrivateAddressCity))
                {
                    outContact.PrivateAddressStreet = a.StreetAddress;
                    outContact.PrivateAddressCity = a.Locality;
                    outContact.PrivateAddressState = a.Region;
                    outContact.PrivateAddressPostalCode = a.PostalCode;
                    outContact.PrivateAddressCountry = a.Country;
                }
                else if (a.Kind == ContactAddressKind.Work && string.IsNullOrEmpty(outContact.BusinessAddressStreet + outContact.BusinessAddressCity))
                {
                    outContact.BusinessAddressStreet = a.StreetAddress;
                    outContact.BusinessAddressCity = a.Locality;
                    outContact.BusinessAddressState = a.Region;
                    outContact.BusinessAddressPostalCode = a.PostalCode;
                    outContact.BusinessAddressCountry = a.Country;
                }
                else if (a.Kind == ContactAddressKind.Other && string.IsNullOrEmpty(outContact.OtherAddressStreet + outContact.OtherAddressCity))
                {
                    outContact.OtherAddressStreet = a.StreetAddress;
                    outContact.OtherAddressCity = a.Locality;
                    outContact.OtherAddressState = a.Region;
                    outContact.OtherAddressPostalCode = a.PostalCode;
                    outContact.OtherAddressCountry = a.Country;
                }
            }
            return outContact;
        }

        /// <summary>
        /// Returns the existing value unless it is null or empty: First("a", "x") gives "a", and
        /// First("", "x") gives "x".
        /// </summary>
        private static string First(string field, string value)
        {
            return string.IsNullOrEmpty(field) ? value : field;
        }

        /// <summary>
        /// The reverse of FromWinContact for a new contact: empty fields add nothing, the display
        /// name is kept only when one is given, the e-mail addresses get no kind.
        /// </summary>
        public static Contact ToWinContact(IECOMContact4 input)
        {
            // The result carries no Id or contact list. An empty display name becomes null rather
            // than an empty override.
            Contact outContact = new Contact
            {
                FirstName = input.FirstName,
                LastName = input.LastName,
                DisplayNameOverride = string.IsNullOrEmpty(input.DisplayName) ? null : input.DisplayName,
                Notes = input.Body,
            };

            // Null concatenates as empty, so a job info is added when any one of the three fields
            // has text.
            if (!string.IsNullOrEmpty(input.Company + input.Department + input.JobTitle))
                outContact.JobInfo.Add(new ContactJobInfo { CompanyName = input.Company, Department = input.Department, Title = input.JobTitle });

            // Empty addresses are skipped and order is kept. With EMail empty and EMail2 "b", the
            // store gets ["b"], which FromWinContact reads back into EMail.
            foreach (string email in new[] { input.EMail, input.EMail2, input.EMail3 }.Where(e => !string.IsNullOrEmpty(e)))
                outContact.Emails.Add(new ContactEmail { Address = email, Kind = ContactEmailKind.Other });

            // Business is added before Business2 and Home before Home2. FromWinContact fills the
            // main field of a kind first, so each number returns to its own field as long as the
            // store keeps this order.
            AddPhone(outContact, ContactPhoneKind.Work, input.PhoneBusiness);
            AddPhone(outContact, ContactPhoneKind.Work, input.PhoneBusiness2);
            AddPhone(outContact, ContactPhoneKind.Home, input.PhoneHome);
            AddPhone(outContact, ContactPhoneKind.Home, input.PhoneHome2);
            AddPhone(outContact, ContactPhoneKind.Mobile, input.PhoneMobile);
            AddPhone(outContact, ContactPhoneKind.BusinessFax, input.FaxBusiness);
            AddPhone(outContact, ContactPhoneKind.HomeFax, input.FaxHome);
            AddPhone(outContact, ContactPhoneKind.Pager, input.PagerTelephoneNumber);
            AddPhone(outContact, ContactPhoneKind.Company, input.CompanyMainTelephoneNumber);
            AddPhone(outContact, ContactPhoneKind.Assistant, input.AssistantTelephoneNumber);
            AddPhone(outContact, ContactPhoneKind.Radio, input.RadioTelephoneNumber);
            AddPhone(outContact, ContactPhoneKind.Other, input.OtherTelephoneNumber);

            // An address is added only when at least one of its five parts has text.
            AddAddress(outContact, ContactAddressKind.Home, input.PrivateAddressStreet, input.PrivateAddressCity, input.PrivateAddressState, input.PrivateAddressPostalCode, input.PrivateAddressCountry);
            AddAddress(outContact, ContactAddressKind.Work, input.BusinessAddressStreet, input.BusinessAddressCity, input.BusinessAddressState, input.BusinessAddressPostalCode, input.BusinessAddressCountry);
            AddAddress(outContact, ContactAddressKind.Other, input.OtherAddressStreet, input.OtherAddressCity, input.OtherAddressState, input.OtherAddressPostalCode, input.OtherAddressCountry);

            // A web page that is not an absolute URI cannot be a website of the store's contact.
            Uri webPage;
            // TryCreate returns false for null, so a missing web page adds no website.
            if (Uri.TryCreate(input.WebPageURL, UriKind.Absolute, out webPage))
                outContact.Websites.Add(new ContactWebsite { Uri = webPage });
            return outContact;
        }

        /// <summary>
        /// Only null or empty numbers are skipped, so a number made only of blanks is still added.
        /// </summary>
        private static void AddPhone(Contact contact, ContactPhoneKind kind, string number)
        {
            if (!string.IsNullOrEmpty(number))
                contact.Phones.Add(new ContactPhone { Kind = kind, Number = number });
        }

        /// <summary>
        /// Any non-empty part adds the whole address, and the empty parts are passed on as they
        /// are.
        /// </summary>
        private static void AddAddress(Contact contact, ContactAddressKind kind, string street, string city, string state, string postalCode, string country)
        {
            if (!string.IsNullOrEmpty(street + city + state + postalCode + country))
                contact.Addresses.Add(new ContactAddress { Kind = kind, StreetAddress = street, Locality = city, Region = state, PostalCode = postalCode, Country = country });
        }
    }
}
