using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Extra contact fields a search node can search besides the standard ones: the names its
    /// FieldNames setting lists, and the mailbox properties they are read from.
    /// </summary>
    internal static class ExtendedPropertyDefinitions
    {
        public static readonly IDictionary<string, ExtendedPropertyDefinition> ByFieldName = new Dictionary<string, ExtendedPropertyDefinition>
        {
            { "Keywords", new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "Keywords", MapiPropertyType.StringArray) },
            { "Nickname", new ExtendedPropertyDefinition(0x3A4F, MapiPropertyType.String) },
            { "Initials", new ExtendedPropertyDefinition(0x3A0A, MapiPropertyType.String) },
            { "MiddleName", new ExtendedPropertyDefinition(0x3A44, MapiPropertyType.String) },
            { "Account", new ExtendedPropertyDefinition(0x3A00, MapiPropertyType.String) },
            { "Profession", new ExtendedPropertyDefinition(0x3A46, MapiPropertyType.String) },
            { "IMAddress", new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x8062, MapiPropertyType.String) },
        };

        public static readonly IDictionary<ExtendedPropertyDefinition, string> FieldNameByProperty = ByFieldName.ToDictionary(x => x.Value, x => x.Key);
    }
}
