// Stands in for the notification types of the EWS Managed API: events, pull/push/streaming subscriptions and the streaming connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class NotificationEvent
    {
        public EventType EventType { get; internal set; }
        public DateTime TimeStamp { get; internal set; }
        public FolderId ParentFolderId { get; internal set; }
        public FolderId OldParentFolderId { get; internal set; }
    }

    public sealed class ItemEvent : NotificationEvent
    {
        public ItemId ItemId { get; internal set; }
        public ItemId OldItemId { get; internal set; }
    }

    public sealed class FolderEvent : NotificationEvent
    {
        public FolderId FolderId { get; internal set; }
        public FolderId OldFolderId { get; internal set; }
        public int? UnreadCount { get; internal set; }
    }

    public abstract class SubscriptionBase
    {
        internal readonly HashSet<string> Folders;
        internal readonly EventType[] EventTypes;

        internal SubscriptionBase(ExchangeService service, IEnumerable<string> folders, EventType[] eventTypes)
        {
            Service = service;
            Folders = new HashSet<string>(folders);
            EventTypes = eventTypes;
            // The Id is a random GUID in 32-digit hex form made locally, whereas in the EWS
            // Managed API the subscription Id is issued by the server in its Subscribe response.
            Id = Guid.NewGuid().ToString("N");
        }

        public string Id { get; }
        public ExchangeService Service { get; }

        internal bool Wants(NotificationEvent e) => EventTypes.Contains(e.EventType) && (Folders.Contains(e.ParentFolderId?.UniqueId ?? "")
            || Folders.Contains(e.OldParentFolderId?.UniqueId ?? "") || e is FolderEvent f && Folders.Contains(f.FolderId.UniqueId));

        internal abstract void Deliver(List<NotificationEvent> events);

        public void Unsubscribe() => Service.Call("Unsubscribe " + Id, s => s.Data.Subscriptions.Remove(this));
    }

    public sealed class PullSubscription : SubscriptionBase
    {
        readonly List<NotificationEvent> _queue = new List<NotificationEvent>();
        internal PullSubscription(ExchangeService service, IEnumerable<string> folders, EventType[] eventTypes) : base(service, folders, eventTypes) { }

        internal override void Deliver(List<NotificationEvent> events) { lock (_queue) _queue.AddRange(events); }

        /// <summary>The events computed from the changes of the mailbox data since the previous call.</summary>
        public GetEventsResults GetEvents()
        {
            Service.Call("GetEvents " + Id, s => this);
            lock (_queue)
            {
                var r = new GetEventsResults(_queue.ToList());
                _queue.Clear();
                return r;
            }
        }
    }

    /// <summary>Recorded only: the stand-in keeps the callback URL and sends nothing to it.</summary>
    public sealed class PushSubscription : SubscriptionBase
    {
        internal PushSubscription(ExchangeService service, IEnumerable<string> folders, EventType[] eventTypes, Uri url, int frequency) : base(service, folders, eventTypes) { Url = url; Frequency = frequency; }
        public Uri Url { get; }
        public int Frequency { get; }
        internal override void Deliver(List<NotificationEvent> events) { }
    }

    public sealed class StreamingSubscription : SubscriptionBase
    {
        internal StreamingSubscriptionConnection Connection;
        internal StreamingSubscription(ExchangeService service, IEnumerable<string> folders, EventType[] eventTypes) : base(service, folders, eventTypes) { }
        internal override void Deliver(List<NotificationEvent> events) => Connection?.Raise(this, events);
    }

    public sealed class GetEventsResults
    {
        internal GetEventsResults(List<NotificationEvent> events) { AllEvents = events; }
        public IEnumerable<NotificationEvent> AllEvents { get; }
        public IEnumerable<ItemEvent> ItemEvents => AllEvents.OfType<ItemEvent>();
        public IEnumerable<FolderEvent> FolderEvents => AllEvents.OfType<FolderEvent>();
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        internal NotificationEventArgs(StreamingSubscription subscription, IEnumerable<NotificationEvent> events) { Subscription = subscription; Events = events; }
        public StreamingSubscription Subscription { get; }
        public IEnumerable<NotificationEvent> Events { get; }
    }

    public sealed class SubscriptionErrorEventArgs : EventArgs
    {
        internal SubscriptionErrorEventArgs(StreamingSubscription subscription, Exception exception) { Subscription = subscription; Exception = exception; }
        public StreamingSubscription Subscription { get; }
        public Exception Exception { get; }
    }

    /// <summary>Raises the events of its subscriptions while open; after its lifetime (minutes) it closes and raises OnDisconnect.</summary>
    public sealed class StreamingSubscriptionConnection : IDisposable
    {
        public delegate void NotificationEventDelegate(object sender, NotificationEventArgs args);
        public delegate void SubscriptionErrorDelegate(object sender, SubscriptionErrorEventArgs args);

        readonly List<StreamingSubscription> _subscriptions = new List<StreamingSubscription>();
        readonly int _lifetime;
        Timer _timer;

        /// <summary>
        /// The service argument is ignored here, while the library's constructor also checks that
        /// the service targets at least Exchange 2010 SP1 and throws for older versions.
        /// </summary>
        public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
        {
            if (lifetime < 1 || lifetime > 30) throw new ArgumentOutOfRangeException(nameof(lifetime));
            _lifetime = lifetime;
        }

        public event NotificationEventDelegate OnNotificationEvent;
        public event SubscriptionErrorDelegate OnSubscriptionError;
        public event SubscriptionErrorDelegate OnDisconnect;

        public bool IsOpen { get; private set; }
        public IEnumerable<StreamingSubscription> CurrentSubscriptions { get { lock (_subscriptions) return _subscriptions.ToList(); } }

        /// <summary>
        /// The subscription is added even while the connection is open, unlike the library, which
        /// throws a ServiceLocalException when a subscription is added to a live connection.
        /// </summary>
        public void AddSubscription(StreamingSubscription subscription)
        {
            lock (_subscriptions) _subscriptions.Add(subscription);
            subscription.Connection = this;
        }

        /// <summary>
        /// Removal works on an open connection too, whereas the library throws a
        /// ServiceLocalException for removing a subscription from a live connection.
        /// </summary>
        public void RemoveSubscription(StreamingSubscription subscription)
        {
            lock (_subscriptions) _subscriptions.Remove(subscription);
            if (subscription.Connection == this) subscription.Connection = null;
        }

        public void Open()
        {
            if (!CurrentSubscriptions.Any()) throw new ServiceLocalException("You must add at least one subscription to this connection before it can be opened.");
            if (IsOpen) throw new ServiceLocalException("The connection has already opened.");
            IsOpen = true;
            _timer?.Dispose();
            _timer = new Timer(_ => Expire(), null, _lifetime * 60000, Timeout.Infinite);
        }

        public void Close()
        {
            if (!IsOpen) throw new ServiceLocalException("The connection is already closed.");
            IsOpen = false;
            _timer?.Dispose();
            OnDisconnect?.Invoke(this, new SubscriptionErrorEventArgs(null, null));
        }

        void Expire()
        {
            if (!IsOpen) return;
            IsOpen = false;
            OnDisconnect?.Invoke(this, new SubscriptionErrorEventArgs(null, null));
        }

        internal void Raise(StreamingSubscription subscription, List<NotificationEvent> events)
        {
            if (!IsOpen) return;
            try { OnNotificationEvent?.Invoke(this, new NotificationEventArgs(subscription, events)); }
            catch (Exception ex) { subscription.Service.Trace(TraceFlags.DebugMessage, "DebugMessage", "notification handler failed: " + ex.Message); }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            IsOpen = false;
            lock (_subscriptions) _subscriptions.Clear();
        }
    }
}
