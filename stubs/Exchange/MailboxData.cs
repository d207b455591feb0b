// Stands in for the Exchange server behind the EWS Managed API: the mailboxes of one data file, its users, change log and notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>One mailbox data file (format: see ExchangeService.cs), shared by every service that points at it.</summary>
    internal sealed class MailboxData
    {
        internal const string DataVariable = "EWS_MAILBOX_DATA";
        internal const string UrlMustBeSet = "The Url property on the ExchangeService object must be set.";
        static readonly Dictionary<string, MailboxData> _open = new Dictionary<string, MailboxData>();
        internal static readonly HashSet<string> ItemNames = new HashSet<string> { "Item", "Contact", "Task", "Appointment", "Message" };

        readonly string _path;
        DateTime _stamp;
        long _length;
        bool _dirty;
        Dictionary<string, Entry> _snapshot = new Dictionary<string, Entry>();
        readonly List<Action> _pending = new List<Action>();
        FileSystemWatcher _watcher;
        internal readonly List<SubscriptionBase> Subscriptions = new List<SubscriptionBase>();
        internal XDocument Doc;

        MailboxData(string path) { _path = path; }

        struct Entry
        {
            public string Parent, Hash;
            public bool Folder, Unread, Mail;
        }

        #region finding the data file

        static IEnumerable<string> Files() => (Environment.GetEnvironmentVariable(DataVariable) ?? "").Split(Path.PathSeparator).Where(p => p.Trim().Length > 0);

        static MailboxData Open(string path)
        {
            path = Path.GetFullPath(path);
            lock (_open)
            {
                if (!_open.TryGetValue(path, out var d) && File.Exists(path)) _open[path] = d = new MailboxData(path);
                return d;
            }
        }

        /// <summary>A file: URL names the data file; any other URL is served by the file of EWS_MAILBOX_DATA whose &lt;Url&gt; has its host.</summary>
        internal static MailboxData For(Uri url)
        {
            if (url == null) throw new ServiceLocalException(UrlMustBeSet);
            var d = url.IsFile ? Open(url.LocalPath) : Files().Select(Open).FirstOrDefault(x => x != null && x.Urls().Any(u => u.Host.Equals(url.Host, StringComparison.OrdinalIgnoreCase)));
            if (d == null)
            {
                var msg = "The remote name could not be resolved: '" + (url.IsFile ? url.LocalPath : url.Host) + "'";
                throw new ServiceRequestException("The request failed. " + msg, new WebException(msg, WebExceptionStatus.NameResolutionFailure));
            }
            return d;
        }

        internal static MailboxData ForMailbox(string email) => Files().Select(Open).FirstOrDefault(d => d != null && d.Locked(() => d.MailboxOf(email) != null));

        List<Uri> Urls() => Locked(() => Doc.Root.Elements("Url").Select(u => new Uri(u.Value.Trim())).ToList());

        /// <summary>Autodiscover answers with the first &lt;Url&gt; (else the file itself), through the &lt;Autodiscover&gt; redirection when the data has one.</summary>
        internal Uri Autodiscover(string email, Func<string, bool> validateRedirection)
        {
            var redirect = Locked(() => Doc.Root.Element("Autodiscover")?.Value.Trim());
            if (redirect != null && (validateRedirection == null || !validateRedirection(redirect)))
                throw new AutodiscoverLocalException("Autodiscover blocked a potentially insecure redirection to " + redirect + ".");
            return Urls().FirstOrDefault() ?? new Uri(_path);
        }

        #endregion

        #region reading and writing

        T Locked<T>(Func<T> f) { lock (this) { Refresh(); return f(); } }

        /// <summary>Runs one request of the service under its user, writes back what it changed and raises the notifications.</summary>
        internal T Run<T>(ExchangeService service, Func<Session, T> f)
        {
            T r;
            lock (this)
            {
                Refresh();
                try { r = f(new Session(this, service, Login(service))); }
                finally { Commit(); }
            }
            Flush();
            return r;
        }

        void Refresh()
        {
            var fi = new FileInfo(_path);
            if (!fi.Exists)
                throw new ServiceRequestException("The request failed. Unable to connect to the remote server", new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure));
            if (Doc != null && fi.LastWriteTimeUtc == _stamp && fi.Length == _length) return;
            try { Doc = XDocument.Load(_path); }
            catch (XmlException ex) { throw new ServiceRequestException("The request failed. The response received from the service didn't contain valid XML.", ex); }
            var missing = Doc.Descendants().Where(e => (e.Name == "Folder" || e.Name == "Attachment" || IsItem(e)) && e.Attribute("Id") == null).ToList();
            foreach (var e in missing) e.SetAttributeValue("Id", NewId());
            _dirty = missing.Count > 0;
            Commit();
            Diff();
        }

        internal void Changed() => _dirty = true;

        void Commit()
        {
            if (_dirty)
            {
                Doc.Save(_path);
                _dirty = false;
                Diff();
            }
            var fi = new FileInfo(_path);
            _stamp = fi.LastWriteTimeUtc;
            _length = fi.Length;
        }

        void Flush()
        {
            List<Action> run;
            lock (this) { run = _pending.ToList(); _pending.Clear(); }
            if (run.Count > 0) ThreadPool.QueueUserWorkItem(_ => run.ForEach(a => a()));
        }

        internal void Watch()
        {
            if (_watcher != null) return;
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path)) { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
            FileSystemEventHandler changed = (s, e) =>
            {
                Thread.Sleep(200);
                try { lock (this) Refresh(); }
                catch (Exception) { return; } // a half-written file: its next change event reads it again
                Flush();
            };
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Renamed += (s, e) => changed(s, e);
            _watcher.EnableRaisingEvents = true;
        }

        #endregion

        #region change log

        internal static string Hash(XElement e)
        {
            var text = e.Name == "Folder" ? string.Join(" ", e.Attributes()) + " in " + (string)e.Parent?.Attribute("Id") : e.ToString(SaveOptions.DisableFormatting);
            using (var md5 = MD5.Create()) return Conv.Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Substring(0, 12);
        }

        Dictionary<string, Entry> Snapshot() => Doc.Descendants().Where(e => e.Name == "Folder" || IsItem(e)).ToDictionary(e => (string)e.Attribute("Id"), e => new Entry
        {
            Parent = (string)e.Parent.Attribute("Id"), Hash = Hash(e), Folder = e.Name == "Folder", Mail = e.Name == "Message",
            Unread = e.Name == "Message" && (bool?)e.Attribute("IsRead") != true
        });

        /// <summary>Compares the data with the previous state and queues the events each subscription asked for.</summary>
        void Diff()
        {
            var now = Snapshot();
            var old = _snapshot;
            _snapshot = now;
            if (Subscriptions.Count == 0) return;
            var time = DateTime.UtcNow;
            var events = new List<NotificationEvent>();
            void Add(string id, Entry x, EventType type, string oldParent)
            {
                // A moved item keeps its id here, so OldItemId equals ItemId in a Moved event; on
                // a real Exchange server, moving an item gives it a new ItemId.
                var e = x.Folder ? new FolderEvent { FolderId = new FolderId(id), OldFolderId = oldParent == null ? null : new FolderId(id) }
                    : (NotificationEvent)new ItemEvent { ItemId = new ItemId(id), OldItemId = oldParent == null ? null : new ItemId(id) };
                e.EventType = type;
                e.ParentFolderId = new FolderId(x.Parent);
                e.OldParentFolderId = oldParent == null ? null : new FolderId(oldParent);
                e.TimeStamp = time;
                events.Add(e);
            }
            foreach (var kv in now)
            {
                if (!old.TryGetValue(kv.Key, out var before))
                {
                    Add(kv.Key, kv.Value, EventType.Created, null);
                    if (kv.Value.Mail) Add(kv.Key, kv.Value, EventType.NewMail, null);
                }
                else if (before.Parent != kv.Value.Parent) Add(kv.Key, kv.Value, EventType.Moved, before.Parent);
                else if (before.Hash != kv.Value.Hash) Add(kv.Key, kv.Value, EventType.Modified, null);
            }
            foreach (var kv in old.Where(o => !now.ContainsKey(o.Key))) Add(kv.Key, kv.Value, EventType.Deleted, null);
            foreach (var f in events.OfType<ItemEvent>().SelectMany(e => new[] { e.ParentFolderId.UniqueId, e.OldParentFolderId?.UniqueId }).Where(f => f != null && now.ContainsKey(f)).Distinct().ToList())
                events.Add(new FolderEvent
                {
                    EventType = EventType.Modified, FolderId = new FolderId(f), ParentFolderId = new FolderId(now[f].Parent), TimeStamp = time,
                    UnreadCount = now.Values.Count(x => x.Parent == f && x.Unread)
                });
            foreach (var sub in Subscriptions)
            {
                var mine = events.Where(sub.Wants).ToList();
                if (mine.Count > 0) _pending.Add(() => sub.Deliver(mine));
            }
        }

        #endregion

        #region users and mailboxes

        XElement Login(ExchangeService s)
        {
            var users = Doc.Root.Elements("User").ToList();
            XElement u;
            if (s.Credentials is OAuthCredentials o)
                u = users.FirstOrDefault(x => o.Token != null && (string)x.Attribute("Token") == o.Token);
            else if (s.Credentials is WebCredentials w)
            {
                var c = w.Credentials;
                var names = new[] { c.UserName, string.IsNullOrEmpty(c.Domain) ? null : c.Domain + "\\" + c.UserName };
                u = users.FirstOrDefault(x => (string)x.Attribute("Password") == c.Password
                    && names.Any(n => n != null && (n.Equals((string)x.Attribute("Name"), StringComparison.OrdinalIgnoreCase) || n.Equals((string)x.Attribute("Email"), StringComparison.OrdinalIgnoreCase))));
            }
            else
                u = s.UseDefaultCredentials ? users.FirstOrDefault(x => (bool?)x.Attribute("Windows") == true) : null;
            if (u == null)
            {
                const string msg = "The remote server returned an error: (401) Unauthorized.";
                throw new ServiceRequestException("The request failed. " + msg, new WebException(msg, null, WebExceptionStatus.ProtocolError, null));
            }
            if (u.Attribute("Locked") != null)
                throw new AccountIsLockedException("The user account which was used to submit this request is locked.", new Uri((string)u.Attribute("Locked")));
            var version = (string)Doc.Root.Attribute("Version") ?? "";
            if (Enum.TryParse(version, out ExchangeVersion v) && s.RequestedServerVersion > v)
                throw new ServiceVersionException("Exchange Server doesn't support the requested version.");
            var build = ((string)Doc.Root.Attribute("Build") ?? "15.0.0.0").Split('.').Select(int.Parse).Concat(new int[4]).ToArray();
            s.ServerInfo = new ExchangeServerInfo { MajorVersion = build[0], MinorVersion = build[1], MajorBuildNumber = build[2], MinorBuildNumber = build[3], VersionString = version };
            return u;
        }

        internal XElement MailboxOf(string email) => Doc.Root.Elements("Mailbox").FirstOrDefault(m => string.Equals((string)m.Attribute("Email"), email, StringComparison.OrdinalIgnoreCase));

        #endregion

        internal static bool IsItem(XElement e) => ItemNames.Contains(e.Name.LocalName) && e.Parent?.Name == "Folder";

        internal static string NewId() => "AAMk" + Guid.NewGuid().ToString("N");

        /// <summary>A folder's class: FolderClass, else by its WellKnown name, else its parent folder's class (IPF.Note at the top).</summary>
        static string FolderClass(XElement e)
        {
            if (e?.Name != "Folder") return "IPF.Note";
            switch (((string)e.Attribute("FolderClass") != null ? "" : (string)e.Attribute("WellKnown") ?? "-").ToLowerInvariant())
            {
                case "": return (string)e.Attribute("FolderClass");
                case "contacts": return "IPF.Contact";
                case "calendar": return "IPF.Appointment";
                case "tasks": return "IPF.Task";
                case "journal": return "IPF.Journal";
                case "notes": return "IPF.StickyNote";
                case "-": return FolderClass(e.Parent);
                default: return "IPF.Note";
            }
        }

        /// <summary>An attribute as the service reports it, with the defaults of class attributes.</summary>
        internal static string Attr(XElement e, string name)
        {
            var v = (string)e.Attribute(name);
            if (e.Name == "Folder" && name == "FolderClass") return FolderClass(e);
            if (v != null || e.Name == "Folder") return v;
            return name == "ItemClass" ? (e.Name == "Message" ? "IPM.Note" : e.Name == "Item" ? "IPM" : "IPM." + e.Name) : null;
        }

        internal byte[] ReadAttachment(XElement a) => a.Attribute("File") != null
            ? File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(_path), (string)a.Attribute("File")))
            : Convert.FromBase64String(a.Value.Trim());
    }
}
