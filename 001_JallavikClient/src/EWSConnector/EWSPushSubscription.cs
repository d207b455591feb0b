/*
 * Receives Exchange push notifications through a small HTTP listener of its own. Subscribe arms a
 * timer whose TryConnect callback first clears any earlier state. It then binds a socket to a
 * local address that can reach the Exchange server and registers one push subscription per
 * SubscriptionList entry, with that socket as the callback URL. A long-running Listen task accepts
 * connections, and HandleConnection parses each SOAP request, checks the watermark chain, passes
 * the events to the entry's handler and answers OK or Unsubscribe. Watchdog timeouts and socket or
 * watermark errors go through OnConnectionError, which drops everything and schedules another
 * TryConnect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Jallavik.Client.EWSXMLParser;

using Microsoft.Exchange.WebServices.Data;

using NLog;

using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;

using Timer = System.Timers.Timer;
using Task = System.Threading.Tasks.Task;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// Holds the state for one subscription, stored in _subscriptionMap under the subscription id.
    /// It keeps the handler, the watermark of the last accepted notification (null until the first
    /// one arrives) and the watchdog timer that HandleConnection restarts on each notification.
    /// </summary>
    class PushSubscriptionEntry
    {
        public Action<IEnumerable<MyNotificationEvent>> EventHandler;
        public string LastWatermark;
        public Timer LocalTimeOut;

        public PushSubscriptionEntry(Action<IEnumerable<MyNotificationEvent>> eventHandler, string lastwatermark, Timer localTimeOut)
        {
            EventHandler = eventHandler;
            LastWatermark = lastwatermark;
            LocalTimeOut = localTimeOut;
        }
    }

    /// <summary>PushSubscription yeha :)</summary>
    class EWSPushSubscription : IEWSSubscription
    {
        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        private Task _listenThread;
        private System.Threading.Timer _reconnectTimer;
        private Socket _tcpListenerSocket;
        static XmlSerializer Serializer;
        /// <summary>
        /// The watchdog period in milliseconds: twice Settings.SubscriptionTimeout, read as
        /// minutes. For example, 30 gives 30 * 1000 * 60 * 2 = 3,600,000 ms, so an hour without any
        /// notification triggers a reconnect.
        /// </summary>
        double localTimeOut = Settings.SubscriptionTimeout *1000 *60 * 2;
        /// <summary>
        /// The event starts signalled. Listen resets it before each BeginAccept and waits on it;
        /// HandleConnection or UnSubscribe sets it so the loop can continue or exit.
        /// </summary>
        ManualResetEvent _acceptDone = new ManualResetEvent(true);
        ConcurrentDictionary<string, PushSubscriptionEntry> _subscriptionMap = new ConcurrentDictionary<string, PushSubscriptionEntry>();

        CancellationTokenSource _tokenSource = new CancellationTokenSource();

        public EWSPushSubscription()
        {
        }

        public bool Subscribe()
        {
            if (Serializer == null)
            {
                Serializer = XmlSerializer.FromTypes(new[] { typeof(SendNotificationResponseType) })[0];
            }
            _reconnectTimer = new System.Threading.Timer(TryConnect);

            // The timer is created disarmed and then set to fire TryConnect once after 100 ms,
            // with no period. Subscribe therefore returns true before any connection is attempted,
            // and failures are retried by the timer instead of being reported here.
            _reconnectTimer.Change(-1, -1);
            _reconnectTimer.Change(100, -1);
            return true;
        }

        /// <summary>tries to subscribe to EWS, using the endpoint of the listener socket as callback</summary>
        private void SubscribeToEWS()
        {
            Uri cbUrl;
            try
            {
                // The URL is built from the IP and port the listener is bound to, so OpenSocket
                // must have run first, as it does in TryConnect.
                cbUrl = new Uri($"http://{_tcpListenerSocket.LocalEndPoint.ToString()}/");
                lock (Statics.EWSLock)
                {
                    foreach (var subDesc in SubscriptionList.GetAll().Where(x => x != null))
                    {
                        PushSubscription subscription = EWSService.Execute<PushSubscription>(() => EWSService.DefaultExchangeService.SubscribeToPushNotifications(subDesc.folderIds, cbUrl, Settings.SubscriptionTimeout, "", subDesc.eventTypes));
                        // Each subscription gets its own watchdog. If no notification, status
                        // events included, restarts it within localTimeOut, OnLocalTimeout forces
                        // a full reconnect; the id is passed as the event source so the log can
                        // name the subscription.
                        var localTimer = new Timer(localTimeOut);
                        localTimer.Elapsed += (o, e) => OnLocalTimeout(subscription.Id, e); ;
                        localTimer.Start();
                        // LastWatermark starts as null, so the first notification for this id is
                        // accepted whatever its PreviousWatermark is.
                        _subscriptionMap[subscription.Id] = new PushSubscriptionEntry(subDesc.eventHandler, null, localTimer);
                        _log.Trace("Subscription successfull, id: {0}", subscription.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error listening to PushNotifications: {0}", ex.Message);
                // OnConnectionError clears the state and schedules a retry in 2 s. The rethrow
                // then reaches TryConnect, which replaces that schedule with its own one-minute
                // retry.
                OnConnectionError(ex);
                throw;
            }
        }

        /// <summary>Gets the IP of Exchangeclient which we need for the subscription to EWS</summary>
        /// <param name="family">IPv4 or IPv6</param>
        /// <returns>null if nothing found.</returns>
        private IPAddress GetLocalAddress(AddressFamily family)
        {
            IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
            try
            {
                // The probe target is the Exchange host from the service URL, using its first
                // address of the requested family and the URL's port. If the host has no such
                // address, First throws, the exception is logged and the fallback below is used.
                IPEndPoint routeEP = new IPEndPoint(Dns.GetHostEntry(EWSService.DefaultExchangeService.Url.Host).AddressList.First(x => x.AddressFamily == family), EWSService.DefaultExchangeService.Url.Port);
                foreach (IPAddress ip in entry.AddressList.Where(x => x.AddressFamily == family))
                {
                    if (ip.IsIPv6LinkLocal)
                    {
                        continue;
                    }

                    // Each candidate is bound to an ephemeral port and connected to Exchange,
                    // which shows whether traffic from that address reaches the server. The first
                    // address that connects is returned, and the probe socket is disposed.
                    try
                    {
                        using (Socket routeSocket = new Socket(family, SocketType.Stream, ProtocolType.Tcp))
                        {
                            routeSocket.Bind(new IPEndPoint(ip, 0));
                            routeSocket.Connect(routeEP);
                            return ip;
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception while detecting local IP: {0}", ex.Message);
            }
            _log.Warn("Unable to route to destination, using fallback.");
            // The fallback takes the first address of the family that is not IPv6 link-local. Null
            // is returned only when the host has no addresses at all.
            if (entry.AddressList.Length > 0)
            {
                return entry.AddressList.First(x => x.AddressFamily == family && !x.IsIPv6LinkLocal);
            }
            return null;
        }

        private void OpenSocket()
        {
            try
            {
                _tcpListenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets a reconnect bind Settings.PushListenPort again right after the
                // previous socket was closed.
                _tcpListenerSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                IPAddress serverIp = GetLocalAddress(AddressFamily.InterNetwork);
                _log.Info("Found local listen IP: {0}", serverIp.ToString().Replace("%", "\\%"));
                _tcpListenerSocket.Bind(new IPEndPoint(serverIp, Settings.PushListenPort));
                _tcpListenerSocket.Listen(0);
                _listenThread = new Task(() => Listen(), _tokenSource.Token, TaskCreationOptions.LongRunning);
                _listenThread.Start();
            }
            catch (SocketException e)
            {
                OnConnectionError(e);
                _log.Warn("Socketerror: {0}", e.Message);
                throw;
            }
        }

        private void OnConnectionError(Exception exception)
        {
            // Socket, subscription, watermark and watchdog failures all end here. UnSubscribe
            // drops the local state and replaces _reconnectTimer, so this Change arms the new
            // timer: TryConnect runs after 2 s, then every minute until it succeeds and disarms
            // the timer.
            UnSubscribe();
            _log.Warn("Unknown error");
            _reconnectTimer.Change(2000, 60000);
        }

        private void OnLocalTimeout(object source, ElapsedEventArgs e)
        {
            var id = source as string;
            _log.Warn("LocalTimeout on subscription: {0}", id);
            // One silent subscription restarts all of them, because OnConnectionError tears down
            // the whole set.
            OnConnectionError(null);
        }

        private void TryConnect(object state)
        {
            try
            {
                _log.Trace("Subscribing to PushSubscription...");
                // UnSubscribe runs first so a retry starts with an empty map and no open socket.
                // It also replaces _reconnectTimer, so the Change calls below act on the new
                // timer: success disarms it, and an exception leaves it firing every minute.
                UnSubscribe();
                OpenSocket();
                SubscribeToEWS();
                _reconnectTimer.Change(-1, -1);
                _log.Info("...success.");
                SubscriptionList.FireSubscriptionReconnectSucceeded();
            }
            catch
            {
                _reconnectTimer.Change(60000, 60000);
            }
        }

        private void Listen()
        {
            try
            {
                while (!_tokenSource.IsCancellationRequested)
                {
                    // The event is reset before each BeginAccept, and the loop then waits until
                    // HandleConnection signals that the accept completed. This keeps only one
                    // accept pending at a time.
                    _acceptDone.Reset();
                    _tcpListenerSocket.BeginAccept(new AsyncCallback(HandleConnection), _tcpListenerSocket);
                    if (!_tokenSource.IsCancellationRequested) //Don't need to wait if we are closing
                    {
                        _acceptDone.WaitOne();
                    }
                }
            }
            catch (SocketException se)
            {
                // Interrupted marks a blocking call that was cut off when UnSubscribe closed the
                // socket, so the loop ends quietly. Any other socket error triggers a reconnect.
                if (se.SocketErrorCode != SocketError.Interrupted) //WSACancelBlockingCall()
                {
                    _log.Warn("SocketError: {0}", se.Message);
                    OnConnectionError(se);
                    throw;
                }
            }
            _log.Trace("Exiting Listener");
        }

        private void HandleConnection(IAsyncResult ar)
        {
            Socket handler = null;
            try
            {
                // Closing the listener during UnSubscribe completes the pending accept. After
                // cancellation the callback returns without touching the socket; otherwise
                // EndAccept can throw ObjectDisposedException, which is swallowed below.
                if (_tokenSource.IsCancellationRequested)//If we are closing, dont handle request
                {
                    return;
                }
                _acceptDone.Set();
                Socket listener = (Socket)ar.AsyncState;
                handler = listener.EndAccept(ar);
                bool isComplete = false;
                bool forceUnsubscribe = false;
                string body = "";
                // Each Receive waits at most 1 s, and the loop gives up after 3 s in total.
                // Whatever arrived by then is parsed, and a truncated body is logged as an XML
                // error and answered with OK.
                handler.ReceiveTimeout = 1000;
                DateTime started = DateTime.UtcNow;
                using (MemoryStream stream = new MemoryStream())
                {
                    while (!isComplete && !_tokenSource.IsCancellationRequested)
                    {
                        if ((DateTime.UtcNow - started).TotalMilliseconds > 3000)
                        {
                            _log.Warn("Timeout waiting for isComplete");
                            break;
                        }
                        byte[] buffer = new byte[16 * 1024];
                        try
                        {
                            int read = handler.Receive(buffer);
                            if (read == 0)
                            {
                                break;
                            }
                            stream.Write(buffer, 0, read);
                        }
                        catch (SocketException se)
                        {
                            _log.Error("Error revieving data: {0}", se.Message);
                            break;
                        }
                        isComplete = IsCompleteRequestReceived(stream.ToArray(), out body, _tokenSource.Token);
                    }
                }
                try
                {
                    // The first child of the SOAP Body is deserialized with the shared Serializer,
                    // and only the notification of the first response message is read.
                    XNode bodyXml = XElement.Parse(body).Element(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/")).FirstNode;
                    SendNotificationResponseType sendNotification = (SendNotificationResponseType)Serializer.Deserialize(new StringReader(bodyXml.ToString()));
                    NotificationType notification = ((SendNotificationResponseMessageType)sendNotification.ResponseMessages.Items[0]).Notification;

                    string id = notification.SubscriptionId;

                    if (_subscriptionMap.ContainsKey(id))
                    {
                        // The watermark of the last item is what the next notification must give
                        // as its PreviousWatermark. A notification without items throws
                        // XmlException, which is logged and answered with OK.
                        var lastWatermark = notification.Items.Length == 0 ?
                            throw new XmlException("Item.Length == 0") :
                            notification.Items[notification.Items.Length - 1].Watermark;
                        // The first notification seeds LastWatermark. Every later one must give
                        // the stored value as its PreviousWatermark; a gap in the chain rebuilds
                        // the whole connection.
                        if (_subscriptionMap[id].LastWatermark == null)
                        {
                            _subscriptionMap[id].LastWatermark = lastWatermark;
                        }
                        else if (_subscriptionMap[id].LastWatermark != notification.PreviousWatermark)
                        {
                            _log.Warn("Received wrong watermark: {0}, expected: {1}", notification.PreviousWatermark, _subscriptionMap[id].LastWatermark);
                            forceUnsubscribe = true;
                            // OnConnectionError empties _subscriptionMap, so the indexer lookups
                            // further down throw KeyNotFoundException. Both catch blocks set
                            // forceUnsubscribe, so Exchange is told to drop this subscription.
                            OnConnectionError(new Exception("Wrong watermark"));
                        }

                        // A notification that holds only one StatusEvent carries no changes, so
                        // only the watermark and the watchdog are updated.
                        if (notification.Items.Length == 1 && notification.ItemsElementName[0] == ItemsChoiceType.StatusEvent)
                        {
                            _log.Trace("Got StatusEvent, id: {0}", id);
                        }
                        else
                        {
                            try
                            {
                                int i = 0;
                                // Select ignores its element and steps through the parallel Items
                                // and ItemsElementName arrays with the shared counter i, pairing
                                // each item with its type. For example, Items [a, b] with names
                                // [t0, t1] gives Parse(a, t0) and Parse(b, t1). ToArray runs the
                                // whole sequence before the handler sees it.
                                _subscriptionMap[id].EventHandler(notification.Items.Select(x => MyNotificationEvent.Parse(notification.Items[i], notification.ItemsElementName[i++])).ToArray());
                            }
                            catch (KeyNotFoundException)
                            {
                                forceUnsubscribe = true;
                            }
                        }
                        _subscriptionMap[id].LastWatermark = lastWatermark;
                        // Assigning Interval restarts the timer's count, so the watchdog runs a
                        // full localTimeOut from this notification.
                        _subscriptionMap[id].LocalTimeOut.Interval = localTimeOut;
                    }
                    else
                    {
                        // An unknown id, such as one registered before the last UnSubscribe, is
                        // answered with Unsubscribe. This reply is what stops Exchange from
                        // posting to that subscription, since UnSubscribe makes no server call.
                        forceUnsubscribe = true;
                        _log.Warn("Got StatusEvent for unknown subscription (ID: {0}), unsubscribing. (Ignore if this happens after restarting the client)", id);
                    }
                }
                catch (XmlException xe)
                {
                    _log.Warn($"XML parsing error:{xe.Message}");
                }
                catch (KeyNotFoundException)
                {
                    forceUnsubscribe = true;
                }
                // The SubscriptionStatus in this reply is the only answer Exchange receives: OK
                // keeps the subscription and Unsubscribe ends it.
                string bodyResponse = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><SendNotificationResult xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><SubscriptionStatus>" + (forceUnsubscribe ? "Unsubscribe" : "OK") + "</SubscriptionStatus></SendNotificationResult></s:Body></s:Envelope>";
                // Content-Length uses the string length, which equals the UTF-8 byte count because
                // the response text is plain ASCII. Connection: close matches the Shutdown and
                // Close that follow.
                string headerResponse = "HTTP/1.1 200 OK\r\nContent-Length: " + bodyResponse.Length.ToString() + "\r\nContent-Type: text/xml; charset=utf-8\r\nServer: Microsoft-HTTPAPI/2.0\r\nConnection: close\r\n\r\n";
                byte[] sendBytes = Encoding.UTF8.GetBytes(headerResponse + bodyResponse);
                handler.Send(sendBytes);
                handler.Shutdown(SocketShutdown.Both);

            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }
            finally
            {
                if (handler != null)
                {
                    handler.Close();
                }
            }
        }

        /// <summary>
        /// Decides whether the bytes received so far hold a full HTTP request, and returns the text
        /// after the blank line as the body. For example, a 200-byte header, the 4-byte separator
        /// and 1000 body bytes with Content-Length: 1000 give 1204 - 204 = 1000, so the request is
        /// complete.
        /// </summary>
        private static bool IsCompleteRequestReceived(Byte[] buffer, out String body, CancellationToken cancelToken)
        {
            string totalBuffer = Encoding.UTF8.GetString(buffer);

            int bodySeparatorPosition = totalBuffer.IndexOf("\r\n\r\n");
            if (bodySeparatorPosition == -1)
            {
                body = "";
                return false;
            }
            string header = totalBuffer.Substring(0, bodySeparatorPosition);
            body = totalBuffer.Substring(bodySeparatorPosition + 4);
            int contentLength = 0;
            using (StringReader reader = new StringReader(header))
            {
                string line;
                while ((line = reader.ReadLine()) != null && !cancelToken.IsCancellationRequested)
                {
                    line = line.Trim();
                    if (line.StartsWith("Content-Length:"))
                    {
                        // This skips the 15 characters of "Content-Length:". The match is
                        // case-sensitive, so a header with other casing leaves contentLength at 0,
                        // and the request counts as complete as soon as the headers end.
                        string length = line.Substring(15);
                        length = length.Trim();
                        if (length != null && length.Length > 0)
                        {
                            if (!int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out contentLength))
                            {
                                // A value that is not plain digits, as NumberStyles.None requires,
                                // stops the reading and the request is treated as complete.
                                return true;
                            }
                            break;
                        }
                    }
                }
            }
            if (buffer.Length - (bodySeparatorPosition + 4) >= contentLength)
            {
                return true;
            }
            return false;
        }

        public void UnSubscribe()
        {
            // Only local state is released here: the watchdogs are stopped and disposed, and the
            // map is emptied. No call is made to the server.
            if (_subscriptionMap != null)
            {
                foreach (var sub in _subscriptionMap.Values)
                {
                    sub.LocalTimeOut.Stop();
                    sub.LocalTimeOut.Dispose();
                }
                _subscriptionMap.Clear();
            }

            if (_reconnectTimer != null)
            {
                _reconnectTimer.Dispose();
                // Replacing the timer discards any pending TryConnect from the old one. The new
                // timer stays disarmed until a caller such as OnConnectionError or TryConnect sets
                // it.
                _reconnectTimer = new System.Threading.Timer(TryConnect);

                _reconnectTimer.Change(-1, -1);
            }
            // Setting the event and cancelling the token release Listen from WaitOne and end its
            // loop. Closing the socket then breaks off a pending accept.
            _acceptDone.Set();
            _tokenSource.Cancel();
            _acceptDone.Set();
            if (_tcpListenerSocket != null)
            {
                try
                {
                    _tcpListenerSocket.Close();
                }
                catch (Exception e)
                {
                    _log.Error(e.Message);
                }
            }
            // After a short pause, the signal and the cancellation are repeated in case Listen
            // reset the event in between. A new token source is then installed for the next
            // OpenSocket.
            Thread.Sleep(50);
            _acceptDone.Set();
            _tokenSource.Cancel();
            _acceptDone.Set();
            _tokenSource = new CancellationTokenSource();
        }
    }
}
