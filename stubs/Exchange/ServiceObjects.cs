// Stands in for the service objects of the EWS Managed API: Item, Contact, Task, Appointment, EmailMessage and Folder.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ServiceObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly HashSet<string> Changed = new HashSet<string>();
        internal readonly HashSet<string> Loaded = new HashSet<string>();
        internal readonly List<PropertyDefinitionBase> LoadedDefinitions = new List<PropertyDefinitionBase>();
        internal readonly ExtendedPropertyCollection Ext = new ExtendedPropertyCollection();
        internal readonly List<ExtendedPropertyDefinition> ExtChanged = new List<ExtendedPropertyDefinition>();
        internal bool AllLoaded;
        internal string UniqueId;

        internal ServiceObject(ExchangeService service) { Service = service; }

        public ExchangeService Service { get; }

        /// <summary>
        /// A never-saved object is loaded too, with a null id in the call, unlike the library,
        /// which throws InvalidOperationException when Load is called on a new object.
        /// </summary>
        public void Load(PropertySet propertySet) => Service.Call("GetItem " + UniqueId, s => { s.Reload(this, propertySet); return this; });

        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            propertyValue = default(T);
            object v = null;
            if (propertyDefinition is ExtendedPropertyDefinition d)
                v = Ext.Find(d)?.Value;
            else if (propertyDefinition is PropertyDefinition p && IsLoaded(p.Name) && Values.TryGetValue(p.Name, out v) && v is string s)
                v = Conv.Parse(s, typeof(T));
            if (v is T t) { propertyValue = t; return true; }
            return false;
        }

        public Collection<PropertyDefinitionBase> GetLoadedPropertyDefinitions() => new Collection<PropertyDefinitionBase>(LoadedDefinitions.ToList());

        internal bool IsLoaded(string name) => UniqueId == null || AllLoaded || Loaded.Contains(name);

        internal T Get<T>(string name)
        {
            if (!IsLoaded(name)) throw new ServiceObjectPropertyException("You must load or assign this property before you can read its value.");
            if (!Values.TryGetValue(name, out var v) || v == null) return default(T);
            return v is string s && typeof(T) != typeof(string) ? (T)Conv.Parse(s, typeof(T)) : (T)v;
        }

        internal T GetValue<T>(string name) where T : class, new()
        {
            var v = Get<T>(name);
            if (v == null) Values[name] = v = new T();
            return v;
        }

        internal void Set(string name, object value)
        {
            Values[name] = value;
            Changed.Add(name);
        }

        /// <summary>Takes every attribute and child value of the element; PropertySet decides which of them may be read.</summary>
        internal virtual void Fill(XElement e, PropertySet ps)
        {
            Values.Clear();
            Changed.Clear();
            Ext.List.Clear();
            ExtChanged.Clear();
            UniqueId = (string)e.Attribute("Id");
            AllLoaded |= ps.BasePropertySet == BasePropertySet.FirstClassProperties;
            foreach (var a in e.Attributes()) Values[a.Name.LocalName] = a.Value;
            foreach (var d in ps)
            {
                if (!LoadedDefinitions.Contains(d)) LoadedDefinitions.Add(d);
                if (d is PropertyDefinition p) Loaded.Add(p.Name);
                else if (d is ExtendedPropertyDefinition x)
                {
                    var c = e.Elements("Extended").FirstOrDefault(c2 => ExtendedPropertyDefinition.FromXml(c2).SameAs(x));
                    if (c != null) Ext.List.Add(new ExtendedProperty(x, x.Parse(c.Value)));
                }
            }
        }

        internal void Write(XElement e, bool all)
        {
            foreach (var kv in Values.ToList())
            {
                if (kv.Value is IXmlValue x) x.Write(e, kv.Key);
                else if (all || Changed.Contains(kv.Key)) e.SetAttributeValue(kv.Key, Conv.Text(kv.Value));
            }
            foreach (var p in Ext.List.Where(p => ExtChanged.Contains(p.PropertyDefinition)))
            {
                var old = e.Elements("Extended").FirstOrDefault(c => ExtendedPropertyDefinition.FromXml(c).SameAs(p.PropertyDefinition));
                var now = p.Value == null ? null : p.PropertyDefinition.ToXml(p.Value);
                if (old != null) old.ReplaceWith(now);
                else e.Add(now);
            }
            Changed.Clear();
            ExtChanged.Clear();
        }
    }

    public class Item : ServiceObject
    {
        internal Item(ExchangeService service) : base(service) { }

        public static Item Bind(ExchangeService service, ItemId id, PropertySet propertySet) => service.BindItem<Item>(id, propertySet);

        public ItemId Id => UniqueId == null ? null : new ItemId(UniqueId);
        public string Subject { get => Get<string>("Subject"); set => Set("Subject", value); }
        public MessageBody Body { get => Get<MessageBody>("Body"); set => Set("Body", value ?? new MessageBody(BodyType.Text, "")); }
        public StringList Categories { get => Get<StringList>("Categories") ?? new StringList(); set => Set("Categories", value); }
        public Sensitivity Sensitivity { get => Get<Sensitivity>("Sensitivity"); set => Set("Sensitivity", value); }
        public Importance Importance { get => Values.ContainsKey("Importance") ? Get<Importance>("Importance") : Importance.Normal; set => Set("Importance", value); }
        public string ItemClass { get => Get<string>("ItemClass"); set => Set("ItemClass", value); }
        public FolderId ParentFolderId => Get<FolderId>("ParentFolderId");
        public DateTime DateTimeCreated => Get<DateTime>("DateTimeCreated");
        public bool IsReminderSet { get => Get<bool>("IsReminderSet"); set => Set("IsReminderSet", value); }
        public DateTime ReminderDueBy { get => Get<DateTime>("ReminderDueBy"); set => Set("ReminderDueBy", value); }
        public AttachmentCollection Attachments => GetValue<AttachmentCollection>("Attachments");
        public ExtendedPropertyCollection ExtendedProperties => Ext;
        public string WebClientEditFormQueryString => Get<string>("WebClientEditFormQueryString");
        public string WebClientReadFormQueryString => Get<string>("WebClientReadFormQueryString");

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            var p = Ext.Find(extendedPropertyDefinition);
            if (p == null) Ext.List.Add(new ExtendedProperty(extendedPropertyDefinition, value));
            else p.Value = value;
            ExtChanged.Add(extendedPropertyDefinition);
        }

        public void Save(FolderId parentFolderId) => Service.Call("CreateItem " + parentFolderId, s => { s.Save(this, parentFolderId); return this; });
        /// <summary>
        /// The conflict resolution mode is ignored, whereas the library sends it to the server,
        /// which uses it to decide whether changes made since the item was read get overwritten or
        /// the update is rejected.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode) => Service.Call("UpdateItem " + UniqueId, s => { s.Update(this); return this; });
        public void Delete(DeleteMode deleteMode) => Service.Call("DeleteItem " + UniqueId, s => { s.Delete(this, deleteMode); return this; });
        public Item Move(FolderId destinationFolderId) => Service.Call("MoveItem " + UniqueId, s => s.Move(this, destinationFolderId));

        internal virtual string ElementName => "Item";
        internal virtual string DefaultItemClass => "IPM";

        internal override void Fill(XElement e, PropertySet ps)
        {
            base.Fill(e, ps);
            Values["ParentFolderId"] = new FolderId((string)e.Parent.Attribute("Id"));
            if (!Values.ContainsKey("ItemClass")) Values["ItemClass"] = DefaultItemClass;
            var id = Uri.EscapeDataString(UniqueId);
            Values["WebClientReadFormQueryString"] = "?ItemID=" + id + "&exvsurl=1&viewmodel=ReadMessageItem";
            if ((bool?)e.Attribute("IsDraft") == true) Values["WebClientEditFormQueryString"] = "?ItemID=" + id + "&exvsurl=1&viewmodel=ItemEditFormViewModel";
            if (e.Element("Body") != null) Values["Body"] = MessageBody.Read(e.Element("Body"));
            Values["Attachments"] = AttachmentCollection.Read(e, this is Contact);
        }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService service) : base(service) { }

        public static new Contact Bind(ExchangeService service, ItemId id, PropertySet propertySet = null) => service.BindItem<Contact>(id, propertySet);

        public string DisplayName { get => Get<string>("DisplayName"); set => Set("DisplayName", value); }
        public string GivenName { get => Get<string>("GivenName"); set => Set("GivenName", value); }
        public string Surname { get => Get<string>("Surname"); set => Set("Surname", value); }
        public string CompanyName { get => Get<string>("CompanyName"); set => Set("CompanyName", value); }
        public string Department { get => Get<string>("Department"); set => Set("Department", value); }
        public string JobTitle { get => Get<string>("JobTitle"); set => Set("JobTitle", value); }
        public string OfficeLocation { get => Get<string>("OfficeLocation"); set => Set("OfficeLocation", value); }
        public string BusinessHomePage { get => Get<string>("BusinessHomePage"); set => Set("BusinessHomePage", value); }
        public CompleteName CompleteName => new CompleteName(string.Join(" ", new[] { GivenName, Surname }.Where(x => !string.IsNullOrEmpty(x))));
        public PhoneNumberDictionary PhoneNumbers => GetValue<PhoneNumberDictionary>("PhoneNumbers");
        public EmailAddressDictionary EmailAddresses => GetValue<EmailAddressDictionary>("EmailAddresses");
        public ImAddressDictionary ImAddresses => GetValue<ImAddressDictionary>("ImAddresses");
        public PhysicalAddressDictionary PhysicalAddresses => GetValue<PhysicalAddressDictionary>("PhysicalAddresses");
        public bool HasPicture => Get<bool>("HasPicture");

        public FileAttachment GetContactPictureAttachment()
        {
            Service.RequireVersion(ExchangeVersion.Exchange2010, "GetContactPictureAttachment");
            return Attachments.OfType<FileAttachment>().FirstOrDefault(a => a.IsContactPhoto);
        }

        public void SetContactPicture(byte[] content)
        {
            Service.RequireVersion(ExchangeVersion.Exchange2010, "SetContactPicture");
            Attachments.List.RemoveAll(a => a is FileAttachment f && f.IsContactPhoto);
            Attachments.AddFileAttachment("ContactPicture.jpg", content).IsContactPhoto = true;
        }

        internal override string ElementName => "Contact";
        internal override string DefaultItemClass => "IPM.Contact";

        internal override void Fill(XElement e, PropertySet ps)
        {
            base.Fill(e, ps);
            var phones = new PhoneNumberDictionary(); phones.Read(e); Values["PhoneNumbers"] = phones;
            var mails = new EmailAddressDictionary(); mails.Read(e); Values["EmailAddresses"] = mails;
            var ims = new ImAddressDictionary(); ims.Read(e); Values["ImAddresses"] = ims;
            var addresses = new PhysicalAddressDictionary(); addresses.Read(e); Values["PhysicalAddresses"] = addresses;
            Values["HasPicture"] = ((AttachmentCollection)Values["Attachments"]).OfType<FileAttachment>().Any(a => a.IsContactPhoto);
        }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service) { }

        public static new Task Bind(ExchangeService service, ItemId id, PropertySet propertySet = null) => service.BindItem<Task>(id, propertySet);

        public TaskStatus Status { get => Get<TaskStatus>("Status"); set => Set("Status", value); }
        public DateTime? StartDate { get => Get<DateTime?>("StartDate"); set => Set("StartDate", value); }
        public DateTime? DueDate { get => Get<DateTime?>("DueDate"); set => Set("DueDate", value); }
        public DateTime? CompleteDate { get => Get<DateTime?>("CompleteDate"); set => Set("CompleteDate", value); }
        public double PercentComplete { get => Get<double>("PercentComplete"); set => Set("PercentComplete", value); }
        public string Owner => Get<string>("Owner");

        internal override string ElementName => "Task";
        internal override string DefaultItemClass => "IPM.Task";
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service) { }

        public static new Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet = null) => service.BindItem<Appointment>(id, propertySet);

        /// <summary>An occurrence names its series in the data file with RecurringMasterId="...".</summary>
        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId)
        {
            var occurrence = Bind(service, occurrenceId, new PropertySet(BasePropertySet.IdOnly));
            if (!occurrence.Values.TryGetValue("RecurringMasterId", out var master))
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
            return Bind(service, new ItemId((string)master));
        }

        /// <summary>
        /// The invitations mode is ignored and the call is the plain item save, unlike the library,
        /// which passes the mode on so the server can send meeting invitations to the attendees.
        /// </summary>
        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode) => base.Save(destinationFolderId);

        public string Location { get => Get<string>("Location"); set => Set("Location", value); }
        public DateTime Start { get => Get<DateTime>("Start"); set => Set("Start", value); }
        public DateTime End { get => Get<DateTime>("End"); set => Set("End", value); }
        public bool IsAllDayEvent { get => Get<bool>("IsAllDayEvent"); set => Set("IsAllDayEvent", value); }
        public TimeSpan Duration => End - Start;
        public string ICalUid => Get<string>("ICalUid");
        public DateTime? ICalRecurrenceId => Get<DateTime?>("ICalRecurrenceId");
        public EmailAddress Organizer => Get<EmailAddress>("Organizer");
        public AttendeeCollection RequiredAttendees => GetValue<AttendeeCollection>("RequiredAttendees");
        public AppointmentType AppointmentType => Get<AppointmentType>("AppointmentType");

        internal override string ElementName => "Appointment";
        internal override string DefaultItemClass => "IPM.Appointment";

        internal override void Fill(XElement e, PropertySet ps)
        {
            base.Fill(e, ps);
            Values["RequiredAttendees"] = EmailAddressCollection.Read<AttendeeCollection>(e, "RequiredAttendees");
            // Exchange always names an organizer; an appointment written without one is the mailbox owner's.
            Values["Organizer"] = EmailAddress.Read(e.Element("Organizer")) ?? new EmailAddress(null, (string)e.Ancestors("Mailbox").FirstOrDefault()?.Attribute("Email"));
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service) { }

        public EmailAddressCollection ToRecipients => GetValue<EmailAddressCollection>("ToRecipients");
        public EmailAddressCollection CcRecipients => GetValue<EmailAddressCollection>("CcRecipients");
        public EmailAddressCollection BccRecipients => GetValue<EmailAddressCollection>("BccRecipients");
        public bool IsReadReceiptRequested { get => Get<bool>("IsReadReceiptRequested"); set => Set("IsReadReceiptRequested", value); }
        public bool IsDeliveryReceiptRequested { get => Get<bool>("IsDeliveryReceiptRequested"); set => Set("IsDeliveryReceiptRequested", value); }

        internal override string ElementName => "Message";
        internal override string DefaultItemClass => "IPM.Note";

        internal override void Fill(XElement e, PropertySet ps)
        {
            base.Fill(e, ps);
            foreach (var n in new[] { "ToRecipients", "CcRecipients", "BccRecipients" }) Values[n] = EmailAddressCollection.Read<EmailAddressCollection>(e, n);
        }
    }

    public class Folder : ServiceObject
    {
        internal Folder(ExchangeService service) : base(service) { }

        public static Folder Bind(ExchangeService service, FolderId id) => service.Call("GetFolder " + id, s => s.Materialize<Folder>(s.Folder(id), BasePropertySet.FirstClassProperties));

        public FolderId Id => new FolderId(UniqueId);
        public string DisplayName => Get<string>("DisplayName");
        public string FolderClass => Get<string>("FolderClass");
        public int ChildFolderCount => Get<int>("ChildFolderCount");

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view) => Service.FindItems(Id, searchFilter, view);

        internal override void Fill(XElement e, PropertySet ps)
        {
            base.Fill(e, ps);
            Values["ChildFolderCount"] = e.Elements("Folder").Count();
            Values["FolderClass"] = MailboxData.Attr(e, "FolderClass");
        }
    }
}
