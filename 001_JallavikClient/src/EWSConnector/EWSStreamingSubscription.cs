/*
 * Keeps one EWS streaming connection open. Subscribe builds it under Statics.EWSLock, adding one
 * streaming subscription per non-null SubscriptionList entry, records each entry's handler in
 * _subscriptionMap and opens the connection. OnNotificationEvent passes incoming events to the
 * handler of the subscription they came from. A subscription error rebuilds everything. A
 * disconnect first tries to reopen the same connection; if that fails, a one-minute timer keeps
 * calling Subscribe until a connection exists again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Jallavik.Client.EWSXMLParser;
using Microsoft.Exchange.WebServices.Data;
using NLog;


namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// StreamingSubscriptionClass
    /// </summary>
    class EWSStreamingSubscription : IEWSSubscription
    {
        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        private StreamingSubscriptionConnection _connection;
        private Timer _localTimeout;
        /// <summary>
        /// Maps each subscription to its handler. Entries are added in Subscribe and removed in
        /// UnSubscribe when it ends the subscriptions on an open connection.
        /// </summary>
        private Dictionary<StreamingSubscription, Action<IEnumerable<MyNotificationEvent>>> _subscriptionMap = new Dictionary<StreamingSubscription, Action<IEnumerable<MyNotificationEvent>>>();

        public EWSStreamingSubscription()
        {
        }

        /// <summary>
        /// Registers client for notifications about changes in the subscribed folders.
        /// </summary>
        public bool Subscribe()
        {
            // An existing connection makes Subscribe a no-op that returns true, so a caller that
            // wants a rebuild must call UnSubscribe first.
            if (_connection != null)
            {
                return true;
            }
            if (_localTimeout == null)
            {
                // The timer is created once and reused across rebuilds. Only a failed reopen in
                // OnDisconnect starts it, and the next successful Subscribe stops it; until then
                // it fires every minute.
                _localTimeout = new Timer(60 * 1000 /*1min*/);
                _localTimeout.Elapsed += LocalTimeout_OnTimeout;
            }
            try
            {
                lock (Statics.EWSLock)
                {
                    // The connection lifetime is Settings.SubscriptionTimeout minutes. When it
                    // runs out, the connection disconnects and OnDisconnect reopens it.
                    _connection = new StreamingSubscriptionConnection(EWSService.DefaultExchangeService, Settings.SubscriptionTimeout);
                    foreach (var subDesc in SubscriptionList.GetAll().Where(x => x != null))
                    {
                        StreamingSubscription subscription = EWSService.Execute<StreamingSubscription>(() => EWSService.DefaultExchangeService.SubscribeToStreamingNotifications(subDesc.folderIds, subDesc.eventTypes));
                        _subscriptionMap[subscription] = subDesc.eventHandler;
                        _connection.AddSubscription(subscription);
                        _log.Trace("SubscriptionID: {0}", subscription.Id);
                    }
                    _connection.OnNotificationEvent += OnNotificationEvent;
                    _connection.OnSubscriptionError += OnSubscriptionError;
                    _connection.OnDisconnect += OnDisconnect;
                    _connection.Open();
                }
            }
            catch (Exception ex)
            {
                _log.Error("StreamingSubscription failed: {0}", ex.Message);
                // On failure, the half-built connection is disposed and cleared so the next
                // Subscribe builds a new one. A running local timer is not stopped, so the retries
                // continue.
                if (_connection != null)
                {
                    _connection.Dispose();
                }
                _connection = null;
                return false;
            }
            // Success stops the retry timer that OnDisconnect may have started.
            _localTimeout.Stop();
            _log.Info("StreamingSubscription successful");
            return true;
        }

        /// <summary>
        /// Releases the subscription from the server.
        /// </summary>
        public void UnSubscribe()
        {
            if (_connection == null)
            {
                return;
            }
            lock (Statics.EWSLock)
            {
                // All read bytes retrieved are processed through the events on the streaming subscription connection. 
                // The disconnect and notification handlers are turned off before closing the subscription port connection. 
                _log.Info("Unsubscribing");
                try
                {
                    _connection.OnDisconnect -= OnDisconnect;
                    _connection.OnNotificationEvent -= OnNotificationEvent;

                    if (_connection.IsOpen)
                    {
                        _connection.Close();
                        // The loop walks from the last index to the first and takes a new snapshot
                        // of CurrentSubscriptions each time, because RemoveSubscription shrinks
                        // that collection. With three subscriptions it handles indexes 2, 1 and 0.
                        for (int index = _connection.CurrentSubscriptions.Count() - 1; index >= 0; index--)
                        {
                            StreamingSubscription s = _connection.CurrentSubscriptions.ToArray()[index];
                            _log.Trace("Unsubscribing from: {0}", s.Id);
                            s.Unsubscribe();
                            _connection.RemoveSubscription(s);
                            _subscriptionMap.Remove(s);
                        }
                    }
                    // If any step throws, the catch only drops the reference without Dispose,
                    // which still lets Subscribe build a new connection.
                    _connection.Dispose();
                    _connection = null;
                    _log.Info("Unsubscribing successful");
                }
                catch (Exception ex)
                {
                    _log.Error(ex.Message);
                    _connection = null;
                }
            }
        }

        /// <summary>sub callback. Parse events and execute eventhandler</summary>
        private void OnNotificationEvent(object sender, NotificationEventArgs args)
        {
            _log.Trace("Events: {0}", args.Events.Count());

            // Events from a subscription not in the map, such as one already removed by
            // UnSubscribe, are logged and ignored.
            if (!_subscriptionMap.ContainsKey(args.Subscription))
            {
                _log.Warn("Unknown subscription: {0}.", args.Subscription);
                return;
            }

            var action = _subscriptionMap[args.Subscription];
            if (action != null)
            {
                // Item events are converted first and folder events appended after them, so the
                // handler gets them grouped by kind, not in arrival order. For example, [folder,
                // item] is delivered as [item, folder].
                List<MyNotificationEvent> events = new List<MyNotificationEvent>(args.Events.Count());
                events.AddRange(args.Events.OfType<ItemEvent>().Select(x => (MyItemEvent)x));
                events.AddRange(args.Events.OfType<FolderEvent>().Select(x => (MyFolderEvent)x));
                action(events);
            }
            else
            {
                _log.Error("Unknown handler for sub: {0}", args.Subscription.Id);
            }
        }

        /// <summary>sub error handler (try to reconnect)</summary>
        private void OnSubscriptionError(object sender, SubscriptionErrorEventArgs args)
        {
            if (args.Exception != null)
            {
                _log.Error(args.Exception.Message);
            }
            if (args.Exception is ServiceResponseException)
            {
                _log.Error((args.Exception as ServiceResponseException).ErrorCode.ToString());
            }
            // Recovery is a full rebuild: tear down the connection if one exists, then call
            // Subscribe again.
            if (_connection != null)
            {
                UnSubscribe();
            }
            Subscribe();
        }

        /// <summary>
        /// sub disconnect handler (try to reconnect)
        /// </summary>
        private void OnDisconnect(object sender, SubscriptionErrorEventArgs args)
        {
            // for some reason StreamingSubscriptions don't reconnect when EWS restarts ¯\_(ツ)_/¯
            // so I am reverting to restart them....
            if (_connection == null || _connection.CurrentSubscriptions.Count() == 0)
            {
                // this shouldn't happen, but when it does try to reestablish
                if (_connection != null)
                {
                    // A missing connection, or one with no subscriptions left, cannot be reopened,
                    // so it is rebuilt from SubscriptionList instead.
                    UnSubscribe();
                }
                Subscribe();
                return;
            }
            try
            {
                _log.Trace("Restarting Subscriptions");
                // Reopening reuses the subscriptions still registered on the connection.
                _connection.Open();
            }
            catch (Exception e)
            {
                _log.Error("error reconnecting to streamingsubscriptions: {0} -> restarting", e.Message);
                // this also might happen, when the server was dropping our disconnection on purpose -> restart
                UnSubscribe();
                // After UnSubscribe, _connection is null, so each minute the timer calls Subscribe
                // until a call succeeds and stops the timer.
                _localTimeout.Start();
            }
        }

        /// <summary>the local timeout occurred - reconnect...</summary>
        private void LocalTimeout_OnTimeout(object sender, ElapsedEventArgs e)
        {
            // Ticks while a connection exists do nothing, so a late tick after a successful
            // rebuild leaves that connection alone.
            if (_connection == null)
            {
                Subscribe();
            }
        }
    }
}
