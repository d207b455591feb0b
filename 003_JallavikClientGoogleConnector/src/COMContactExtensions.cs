/*
 * Converts contacts between the Google Contacts model and the client's COMContact model, and keeps
 * a contact's photo etag and photo URI in the COMContact's InternalAdditionalProperties bag under
 * fixed string keys. FromGoogleContact copies a Google Contact into a new COMContact, mapping
 * Google rel types onto a limited set of phone, address and email slots, and stores the photo data
 * through the Set helpers. ToGoogleContact goes the other way and builds a new Contact from an
 * IECOMContact4, spreading many client phone fields over a few Google rels. Several client fields
 * share one rel, so a round trip through both methods can lose or move values.
 */
using Jallavik.Client.DatabaseAddinCommons;
using System;
using System.Collections.Generic;
using Google.Contacts;
using System.Linq;
using Google.GData.Extensions;
using Google.GData.Contacts;
using Google.Apis.Util;

namespace Jallavik.Client.GoogleConnector
{
	/// <summary>
	/// Extension methods on both contact models, so conversions read as contact.ToGoogleContact()
	/// or googleContact.FromGoogleContact(account).
	/// </summary>
	public static class COMContactExtensions
	{
		/// <summary>
		/// Returns null when no photo URI was stored, and also when the stored value is not a Uri,
		/// because of the "as" cast.
		/// </summary>
		public static Uri GetPhotoUri(this COMContact c)
		{
			if (c.InternalAdditionalProperties.ContainsKey("PhotoUri"))
				return c.InternalAdditionalProperties["PhotoUri"] as Uri;

			return null;
		}

		/// <summary>
		/// Writes the photo URI into the property bag, replacing any earlier value; a null uri is
		/// stored as a null entry.
		/// </summary>
		public static void SetPhotoUri(this COMContact c, Uri uri)
		{
			c.InternalAdditionalProperties["PhotoUri"] = uri;
		}

		/// <summary>
		/// Same lookup as GetPhotoUri, for the photo etag string.
		/// </summary>
		public static string GetPhotoEtag(this COMContact c)
		{
			if (c.InternalAdditionalProperties.ContainsKey("PhotoEtag"))
				return c.InternalAdditionalProperties["PhotoEtag"] as string;

			return null;
		}

		public static void SetPhotoEtag(this COMContact c, string etag)
		{
			c.InternalAdditionalProperties["PhotoEtag"] = etag;
		}


