// Stands in for the Exchange server's operations (EWS requests) on the mailbox data, run for one signed-in user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    internal sealed class Session
    {
        internal readonly MailboxData Data;
        internal readonly ExchangeService Service;
        internal readonly XElement User;

        internal Session(MailboxData data, ExchangeService service, XElement user) { Data = data; Service = service; User = user; }

        static ServiceResponseException NotFound(bool folder) => folder
            ? new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.")
            : new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");

        XElement Mailbox(string email) => Data.MailboxOf(email) ?? throw new ServiceResponseException(ServiceError.ErrorNonExistentMailbox, "The SMTP address has no mailbox associated with it.");

        #region lookups

        /// <summary>A well-known folder is the folder with that WellKnown attribute in the mailbox (Root: else the mailbox's top folder).</summary>
        internal XElement Folder(FolderId id)
        {
            if (id == null || id.FolderName != null)
            {
                var mailbox = Mailbox(id?.Mailbox?.Address ?? (string)User.Attribute("Email"));
                var name = id?.FolderName ?? WellKnownFolderName.Root;
                var f = mailbox.Descendants("Folder").FirstOrDefault(x => string.Equals((string)x.Attribute("WellKnown"), name.ToString(), StringComparison.OrdinalIgnoreCase));
                return f ?? (name == WellKnownFolderName.Root ? mailbox.Element("Folder") : null) ?? throw NotFound(true);
            }
            return Data.Doc.Descendants("Folder").FirstOrDefault(x => (string)x.Attribute("Id") == id.UniqueId) ?? throw NotFound(true);
        }

        internal XElement ItemElement(string id) => Data.Doc.Descendants().FirstOrDefault(e => MailboxData.IsItem(e) && (string)e.Attribute("Id") == id) ?? throw NotFound(false);

        internal T Materialize<T>(XElement e, PropertySet ps) where T : ServiceObject
        {
            ServiceObject o;
            switch (e.Name.LocalName)
            {
                case "Folder": o = new Folder(Service); break;
                case "Contact": o = new Contact(Service); break;
                case "Task": o = new Task(Service); break;
                case "Appointment": o = new Appointment(Service); break;
                case "Message": o = new EmailMessage(Service); break;
                default: o = new Item(Service); break;
            }
            if (!(o is T t))
                throw new ServiceLocalException($"The item type returned by the service ({o.GetType().Name}) isn't compatible with the requested item type ({typeof(T).Name}).");
            t.Fill(e, ps ?? BasePropertySet.FirstClassProperties);
            return t;
        }

        internal void Reload(ServiceObject o, PropertySet ps)
        {
            if (o.UniqueId == null) throw new ServiceLocalException("This operation can't be performed because this service object doesn't have an Id.");
            o.Fill(o is Folder ? Folder(new FolderId(o.UniqueId)) : ItemElement(o.UniqueId), ps ?? BasePropertySet.FirstClassProperties);
        }

        #endregion

        #region writing items

        internal void Save(Item item, FolderId folderId)
        {
            if (item.UniqueId != null) throw new ServiceLocalException("This operation can't be performed because this service object already has an ID. To update this service object, use the Update() method instead.");
            // A null folderId resolves to the mailbox's Root folder through Folder. When no folder
            // is given, Exchange saves the item in the default folder for its type, such as Drafts
            // for an e-mail message.
            var folder = Folder(folderId);
            var ps = new PropertySet(BasePropertySet.FirstClassProperties, item.Ext.List.Select(p => p.PropertyDefinition).ToList());
            var e = new XElement(item.ElementName, new XAttribute("Id", MailboxData.NewId()), new XAttribute("DateTimeCreated", Conv.Text(DateTime.UtcNow)));
            if (item is EmailMessage) e.SetAttributeValue("IsDraft", true);
            item.Write(e, true);
            folder.Add(e);
            Data.Changed();
            item.Fill(e, ps);
        }

        internal void Update(Item item)
        {
            item.Write(ItemElement(item.UniqueId ?? ""), false);
            Data.Changed();
        }

        internal void Delete(Item item, DeleteMode mode)
        {
            // The mode argument is ignored here: every delete removes the item element outright.
            // On Exchange, MoveToDeletedItems moves the item into the Deleted Items folder, and
            // SoftDelete keeps it recoverable.
            ItemElement(item.UniqueId ?? "").Remove();
            Data.Changed();
        }

        internal Item Move(Item item, FolderId destination)
        {
            var folder = Folder(destination);
            var e = ItemElement(item.UniqueId ?? "");
            e.Remove();
            e.SetAttributeValue("Id", MailboxData.NewId()); // a moved item gets a new Id, as on the server
            folder.Add(e);
            Data.Changed();
            return Materialize<Item>(e, null);
        }

        #endregion

        #region finding and syncing

        internal FindItemsResults<Item> FindItems(FolderId folderId, SearchFilter filter, ItemView view)
        {
            bool associated = view.Traversal == ItemTraversal.Associated;
            var all = Folder(folderId).Elements().Where(e => MailboxData.IsItem(e) && ((bool?)e.Attribute("Associated") == true) == associated && (filter == null || filter.Matches(e))).ToList();
            var page = all.Skip(view.Offset).Take(view.PageSize).Select(e => Materialize<Item>(e, view.PropertySet)).ToList();
            return new FindItemsResults<Item>(page, all.Count, view.Offset + page.Count < all.Count ? view.Offset + page.Count : (int?)null);
        }

        /// <summary>The single appointments and occurrences (not the series masters) that overlap the view's span, by start.</summary>
        internal FindItemsResults<Appointment> FindAppointments(FolderId folderId, CalendarView view)
        {
            DateTime? Time(XElement e, string name) => e.Attribute(name) == null ? (DateTime?)null : Conv.Date((string)e.Attribute(name));
            // Series masters are never expanded into occurrences here, so only occurrence and
            // single elements already stored in the folder can be returned. Exchange computes a
            // recurring series' occurrences within the view's span.
            var all = Folder(folderId).Elements("Appointment").Where(e => (string)e.Attribute("AppointmentType") != "RecurringMaster"
                && Time(e, "Start") < view.EndDate.ToUniversalTime() && Time(e, "End") > view.StartDate.ToUniversalTime()).OrderBy(e => Time(e, "Start")).ToList();
            var page = all.Take(view.MaxItemsReturned ?? int.MaxValue).Select(e => Materialize<Appointment>(e, view.PropertySet)).ToList();
            return new FindItemsResults<Appointment>(page, all.Count, null);
        }

        internal FindFoldersResults FindFolders(FolderId folderId, SearchFilter filter, FolderView view)
        {
            var parent = Folder(folderId);
            var all = (view.Traversal == FolderTraversal.Deep ? parent.Descendants("Folder") : parent.Elements("Folder")).Where(e => filter == null || filter.Matches(e)).ToList();
            var page = all.Skip(view.Offset).Take(view.PageSize).Select(e => Materialize<Folder>(e, view.PropertySet)).ToList();
            return new FindFoldersResults(page, all.Count, view.Offset + page.Count < all.Count ? view.Offset + page.Count : (int?)null);
        }

        /// <summary>A sync state lists the ids the client has seen with a hash of their content; changes are computed against it.</summary>
        static Dictionary<string, string> ParseState(string state)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(state ?? "")).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Split(' ')).ToDictionary(p => p[0], p => p[1]);
            }
            catch (Exception)
            {
                throw new ServiceResponseException(ServiceError.ErrorInvalidSyncStateData, "Synchronization state data is corrupt or otherwise invalid.");
            }
        }

        static string FormatState(Dictionary<string, string> known) => Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", known.Select(k => k.Key + " " + k.Value))));

        ChangeCollection<TChange> Sync<TChange>(List<XElement> current, string state, int max, Func<ChangeType, string, XElement, TChange> make) where TChange : Change
        {
            var known = ParseState(state);
            var changes = new List<Tuple<ChangeType, string, XElement>>();
            foreach (var e in current)
            {
                var id = (string)e.Attribute("Id");
                if (!known.TryGetValue(id, out var hash)) changes.Add(Tuple.Create(ChangeType.Create, id, e));
                else if (hash != MailboxData.Hash(e)) changes.Add(Tuple.Create(ChangeType.Update, id, e));
            }
            var ids = new HashSet<string>(current.Select(e => (string)e.Attribute("Id")));
            changes.AddRange(known.Keys.Where(k => !ids.Contains(k)).Select(k => Tuple.Create(ChangeType.Delete, k, (XElement)null)));
            var result = new ChangeCollection<TChange> { MoreChangesAvailable = changes.Count > max };
            foreach (var c in changes.Take(max))
            {
                if (c.Item3 == null) known.Remove(c.Item2);
                else known[c.Item2] = MailboxData.Hash(c.Item3);
                result.List.Add(make(c.Item1, c.Item2, c.Item3));
            }
            result.SyncState = FormatState(known);
            return result;
        }

        internal ChangeCollection<ItemChange> SyncFolderItems(FolderId folderId, PropertySet ps, IEnumerable<ItemId> ignored, int max, SyncFolderItemsScope scope, string state)
        {
            var skip = new HashSet<string>((ignored ?? new ItemId[0]).Select(i => i.UniqueId));
            var items = Folder(folderId).Elements().Where(e => MailboxData.IsItem(e) && (scope == SyncFolderItemsScope.NormalAndAssociatedItems || (bool?)e.Attribute("Associated") != true)).ToList();
            var r = Sync(items, state, max, (type, id, e) => new ItemChange { ChangeType = type, ItemId = new ItemId(id), Item = e == null ? null : Materialize<Item>(e, ps) });
            r.List.RemoveAll(c => skip.Contains(c.ItemId.UniqueId));
            return r;
        }

        internal ChangeCollection<FolderChange> SyncFolderHierarchy(FolderId folderId, PropertySet ps, string state) =>
            Sync(Folder(folderId).Descendants("Folder").ToList(), state, int.MaxValue, (type, id, e) => new FolderChange { ChangeType = type, FolderId = new FolderId(id), Folder = e == null ? null : Materialize<Folder>(e, ps) });

        #endregion

        #region directory, attachments, ids

        /// <summary>Exact match on e-mail, legacy DN ("x500:" too), logon name or display name, else the users whose names start with the text.</summary>
        internal NameResolutionCollection ResolveName(string name)
        {
            foreach (var prefix in new[] { "smtp:", "x500:" })
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(prefix.Length);
            var users = Data.Doc.Root.Elements("User").ToList();
            Func<XElement, string[]> names = u => new[] { "Email", "LegacyDN", "Name", "DisplayName" }.Select(a => (string)u.Attribute(a)).Where(v => v != null).ToArray();
            var found = users.Where(u => names(u).Any(v => v.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (found.Count == 0) found = users.Where(u => names(u).Any(v => v.StartsWith(name, StringComparison.OrdinalIgnoreCase))).ToList();
            var r = new NameResolutionCollection();
            r.List.AddRange(found.Select(u => new NameResolution(new EmailAddress((string)u.Attribute("DisplayName") ?? (string)u.Attribute("Name"), (string)u.Attribute("Email")))));
            return r;
        }

        internal ServiceResponseCollection<GetAttachmentResponse> GetAttachments(Attachment[] attachments) =>
            new ServiceResponseCollection<GetAttachmentResponse>(attachments.Select(a =>
            {
                var e = Data.Doc.Descendants("Attachment").FirstOrDefault(x => (string)x.Attribute("Id") == a.Id);
                if (e == null) return new GetAttachmentResponse(a, new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified attachment was not found."));
                var f = a as FileAttachment ?? new FileAttachment { Id = a.Id, Name = a.Name };
                f.Content = Data.ReadAttachment(e);
                return new GetAttachmentResponse(f, null);
            }));

        /// <summary>Id formats: EwsId is the Id attribute; HexEntryId its UTF-8 bytes in hex; EntryId/StoreId those bytes in base64; OwaId in URL-safe base64.</summary>
        internal AlternateIdBase ConvertId(AlternateIdBase id, IdFormat format)
        {
            var publicFolders = Data.Doc.Root.Element("PublicFolders");
            Func<string, bool> isPublic = raw => publicFolders != null && publicFolders.Descendants().Any(e => (string)e.Attribute("Id") == raw);
            switch (id)
            {
                case AlternatePublicFolderItemId pi:
                    var item = Decode(pi.ItemId, pi.Format);
                    if (!isPublic(item)) throw NotFound(false);
                    return new AlternatePublicFolderItemId { Format = format, FolderId = Encode(Decode(pi.FolderId, pi.Format), format), ItemId = Encode(item, format) };
                case AlternatePublicFolderId pf:
                    var folder = Decode(pf.FolderId, pf.Format);
                    if (!isPublic(folder)) throw NotFound(true);
                    return new AlternatePublicFolderId { Format = format, FolderId = Encode(folder, format) };
                default:
                    var a = (AlternateId)id;
                    var raw = Decode(a.UniqueId, a.Format);
                    if (!Mailbox(a.Mailbox).Descendants().Any(e => (string)e.Attribute("Id") == raw)) throw NotFound(false);
                    return new AlternateId(format, Encode(raw, format), a.Mailbox);
            }
        }

        static string Decode(string id, IdFormat format)
        {
            try
            {
                switch (format)
                {
                    case IdFormat.HexEntryId: return Encoding.UTF8.GetString(Conv.FromHex(id));
                    case IdFormat.EntryId: case IdFormat.StoreId: return Encoding.UTF8.GetString(Convert.FromBase64String(id));
                    case IdFormat.OwaId: return Encoding.UTF8.GetString(Convert.FromBase64String(id.Replace('-', '+').Replace('_', '/').Replace('.', '=')));
                    default: return id ?? "";
                }
            }
            catch (FormatException)
            {
                throw new ServiceResponseException(ServiceError.ErrorInvalidIdMalformed, "Id is malformed.");
            }
        }

        static string Encode(string raw, IdFormat format)
        {
            // These ids are only the stored Id text re-encoded, so a converted id from this stub
            // does not match what Exchange returns for the same item in that format.
            var bytes = Encoding.UTF8.GetBytes(raw);
            switch (format)
            {
                case IdFormat.HexEntryId: return Conv.Hex(bytes);
                case IdFormat.EntryId: case IdFormat.StoreId: return Convert.ToBase64String(bytes);
                case IdFormat.OwaId: return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').Replace('=', '.');
                default: return raw;
            }
        }

        #endregion

        internal T Subscribe<T>(IEnumerable<FolderId> folderIds, Func<List<string>, T> make) where T : SubscriptionBase
        {
            var sub = make(folderIds.Select(f => (string)Folder(f).Attribute("Id")).ToList());
            Data.Subscriptions.Add(sub);
            Data.Watch();
            return sub;
        }
    }
}
