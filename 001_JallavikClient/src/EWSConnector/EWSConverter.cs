/*
 * Converts contacts, appointments, tasks, mail and journal entries between three models: Exchange
 * Web Services items, the application's COM objects (COMContact, COMAppointment, COMTask and the
 * IECOM interfaces), and Outlook interop items. Almost every method is a static one-shot mapper
 * that copies fields one by one, formats phone numbers through LocationManager, and moves extended
 * and user properties through the definitions in PropertyDefinitions. Contact pictures are moved
 * as raw bytes, through COM IStreams or temporary files. The id helpers call the shared EWSService
 * to translate between hex entry ids and EWS ids, and fall back to public-folder id forms and
 * cached search nodes when a mailbox lookup fails. The only shared state is the static logger and
 * the private task-state codes used by the task mappers.
 */
#region Imports

using Jallavik.Client.DatabaseAddinCommons;
using ECtiClientLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using System.Xml;
using NLog;
using Exception = System.Exception;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;
using Microsoft.Office.Interop.Outlook;

#endregion

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Stateless holder of static conversion methods; nothing here keeps per-call state, so the
    /// methods can be called in any order.
    /// </summary>
    public class EWSConverter
    {
        /// <summary>
        /// Task state codes on the COM side, 0 to 4; EWSTaskStateToPCTaskState and
        /// PCTaskStateToEWSTaskState map them to and from TaskStatus, so both switches must change
        /// together if a code is added.
        /// </summary>
        private const int eSTATE_NOTSTARTED = 0;
        private const int eSTATE_INPROGRESS = 1;
        private const int eSTATE_WAITINGFOROTHERS = 2;
        private const int eSTATE_DEFERRED = 3;
        private const int eSTATE_DONE = 4;

        /// <summary>
        /// One logger for the whole class; conversion failures are logged here rather than thrown
        /// in most methods.
        /// </summary>
        private static Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Converts a batch of EWS contacts by calling EWSContactToCOMContact for each one; an item
        /// that throws is logged and left out, so the result can be shorter than the input, and a
        /// failure outside the loop still returns whatever was converted so far.
        /// </summary>
        public static List<COMContact>
            EWSContactsToCOMContacts(IEnumerable<Microsoft.Exchange.WebServices.Data.Contact> contacts,
                                     string databaseName,
                                     string storeId)
        {
            // Count() walks the sequence, and it is walked again for the log text and the loop, so
            // a lazy query passed in here is evaluated three times; the extra slot in the capacity
            // only avoids a regrowth.
            List<COMContact> returnVal = new List<COMContact>(contacts.Count() + 1);
            try
            {
                // The using block times the whole conversion; returning from inside it still
                // disposes the timer, so the measurement ends on the normal path too.
                using (MeasureExecutionTime mx =
                    new MeasureExecutionTime(string.Format("Converting {0} contacts", contacts.Count())))
                {
                    foreach (var cnct in contacts)
                    {
                        // The per-item try keeps one bad contact from stopping the batch; e.g.
                        // with 10 contacts where the 4th throws, 9 are returned and the 4th is
                        // only logged.
                        try
                        {
                            COMContact newCnct = EWSConverter.EWSContactToCOMContact(cnct, databaseName, storeId);
                            returnVal.Add(newCnct);
                        }
                        catch (Exception exc)
                        {
                            // Logging itself is wrapped, since reading Id or DisplayName of a
                            // broken item can throw again; a second failure here is swallowed so
                            // the loop continues with the next contact.
                            try 
                            { 
                                _log.Warn("Convert failed for item");
                                _log.Warn("reason: {0}", exc.Message);
                                _log.Warn("id: {0}", cnct.Id.ToString());
                                _log.Warn("DisplayName: {0}", cnct.DisplayName);
                                _log.Warn("databaseName was {0}, storeId was: {1}", databaseName, storeId);
                            }
                            catch (Exception) { };  // this can fail if the string <-> COM conversion is messed up
                        }
                    }


                    _log.Debug("returning {0} contacts", returnVal.Count);
                    return returnVal;
                }
                
            }
            catch (Exception exc)
            {
                // Reached only when something outside the per-item handling throws, such as
                // enumerating the sequence; the partial list is still returned below instead of an
                // exception.
                _log.Error("Fatal convert error: {0}", exc.Message);
            }
            
            // Callers always get a list, never null, even after a fatal error.
            return returnVal;
        }

        /// <summary>
        /// Builds a COMContact from one EWS contact: addresses, names, mail and phone entries,
        /// custom fields, the picture and every extended property known to
        /// ExtendedPropertyDefinitions. Each dictionary entry is copied only when the EWS
        /// collection holds that key, so absent keys leave the COMContact defaults. databaseName
        /// and storeId only become the DatabaseName and EntryIDStore tags; they are not used to
        /// read anything.
        /// </summary>
        public static COMContact
            EWSContactToCOMContact(Microsoft.Exchange.WebServices.Data.Contact input, string databaseName, string storeId)
        {
            // Each address block is copied only when the contact has that address key; Business
            // goes to the Business fields, Home to the Private fields, and Other to the Other
            // fields.
            COMContact result = new COMContact();

            /// convert addresses
            if (input.PhysicalAddresses.Contains(PhysicalAddressKey.Business))
            {
                /// Business address
                result.BusinessAddressCity = input.PhysicalAddresses[PhysicalAddressKey.Business].City;
                result.BusinessAddressCountry = input.PhysicalAddresses[PhysicalAddressKey.Business].CountryOrRegion;
                result.BusinessAddressPostalCode = input.PhysicalAddresses[PhysicalAddressKey.Business].PostalCode;
                result.BusinessAddressState = input.PhysicalAddresses[PhysicalAddressKey.Business].State;
                result.BusinessAddressStreet = input.PhysicalAddresses[PhysicalAddressKey.Business].Street;
            }
            if (input.PhysicalAddresses.Contains(PhysicalAddressKey.Home))
            {
                // Private address
                result.PrivateAddressCity = input.PhysicalAddresses[PhysicalAddressKey.Home].City;
                result.PrivateAddressCountry = input.PhysicalAddresses[PhysicalAddressKey.Home].CountryOrRegion;
                result.PrivateAddressPostalCode = input.PhysicalAddresses[PhysicalAddressKey.Home].PostalCode;
                result.PrivateAddressState = input.PhysicalAddresses[PhysicalAddressKey.Home].State;
                result.PrivateAddressStreet = input.PhysicalAddresses[PhysicalAddressKey.Home].Street;
            }
            if (input.PhysicalAddresses.Contains(PhysicalAddressKey.Other))
            {
                // other address
                result.OtherAddressCity = input.PhysicalAddresses[PhysicalAddressKey.Other].City;
                result.OtherAddressCountry = input.PhysicalAddresses[PhysicalAddressKey.Other].CountryOrRegion;
                result.OtherAddressPostalCode = input.PhysicalAddresses[PhysicalAddressKey.Other].PostalCode;
                result.OtherAddressState = input.PhysicalAddresses[PhysicalAddressKey.Other].State;
                result.OtherAddressStreet = input.PhysicalAddresses[PhysicalAddressKey.Other].Street;
            }

            result.Company = input.CompanyName;
            result.CopyProtected = 0;
            result.CtiServerUser = 0;
            result.CtiServerUserName = "";
            // EWS Sensitivity values ranked above Normal in the enum (Personal, Private and
            // Confidential) mark the contact private with 1; Normal gives 0.
            result.PrivateContact = input.Sensitivity > Microsoft.Exchange.WebServices.Data.Sensitivity.Normal ? 1 : 0;
            string extendedProperty;
            // CustomerID is read from a custom extended property; when the property is missing or
            // not loaded the field keeps its default.
            if (input.TryGetProperty(PropertyDefinitions.CustomerID, out extendedProperty))
            {
                result.CustomerID = extendedProperty;
            }

            // A missing database name falls back to the fixed label, the same one used as
            // DataSource for appointments below.
            if (String.IsNullOrEmpty(databaseName))
                result.DatabaseName = "Exchange Web Services";
            else
                result.DatabaseName = databaseName;

            result.Department = input.Department;

            result.DirectWebLink = "";
            result.DisplayName = input.DisplayName;

            // When EWS gives no display name the full name from CompleteName is used, and an empty
            // string when CompleteName itself is null, so DisplayName is never left null by this
            // branch.
            if (String.IsNullOrEmpty(result.DisplayName))
            {
                result.DisplayName = input.CompleteName == null ? "" : input.CompleteName.FullName;
            }

            // Each mail slot starts as "" and is filled only when the key exists; a null Address
            // becomes "" first, so the "@" test never sees null.
            result.EMail = "";
            if (input.EmailAddresses.Contains(EmailAddressKey.EmailAddress1))
            {
                result.EMail = input.EmailAddresses[EmailAddressKey.EmailAddress1].Address ?? "";
                // An address without "@" is replaced by the entry's Name, so EMail can become null
                // when that Name is null; the same rule repeats for the second and third slots.
                if (!result.EMail.Contains("@"))
                    result.EMail = input.EmailAddresses[EmailAddressKey.EmailAddress1].Name;
            }

            result.EMail2 = "";
            if (input.EmailAddresses.Contains(EmailAddressKey.EmailAddress2))
            {
                result.EMail2 = input.EmailAddresses[EmailAddressKey.EmailAddress2].Address ?? "";
                if (!result.EMail2.Contains("@"))
                    result.EMail2 = input.EmailAddresses[EmailAddressKey.EmailAddress2].Name;
            }

            result.EMail3 = "";
            if (input.EmailAddresses.Contains(EmailAddressKey.EmailAddress3))
            {
                result.EMail3 = input.EmailAddresses[EmailAddressKey.EmailAddress3].Address ?? "";
                if (!result.EMail3.Contains("@"))
                    result.EMail3 = input.EmailAddresses[EmailAddressKey.EmailAddress3].Name;
            }

            // The EWS unique id becomes the COM entry id, tagged with the caller's store id and
            // the same fixed database id string that the other converters in this class assign.
            result.EntryID = input.Id.UniqueId;
            result.EntryIDStore = storeId;
            result.EntryIDDB = "DB37";

            result.JobTitle = input.JobTitle;
            result.OfficeRoomNumber = input.OfficeLocation;
            result.LastName = input.Surname;
            result.FirstName = input.GivenName;

            // Each phone key present in EWS is copied as is, with no formatting on this direction;
            // formatting happens only when writing back out.
            if (input.PhoneNumbers.Contains(PhoneNumberKey.AssistantPhone))
            {
            result.AssistantTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.AssistantPhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.BusinessFax))
            {
            result.FaxBusiness = input.PhoneNumbers[PhoneNumberKey.BusinessFax];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.HomeFax))
            {
            result.FaxHome = input.PhoneNumbers[PhoneNumberKey.HomeFax];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.Isdn))
            {
            result.ISDNTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.Isdn];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.OtherTelephone))
            {
            result.OtherTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.OtherTelephone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.Pager))
            {
            result.PagerTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.Pager];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.BusinessPhone))
            {
            result.PhoneBusiness = input.PhoneNumbers[PhoneNumberKey.BusinessPhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.BusinessPhone2))
            {
            result.PhoneBusiness2 = input.PhoneNumbers[PhoneNumberKey.BusinessPhone2];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.HomePhone))
            {
            result.PhoneHome = input.PhoneNumbers[PhoneNumberKey.HomePhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.HomePhone2))
            {
            result.PhoneHome2 = input.PhoneNumbers[PhoneNumberKey.HomePhone2];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.MobilePhone))
            {
            result.PhoneMobile = input.PhoneNumbers[PhoneNumberKey.MobilePhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.PrimaryPhone))
            {
            result.PrimaryTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.PrimaryPhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.TtyTddPhone))
            {
            result.TTYTTDTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.TtyTddPhone];
            }

            if (input.PhoneNumbers.Contains(PhoneNumberKey.RadioPhone))
            {
            result.RadioTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.RadioPhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.Callback))
            {
            result.CallbackTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.Callback];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.CarPhone))
            {
            result.CarTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.CarPhone];
            }
            if (input.PhoneNumbers.Contains(PhoneNumberKey.CompanyMainPhone))
            {
            result.CompanyMainTelephoneNumber = input.PhoneNumbers[PhoneNumberKey.CompanyMainPhone];
            }

            // The three IM slots are checked from 3 down to 1 and each hit overwrites SIPAddress,
            // so ImAddress1 wins; e.g. with slots 1 and 3 filled, SIPAddress ends up as slot 1.
            if (input.ImAddresses.Contains(ImAddressKey.ImAddress3))
            {
            result.SIPAddress = input.ImAddresses[ImAddressKey.ImAddress3];
            }
            if (input.ImAddresses.Contains(ImAddressKey.ImAddress2))
            {
            result.SIPAddress = input.ImAddresses[ImAddressKey.ImAddress2];
            }
            if (input.ImAddresses.Contains(ImAddressKey.ImAddress1))
            {
            result.SIPAddress = input.ImAddresses[ImAddressKey.ImAddress1];
            }


            /// Custom fields
            if (input.TryGetProperty(PropertyDefinitions.UserField1, out extendedProperty))
            {
                // The four user fields are stored under the generic names Custom1 to Custom4, the
                // same names COMContactToEWSContact reads back.
                result.SetFieldValue("Custom1", extendedProperty);
            }
            if (input.TryGetProperty(PropertyDefinitions.UserField2, out extendedProperty))
            {
                result.SetFieldValue("Custom2", extendedProperty);
            }
            if (input.TryGetProperty(PropertyDefinitions.UserField3, out extendedProperty))
            {
                result.SetFieldValue("Custom3", extendedProperty);
            }
            if (input.TryGetProperty(PropertyDefinitions.UserField4, out extendedProperty))
            {
                result.SetFieldValue("Custom4", extendedProperty);
            }



            result.WebPageURL = input.BusinessHomePage;

            // MessageBody converts to string through its explicit cast, giving the body text in
            // whatever format it was loaded.
            result.Body = (string) input.Body;

            // Stays null unless the attachment search in the else branch finds a picture.
            FileAttachment contactPicture = null;
            // The contact picture API is used only when the service asks for Exchange 2010 or
            // later and HasPicture was actually loaded; otherwise the attachments are searched by
            // name.
            if (input.Service.RequestedServerVersion >= ExchangeVersion.Exchange2010
                && input.GetLoadedPropertyDefinitions().Contains(ContactSchema.HasPicture))
            {
                if (input.HasPicture)
                {
                    result.SetPictureToLoad(input.GetContactPictureAttachment());
                }
            }
            else
            {
                /// load contact pic
                if (input.Attachments != null && input.Attachments.Count > 0)
                {
                    contactPicture =
                        input.Attachments.OfType<FileAttachment>().Where(
                            x =>
                            {
                                return
                                    x.Name != null &&
                                    x.Name.Contains("ContactPicture");
                            }).FirstOrDefault();
                }

                // Called even when no picture attachment was found, so the COMContact always gets
                // a picture value, possibly null, from this branch.
                result.SetPictureToLoad(contactPicture);
            }

            /// save the parent folder every time we read an item, because moveing it through the UI
            /// halfway nukes the contact 
            result.SetParentFolderId(input.ParentFolderId.ToString());

            /// load extended properties
            foreach (var ext in input.ExtendedProperties)
            {
                // Only non-null values whose definition appears in FieldNameByProperty are copied;
                // the dictionary lookup needs the same definition instance or an equal one.
                if (ext.Value != null && ExtendedPropertyDefinitions.FieldNameByProperty.ContainsKey(ext.PropertyDefinition))
                {
                    string fieldname = ExtendedPropertyDefinitions.FieldNameByProperty[ext.PropertyDefinition];

                    /// have to check for object type since every value comes as object
                    if (ext.Value is string)
                    {
                        // Empty strings are skipped so they don't overwrite a field set earlier,
                        // such as Custom1 to Custom4.
                        string val = ext.Value as string;
                        if (!String.IsNullOrEmpty(val))
                            result.SetFieldValue(fieldname, val);
                    }
                    else if (ext.Value is string[])
                    {
                        // A multi-valued property is flattened with spaces, e.g. {"a","b"} becomes
                        // "a b"; an empty array gives "" and is skipped.
                        string val = String.Join(" ", (string[])ext.Value);
                        if (!String.IsNullOrEmpty(val))
                            result.SetFieldValue(fieldname, val);
                    }
                    else
                        _log.Error("Error getting extended property, {0} was no string/stringarray ", ext.PropertyDefinition.ToString());
                }
            }

            /// finished conversion
            return result;
        }

        /// <summary>
        /// Converts COM contact to outlook contact, copies over every field used by the PC it seems
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public static void COMContactToOfficeInteropContact(IECOMContact4 input, ref Microsoft.Office.Interop.Outlook.ContactItem output)
        {
            // Every phone number goes through FormatNumberToDisplay before being written to
            // Outlook, so the Outlook item holds display-formatted numbers, not the raw stored
            // ones.
            output.BusinessTelephoneNumber     = LocationManager.FormatNumberToDisplay(input.PhoneBusiness);
            output.Business2TelephoneNumber    = LocationManager.FormatNumberToDisplay(input.PhoneBusiness2);
            output.CompanyMainTelephoneNumber  = LocationManager.FormatNumberToDisplay(input.CompanyMainTelephoneNumber);
            output.AssistantTelephoneNumber    = LocationManager.FormatNumberToDisplay(input.AssistantTelephoneNumber);
            output.HomeTelephoneNumber         = LocationManager.FormatNumberToDisplay(input.PhoneHome);
            output.Home2TelephoneNumber        = LocationManager.FormatNumberToDisplay(input.PhoneHome2);
            output.PrimaryTelephoneNumber      = LocationManager.FormatNumberToDisplay(input.PrimaryTelephoneNumber);
            output.MobileTelephoneNumber       = LocationManager.FormatNumberToDisplay(input.PhoneMobile);
            output.CarTelephoneNumber          = LocationManager.FormatNumberToDisplay(input.CarTelephoneNumber);
            output.RadioTelephoneNumber        = LocationManager.FormatNumberToDisplay(input.RadioTelephoneNumber);
            output.PagerNumber                 = LocationManager.FormatNumberToDisplay(input.PagerTelephoneNumber);
            output.OtherTelephoneNumber        = LocationManager.FormatNumberToDisplay(input.OtherTelephoneNumber);
            output.CallbackTelephoneNumber     = LocationManager.FormatNumberToDisplay(input.CallbackTelephoneNumber);
            output.ISDNNumber                  = LocationManager.FormatNumberToDisplay(input.ISDNTelephoneNumber);
            output.TTYTDDTelephoneNumber       = LocationManager.FormatNumberToDisplay(input.TTYTTDTelephoneNumber);
            output.BusinessFaxNumber           = LocationManager.FormatNumberToDisplay(input.FaxBusiness);
            output.HomeFaxNumber               = LocationManager.FormatNumberToDisplay(input.FaxHome);
            // Plain text fields and the three address blocks are copied without checks, so empty
            // values on the COM side also clear the Outlook fields.
            output.JobTitle                    = input.JobTitle;
            output.CompanyName                 = input.Company;
            output.Department                  = input.Department;
            output.OfficeLocation              = input.OfficeRoomNumber;
            output.CustomerID                  = input.CustomerID;
            output.BusinessAddressStreet       = input.BusinessAddressStreet;
            output.BusinessAddressCity         = input.BusinessAddressCity;
            output.BusinessAddressPostalCode   = input.BusinessAddressPostalCode;
            output.BusinessAddressCountry      = input.BusinessAddressCountry;
            output.BusinessAddressState        = input.BusinessAddressState;
            output.HomeAddressStreet           = input.PrivateAddressStreet;
            output.HomeAddressCity             = input.PrivateAddressCity;
            output.HomeAddressPostalCode       = input.PrivateAddressPostalCode;
            output.HomeAddressCountry          = input.PrivateAddressCountry;
            output.HomeAddressState            = input.PrivateAddressState;
            output.OtherAddressStreet          = input.OtherAddressStreet;
            output.OtherAddressCity            = input.OtherAddressCity;
            output.OtherAddressPostalCode      = input.OtherAddressPostalCode;
            output.OtherAddressCountry         = input.OtherAddressCountry;
            output.OtherAddressState           = input.OtherAddressState;

            // if the contact has no name, use the display name
            if (String.IsNullOrEmpty(input.FirstName) && String.IsNullOrEmpty(input.LastName))
                output.FullName = input.DisplayName;

            // FullName is set above only when both name parts are empty; first and last name are
            // then assigned in every case.
            output.FirstName                   = input.FirstName;
            output.LastName                    = input.LastName;
            output.Email1Address               = input.EMail;
            output.Email2Address               = input.EMail2;
            output.Email3Address               = input.EMail3;
            output.IMAddress                   = input.SIPAddress;
            output.WebPage                     = input.WebPageURL;
            // The Outlook subject is taken from the display name, which is what the contact shows
            // as its title.
            output.Subject                     = input.DisplayName;
            output.Body                        = input.Body;

            // Declared outside the try so the finally can free it whatever happens; it stays
            // IntPtr.Zero until allocated, and freeing IntPtr.Zero does nothing.
            IntPtr bytesRead = IntPtr.Zero;
            try
            {
                // The photo is expected as a COM IStream; if the field holds something else the
                // cast throws, and the catch below logs it without undoing the fields already
                // copied.
                System.Runtime.InteropServices.ComTypes.IStream istream = (System.Runtime.InteropServices.ComTypes.IStream)input.GetBinaryFieldValue("jpegPhoto");
                System.Runtime.InteropServices.ComTypes.STATSTG info;
                // Stat with flag 0 fills cbSize with the stream length, which is cast to int and
                // used as the read size.
                istream.Stat(out info, 0);
                int bytesize = (int)info.cbSize;

                // A zero-length photo means there is nothing to attach; the return still runs the
                // finally, which frees nothing at this point.
                if (bytesize == 0)
                    return;
                byte[] buffer = new byte[bytesize];
                // IStream.Read wants a pointer where it can write the byte count it read, so room
                // for one int is taken from COM task memory.
                bytesRead = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
                istream.Read(buffer, bytesize, bytesRead);


                // The bytes are decoded into an Image and saved again as JPEG, because AddPicture
                // takes a file path rather than bytes.
                using (MemoryStream mstream = new MemoryStream(buffer))
                {
                    using (Image jpgImage = Image.FromStream(mstream))
                    {
                        // GetTempFileName creates an empty file with a unique name, which Save
                        // then overwrites.
                        String tempFile = Path.GetTempFileName();
                        try
                        {
                            jpgImage.Save(tempFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                            output.AddPicture(tempFile);
                        }
                        finally
                        {
                            // The temp file is deleted in a finally so it is removed even when
                            // saving or AddPicture throws.
                            File.Delete(tempFile);
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                // Picture failures are logged only; the contact keeps all other copied fields.
                _log.Error("Couldn't add picture to contact, {0}", exc.Message);
            }
            finally
            {
                // Frees the count buffer on every path, including the early return for an empty
                // photo.
                Marshal.FreeCoTaskMem(bytesRead);
            }
        }
        
        /// <summary>
        /// Builds a new COMContact from an Outlook contact, copying the phone, text, address, name
        /// and mail fields, the picture as a binary field, and the entry ids when an entryID is
        /// given.
        /// </summary>
        public static IECOMContact4               OfficeInteropContactToCOMContact(Microsoft.Office.Interop.Outlook.ContactItem input, string entryID = null, string storeID = null)
        {
            // A null item would fail on the first property read, so it is rejected up front with
            // the parameter name.
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            var output = new COMContact();

            // Numbers are copied raw here; no display formatting is applied in this direction.
            output.PhoneBusiness               = input.BusinessTelephoneNumber;
            output.PhoneBusiness2              = input.Business2TelephoneNumber;
            output.CompanyMainTelephoneNumber  = input.CompanyMainTelephoneNumber;
            output.AssistantTelephoneNumber    = input.AssistantTelephoneNumber;
            output.PhoneHome                   = input.HomeTelephoneNumber;
            output.PhoneHome2                  = input.Home2TelephoneNumber;
            output.PrimaryTelephoneNumber      = input.PrimaryTelephoneNumber;
            output.PhoneMobile                 = input.MobileTelephoneNumber;
            output.CarTelephoneNumber          = input.CarTelephoneNumber;
            output.RadioTelephoneNumber        = input.RadioTelephoneNumber;
            output.PagerTelephoneNumber        = input.PagerNumber;
            output.OtherTelephoneNumber        = input.OtherTelephoneNumber;
            output.CallbackTelephoneNumber     = input.CallbackTelephoneNumber;
            output.ISDNTelephoneNumber         = input.ISDNNumber;
            output.TTYTTDTelephoneNumber       = input.TTYTDDTelephoneNumber;
            output.FaxBusiness                 = input.BusinessFaxNumber;
            output.FaxHome                     = input.HomeFaxNumber;
            output.JobTitle                    = input.JobTitle;
            output.Company                     = input.CompanyName;
            output.Department                  = input.Department;
            output.OfficeRoomNumber            = input.OfficeLocation;
            output.CustomerID                  = input.CustomerID;
            output.BusinessAddressStreet       = input.BusinessAddressStreet;
            output.BusinessAddressCity         = input.BusinessAddressCity;
            output.BusinessAddressPostalCode   = input.BusinessAddressPostalCode;
            output.BusinessAddressCountry      = input.BusinessAddressCountry;
            output.BusinessAddressState        = input.BusinessAddressState;
            output.PrivateAddressStreet        = input.HomeAddressStreet;
            output.PrivateAddressCity          = input.HomeAddressCity;
            output.PrivateAddressPostalCode    = input.HomeAddressPostalCode;
            output.PrivateAddressCountry       = input.HomeAddressCountry;
            output.PrivateAddressState         = input.HomeAddressState;
            output.OtherAddressStreet          = input.OtherAddressStreet;
            output.OtherAddressPostalCode      = input.OtherAddressPostalCode;
            output.OtherAddressCity            = input.OtherAddressCity;
            output.OtherAddressState           = input.OtherAddressState;
            output.OtherAddressCountry         = input.OtherAddressCountry;
            output.Body                        = input.Subject;
            output.FirstName                   = input.FirstName;
            output.LastName                    = input.LastName;
            output.DisplayName                 = input.FullName;
            output.EMail                       = input.Email1Address;
            output.EMail2                      = input.Email2Address;
            output.EMail3                      = input.Email3Address;
            output.SIPAddress                  = input.IMAddress;
            output.WebPageURL                  = input.WebPage;
            output.Body                        = input.Body;


            // Only the attachment named exactly ContactPicture.jpg is used, and only when Outlook
            // reports a picture.
            if (input.HasPicture && input.Attachments["ContactPicture.jpg"] != null)
            {
                // The attachment can only be saved to a file, so it goes through a temp file and
                // is read back into a byte array.
                var tempPath = Path.GetTempFileName();
                input.Attachments["ContactPicture.jpg"].SaveAsFile(tempPath);
                using (FileStream fstream = File.OpenRead(tempPath))
                {
                    byte[] buffer = new byte[fstream.Length];
                    // The whole file is read in one call; the length is cast to int, so the
                    // picture size is limited to int range.
                    fstream.Read(buffer, 0, (int)fstream.Length);
                    output.SetBinaryFieldValue("jpegPhoto", buffer);
                }
                // The temp file is deleted after the stream is closed by the using block; an
                // exception before this line leaves the file behind.
                File.Delete(tempPath);
            }

            // Entry ids are set only for a non-empty entryID; then storeID must be non-null,
            // though an empty string is accepted.
            if (!String.IsNullOrEmpty(entryID))
            {
                if (storeID == null)
                {
                    throw new ArgumentNullException("storeID");
                }

                output.EntryID = entryID;
                output.EntryIDStore = storeID;

                // Marks the contact with the same fixed database id that EWSContactToCOMContact
                // uses.
                output.EntryIDDB = "DB37";
            }

            return output;
        }

        /// <summary>
        /// Copy interop contact to EWS contact
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public static void COMContactToEWSContact(IECOMContact4 input, ref Microsoft.Exchange.WebServices.Data.Contact output)
        {
            #region Numbers

            // Writes a COM contact into an existing EWS contact; every field is written only when
            // the COM value is non-empty, so empty COM fields never clear values already on the
            // EWS item. Phone numbers are display-formatted on the way in.
            if (!String.IsNullOrEmpty(input.PhoneBusiness))
            {
                output.PhoneNumbers[PhoneNumberKey.BusinessPhone] =
                    LocationManager.FormatNumberToDisplay(input.PhoneBusiness);
            }
            if (!String.IsNullOrEmpty(input.PhoneBusiness2))
            {
                output.PhoneNumbers[PhoneNumberKey.BusinessPhone2] =
                    LocationManager.FormatNumberToDisplay(input.PhoneBusiness2);
            }
            if (!String.IsNullOrEmpty(input.CompanyMainTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] =
                    LocationManager.FormatNumberToDisplay(input.CompanyMainTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.AssistantTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.AssistantPhone] =
                    LocationManager.FormatNumberToDisplay(input.AssistantTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.PhoneHome))
            {
                output.PhoneNumbers[PhoneNumberKey.HomePhone] =
                    LocationManager.FormatNumberToDisplay(input.PhoneHome);
            }
            if (!String.IsNullOrEmpty(input.PhoneHome2))
            {
                output.PhoneNumbers[PhoneNumberKey.HomePhone2] =
                    LocationManager.FormatNumberToDisplay(input.PhoneHome2);
            }
            if (!String.IsNullOrEmpty(input.PrimaryTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.PrimaryPhone] =
                    LocationManager.FormatNumberToDisplay(input.PrimaryTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.PhoneMobile))
            {
                output.PhoneNumbers[PhoneNumberKey.MobilePhone] =
                    LocationManager.FormatNumberToDisplay(input.PhoneMobile);
            }
            if (!String.IsNullOrEmpty(input.CarTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.CarPhone] =
                    LocationManager.FormatNumberToDisplay(input.CarTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.RadioTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.RadioPhone] =
                    LocationManager.FormatNumberToDisplay(input.RadioTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.PagerTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.Pager] =
                    LocationManager.FormatNumberToDisplay(input.PagerTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.OtherTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.OtherTelephone] =
                    LocationManager.FormatNumberToDisplay(input.OtherTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.CallbackTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.Callback] =
                    LocationManager.FormatNumberToDisplay(input.CallbackTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.ISDNTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.Isdn] =
                    LocationManager.FormatNumberToDisplay(input.ISDNTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.TTYTTDTelephoneNumber))
            {
                output.PhoneNumbers[PhoneNumberKey.TtyTddPhone] =
                    LocationManager.FormatNumberToDisplay(input.TTYTTDTelephoneNumber);
            }
            if (!String.IsNullOrEmpty(input.FaxBusiness))
            {
                output.PhoneNumbers[PhoneNumberKey.BusinessFax] =
                    LocationManager.FormatNumberToDisplay(input.FaxBusiness);
            }
            if (!String.IsNullOrEmpty(input.FaxHome))
            {
                output.PhoneNumbers[PhoneNumberKey.HomeFax] =
                    LocationManager.FormatNumberToDisplay(input.FaxHome);
            }

            #endregion

            #region Strings And Aufs

            // Text fields follow the same rule: skip empty, so the EWS value survives.
            if (!String.IsNullOrEmpty(input.JobTitle))
            {
                output.JobTitle = input.JobTitle;
            }
            if (!String.IsNullOrEmpty(input.Company))
            {
                output.CompanyName = input.Company;
            }
            if (!String.IsNullOrEmpty(input.Department))
            {
                output.Department = input.Department;
            }
            if (!String.IsNullOrEmpty(input.OfficeRoomNumber))
            {
                output.OfficeLocation = input.OfficeRoomNumber;
            }
            // CustomerID goes to the same extended property that EWSContactToCOMContact reads.
            if (!String.IsNullOrEmpty(input.CustomerID))
            {
                output.SetExtendedProperty(PropertyDefinitions.CustomerID, input.CustomerID);
            }

            #endregion

            #region Address

            // An address entry is rebuilt when any of its five parts is non-empty; the new entry
            // replaces the old one, so a part that is empty on the COM side ends up as the COM
            // value, not the old EWS value.
            if (!String.IsNullOrEmpty(input.BusinessAddressStreet) ||
                !String.IsNullOrEmpty(input.BusinessAddressCity) ||
                !String.IsNullOrEmpty(input.BusinessAddressPostalCode) ||
                !String.IsNullOrEmpty(input.BusinessAddressCountry) ||
                !String.IsNullOrEmpty(input.BusinessAddressState))
            {
                // The entry is stored first and then filled through the indexer, so every later
                // line edits the stored entry.
                output.PhysicalAddresses[PhysicalAddressKey.Business] = new PhysicalAddressEntry();
                output.PhysicalAddresses[PhysicalAddressKey.Business].Street = input.BusinessAddressStreet;
                output.PhysicalAddresses[PhysicalAddressKey.Business].City = input.BusinessAddressCity;
                output.PhysicalAddresses[PhysicalAddressKey.Business].PostalCode = input.BusinessAddressPostalCode;
                output.PhysicalAddresses[PhysicalAddressKey.Business].CountryOrRegion = input.BusinessAddressCountry;
                output.PhysicalAddresses[PhysicalAddressKey.Business].State = input.BusinessAddressState;
            }

            if (!String.IsNullOrEmpty(input.PrivateAddressStreet) ||
                !String.IsNullOrEmpty(input.PrivateAddressCity) ||
                !String.IsNullOrEmpty(input.PrivateAddressPostalCode) ||
                !String.IsNullOrEmpty(input.PrivateAddressCountry) ||
                !String.IsNullOrEmpty(input.PrivateAddressState))
            {
                output.PhysicalAddresses[PhysicalAddressKey.Home] = new PhysicalAddressEntry();
                output.PhysicalAddresses[PhysicalAddressKey.Home].Street = input.PrivateAddressStreet;
                output.PhysicalAddresses[PhysicalAddressKey.Home].City = input.PrivateAddressCity;
                output.PhysicalAddresses[PhysicalAddressKey.Home].PostalCode = input.PrivateAddressPostalCode;
                output.PhysicalAddresses[PhysicalAddressKey.Home].CountryOrRegion = input.PrivateAddressCountry;
                output.PhysicalAddresses[PhysicalAddressKey.Home].State = input.PrivateAddressState;
            }

            if (!String.IsNullOrEmpty(input.OtherAddressStreet) ||
                !String.IsNullOrEmpty(input.OtherAddressCity) ||
                !String.IsNullOrEmpty(input.OtherAddressPostalCode) ||
                !String.IsNullOrEmpty(input.OtherAddressCountry) ||
                !String.IsNullOrEmpty(input.OtherAddressState))
            {
                output.PhysicalAddresses[PhysicalAddressKey.Other] = new PhysicalAddressEntry();
                output.PhysicalAddresses[PhysicalAddressKey.Other].Street = input.OtherAddressStreet;
                output.PhysicalAddresses[PhysicalAddressKey.Other].City = input.OtherAddressCity;
                output.PhysicalAddresses[PhysicalAddressKey.Other].PostalCode = input.OtherAddressPostalCode;
                output.PhysicalAddresses[PhysicalAddressKey.Other].CountryOrRegion = input.OtherAddressCountry;
                output.PhysicalAddresses[PhysicalAddressKey.Other].State = input.OtherAddressState;
            }

            #endregion

            // The display name is set first and may be overwritten by the name logic below.
            if (!String.IsNullOrEmpty(input.DisplayName))
            {
                output.DisplayName = input.DisplayName;
            }

            // With a first name, given name and surname are written, and Surname takes LastName
            // even when it is empty. Without a first name but with a last name, the display name
            // becomes the last name; e.g. FirstName "" and LastName "Smith" give DisplayName
            // "Smith".
            if (!String.IsNullOrEmpty(input.FirstName))
            {
                output.GivenName = input.FirstName;
                output.Surname = input.LastName;
            }
            else if (!String.IsNullOrEmpty(input.LastName))
            {
                output.DisplayName = input.LastName;
            }
            else
            {
                // With neither name part, the display name is written again from the COM value,
                // which may be empty here.
                output.DisplayName = input.DisplayName;
            }
            // Mail addresses go into slots 1 to 3 unchanged, with no "@" check on this direction.
            if (!String.IsNullOrEmpty(input.EMail))
            {
                output.EmailAddresses[EmailAddressKey.EmailAddress1] = input.EMail;
            }
            if (!String.IsNullOrEmpty(input.EMail2))
            {
                output.EmailAddresses[EmailAddressKey.EmailAddress2] = input.EMail2;
            }
            if (!String.IsNullOrEmpty(input.EMail3))
            {
                output.EmailAddresses[EmailAddressKey.EmailAddress3] = input.EMail3;
            }
            // SIPAddress is written only to ImAddress1, the slot EWSContactToCOMContact gives
            // precedence to when reading.
            if (!String.IsNullOrEmpty(input.SIPAddress))
            {
                output.ImAddresses[ImAddressKey.ImAddress1] = input.SIPAddress;
            }
            if (!String.IsNullOrEmpty(input.WebPageURL))
            {
                output.BusinessHomePage = input.WebPageURL;
            }
            if (!String.IsNullOrEmpty(input.Body))
            {
                output.Body = input.Body;
            }
            // ItemClass is always set, so a new item is created as a contact.
            output.ItemClass = "IPM.Contact";


            /// Custom fields
            if (!String.IsNullOrEmpty(input.GetFieldValue("Custom1")))
            {
                // Custom1 to Custom4 are written back to the four user-field extended properties;
                // empty ones are skipped like the other fields.
                output.SetExtendedProperty(PropertyDefinitions.UserField1, input.GetFieldValue("Custom1"));
            }
            if (!String.IsNullOrEmpty(input.GetFieldValue("Custom2")))
            {
                output.SetExtendedProperty(PropertyDefinitions.UserField2, input.GetFieldValue("Custom2"));
            }
            if (!String.IsNullOrEmpty(input.GetFieldValue("Custom3")))
            {
                output.SetExtendedProperty(PropertyDefinitions.UserField3, input.GetFieldValue("Custom3"));
            }
            if (!String.IsNullOrEmpty(input.GetFieldValue("Custom4")))
            {
                output.SetExtendedProperty(PropertyDefinitions.UserField4, input.GetFieldValue("Custom4"));
            }


            // Same IStream read as for Outlook contacts; a missing or non-stream photo makes the
            // cast throw and is only logged.
            try
            {
                IStream istream = (IStream) input.GetBinaryFieldValue("jpegPhoto");
                System.Runtime.InteropServices.ComTypes.STATSTG info;
                istream.Stat(out info, 0);
                int bytesize = (int) info.cbSize;

                if (bytesize == 0)
                    return;
                byte[] buffer = new byte[bytesize];
                IntPtr bytesRead = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof (int)));
                istream.Read(buffer, bytesize, bytesRead);


                // The picture is set only for Exchange 2010 or later; on older versions the bytes
                // are read and dropped.
                if (output.Service.RequestedServerVersion >= ExchangeVersion.Exchange2010)
                {
                    output.SetContactPicture(buffer);
                }

                // The count buffer is freed only on this path; the early return for a zero size
                // happens before it is allocated.
                Marshal.FreeCoTaskMem(bytesRead);
            }

            catch (Exception exc)
            {
                _log.Error("Couldn't add picture to contact, {0}", exc.Message);
            }
        }

        /// <summary>
        /// Converts a hex entry id into an EWS id through ConvertId on the default service; the
        /// email names the mailbox the id belongs to. Null comes back when EWSService.Execute
        /// yields null.
        /// </summary>
        public static string EntryIDToEWSID(string entryID, string email)
        {
            /// convert to ews id
            AlternateId objAltID = new AlternateId();
            // The input format must match the id form; HexEntryId is the hex string form of a MAPI
            // entry id.
            objAltID.Format = IdFormat.HexEntryId;
            objAltID.Mailbox = email;         
            objAltID.UniqueId = entryID;
            // EWSService.Execute wraps the call; a null result is treated as failure by the check
            // below.
            var convertedId = EWSService.Execute(() => { return EWSService.DefaultExchangeService.ConvertId(objAltID, IdFormat.EwsId); }, null);
            if (convertedId == null)
                return null;
            return ((AlternateId)convertedId).UniqueId;
        }

        /// <summary>
        /// Turns an EWS id back into a hex entry id, trying three forms in order: a mailbox item
        /// id, a public folder id, then a public folder item id that needs the item's parent folder
        /// from a cached contact. With mailbox null the default service and mailbox are used
        /// throughout; the first form that converts wins, and null means all three failed.
        /// </summary>
        public static string EWSIDToEntryID(string ewsID, string mailbox = null)
        {
            AlternateId objAltID = new AlternateId();
            objAltID.Format = IdFormat.EwsId;
            // The mailbox address comes from the account store, looked up by the hash of the given
            // mailbox or by the default mailbox.
            objAltID.Mailbox = EWSService.GetAccount(mailbox != null ? EWSService.GetAccountHash(mailbox) : EWSService.DefaultMailbox).Email;
            objAltID.UniqueId = ewsID;
            object convertedId;
            // The same service choice repeats in all three attempts: the default service for a
            // null mailbox, otherwise the service for that mailbox.
            if (mailbox == null)
                convertedId = EWSService.Execute(() => { return EWSService.DefaultExchangeService.ConvertId(objAltID, IdFormat.HexEntryId); }, mailbox);
            else
                convertedId = EWSService.Execute(() => { return EWSService.GetExchangeService(mailbox).ConvertId(objAltID, IdFormat.HexEntryId); }, mailbox);
            // A non-null result from the first attempt is taken as an AlternateId.
            if (convertedId != null)
                return ((AlternateId)convertedId).UniqueId;

            /// try with public folder, Default Mailbox
            AlternatePublicFolderId objPublicAltID = new AlternatePublicFolderId();
            // Second attempt treats the id as a public folder id and needs no mailbox address.
            objPublicAltID.Format = IdFormat.EwsId;
            objPublicAltID.FolderId = ewsID;
            if (mailbox == null)
                convertedId = EWSService.Execute(() => { return EWSService.DefaultExchangeService.ConvertId(objPublicAltID, IdFormat.HexEntryId); }, mailbox);
            else
                convertedId = EWSService.Execute(() => { return EWSService.GetExchangeService(mailbox).ConvertId(objPublicAltID, IdFormat.HexEntryId); }, mailbox);
            // The type check is used rather than a null check, so any result that is not a public
            // folder id moves on to the third attempt.
            if (convertedId is AlternatePublicFolderId)
                return ((AlternatePublicFolderId)convertedId).FolderId;

            /// not default mailbox, try every connected mailbox            
            /// might be better to have not all exchange services beeing connected all the time
            var nodes = EWSConnector.theConnector.SearchNodes.FindAll(x => x.GetStoreID() == mailbox);             

            // The search nodes are filtered by store id equal to mailbox, so with mailbox null
            // only nodes whose store id is null match; no match ends the lookup with null.
            if(nodes == null || nodes.Count == 0)
            {
                EWSConverter._log.Error("Could not find searchnode with storeID: {0}", mailbox);
                return null;
            }

            /// finding contact to get its parentfolderid
            COMContact contact = null;
            // Nodes are asked in list order and the first one that finds the contact wins.
            foreach (var node in nodes)
            {
                contact = node.FindContactByID(ewsID);
                if (contact != null)
                    break;
            }

            if (contact == null)
            {
                EWSConverter._log.Error("Could not find comContact with ewsID: {0}", ewsID);
                return null;
            }

            // A public folder item id needs both the item id and its folder, which is why the
            // contact had to be found first.
            AlternatePublicFolderItemId objPublicAltItemID = new AlternatePublicFolderItemId();
            objPublicAltItemID.Format = IdFormat.EwsId;
            objPublicAltItemID.ItemId = ewsID;
            // This is the parent folder id saved by EWSContactToCOMContact each time the contact
            // was read.
            objPublicAltItemID.FolderId = contact.GetParentFolderId();
            if (mailbox == null)
                convertedId = EWSService.Execute(() => { return EWSService.DefaultExchangeService.ConvertId(objPublicAltItemID, IdFormat.HexEntryId); }, mailbox);
            else
                convertedId = EWSService.Execute(() => { return EWSService.GetExchangeService(mailbox).ConvertId(objPublicAltItemID, IdFormat.HexEntryId); }, mailbox);
            // As with the folder form, only a result of the expected type is accepted.
            if (convertedId is AlternatePublicFolderItemId)
                return ((AlternatePublicFolderItemId)convertedId).ItemId;

            // All three conversions failed.
            return null;
        }

        /// <summary>
        /// Copies an EWS appointment into a new COMAppointment, with times in UTC and enum values
        /// cast to int.
        /// </summary>
        public static COMAppointment EWSAppointmentToCOMAppointment(Appointment app)
        {
            COMAppointment output = new COMAppointment();

            output.Subject         = app.Subject;
            output.Location        = app.Location;
            // Start and end are stored as UTC, unlike tasks, which are converted to local time.
            output.Start           = app.Start.ToUniversalTime();
            output.End             = app.End.ToUniversalTime();
            output.EntryID         = app.Id.UniqueId;
            // The iCal UID plus the recurrence id text tells occurrences of one series apart; a
            // single appointment has no recurrence id and uses the UID alone.
            output.InstanceKey     = app.ICalUid + (app.ICalRecurrenceId.HasValue ? app.ICalRecurrenceId.Value.ToString() : "");
            // When the organizer has no name, the organizer's string form is used instead.
            output.OwnerName       = app.Organizer.Name ?? app.Organizer.ToString();
            output.DataSource      = "Exchange Web Services";
            output.Importance      = (int)app.Importance;
            output.Sensitivity     = (int)app.Sensitivity;
            output.Body            = (string)app.Body;

            LegacyFreeBusyStatus legacyStatus;
            // LegacyFreeBusyStatus is read only if loaded; otherwise Busy is assumed, so the
            // status is never left unset.
            if (app.TryGetProperty<LegacyFreeBusyStatus>(AppointmentSchema.LegacyFreeBusyStatus, out legacyStatus))
            {
                output.Status = (int)legacyStatus;
            }
            else
            {
                output.Status = (int)LegacyFreeBusyStatus.Busy;
            }

            output.AllDay          = app.IsAllDayEvent ? 1 : 0;
            // The cast drops the fractional minutes, e.g. 90.5 minutes gives 90.
            output.Duration        = (int) app.Duration.TotalMinutes;

            // Categories are joined with ";", the separator COMAppointmentToEWSAppointment splits
            // on.
            output.Category        = string.Join(";", app.Categories);
            
            return output;
        }

        /// <summary>
        /// Writes a COM appointment into an existing EWS appointment; attendees are optional and
        /// only ever added.
        /// </summary>
        public static void COMAppointmentToEWSAppointment(IECOMAppointment input, ref Appointment output, IEnumerable<string> attendees = null)
        {
            output.Subject      = input.Subject;
            output.Location     = input.Location;
            // OADate 0 is midnight of 30 December 1899, used as the empty date, so such a time
            // leaves the EWS value unchanged; the end is set before the start.
            if (input.End.ToOADate()!=0)
                output.End          = input.End;

            if (input.Start.ToOADate()!=0)
                output.Start        = input.Start;

            // Only integer values defined in the EWS enum are cast; e.g. an Importance of 7 leaves
            // the existing value.
            if (Enum.IsDefined(typeof(Importance), input.Importance))
                output.Importance   = (Importance) input.Importance;

            if (Enum.IsDefined(typeof(Sensitivity), input.Sensitivity))
                output.Sensitivity  = (Sensitivity) input.Sensitivity;
            
            // The cast builds the message body from the COM string through the conversion
            // MessageBody provides.
            output.Body         = (MessageBody) input.Body;
            output.IsAllDayEvent= input.AllDay > 0;

            // The category string is split on ";" into the category list, replacing any existing
            // categories.
            output.Categories = new StringList(input.Category.Split(';'));

            // only if it has attendees
            if (attendees != null)
            {
                // Attendees are appended as required attendees; existing attendees are not
                // removed, so calling this twice adds them twice.
                foreach (var attendee in attendees)
                {
                    output.RequiredAttendees.Add(attendee);
                }
            }
        }
        
        /// <summary>
        /// Builds a COMTask from an EWS task: the instance key, the linked contact and phone from
        /// extended properties, dates in local time, state, priority, reminder, body and ids.
        /// </summary>
        public static COMTask EWSTaskToCOMTask(Task inTask)
        {
            var result = new COMTask();

            byte[] byteValue;
            // The stored instance key is bytes decoded as UTF-8; without that property the EWS
            // unique id is used instead.
            if (inTask.TryGetProperty(PropertyDefinitions.InstanceKey, out byteValue))
            {
                result.InstanceKey = Encoding.UTF8.GetString(byteValue);
            }
            else
            {
                result.InstanceKey = inTask.Id.UniqueId;
            }

            result.Subject = inTask.Subject;

            string pGetPropertyValue;
            // The linked contact's ids and name come from extended properties and are written
            // through the IECOMContact4 view of DatabaseContact.
            if (inTask.TryGetProperty(PropertyDefinitions.EPCContactEntryID, out pGetPropertyValue))
            {
                ((IECOMContact4)result.DatabaseContact).EntryID = pGetPropertyValue;
            }
            if (inTask.TryGetProperty(PropertyDefinitions.EPCContactStoreEntryID, out pGetPropertyValue))
            {
                ((IECOMContact4)result.DatabaseContact).EntryIDStore = pGetPropertyValue;
            }
            if (inTask.TryGetProperty(PropertyDefinitions.EPCContactName, out pGetPropertyValue))
            {
                ((IECOMContact4)result.DatabaseContact).DisplayName = pGetPropertyValue;
            }
            if (inTask.TryGetProperty(PropertyDefinitions.EPCContactDBEntryID, out pGetPropertyValue))
            {
                ((IECOMContact4)result.DatabaseContact).EntryIDDB = pGetPropertyValue;
            }
            if (inTask.TryGetProperty(PropertyDefinitions.EPCPhoneNumber, out pGetPropertyValue))
            {
                result.CallPhoneNumber = pGetPropertyValue;
            }

            // Start and due dates are converted to local time, unlike appointments, which stay in
            // UTC.
            if (inTask.StartDate.HasValue)
            {
                result.StartDate = inTask.StartDate.Value.ToLocalTime();
            }
            if (inTask.DueDate.HasValue)
            {
                result.DueDate = inTask.DueDate.Value.ToLocalTime();
            }
            // Unknown EWS states map to the in-progress code, as the switch in
            // EWSTaskStateToPCTaskState shows.
            result.State = EWSTaskStateToPCTaskState(inTask.Status);
            // EWS importance maps to priority 0 (low), 1 (normal) and 2 (high).
            switch (inTask.Importance)
            {
                case Microsoft.Exchange.WebServices.Data.Importance.High:
                    result.Priority = 2;
                    break;
                case Microsoft.Exchange.WebServices.Data.Importance.Low:
                    result.Priority = 0;
                    break;
                default:
                    result.Priority = 1;
                    break;
            }

            bool isReminderSet;
            // The non-short-circuit & still evaluates both operands. isReminderSet stays false when
            // the property is not loaded, so a reminder is active only when it is loaded and true.
            if (inTask.TryGetProperty(ItemSchema.IsReminderSet, out isReminderSet) & isReminderSet)
            {
                result.ReminderActive = 1;
                // The reminder time is taken only when the reminder is active.
                result.ReminderTime = inTask.ReminderDueBy.ToLocalTime();
            }
            else
            {
                result.ReminderActive = 0;
            }

            if (inTask.TryGetProperty(PropertyDefinitions.ReminderFile, out pGetPropertyValue))
            {
                result.ReminderFile = pGetPropertyValue;
            }

            // Owners always holds exactly one entry, the EWS owner, which may be null.
            result.Owners = new[] { inTask.Owner };

            if (inTask.TryGetProperty(PropertyDefinitions.TaskCreator, out pGetPropertyValue))
            {
                result.Creator = pGetPropertyValue;
            }

            result.CreationTime = inTask.DateTimeCreated;

            // Reading Body can throw, for instance when the body was not loaded, so a failure
            // yields a null body instead of losing the task.
            try
            {
                result.Body = (string)inTask.Body;
            }
            catch (Exception)
            {
                result.Body = null;
            }

            if (inTask.CompleteDate.HasValue)
            {
                result.DateCompleted = inTask.CompleteDate.Value;
            }

            // Privacy holds the raw integer of the EWS Sensitivity enum.
            result.Privacy = (int)inTask.Sensitivity;
            result.EntryIDDB = "DB37";
            result.EntryIDStore = EWSService.DefaultMailbox;
            result.TaskID = inTask.Id.UniqueId;

            // When no phone number was stored, the first match of the watcher's phone pattern in
            // the subject is used, if there is one.
            if (string.IsNullOrEmpty(result.CallPhoneNumber) && inTask.Subject != null)
            {
                var match = TaskFolderWatcher.PhoneNumberSearchPattern.Match(inTask.Subject);
                if (match.Success)
                    result.CallPhoneNumber = match.Value;
            }
            return result;
        }

        /// <summary>
        /// Maps EWS task states to the COM codes one to one; any other value becomes the
        /// in-progress code.
        /// </summary>
        public static int EWSTaskStateToPCTaskState(TaskStatus st)
        {
            switch (st)
            {
                case TaskStatus.Completed:
                    return eSTATE_DONE;
                case TaskStatus.Deferred:
                    return eSTATE_DEFERRED;
                case TaskStatus.InProgress:
                    return eSTATE_INPROGRESS;
                case TaskStatus.NotStarted:
                    return eSTATE_NOTSTARTED;
                case TaskStatus.WaitingOnOthers:
                    return eSTATE_WAITINGFOROTHERS;
                default:
                    return eSTATE_INPROGRESS;
            }
        }

        /// <summary>
        /// Inverse of EWSTaskStateToPCTaskState; an unknown code, e.g. 7, becomes InProgress.
        /// </summary>
        public static TaskStatus PCTaskStateToEWSTaskState(int st)
        {
            switch (st)
            {
                case eSTATE_NOTSTARTED:
                    return TaskStatus.NotStarted;
                case eSTATE_INPROGRESS:
                    return TaskStatus.InProgress;
                case eSTATE_DONE:
                    return TaskStatus.Completed;
                case eSTATE_WAITINGFOROTHERS:
                    return TaskStatus.WaitingOnOthers;
                case eSTATE_DEFERRED:
                    return TaskStatus.Deferred;
                default:
                    return TaskStatus.InProgress;
            }
        }

        /// <summary>
        /// Builds a FolderId from either a well-known folder name or a unique id string.
        /// </summary>
        public static FolderId FolderIdFromString(string s)
        {
            WellKnownFolderName wellknown;

            // A name such as "Contacts" parses into the well-known folder; Enum.TryParse is
            // case-sensitive here and also accepts numeric strings.
            if (Enum.TryParse(s, out wellknown))
            {
                return new FolderId(wellknown);
            }

            // Anything that is not a well-known name is treated as a folder unique id.
            return new FolderId(s);
        }

        /// <summary>
        /// Builds a new EmailMessage on the default service from a COM mail; attachments are read
        /// only when asked for.
        /// </summary>
        public static EmailMessage COMMailToEWSMail(IECOMMail pMail, bool bLoadAttachments = false)
        {
            EmailMessage m = new EmailMessage(EWSService.DefaultExchangeService);
            // Each recipient list is a ";"-separated string; parts are trimmed before being added.
            if (!String.IsNullOrEmpty(pMail.GetRecipients()))
            {
                m.ToRecipients.AddRange(pMail.GetRecipients().Split(';').Select(x => x.Trim()));
            }
            if (!String.IsNullOrEmpty(pMail.GetRecipientsBcc()))
            {
                m.BccRecipients.AddRange(pMail.GetRecipientsBcc().Split(';').Select(x => x.Trim()));
            }
            if (!String.IsNullOrEmpty(pMail.GetRecipientsCc()))
            {
                m.CcRecipients.AddRange(pMail.GetRecipientsCc().Split(';').Select(x => x.Trim()));
            }

            // The HTML body is preferred when present; the string converts to a MessageBody of
            // HTML type, otherwise a plain-text body is built.
            if (pMail.BodyHTML.Length > 0)
            {
                m.Body = pMail.BodyHTML;
            }
            else
            {
                m.Body = new MessageBody(BodyType.Text, pMail.BodyPlainText);
            }

            m.Subject = pMail.Subject;
            m.IsReadReceiptRequested = pMail.ReadReceiptRequested;
            m.IsDeliveryReceiptRequested = pMail.OriginatorDeliveryReportRequested;
            // COM importance 1 means high and 2 means low; any other value leaves the message's
            // default importance.
            if (pMail.Importance == 1)
                m.Importance = Importance.High;
            else if (pMail.Importance == 2) { m.Importance = Importance.Low; }

            // Attachments come as a 2-D array with one column per attachment: row 0 holds the file
            // name and row 1 the content stream.
            if (bLoadAttachments)
            {
                // Anything that is not a rank-2 array with at least one column returns the message
                // without attachments.
                Array attachmentArray = pMail.Attachments as Array;
                if (attachmentArray == null || attachmentArray.Rank != 2 || attachmentArray.GetLength(1) == 0)
                    return m;

                // Columns with no file name are skipped; the stream is read fully by
                // SharedFunctions.ReadIStream.
                for (int i = 0; i < attachmentArray.GetLength(1); ++i)
                {
                    var filename = attachmentArray.GetValue(0, i) as string;
                    if (String.IsNullOrEmpty(filename))
                        continue;

                    var stream = attachmentArray.GetValue(1, i) as IStream;
                    m.Attachments.AddFileAttachment(filename, SharedFunctions.ReadIStream(stream));
                }
            }
            return m;
        }
        
        /// <summary>
        /// Builds an n×2 string array, one row per folder: column 0 the folder unique id, column 1
        /// the same storeID for every row; e.g. 3 folders give a [3,2] array.
        /// </summary>
        public static Array ConvertTo2DSafearray(IEnumerable<Microsoft.Exchange.WebServices.Data.Folder> folders, string storeID = "")
        {
            /// entryid/storeid
            Array returnVal = Array.CreateInstance(typeof(string), new int[] { folders.Count(), 2 });

            int i = 0;
            foreach (var f in folders)
            {
                returnVal.SetValue(f.Id.UniqueId, new int[] { i, 0 });
                returnVal.SetValue(storeID, new int[] { i, 1 });
                ++i;
            }

            return returnVal;
        }

        /// <summary>
        /// Same n×2 layout, taking the id and store id of each row from the pair's first and second
        /// items.
        /// </summary>
        public static Array ConvertTo2DSafearray(Tuple<string, string>[] folders)
        {
            /// entryid/storeid
            Array returnVal = Array.CreateInstance(typeof(string), new int[] { folders.Count(), 2 });
            
            int i = 0;
            foreach (var f in folders)
            {
                returnVal.SetValue(f.Item1 , new int[] { i, 0 });
                returnVal.SetValue(f.Item2, new int[] { i, 1 });
                ++i;
            }

            return returnVal;
        }

        /// <summary>
        /// Converts an Outlookk Sensitivy to EWS Sensitivity
        /// </summary>
        /// <param name="input">Outllok Sensitivity</param>
        /// <returns>EWS Sensitivity</returns>
        public static Microsoft.Exchange.WebServices.Data.Sensitivity             OlSensitivityToEWSSensitivity(Microsoft.Office.Interop.Outlook.OlSensitivity input)
        {
            // Maps each Outlook sensitivity to the EWS value of the same name; anything else
            // becomes Normal.
            switch (input)
            {
                case OlSensitivity.olConfidential:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Confidential;
                case OlSensitivity.olNormal:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Normal;
                case OlSensitivity.olPersonal:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Personal;
                case OlSensitivity.olPrivate:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Private;
                default:
                    return Microsoft.Exchange.WebServices.Data.Sensitivity.Normal;
            }
        }

        /// <summary>
        /// Maps Outlook importance to EWS importance; unknown values become Normal.
        /// </summary>
        public static Microsoft.Exchange.WebServices.Data.Importance              OlImportanceToEWSImportance(Microsoft.Office.Interop.Outlook.OlImportance input)
        {
            switch (input)
            {
                case OlImportance.olImportanceHigh:
                    return Microsoft.Exchange.WebServices.Data.Importance.High;
                case OlImportance.olImportanceLow:
                    return Microsoft.Exchange.WebServices.Data.Importance.Low;
                case OlImportance.olImportanceNormal:
                    return Microsoft.Exchange.WebServices.Data.Importance.Normal;
                default:
                    return Microsoft.Exchange.WebServices.Data.Importance.Normal;

            }
        }

        /// <summary>
        /// Maps Outlook task states to EWS task states; unknown values become InProgress.
        /// </summary>
        public static Microsoft.Exchange.WebServices.Data.TaskStatus             OlTaskStatusToEWSTaskStatus(Microsoft.Office.Interop.Outlook.OlTaskStatus input)
        {
            switch (input)
            {
                case OlTaskStatus.olTaskComplete:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.Completed;
                case OlTaskStatus.olTaskDeferred:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.Deferred;
                case OlTaskStatus.olTaskInProgress:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.InProgress;
                case OlTaskStatus.olTaskNotStarted:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted;
                case OlTaskStatus.olTaskWaiting:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.WaitingOnOthers;
                default:
                    return Microsoft.Exchange.WebServices.Data.TaskStatus.InProgress;                    
            }
        }

        /// <summary>
        /// Converts an outlook journal into an EWS mail. only copies the fields we need (and a few others)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public static void OfficeInteropJournalToEWSJournal(Microsoft.Office.Interop.Outlook.JournalItem input, EmailMessage output)
        {
            /// use an email for my sanity, inside work with journals produced too many bugs
            output.ItemClass = "IPM.Activity";

            // The journal is written as an EmailMessage whose item class is set to IPM.Activity
            // just above; sensitivity is mapped through OlSensitivityToEWSSensitivity.
            output.Sensitivity = OlSensitivityToEWSSensitivity(input.Sensitivity);
            string userProp = null;

            // Each pair maps an Outlook user property name to its EWS extended property; only
            // properties that exist and hold a non-empty string are copied.
            foreach (var match in new[]
            {
                new { from = PropertyDefinitions.Mapi.User,                   to = PropertyDefinitions.User }, 
                new { from = PropertyDefinitions.Mapi.EPCConnectionID,        to = PropertyDefinitions.EPCConnectionID }, 
                new { from = PropertyDefinitions.Mapi.EPCContactDBEntryID,    to = PropertyDefinitions.EPCContactDBEntryID }, 
                new { from = PropertyDefinitions.Mapi.EPCContactEntryID,      to = PropertyDefinitions.EPCContactEntryID },
                new { from = PropertyDefinitions.Mapi.EPCContactStoreEntryID, to = PropertyDefinitions.EPCContactStoreEntryID },
                new { from = PropertyDefinitions.Mapi.EPCPhoneNumber,         to = PropertyDefinitions.EPCPhoneNumber },
                new { from = PropertyDefinitions.Mapi.EPCContactName,         to = PropertyDefinitions.EPCContactName }, 
                new { from = PropertyDefinitions.Mapi.EPCMSN,                 to = PropertyDefinitions.EPCMSN }, 
                new { from = PropertyDefinitions.Mapi.EPCPhoneJournal,        to = PropertyDefinitions.EPCPhoneJournal }, 
                new { from = PropertyDefinitions.Mapi.EPCProvider,            to = PropertyDefinitions.EPCProvider }, 
                new { from = PropertyDefinitions.Mapi.EPCProjectPin,          to = PropertyDefinitions.EPCProjectPIN }
            })
            {
                var prop = input.UserProperties.Find(match.from);
                if (prop != null)
                {
                    userProp = prop.Value as string;
                    if (!String.IsNullOrEmpty(userProp))
                        output.SetExtendedProperty(match.to, userProp);
                }
            }            

            // Subject and body are copied only when non-empty, so existing values on the output
            // survive.
            if (!String.IsNullOrEmpty(input.Subject))
                output.Subject = input.Subject;
            if (!String.IsNullOrEmpty(input.Body))
                output.Body = input.Body;
            // Categories are copied when the string is not empty; a single category has no ';'.
            if (!String.IsNullOrEmpty(input.Categories))
                output.Categories = new StringList(input.Categories.Split(';'));
        }

        /// <summary>
        /// Converts an Outlook task into an EWS task. copies only the fields we need (at least the ones used by pcdial)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        public static void OfficeInteropTaskToEWSTask(Microsoft.Office.Interop.Outlook.TaskItem input, Microsoft.Exchange.WebServices.Data.Task output)
        {
            // Copies an Outlook task into an existing EWS task; subject, categories and body are
            // copied without checks.
            output.Subject = input.Subject;
            output.Categories = new StringList(input.Categories.Split(';'));
            output.Body = input.Body;

            /// copy extended properties in bulk
            var propList = new[]{new { from = PropertyDefinitions.Mapi.EPCContactDBEntryID, to = PropertyDefinitions.EPCContactDBEntryID },
                                 new { from = PropertyDefinitions.Mapi.EPCContactEntryID, to = PropertyDefinitions.EPCContactEntryID },
                                 new { from = PropertyDefinitions.Mapi.EPCContactStoreEntryID, to = PropertyDefinitions.EPCContactStoreEntryID },
                                 new { from = PropertyDefinitions.Mapi.EPCPhoneNumber, to = PropertyDefinitions.EPCPhoneNumber },
                                 new { from = PropertyDefinitions.Mapi.EPCContactName, to = PropertyDefinitions.EPCContactName }};
             // Same pattern as the journal: each listed user property is copied only when it
             // exists and is a non-empty string.
             string userProp = null;
            
             foreach (var match in propList)
             {
                var prop = input.UserProperties.Find(match.from);
                if (prop != null)
                {
                    userProp = prop.Value as string;
                    if (!String.IsNullOrEmpty(userProp))
                        output.SetExtendedProperty(match.to, userProp);
                }
             }
            
            // Outlook uses a far-future date for no date, so years at or above 4000 count as
            // unset; a missing start becomes the current UTC time.
            if (input.StartDate.Year < 4000)
                output.StartDate = input.StartDate; // else doesnt have a StartDate that ought not to be sth like 12/4/4501 4:01:00 AM
            else
                output.StartDate = DateTime.UtcNow;

            // A missing due date clears the EWS due date.
            if (input.DueDate.Year < 4000)
                output.DueDate = input.DueDate;
            else
                output.DueDate = null;

            // The status set here is replaced later by the mapped value.
            output.Status = (Microsoft.Exchange.WebServices.Data.TaskStatus)input.Status;
            output.Importance = OlImportanceToEWSImportance(input.Importance);
            output.Sensitivity = OlSensitivityToEWSSensitivity(input.Sensitivity);
            
            // The reminder is written only when set in Outlook; otherwise the EWS reminder state
            // is left as it was.
            if (input.ReminderSet)
            {
                output.IsReminderSet = true;
                output.ReminderDueBy = input.ReminderTime;
            }
            
            if (!String.IsNullOrEmpty(input.ReminderSoundFile))
                output.SetExtendedProperty(PropertyDefinitions.ReminderFile, input.ReminderSoundFile);

            // The mapped status is final unless the task is marked complete.
            output.Status = OlTaskStatusToEWSTaskStatus(input.Status);
            // A completed task gets its completion date and is forced to Completed whatever its
            // mapped status was.
            if (input.Complete)
            {
                output.CompleteDate = input.DateCompleted;                
                output.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.Completed;
            }
        }
    }
}