		/// <summary>
		/// Builds a new COMContact on each call and never changes the input; accountEMail is
		/// written into both the store id and the database name.
		/// </summary>
		public static COMContact FromGoogleContact(this Contact input, string accountEMail, List<Google.Contacts.Group> contactGroups = null)
		{
			COMContact outContact = new COMContact();
			try
			{
				outContact.Body = input.Summary;

				// Google identifier has following structure: http://www.google.com/m8/feeds/contacts/<account>/base/<id>
				// Keep only the last part
				outContact.EntryID = input.Id.Split(new string[] { "/base/" }, StringSplitOptions.None).Last();

				// Every contact converted here is tagged with the same Statics.DB_ID.
				outContact.EntryIDDB = Statics.DB_ID;

				// Set account EMail in store id (used for versit export and maybe other features)
				outContact.EntryIDStore = accountEMail;

				// Set account EMail as database name
				outContact.DatabaseName = "Google - " + accountEMail;

				outContact.CopyProtected = 0;

				// The three name parts are copied together when any one is set, so unset parts
				// stay null; a contact with no name at all falls back to its first email address
				// as the display name.
				if (input.Name.FamilyName != null || input.Name.GivenName != null || input.Name.FullName != null)
				{
					outContact.FirstName = input.Name.GivenName;
					outContact.LastName = input.Name.FamilyName;
					outContact.DisplayName = input.Name.FullName;
				}
				else if (input.Emails.Count > 0)
					outContact.DisplayName = input.Emails.First().Address;

				if (input.Emails != null)
				{
					// EMail comes from PrimaryEmail, and EMail2 and EMail3 are the first and
					// second non-primary addresses, e.g. [a (primary), b, c] gives EMail=a,
					// EMail2=b, EMail3=c.
					if (input.PrimaryEmail != null)
						outContact.EMail = input.PrimaryEmail.Address;
					if (input.Emails.Count >= 2)
						outContact.EMail2 = input.Emails.Where(x => x.Primary == false).First().Address;
					if (input.Emails.Count >= 3)
						outContact.EMail3 = input.Emails.Where(x => x.Primary == false).Skip(1).First().Address;
				}

				if (input.Organizations != null && input.Organizations.Count > 0)
				{
					// Takes the organization marked primary, or the first one when none is marked.
					Organization org = input.Organizations.Any(x => x.Primary == true) ? input.Organizations.First(x => x.Primary) : input.Organizations.First();
					outContact.Department = org.Department;
					// JobTitle is read from Organization.Title, where ToGoogleContact writes it.
					outContact.JobTitle = org.Title;
					outContact.Company = org.Name;
				}

				// Exchange restricted to 3 numbers. Google restricted to 18 numbers. More cannot be mapped.
				// Priority of phone numbers into caller main phone, caller secondary...
				foreach (Google.GData.Extensions.PhoneNumber grPhNum in input.Phonenumbers)
				{
					// Only the rels listed below are mapped, and numbers with any other rel are
					// dropped. Home and work numbers fill two slots in order, e.g. home numbers A,
					// B, C give PhoneHome=A and PhoneHome2=B, and C is lost; the other rels each
					// have one slot, so the last number of that rel wins.
					switch (grPhNum.Rel)
					{
						// Caller main phone
						case ("http://schemas.google.com/g/2005#home"):
							if (string.IsNullOrEmpty(outContact.PhoneHome))
								outContact.PhoneHome = grPhNum.Value;
							else
								if (string.IsNullOrEmpty(outContact.PhoneHome2))
								outContact.PhoneHome2 = grPhNum.Value;
							break;

						// Caller main fax
						case ("http://schemas.google.com/g/2005#home_fax"):
						// Both the home_fax and the plain fax rel land in FaxHome, so the later
						// one in the list overwrites the earlier.
						case ("http://schemas.google.com/g/2005#fax"):
							outContact.FaxHome = grPhNum.Value;
							break;

						// Caller main mobile
						case ("http://schemas.google.com/g/2005#mobile"):
							outContact.PhoneMobile = grPhNum.Value;
							break;

						case ("http://schemas.google.com/g/2005#other"):
							outContact.OtherTelephoneNumber = grPhNum.Value;
							break;

						case ("http://schemas.google.com/g/2005#pager"):
							outContact.PagerTelephoneNumber = grPhNum.Value;
							break;

						// Business main phone
						case ("http://schemas.google.com/g/2005#work"):
							if (string.IsNullOrEmpty(outContact.PhoneBusiness))
								outContact.PhoneBusiness = grPhNum.Value;
							else
								if (string.IsNullOrEmpty(outContact.PhoneBusiness2))
								outContact.PhoneBusiness2 = grPhNum.Value;
							break;

						// Business main fax
						case ("http://schemas.google.com/g/2005#work_fax"):
							outContact.FaxBusiness = grPhNum.Value;
							break;
					}
				}

				// One address slot per rel (home, work or other); if several addresses share a rel
				// the last one wins, and addresses with any other rel are ignored.
				foreach (StructuredPostalAddress sPA in input.PostalAddresses)
				{
					if (sPA.Rel == "http://schemas.google.com/g/2005#home")
					{
						outContact.PrivateAddressCity = sPA.City;
						outContact.PrivateAddressCountry = sPA.Country;
						outContact.PrivateAddressPostalCode = sPA.Postcode;
						outContact.PrivateAddressState = sPA.Region;
						outContact.PrivateAddressStreet = sPA.Street;
					}
					else if (sPA.Rel == "http://schemas.google.com/g/2005#work")
					{
						outContact.BusinessAddressCity = sPA.City;
						outContact.BusinessAddressCountry = sPA.Country;
						outContact.BusinessAddressPostalCode = sPA.Postcode;
						outContact.BusinessAddressState = sPA.Region;
						outContact.BusinessAddressStreet = sPA.Street;
					}
					else if (sPA.Rel == "http://schemas.google.com/g/2005#other")
					{
						outContact.OtherAddressCity = sPA.City;
						outContact.OtherAddressCountry = sPA.Country;
						outContact.OtherAddressPostalCode = sPA.Postcode;
						outContact.OtherAddressState = sPA.Region;
						outContact.OtherAddressStreet = sPA.Street;
					}
				}

				// The SIP address is chosen in three steps: the primary IM, else the first IM,
				// then replaced by the first IM starting with "sip:" if the chosen one lacks that
				// prefix. For example [user@host (primary), sip:u@h] yields sip:u@h.
				if (input.IMs.Count > 0)
				{
					if (input.PrimaryIMAddress != null)
						outContact.SIPAddress = input.PrimaryIMAddress.Address;

					if (string.IsNullOrEmpty(outContact.SIPAddress))
						outContact.SIPAddress = input.IMs.First().Address;
					if (!outContact.SIPAddress.StartsWith("sip:"))
						if (input.IMs.Any(x => x.Address.StartsWith("sip:")))
							outContact.SIPAddress = input.IMs.First(x => x.Address.StartsWith("sip:")).Address;
				}

				// Google can store multiple webpage URLs so we will take first only
				if (input.ContactEntry.Websites.Count > 0)
					outContact.WebPageURL = input.ContactEntry.Websites.First().Href;


				// The photo etag and URI are stored only when the etag is non-empty, so a contact
				// without a photo keeps no photo entries in its property bag.
				if (!string.IsNullOrEmpty(input.PhotoEtag))
				{
					outContact.SetPhotoEtag(input.PhotoEtag);
					outContact.SetPhotoUri(input.PhotoUri);
				}
				// User-defined fields are copied by key; fields with an empty key are skipped.
				foreach (UserDefinedField ud in input.ContactEntry.UserDefinedFields)
				{
					if (!string.IsNullOrEmpty(ud.Key))
						outContact.SetFieldValue(ud.Key, ud.Value);
				}

				return outContact;
			}
			catch(Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Creates a new, unsaved Google Contact from the client contact and adds one group
		/// membership for each group passed; with no groups the contact gets no memberships.
		/// </summary>
		public static Contact ToGoogleContact(this ECtiClientLib.IECOMContact4 contact, params Google.Contacts.Group[] groupsToAdd)
		{
			Contact newContact = new Contact();

			// Name parts are copied as they are, including null or empty values.
			newContact.Name = new Google.GData.Extensions.Name()
			{
				GivenName = contact.FirstName,
				FamilyName = contact.LastName,
				FullName = contact.DisplayName
			};

			#region Emails
			// All three addresses use the "other" rel and only the first is marked primary, which
			// FromGoogleContact later reads back as EMail.
			if (!string.IsNullOrEmpty(contact.EMail))
				newContact.Emails.Add(new EMail(contact.EMail, "http://schemas.google.com/g/2005#other") { Primary = true });
			if (!string.IsNullOrEmpty(contact.EMail2))
				newContact.Emails.Add(new EMail(contact.EMail2, "http://schemas.google.com/g/2005#other"));
			if (!string.IsNullOrEmpty(contact.EMail3))
				newContact.Emails.Add(new EMail(contact.EMail3, "http://schemas.google.com/g/2005#other"));
			#endregion Emails

			#region Postal Addresses
			// Each address is added only when at least one of its five parts is non-empty, and
			// gets the work, home or other rel that FromGoogleContact maps back to the same slot.
			if (!string.IsNullOrEmpty(contact.BusinessAddressStreet) || !string.IsNullOrEmpty(contact.BusinessAddressCity) || !string.IsNullOrEmpty(contact.BusinessAddressPostalCode) || !string.IsNullOrEmpty(contact.BusinessAddressCountry) || !string.IsNullOrEmpty(contact.BusinessAddressState))
				newContact.PostalAddresses.Add(new StructuredPostalAddress() { Street = contact.BusinessAddressStreet, City = contact.BusinessAddressCity, Postcode = contact.BusinessAddressPostalCode, Country = contact.BusinessAddressCountry, Region = contact.BusinessAddressState, Rel = "http://schemas.google.com/g/2005#work" });
			if (!string.IsNullOrEmpty(contact.PrivateAddressStreet) || !string.IsNullOrEmpty(contact.PrivateAddressCity) || !string.IsNullOrEmpty(contact.PrivateAddressPostalCode) || !string.IsNullOrEmpty(contact.PrivateAddressCountry) || !string.IsNullOrEmpty(contact.PrivateAddressState))
				newContact.PostalAddresses.Add(new StructuredPostalAddress() { Street = contact.PrivateAddressStreet, City = contact.PrivateAddressCity, Postcode = contact.PrivateAddressPostalCode, Country = contact.PrivateAddressCountry, Region = contact.PrivateAddressState, Rel = "http://schemas.google.com/g/2005#home" });
			if (!string.IsNullOrEmpty(contact.OtherAddressStreet) || !string.IsNullOrEmpty(contact.OtherAddressCity) || !string.IsNullOrEmpty(contact.OtherAddressPostalCode) || !string.IsNullOrEmpty(contact.OtherAddressCountry) || !string.IsNullOrEmpty(contact.OtherAddressState))
				newContact.PostalAddresses.Add(new StructuredPostalAddress() { Street = contact.OtherAddressStreet, City = contact.OtherAddressCity, Postcode = contact.OtherAddressPostalCode, Country = contact.OtherAddressCountry, Region = contact.OtherAddressState, Rel = "http://schemas.google.com/g/2005#other" });
			#endregion Postal Addresses

			#region Phone Numbers
			// Exchange restricted to 3 numbers. Google restricted to 18 numbers. More cannot be mapped.
			if (!string.IsNullOrEmpty(contact.PhoneBusiness))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PhoneBusiness), Rel = "http://schemas.google.com/g/2005#work" });

