// Stands in for the complex property values of the EWS Managed API (bodies, addresses, attachments, credentials, server info).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>A value kept as child elements of its item in the data file.</summary>
    internal interface IXmlValue
    {
        void Write(XElement item, string name);
    }

    public sealed class MessageBody : IXmlValue
    {
        public MessageBody(BodyType bodyType, string text) { BodyType = bodyType; Text = text; }
        public BodyType BodyType { get; }
        public string Text { get; }
        public static implicit operator MessageBody(string textBody) => new MessageBody(BodyType.HTML, textBody);
        public static implicit operator string(MessageBody messageBody) => messageBody?.Text;
        public override string ToString() => Text;
        void IXmlValue.Write(XElement item, string name)
        {
            Conv.Replace(item, name, new[] { new XElement(name, new XAttribute("BodyType", BodyType), Text ?? "") });
        }
        internal static MessageBody Read(XElement e) => e == null ? null : new MessageBody((BodyType)Enum.Parse(typeof(BodyType), (string)e.Attribute("BodyType") ?? "Text", true), e.Value);
    }

    public sealed class StringList : IEnumerable<string>
    {
        readonly List<string> _items;
        public StringList() { _items = new List<string>(); }
        public StringList(IEnumerable<string> strings) { _items = new List<string>(strings); }
        public bool Contains(string s) => _items.Contains(s);
        public void Add(string s) => _items.Add(s);
        public int Count => _items.Count;
        public IEnumerator<string> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress) { Address = smtpAddress; }
        public EmailAddress(string name, string smtpAddress) { Name = name; Address = smtpAddress; }
        public string Name { get; set; }
        public string Address { get; set; }
        public static implicit operator EmailAddress(string smtpAddress) => new EmailAddress(smtpAddress);
        /// <summary>
        /// With a Name but an empty Address this gives "Name &lt;&gt;". The EWS Managed API returns
        /// an empty string whenever Address is empty.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Name) ? Address ?? "" : Name + " <" + Address + ">";
        internal XElement ToXml(string name) => new XElement(name, Name == null ? null : new XAttribute("Name", Name), Address);
        internal static EmailAddress Read(XElement e) => e == null ? null : new EmailAddress((string)e.Attribute("Name"), e.Value);
    }

    public sealed class Attendee : EmailAddress
    {
        /// <summary>
        /// The constructor is internal here, so outside code gets attendees only through
        /// AttendeeCollection.Add. The EWS Managed API's Attendee has public constructors.
        /// </summary>
        internal Attendee(string name, string smtpAddress) : base(name, smtpAddress) { }
    }

    public class EmailAddressCollection : IEnumerable<EmailAddress>, IXmlValue
    {
        internal readonly List<EmailAddress> List = new List<EmailAddress>();
        public void AddRange(IEnumerable<string> smtpAddresses) => List.AddRange(smtpAddresses.Select(a => new EmailAddress(a)));
        public int Count => List.Count;
        public IEnumerator<EmailAddress> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
        void IXmlValue.Write(XElement item, string name)
        {
            Conv.Replace(item, name, List.Select(a => a.ToXml(name)).ToList());
        }
        internal static T Read<T>(XElement item, string name) where T : EmailAddressCollection, new()
        {
            var c = new T();
            c.List.AddRange(item.Elements(name).Select(e => c.Make((string)e.Attribute("Name"), e.Value)));
            return c;
        }
        internal virtual EmailAddress Make(string name, string address) => new EmailAddress(name, address);
    }

    public sealed class AttendeeCollection : EmailAddressCollection
    {
        public Attendee Add(string smtpAddress) { var a = new Attendee(null, smtpAddress); List.Add(a); return a; }
        internal override EmailAddress Make(string name, string address) => new Attendee(name, address);
    }

    public sealed class CompleteName
    {
        internal CompleteName(string fullName) { FullName = fullName; }
        public string FullName { get; }
    }

    public sealed class PhysicalAddressEntry
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryOrRegion { get; set; }
    }

    /// <summary>Entries kept as &lt;ElementName Key="..."&gt; children of the item.</summary>
    public abstract class DictionaryProperty<TKey, TEntry> : IXmlValue where TKey : struct
    {
        internal readonly Dictionary<TKey, TEntry> Entries = new Dictionary<TKey, TEntry>();
        internal abstract string ElementName { get; }
        internal abstract TEntry ReadEntry(XElement e);
        internal abstract void WriteEntry(XElement e, TEntry value);

        public bool Contains(TKey key) => Entries.ContainsKey(key);
        public TEntry this[TKey key]
        {
            get => Entries[key];
            set { if (value == null) Entries.Remove(key); else Entries[key] = value; }
        }

        internal void Read(XElement item)
        {
            foreach (var c in item.Elements(ElementName))
                Entries[(TKey)Enum.Parse(typeof(TKey), (string)c.Attribute("Key"), true)] = ReadEntry(c);
        }

        void IXmlValue.Write(XElement item, string name)
        {
            Conv.Replace(item, ElementName, Entries.Select(kv =>
            {
                var c = new XElement(ElementName, new XAttribute("Key", kv.Key));
                WriteEntry(c, kv.Value);
                return c;
            }).ToList());
        }
    }

    public sealed class PhoneNumberDictionary : DictionaryProperty<PhoneNumberKey, string>
    {
        internal override string ElementName => "Phone";
        internal override string ReadEntry(XElement e) => e.Value;
        internal override void WriteEntry(XElement e, string value) => e.Value = value;
    }

    public sealed class ImAddressDictionary : DictionaryProperty<ImAddressKey, string>
    {
        internal override string ElementName => "Im";
        internal override string ReadEntry(XElement e) => e.Value;
        internal override void WriteEntry(XElement e, string value) => e.Value = value;
    }

    public sealed class EmailAddressDictionary : DictionaryProperty<EmailAddressKey, EmailAddress>
    {
        internal override string ElementName => "Email";
        internal override EmailAddress ReadEntry(XElement e) => EmailAddress.Read(e);
        internal override void WriteEntry(XElement e, EmailAddress value) { e.SetAttributeValue("Name", value.Name); e.Value = value.Address ?? ""; }
    }

    public sealed class PhysicalAddressDictionary : DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry>
    {
        internal override string ElementName => "Address";
        internal override PhysicalAddressEntry ReadEntry(XElement e) => new PhysicalAddressEntry
        {
            Street = (string)e.Attribute("Street"), City = (string)e.Attribute("City"), State = (string)e.Attribute("State"),
            PostalCode = (string)e.Attribute("PostalCode"), CountryOrRegion = (string)e.Attribute("CountryOrRegion")
        };
        internal override void WriteEntry(XElement e, PhysicalAddressEntry v)
        {
            e.SetAttributeValue("Street", v.Street); e.SetAttributeValue("City", v.City); e.SetAttributeValue("State", v.State);
            e.SetAttributeValue("PostalCode", v.PostalCode); e.SetAttributeValue("CountryOrRegion", v.CountryOrRegion);
        }
    }

    public abstract class Attachment
    {
        internal XElement Source;
        public string Id { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>&lt;Attachment Id Name IsContactPhoto File="path relative to the data file"&gt;base64 content&lt;/Attachment&gt;</summary>
    public sealed class FileAttachment : Attachment
    {
        public byte[] Content { get; internal set; }
        public bool IsContactPhoto { get; internal set; }
    }

    public sealed class AttachmentCollection : IEnumerable<Attachment>, IXmlValue
    {
        internal readonly List<Attachment> List = new List<Attachment>();
        public int Count => List.Count;
        public Attachment this[int index] => List[index];

        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var a = new FileAttachment { Name = name, Content = content };
            List.Add(a);
            return a;
        }

        public IEnumerator<Attachment> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();

        internal static AttachmentCollection Read(XElement item, bool contact)
        {
            var c = new AttachmentCollection();
            foreach (var e in item.Elements("Attachment"))
            {
                var name = (string)e.Attribute("Name");
                c.List.Add(new FileAttachment
                {
                    Source = e, Id = (string)e.Attribute("Id"), Name = name,
                    IsContactPhoto = (bool?)e.Attribute("IsContactPhoto") ?? (contact && name != null && name.Contains("ContactPicture"))
                });
            }
            return c;
        }

        void IXmlValue.Write(XElement item, string name)
        {
            Conv.Replace(item, "Attachment", List.Cast<FileAttachment>().Select(a => a.Source != null ? new XElement(a.Source) : new XElement("Attachment",
                new XAttribute("Id", a.Id ?? MailboxData.NewId()), new XAttribute("Name", a.Name ?? ""), a.IsContactPhoto ? new XAttribute("IsContactPhoto", true) : null,
                Convert.ToBase64String(a.Content ?? new byte[0]))).ToList());
        }
    }

    public sealed class NameResolution
    {
        internal NameResolution(EmailAddress mailbox) { Mailbox = mailbox; }
        public EmailAddress Mailbox { get; }
    }

    public sealed class NameResolutionCollection : IEnumerable<NameResolution>
    {
        internal readonly List<NameResolution> List = new List<NameResolution>();
        public int Count => List.Count;
        public NameResolution this[int index] => List[index];
        public IEnumerator<NameResolution> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }

    public sealed class ExchangeServerInfo
    {
        public int MajorVersion { get; internal set; }
        public int MinorVersion { get; internal set; }
        public int MajorBuildNumber { get; internal set; }
        public int MinorBuildNumber { get; internal set; }
        public string VersionString { get; internal set; }
    }

    public abstract class ExchangeCredentials
    {
        public static implicit operator ExchangeCredentials(NetworkCredential credentials) => credentials == null ? null : new WebCredentials(credentials);
    }

    public sealed class WebCredentials : ExchangeCredentials
    {
        public WebCredentials(NetworkCredential credentials) { Credentials = credentials; }
        public NetworkCredential Credentials { get; }
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token; }
        internal string Token { get; }
    }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }
}
