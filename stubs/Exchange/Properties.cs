// Stands in for the property model of the EWS Managed API: property definitions, property sets, schemas, extended properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class PropertyDefinitionBase
    {
    }

    /// <summary>A first-class property; Name is the attribute name the property has in the mailbox data file.</summary>
    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) { Name = name; }
        internal string Name { get; }
        public override bool Equals(object obj) => obj is PropertyDefinition p && p.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
        public override string ToString() => Name;
    }

    /// <summary>A MAPI property, kept in the data file as &lt;Extended Tag|Set|Guid, Id|Name, Type&gt;value&lt;/Extended&gt;.</summary>
    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        int? _tag, _id;
        string _name;
        DefaultExtendedPropertySet? _set;
        Guid? _guid;

        /// <summary>
        /// The tag takes no range check here, unlike the library, which throws
        /// ArgumentOutOfRangeException for a tag outside 0 to 0xFFFF.
        /// </summary>
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) { _tag = tag; MapiType = mapiType; }
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType) { _set = propertySet; _id = id; MapiType = mapiType; }
        /// <summary>
        /// A null name is stored as given here, while the library rejects a null name with
        /// ArgumentNullException.
        /// </summary>
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType) { _set = propertySet; _name = name; MapiType = mapiType; }
        public ExtendedPropertyDefinition(Guid propertySetId, int id, MapiPropertyType mapiType) { _guid = propertySetId; _id = id; MapiType = mapiType; }
        ExtendedPropertyDefinition() { }

        public MapiPropertyType MapiType { get; private set; }

        internal static ExtendedPropertyDefinition FromXml(XElement e)
        {
            var d = new ExtendedPropertyDefinition { _tag = Conv.Int((string)e.Attribute("Tag")), _id = Conv.Int((string)e.Attribute("Id")), _name = (string)e.Attribute("Name") };
            if (e.Attribute("Set") != null) d._set = (DefaultExtendedPropertySet)Enum.Parse(typeof(DefaultExtendedPropertySet), (string)e.Attribute("Set"), true);
            if (e.Attribute("Guid") != null) d._guid = new Guid((string)e.Attribute("Guid"));
            d.MapiType = (MapiPropertyType)Enum.Parse(typeof(MapiPropertyType), (string)e.Attribute("Type") ?? "String", true);
            return d;
        }

        internal bool SameAs(ExtendedPropertyDefinition o) => o._tag == _tag && o._id == _id && o._name == _name && o._set == _set && o._guid == _guid;

        internal XElement ToXml(object value)
        {
            var e = new XElement("Extended");
            if (_tag != null) e.SetAttributeValue("Tag", "0x" + _tag.Value.ToString("X4"));
            e.SetAttributeValue("Set", _set);
            e.SetAttributeValue("Guid", _guid);
            if (_id != null) e.SetAttributeValue("Id", "0x" + _id.Value.ToString("X4"));
            e.SetAttributeValue("Name", _name);
            e.SetAttributeValue("Type", MapiType);
            e.Value = Conv.Text(value) ?? "";
            return e;
        }

        internal object Parse(string text)
        {
            switch (MapiType)
            {
                case MapiPropertyType.Binary: return Conv.FromHex(text);
                case MapiPropertyType.Boolean: return bool.Parse(text.Trim());
                case MapiPropertyType.Integer: case MapiPropertyType.Short: return Conv.Int(text).Value;
                case MapiPropertyType.Long: return (long)Conv.Long(text);
                case MapiPropertyType.Double: case MapiPropertyType.Float: case MapiPropertyType.Currency: return double.Parse(text, CultureInfo.InvariantCulture);
                case MapiPropertyType.SystemTime: return Conv.Date(text);
                case MapiPropertyType.StringArray: return text.Split(';');
                default: return text;
            }
        }

        public override bool Equals(object obj) => obj is ExtendedPropertyDefinition o && SameAs(o) && o.MapiType == MapiType;
        public override int GetHashCode() => (_tag ?? _id ?? 0) ^ (_name ?? "").GetHashCode() ^ MapiType.GetHashCode();
        public override string ToString() => $"ExtendedProperty(Tag={_tag}, Set={(object)_set ?? _guid}, Id={_id}, Name={_name}, Type={MapiType})";
    }

    public sealed class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        readonly List<PropertyDefinitionBase> _props = new List<PropertyDefinitionBase>();

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : this(basePropertySet, (IEnumerable<PropertyDefinitionBase>)additionalProperties) { }
        public PropertySet(BasePropertySet basePropertySet, IEnumerable<PropertyDefinitionBase> additionalProperties)
        {
            BasePropertySet = basePropertySet;
            if (additionalProperties is PropertySet ps && ps.BasePropertySet == BasePropertySet.FirstClassProperties) BasePropertySet = ps.BasePropertySet;
            _props.AddRange(additionalProperties ?? new PropertyDefinitionBase[0]);
        }
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }

        public static implicit operator PropertySet(BasePropertySet basePropertySet) => new PropertySet(basePropertySet);

        public BasePropertySet BasePropertySet { get; set; }
        public BodyType? RequestedBodyType { get; set; }
        public void Add(PropertyDefinitionBase property) { if (!_props.Contains(property)) _props.Add(property); }
        public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _props.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _props.GetEnumerator();
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition Categories = new PropertyDefinition("Categories");
        public static readonly PropertyDefinition IsReminderSet = new PropertyDefinition("IsReminderSet");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId");
        public static readonly PropertyDefinition WebClientEditFormQueryString = new PropertyDefinition("WebClientEditFormQueryString");
        public static readonly PropertyDefinition WebClientReadFormQueryString = new PropertyDefinition("WebClientReadFormQueryString");
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
        public static readonly PropertyDefinition FolderClass = new PropertyDefinition("FolderClass");
        public static readonly PropertyDefinition ChildFolderCount = new PropertyDefinition("ChildFolderCount");
    }

    public static class ContactSchema
    {
        public static readonly PropertyDefinition HasPicture = new PropertyDefinition("HasPicture");
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition AppointmentType = new PropertyDefinition("AppointmentType");
        public static readonly PropertyDefinition LegacyFreeBusyStatus = new PropertyDefinition("LegacyFreeBusyStatus");
    }

    public sealed class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition definition, object value) { PropertyDefinition = definition; Value = value; }
        public ExtendedPropertyDefinition PropertyDefinition { get; }
        public object Value { get; internal set; }
    }

    public sealed class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
    {
        internal readonly List<ExtendedProperty> List = new List<ExtendedProperty>();
        internal ExtendedProperty Find(ExtendedPropertyDefinition d) => List.FirstOrDefault(x => x.PropertyDefinition.SameAs(d));
        public IEnumerator<ExtendedProperty> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }

    /// <summary>Text form of values in the mailbox data file, and back.</summary>
    internal static class Conv
    {
        internal static int? Int(string s) => s == null ? (int?)null : (int)Long(s);
        internal static long Long(string s) => s.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? long.Parse(s.Trim().Substring(2), NumberStyles.HexNumber) : long.Parse(s.Trim(), CultureInfo.InvariantCulture);
        internal static DateTime Date(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        internal static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
        internal static byte[] FromHex(string s)
        {
            s = new string(s.Where(Uri.IsHexDigit).ToArray());
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        /// <summary>Puts the new child elements where the old ones of that name were, so rewritten items keep their order.</summary>
        internal static void Replace(XElement item, string name, IEnumerable<XElement> children)
        {
            var first = item.Elements(name).FirstOrDefault();
            var before = first?.PreviousNode;
            item.Elements(name).Remove();
            if (before != null) before.AddAfterSelf(children);
            else if (first != null) item.AddFirst(children);
            else item.Add(children);
        }

        internal static string Text(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case byte[] b: return Hex(b);
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                case IEnumerable<string> l: return string.Join(";", l);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static object Parse(string s, Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(string) || t == typeof(object)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(DateTime)) return Date(s);
            if (t == typeof(bool)) return bool.Parse(s.Trim());
            if (t == typeof(StringList)) return new StringList(s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            if (t == typeof(EmailAddress)) return new EmailAddress(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