			// Several client fields share the work rel. When read back, only the first two work
			// numbers fill PhoneBusiness and PhoneBusiness2, so CompanyMainTelephoneNumber and
			// AssistantTelephoneNumber come back in those slots or not at all.
			if (!string.IsNullOrEmpty(contact.PhoneBusiness2))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PhoneBusiness2), Rel = "http://schemas.google.com/g/2005#work" });
			if (!string.IsNullOrEmpty(contact.CompanyMainTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.CompanyMainTelephoneNumber), Rel = "http://schemas.google.com/g/2005#work" });

			if (!string.IsNullOrEmpty(contact.AssistantTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.AssistantTelephoneNumber), Rel = "http://schemas.google.com/g/2005#work" });

			if (!string.IsNullOrEmpty(contact.PhoneHome))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PhoneHome), Rel = "http://schemas.google.com/g/2005#home" });
			if (!string.IsNullOrEmpty(contact.PhoneHome2))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PhoneHome2), Rel = "http://schemas.google.com/g/2005#home" });
			// The primary number is sent as a home number marked primary, after PhoneHome and
			// PhoneHome2, so on the way back it takes a home slot only if one is still free.
			if (!string.IsNullOrEmpty(contact.PrimaryTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber
				{
					Value = LocationManager.FormatNumberToDisplay(contact.PrimaryTelephoneNumber),
					Rel = "http://schemas.google.com/g/2005#home",
					Primary = true
				});

			// Car and radio numbers are sent as mobile numbers; FromGoogleContact keeps one mobile
			// slot, so the last of these three wins when read back.
			if (!string.IsNullOrEmpty(contact.PhoneMobile))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PhoneMobile), Rel = "http://schemas.google.com/g/2005#mobile" });
			if (!string.IsNullOrEmpty(contact.CarTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.CarTelephoneNumber), Rel = "http://schemas.google.com/g/2005#mobile" });
			if (!string.IsNullOrEmpty(contact.RadioTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.RadioTelephoneNumber), Rel = "http://schemas.google.com/g/2005#mobile" });
			if (!string.IsNullOrEmpty(contact.PagerTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.PagerTelephoneNumber), Rel = "http://schemas.google.com/g/2005#pager" });
			// Other, callback and ISDN numbers share the "other" rel and come back as a single
			// OtherTelephoneNumber, the last one written.
			if (!string.IsNullOrEmpty(contact.OtherTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.OtherTelephoneNumber), Rel = "http://schemas.google.com/g/2005#other" });
			if (!string.IsNullOrEmpty(contact.CallbackTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.CallbackTelephoneNumber), Rel = "http://schemas.google.com/g/2005#other" });
			if (!string.IsNullOrEmpty(contact.ISDNTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.ISDNTelephoneNumber), Rel = "http://schemas.google.com/g/2005#other" });
			if (!string.IsNullOrEmpty(contact.TTYTTDTelephoneNumber))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.TTYTTDTelephoneNumber), Rel = "http://schemas.google.com/g/2005#home" });

			// The fax rels match the ones FromGoogleContact reads, so each fax returns to its own
			// slot.
			if (!string.IsNullOrEmpty(contact.FaxBusiness))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.FaxBusiness), Rel = "http://schemas.google.com/g/2005#work_fax" });
			if (!string.IsNullOrEmpty(contact.FaxHome))
				newContact.Phonenumbers.Add(new Google.GData.Extensions.PhoneNumber { Value = LocationManager.FormatNumberToDisplay(contact.FaxHome), Rel = "http://schemas.google.com/g/2005#home_fax" });
			#endregion Phone Numbers

			#region Webpage and IM
			// Only one website is written, with the home-page rel; FromGoogleContact reads the
			// first website whatever its rel.
			if (!string.IsNullOrEmpty(contact.WebPageURL))
				newContact.ContactEntry.Websites.Add(new Website { Href = contact.WebPageURL, Rel = "home-page" });

			// The SIP address is sent as a primary work IM, which lets FromGoogleContact find it
			// again through PrimaryIMAddress.
			if (!string.IsNullOrEmpty(contact.SIPAddress))
				newContact.IMs.Add(new IMAddress(contact.SIPAddress) { Rel = "http://schemas.google.com/g/2005#work", Primary = true });
			#endregion Webpage and IM

			#region Organizations
			// One primary work organization is created when any of department, company or job
			// title is set, and JobTitle goes to Organization.Title.
			if (!string.IsNullOrEmpty(contact.Department) || !string.IsNullOrEmpty(contact.Company) || !string.IsNullOrEmpty(contact.JobTitle))
				newContact.Organizations.Add(new Organization { Primary = true, Rel = "http://schemas.google.com/g/2005#work", Department = contact.Department, Name = contact.Company, Title = contact.JobTitle });
			#endregion Organizations

			foreach (Google.Contacts.Group item in groupsToAdd)
			{
				// Membership points at the group's Id, so each group passed in must already carry
				// an Id.
				newContact.GroupMembership.Add(new GroupMembership() { HRef = item.Id });
			}

			return newContact;
		}
	}
}
