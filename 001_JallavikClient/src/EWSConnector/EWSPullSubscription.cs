/*
 * Polls Exchange for mailbox changes. Subscribe opens one pull subscription per non-null
 * SubscriptionList entry and maps it to that entry's handler, then starts a timer. The timer's
 * Update callback polls every subscription each second under Statics.EWSLock and passes item
 * events to the mapped handler. UnSubscribe stops the timer, ends each subscription on the server
 * and empties the map; Subscribe also calls it to roll back when any subscription fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jallavik.Client.EWSXMLParser;
using Microsoft.Exchange.WebServices.Data;
using NLog;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Pullsubscription subscribe to EWS and constantly polls it for changes.
    /// </summary>
    [Obsolete]
    class EWSPullSubscription : IEWSSubscription
    {
        /// <summary>
        /// Each key is a live server subscription and each value is the handler for its item
        /// events. Subscribe fills the map, Update reads it and UnSubscribe empties it.
        /// </summary>
        private Dictionary<PullSubscription, Action<IEnumerable<MyNotificationEvent>>> subscriptionMap = new Dictionary<PullSubscription, Action<IEnumerable<MyNotificationEvent>>>();

        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        private Timer _worker;
        public EWSPullSubscription()
        {
        }

        /// <summary>Subscribes to EWS and starts the timer, which polls for changes.</summary>
        public bool Subscribe()
        {
            foreach (var subDesc in SubscriptionList.GetAll().Where(x => x != null))
            {
                PullSubscription pullSub = EWSService.Execute<PullSubscription>(() => EWSService.DefaultExchangeService.SubscribeToPullNotifications(subDesc.folderIds, Settings.SubscriptionTimeout, "", subDesc.eventTypes));
                // A null result aborts the whole setup. Subscriptions created in earlier
                // iterations are ended through UnSubscribe, so the caller gets all subscriptions
                // or none.
                if (pullSub == null)
                {
                    UnSubscribe();
                    return false;
                }
                _log.Trace("Subscribing to PullSubs successfull: {0}", pullSub.Id);
                subscriptionMap[pullSub] = subDesc.eventHandler;
            }

            _worker = new Timer(Update);
            // A due time of 0 runs the first poll at once; after that it runs every 1000 ms.
            _worker.Change(0, 1000);
            return true;
        }

        /// <summary>
        /// Executed every second after subscribing.
        /// Fetches the events of each subscription and passes the item events to its handler.
        /// </summary>
        private void Update(Object state)
        {
            if (subscriptionMap.Count > 0)
            {
                try
                {
                    // Holding the shared EWS lock keeps polling from overlapping other calls that
                    // take the same lock, UnSubscribe included.
                    lock (Statics.EWSLock)
                    {
                        foreach (var pair in subscriptionMap)
                        {
                            // A ServiceRemoteException here ends the loop for this tick, so the
                            // subscriptions after the failing one are not polled until the next
                            // tick.
                            GetEventsResults events = pair.Key.GetEvents();

                            if (events != null && events.ItemEvents.Count() > 0)
                            {
                                // Only item events are forwarded, each converted to MyItemEvent;
                                // folder events in the result are dropped.
                                pair.Value(events.ItemEvents.Select(x => (MyItemEvent)x));
                            }
                        }
                    }
                }
                catch (ServiceRemoteException e)
                {
                    _log.Error("Error fetching pull subscription: " + e.Message);
                }
            }
        }


        /// <summary>
        /// To Unsubscribe
        /// </summary>
        public void UnSubscribe()
        {
            // Disposing the timer first stops new ticks from starting. A tick already running
            // holds the lock, so this call waits until that tick finishes.
            _worker?.Dispose();
            lock (Statics.EWSLock)
            {
                foreach (var pair in subscriptionMap)
                {
                    try
                    {
                        pair.Key.Unsubscribe();
                        _log.Trace("Unsubscribing from {0} successfull", pair.Key.Id);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Error unsubscribing {0}: {1}", pair.Key.Id, e.Message);
                    }
                }
                subscriptionMap.Clear();
            }
        }
    }
}
