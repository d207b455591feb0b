/*
 * Collects the EWS extended-property definitions and property sets the connector uses to read and
 * write MAPI properties on contacts, tasks and other items. Definitions take three forms: raw
 * property tags, IDs inside a property set, and string-named properties in PublicStrings whose
 * names live in the nested Mapi class. ContactPropertySet and TaskPropertySet bundle selected
 * definitions with the first-class properties. The static constructor then switches both sets to
 * plain-text bodies. Every member is static and shared by all callers.
 */
using System;
using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    internal static class PropertyDefinitions
    {
        /// <summary>
        /// These strings are read when the outer class's definitions are built. Reassigning one
        /// later changes what direct users of Mapi see, but not the ExtendedPropertyDefinition
        /// objects already created from it.
        /// </summary>
        public static class Mapi
        {
            public static string EPCConnectionID = "EPCConnectionID";
            public static string User = "User";
            public static string EPCContactDBEntryID = "EPCContactDBEntryID";
            public static string EPCContactEntryID = "EPCContactEntryID";
            public static string EPCContactStoreEntryID = "EPCContactStoreEntryID";
            public static string EPCPhoneNumber = "EPCPhoneNumber";
            public static string EPCContactName = "EPCContactName";
            public static string EPCMSN = "EPCMSN";
            public static string EPCPhoneJournal = "EPCPhoneJournal";
            public static string EPCProvider = "EPCProvider";
            public static string EPCProjectPin = "EPCProjectPin";
        }

        /// <summary>
        /// A single-integer constructor addresses a property by its raw MAPI tag. A constructor
        /// taking a property set and an ID addresses a named property inside that set. Both forms
        /// are used below.
        /// </summary>
        public static readonly ExtendedPropertyDefinition CustomerID = new ExtendedPropertyDefinition(14922, MapiPropertyType.String); // PidLidCustomerId
        public static readonly ExtendedPropertyDefinition WebPage = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x802B, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EntryID = new ExtendedPropertyDefinition(4095, MapiPropertyType.Binary); //PR_ENTRYID
        public static readonly ExtendedPropertyDefinition EntryStoreID = new ExtendedPropertyDefinition(4091, MapiPropertyType.Binary); //PR_STORE_ENTRYID
        public static readonly ExtendedPropertyDefinition UserField1 = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x804F, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition UserField2 = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x8050, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition UserField3 = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x8051, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition UserField4 = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x8052, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition InstanceKey = new ExtendedPropertyDefinition(4086, MapiPropertyType.Binary); //PR_INSTANCE_KEY
        public static readonly ExtendedPropertyDefinition ReminderFile = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Common, 0x851F, MapiPropertyType.String); //PidLidReminderFile
        /// <summary>
        /// PublicStrings properties are identified by their name text, so these names must stay
        /// identical to those already stored on existing items, or those values will no longer be
        /// found.
        /// </summary>
        public static readonly ExtendedPropertyDefinition EPCContactName = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCContactName, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCContactEntryID = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCContactEntryID, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCContactStoreEntryID = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCContactStoreEntryID, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCContactDBEntryID = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCContactDBEntryID, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCPhoneNumber = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCPhoneNumber, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition TaskCreator = new ExtendedPropertyDefinition(0x3FF8, MapiPropertyType.String); //PR_CREATOR_NAME
        public static readonly ExtendedPropertyDefinition TaskComplete = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Task, 0x811C, MapiPropertyType.Boolean); //PidLidTaskComplete
        public static readonly ExtendedPropertyDefinition User = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.User, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCConnectionID = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCConnectionID, MapiPropertyType.String);
        /// <summary>
        /// The only PublicStrings definition here typed as Double; its value comes back as a
        /// number, not text.
        /// </summary>
        public static readonly ExtendedPropertyDefinition EPCPhoneJournal = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCPhoneJournal, MapiPropertyType.Double);
        public static readonly ExtendedPropertyDefinition EPCProvider = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCProvider, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition EPCMSN = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, Mapi.EPCMSN, MapiPropertyType.String);
        /// <summary>
        /// Named by the inline string "EPCProjectPIN" rather than by Mapi.EPCProjectPin, whose text
        /// is "EPCProjectPin"; the two strings differ in letter case.
        /// </summary>
        public static readonly ExtendedPropertyDefinition EPCProjectPIN = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "EPCProjectPIN", MapiPropertyType.String);
        /// <summary>
        /// Property-set ID shared by the Start, End, LogType, LogTypeDesc and Duration definitions
        /// that follow. It is private, so callers use those definitions rather than the ID.
        /// </summary>
        private static readonly Guid logGuid = new Guid("0006200A-0000-0000-C000-000000000046");
        /// <summary>
        /// Start and End are SystemTime and Duration is Integer, so EWS returns them as DateTime
        /// and int values.
        /// </summary>
        public static readonly ExtendedPropertyDefinition Start = new ExtendedPropertyDefinition(logGuid, 0x8706, MapiPropertyType.SystemTime);
        public static readonly ExtendedPropertyDefinition End = new ExtendedPropertyDefinition(logGuid, 0x8708, MapiPropertyType.SystemTime);
        public static readonly ExtendedPropertyDefinition LogType = new ExtendedPropertyDefinition(logGuid, 0x8700, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition LogTypeDesc = new ExtendedPropertyDefinition(logGuid, 0x8712, MapiPropertyType.String);
        public static readonly ExtendedPropertyDefinition Duration = new ExtendedPropertyDefinition(logGuid, 0x8707, MapiPropertyType.Integer);
        public static readonly ExtendedPropertyDefinition Icon = new ExtendedPropertyDefinition(0x1080, MapiPropertyType.Integer); //PidTagIconIndex
        public static readonly ExtendedPropertyDefinition FMS_MESSAGE_TYPE = new ExtendedPropertyDefinition(0x6812, MapiPropertyType.Long);

        public static readonly ExtendedPropertyDefinition IsHidden = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean); //PidTagAttributeHidden

        #region PropertySets

        /// <summary>
        /// Static fields initialise in textual order, so each PropertySet must stay below the
        /// definitions it lists. Placed above them, it would receive null entries. This set adds
        /// eight extended properties to the first-class ones.
        /// </summary>
        public static readonly PropertySet ContactPropertySet = new PropertySet(BasePropertySet.FirstClassProperties,
                                                                    PropertyDefinitions.CustomerID,
                                                                    PropertyDefinitions.WebPage,
                                                                    PropertyDefinitions.EntryID,
                                                                    PropertyDefinitions.EntryStoreID,
                                                                    PropertyDefinitions.UserField1,
                                                                    PropertyDefinitions.UserField2,
                                                                    PropertyDefinitions.UserField3,
                                                                    PropertyDefinitions.UserField4);

        /// <summary>
        /// Also adds eight extended properties, but not EPCConnectionID, EPCMSN, EPCProvider,
        /// EPCProjectPIN or EPCPhoneJournal, so tasks loaded with this set lack those values.
        /// </summary>
        public static readonly PropertySet TaskPropertySet = new PropertySet(BasePropertySet.FirstClassProperties,
                    PropertyDefinitions.TaskCreator,
                    PropertyDefinitions.TaskComplete,
                    PropertyDefinitions.ReminderFile,
                    PropertyDefinitions.EPCContactEntryID,
                    PropertyDefinitions.EPCContactName,
                    PropertyDefinitions.EPCContactStoreEntryID,
                    PropertyDefinitions.EPCPhoneNumber,
                    PropertyDefinitions.EPCContactDBEntryID);

        #endregion PropertySets

        /// <summary>
        /// Runs after every field initialiser above, so both sets already exist. Setting
        /// RequestedBodyType to Text makes items loaded with them return plain-text bodies. The
        /// sets are shared static objects, so changing their settings anywhere affects every later
        /// load that uses them.
        /// </summary>
        static PropertyDefinitions()
        {
            ContactPropertySet.RequestedBodyType = BodyType.Text;
            TaskPropertySet.RequestedBodyType = BodyType.Text;
        }
    }
}
