/*
 * Runs an HTTP long-polling signaling endpoint through which browser peers sign in to a publishing
 * point, post messages to the server side and poll for replies produced by native WebRTC code. The
 * HTTP handler, the native callback, publishing-point notifications and client state changes only
 * enqueue items under the monitor on this object. A single processing task dequeues them, so the
 * publishing-point and peer lookup tables are read and changed only on that task. Start registers
 * the callbacks and launches the task. Stop clears running, waits for the task to finish, answers
 * queued requests and detaches from the HTTP server and the native library.
 */
#pragma warning disable 1591

using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Security.Cryptography;
using PRINEVO.Media;

namespace PRINEVO.Network
{
    /// <summary>
    /// WebRTC signaling server.
    /// </summary>
    public class WebRtcSignalingServer
    {
        /// <summary>
        /// Signature for the Disconnected event: the connection's UniqueId plus the error that
        /// ended it.
        /// </summary>
        public delegate void DisconnectedHandler(Guid connectionId, ExtendedSocketError socketError);

        /// <summary>
        /// Interval between timeout sweeps in 100-nanosecond ticks, as compared against
        /// TimeSpan.Ticks: 50,000,000 ticks is 5 seconds.
        /// </summary>
        readonly long   CheckTimeoutInterval = 50000000;
        /// <summary>
        /// A client with no parked wait request is dropped once its LastActivity is 300,000,000
        /// ticks (30 seconds) old.
        /// </summary>
        readonly long   InactivityTimeout = 300000000;
        /// <summary>
        /// Base hold time for a parked wait request, 100,000,000 ticks (10 seconds); checkTimeouts
        /// adds a random extra of up to the same amount.
        /// </summary>
        readonly long   WaitRequestTimeout = 100000000;
        int             httpPort = 80;
        int             httpsPort = 443;
        string          iceServers = "stun:stun.l.google.com:19302";
        HttpServer      httpServer;
        /// <summary>
        /// False when the HTTP server was supplied by the caller, so Stop only unregisters the
        /// handler and leaves that server running.
        /// </summary>
        bool            releaseHttpServer = true;
        string          httpServerPath;
        /// <summary>
        /// Requests handed over by the HTTP handler thread, waiting for the processing task.
        /// </summary>
        Queue<HttpListenerContext>  httpRequests = new Queue<HttpListenerContext>();
        /// <summary>
        /// Each item is (path, created flag, publishing point); the point is null for deletions.
        /// </summary>
        Queue<Tuple<string, bool, PublishingPoint>> notificationQueue = new Queue<Tuple<string, bool, PublishingPoint>>();
        /// <summary>
        /// Each item is (native instance, peer id, text). Instance 0 is never a key of
        /// nativeSessionId2PublishingPoint, which holds only sessions above zero, so it marks the
        /// internal disconnect notice queued when a client terminates.
        /// </summary>
        Queue<Tuple<int, long, string>> messageQueue = new Queue<Tuple<int, long, string>>();
        /// <summary>
        /// Keyed by channel path, compared case-insensitively, so a sign-in for "Cam1" finds a
        /// point registered as "cam1".
        /// </summary>
        SortedList<string, PublishingPoint> publishingPoints = new SortedList<string, PublishingPoint>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps a native session id to its publishing point so native messages can be routed; only
        /// sessions above zero are stored.
        /// </summary>
        SortedList<int, PublishingPoint> nativeSessionId2PublishingPoint = new SortedList<int, PublishingPoint>();
        /// <summary>
        /// Maps every signed-in peer id to its publishing point; its Count is checked against the
        /// connection limit at sign-in.
        /// </summary>
        SortedList<long, PublishingPoint> peerId2PublishingPoint = new SortedList<long, PublishingPoint>();
        long clientCounter = 2;
        Task processingTask;
        /// <summary>
        /// Cleared by Stop; every spin-wait on the monitor checks it so waiting threads give up
        /// instead of blocking shutdown.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// Set by the processing task in its finally block; Stop polls it to know the loop has
        /// exited.
        /// </summary>
        volatile bool finished;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for the garbage collector while
        /// native code may still call it.
        /// </summary>
        NativeMethods.NewMessageCallback nativeCallback;

        /// <summary>
        /// Construct WebRTC signaling server with specified HTTP server port and path.
        /// </summary>
        public WebRtcSignalingServer(int httpPort = 80, int httpsPort = 443, string path = "/",
            string iceServers = "stun:stun.l.google.com:19302")
        {
            // Construction fails with UnauthorizedAccessException when the license check does not
            // pass, before any field is set.
            if (!Common.License.Check("WebRTC", new Common.License.Functions[1]))
                throw new UnauthorizedAccessException("Invalid license");

            this.httpPort   = httpPort;
            this.httpsPort  = httpsPort;
            httpServerPath  = path;

            // A null or empty list keeps the field's default ICE server string.
            if (!String.IsNullOrEmpty(iceServers))
                this.iceServers = iceServers;
        }
        /// <summary>
        /// Construct WebRTC signaling server with HTTP server object and specified HTTP server path.
        /// </summary>
        public WebRtcSignalingServer(HttpServer httpServer, string path,
            string iceServers = "stun:stun.l.google.com:19302")
        {
            if (!Common.License.Check("WebRTC", new Common.License.Functions[1]))
                throw new UnauthorizedAccessException("Invalid license");

            this.httpServer = httpServer;
            httpServerPath  = path;
            releaseHttpServer = false;

            if (!String.IsNullOrEmpty(iceServers))
                this.iceServers = iceServers;
        }

        /// <summary>
        /// WebRtcClientSink instance accepting WebRTC connection is returned by this event.
        /// </summary>
        public event EventHandler<WebRtcClientSink> Connected;
        /// <summary>
        /// WebRTC client connection from specified IP is disconnected.
        /// Last error code is returned in the second parameter.
        /// </summary>
        public event DisconnectedHandler Disconnected;

        /// <summary>
        /// Start service.
        /// </summary>
        public void Start()
        {
            // The whole start sequence runs under the monitor, so queue producers that arrive
            // meanwhile spin until it is released.
            lock (this)
            {
                running  = true;
                finished = false;

                // The integer argument is a tenth of the connection limit capped at 10: a limit of
                // 50 gives 5, 200 gives 10, and anything below 10 gives 0.
                NativeMethods.WebRtcInitialize(
                    Math.Min(NetworkGlobal.ConnectionLimit / 10, 10), iceServers);

                // Runs on a native thread. It only queues the message; the processing task routes
                // it later.
                nativeCallback = (int instance, long peerId, string message) =>
                {
                    // TryEnter with a 10 ms back-off rather than lock lets the callback return
                    // once running is false. Stop holds the monitor while it waits for the task,
                    // so a blocking lock here could wait on a Stop that is waiting on this thread.
                    while(!Monitor.TryEnter(this))
                    {
                        if (!running)
                            return NativeMethods.Result.Success;

                        Task.Delay(10).Wait();
                    }
                    try
                    {
                        messageQueue.Enqueue(new Tuple<int, long, string>(instance, peerId, message));
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                    return NativeMethods.Result.Success;
                };
                // Registered before the HTTP handler, so native messages can already be queued
                // when the first request arrives.
                NativeMethods.WebRtcRegisterCallback(nativeCallback);

                // Only the first constructor leaves httpServer null; an HTTP server built here is
                // later stopped by Stop because releaseHttpServer stays true.
                if (httpServer == null)
                {
                    httpServer = new HttpServer(httpPort, httpsPort);
                    httpServer.Start();
                }

                // Runs on the HTTP server's thread and only queues the context; the response is
                // written later by the processing task, or stays open when the request is parked
                // as a wait.
                httpServer.RegisterHandler(httpServerPath, (HttpServer sender, HttpListenerContext context) =>
                {
                    while (!Monitor.TryEnter(this))
                    {
                        if (!running)
                            return;
                        Task.Delay(10).Wait();
                    }
                    try
                    {
                        httpRequests.Enqueue(context);                        
                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
                });

                // The single consumer of all queues; it runs until running is cleared.
                processingTask = Task.Run(() => { processingThread(); });
            }
        }

        /// <summary>
        /// Stop service.
        /// </summary>
        public void Stop()
        {
            // Holding the monitor makes every producer spin and then drop its item once running is
            // false.
            lock (this)
            {
                running = false;

                if (processingTask != null)
                {
                    // The processing task never needs to wait for the monitor held here: its
                    // TryEnter loops return as soon as running is false, so finished is set within
                    // a loop iteration.
                    while (!finished)
                        Task.Delay(1).Wait();
                    processingTask = null;
                }
                // The path handler is removed in both ownership cases, but only a server this
                // object created is stopped.
                if (httpServer != null)
                {
                    httpServer.UnregisterHandler(httpServerPath);
                    if (releaseHttpServer)
                        httpServer.Stop();
                    httpServer = null;
                }
                // Requests that were queued but never processed are answered with status 500
                // rather than left open.
                while (httpRequests.Count > 0)
                {
                    httpRequests.Peek().Response.StatusCode = 500;
                    httpRequests.Peek().Response.Close();
                    httpRequests.Dequeue();
                }

                // The native callback is cleared before uninitializing, and the delegate field is
                // released only after that.
                NativeMethods.WebRtcRegisterCallback(null);
                NativeMethods.WebRtcUninitialize();
                nativeCallback = null;
            }
        }

        /// <summary>
        /// New publishing point created
        /// </summary>
        /// <param name="path">Publishing point path</param>
        /// <param name="publishingPoint">Publishing point</param>
        public void NotifyPublishingPointCreated(string path, PublishingPoint publishingPoint)
        {
            // Publishing-point changes are only queued here; the lookup tables are updated on the
            // processing task by processPublishingPoints. After Stop the notification is dropped.
            while(!Monitor.TryEnter(this))
            {
                if (!running)
                    return;
                Task.Delay(10).Wait();
            }
            try
            {
                // The true flag marks a creation; processPublishingPoints adds the point under
                // this path and, when its native session is above zero, under that session id.
                notificationQueue.Enqueue(new Tuple<string, bool, PublishingPoint>(path, true, publishingPoint));
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Publishing point deleted
        /// </summary>
        /// <param name="path">Publishing point path</param>
        public void NotifyPublishingPointDeleted(string path)
        {
            while(!Monitor.TryEnter(this))
            {
                if (!running)
                    return;
                Task.Delay(10).Wait();
            }
            try
            {
                // A deletion carries no point object; the processing task looks it up by path, and
                // a path it does not know is ignored.
                notificationQueue.Enqueue(new Tuple<string, bool, PublishingPoint>(path, false, null));
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Body of the processing task: each pass takes at most one HTTP request, one
        /// publishing-point notification and one native message, then sleeps 1 ms only if all three
        /// queues were empty.
        /// </summary>
        void processingThread()
        {
            Common.Log.DebugFormat("WebRTC signaling server thread started");

            try
            {
                DateTime lastTimeoutCheck = DateTime.Now;
                // Checked once per pass, so after Stop the loop ends when the current pass
                // completes.
                while (running)
                {
                    var nothingToDo = true;

                    // Each step clears nothingToDo when it handled an item, which keeps the loop
                    // from sleeping while work remains.
                    processHttpRequests(ref nothingToDo);
                    processPublishingPoints(ref nothingToDo);
                    processNativeMessages(ref nothingToDo);

                    // With a 5-second interval, a sweep happens on the first pass at least 5
                    // seconds after the previous one.
                    if ((DateTime.Now - lastTimeoutCheck).Ticks >= CheckTimeoutInterval)
                    {
                        checkTimeouts();
                        lastTimeoutCheck = DateTime.Now;
                    }

                    if (nothingToDo)
                        Task.Delay(1).Wait();
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a step ends the loop; finished is still set below, so
                // Stop does not hang.
                Common.Log.ErrorFormat("Unexpected thread exception: {0}\n{1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                // Stop's wait loop depends on this flag being set on every exit path.
                finished = true;
                Common.Log.DebugFormat("WebRTC signaling server thread finished");
            }
        }
       
        /// <summary>
        /// The monitor is held only to dequeue; the request is then handled outside it so producers
        /// are not blocked during processing.
        /// </summary>
        void processHttpRequests(ref bool nothingToDo)
        {
            while(!Monitor.TryEnter(this))
            {
                if (!running)
                    return;
                Task.Delay(10).Wait();
            }

            HttpListenerContext httpRequest = null;
            try
            {
                if (httpRequests.Count > 0)
                    httpRequest = httpRequests.Dequeue();
            }
            finally
            {
                Monitor.Exit(this);
            }

            if (httpRequest == null)
                return;
            
            processRequest(httpRequest);
            nothingToDo = false;
        }
            
        /// <summary>
        /// Routes a request by the path remaining after the server prefix and its method, sets
        /// headers and a status, and writes a response unless processWait parked the request for
        /// long polling.
        /// </summary>
        void processRequest(HttpListenerContext context)
        {
            try
            {
                // Every response closes its connection and carries permissive cross-origin
                // headers, which also answer browser preflight OPTIONS requests.
                context.Response.KeepAlive = false;
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                context.Response.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Content-Length, Connection, Cache-Control");
                context.Response.AddHeader("Cache-Control", "no-cache");

                var version = typeof(WebRtcSignalingServer).Assembly.GetName().Version;
                context.Response.AddHeader("Server", String.Format("TordeNex WebRTC Signaling Server {0}.{1}.{2} / ",
                    version.Major, version.Minor, version.Build));

                var wait = true;
                string responseText = null, pragma = null;
                var pars = new Dictionary<string, string>();
                // Splits the query into name/value pairs: "?peer_id=42&to=1" gives peer_id→"42"
                // and to→"1". A name without "=" maps to an empty string, and a repeated name
                // keeps its last value.
                if (!String.IsNullOrEmpty(context.Request.Url.Query))
                {
                    foreach (var keyValue in context.Request.Url.Query.Substring(1).Split('&'))
                    {
                        var namePar = keyValue.Split('=');
                        pars[namePar[0]] = namePar.Length >= 2 ? namePar[1] : String.Empty;
                    }
                }
                // Strips the registered prefix from the lowercased path: with prefix "/webrtc/"
                // (trimmed to "/webrtc", 7 characters), "/WebRTC/Sign_In" becomes "/sign_in"; with
                // prefix "/" nothing is stripped.
                var path = context.Request.Url.LocalPath.ToLower().Substring(httpServerPath.TrimEnd('/').Length);

                switch (path)
                {
                case "/sign_in":
                    switch (context.Request.HttpMethod)
                    {
                    // OPTIONS leaves the response text null, so sendHttpResponse closes the
                    // response with the default status and the headers set above.
                    case "OPTIONS":
                        break;
                    case "GET":
                        processSignIn(context, pars, out responseText, out pragma);
                        break;
                    default:
                        context.Response.StatusCode = 405;
                        break;
                    }
                    break;
                case "/wait":
                    switch (context.Request.HttpMethod)
                    {
                    case "OPTIONS":
                        break;
                    case "GET":
                        // processWait returns false when no message was queued and the context was
                        // stored on the client; the response is then written later by
                        // processNativeMessages or checkTimeouts.
                        wait = processWait(context, pars, out responseText, out pragma);
                        break;
                    default:
                        context.Response.StatusCode = 405;
                        break;
                    }
                    break;
                case "/message":
                    switch (context.Request.HttpMethod)
                    {
                    case "OPTIONS":
                        break;
                    case "POST":
                        processMessage(context, pars, out responseText, out pragma);
                        break;
                    default:
                        context.Response.StatusCode = 405;
                        break;
                    }
                    break;
                case "/sign_out":
                    switch (context.Request.HttpMethod)
                    {
                    case "OPTIONS":
                        break;
                    case "GET":
                        processSignOut(context, pars, out responseText, out pragma);
                        break;
                    default:
                        context.Response.StatusCode = 405;
                        break;
                    }
                    break;
                default:
                    context.Response.StatusCode = 404;
                    break;
                }

                // When false, the context must stay open because the client now owns it as its
                // PollingContext.
                if (wait)
                {
                    sendHttpResponse(context, responseText, pragma);
                }
            }
            catch (Exception ex)
            {
                Common.Log.ErrorFormat("Unexpected request processing exception: {0}\n{1}", ex.Message, ex.StackTrace);

                // The response may already be closed or broken, so a second failure here is
                // ignored.
                try { context.Response.Close(); }
                catch {}
            }
        }

        void sendHttpResponse(HttpListenerContext context, string responseText, string pragma)
        {
            if (!String.IsNullOrEmpty(pragma))
                context.Response.AddHeader("Pragma", pragma);

            // A null response text, as left by errors and OPTIONS, only closes the response, so
            // the status code set earlier is what the client receives.
            if (responseText == null)
            {
                context.Response.Close();
                return;
            }

            byte[] buffer = Encoding.UTF8.GetBytes(responseText);
            context.Response.ContentLength64 = buffer.Length;
            context.Response.ContentType = "text/plain";
            Stream output = context.Response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Creates a WebRtcClientSink for a known channel, lets Connected handlers decide
        /// acceptance, and on acceptance registers a new peer id with the publishing point and its
        /// native sink.
        /// </summary>
        void processSignIn(HttpListenerContext context, Dictionary<string, string> pars, out string responseText, out string pragma)
        {
            responseText = null;
            pragma = null;

            // Missing query or missing/empty channel gives 400; an unknown channel gives 404 at
            // the end.
            if (String.IsNullOrEmpty(context.Request.Url.Query))
            {
                context.Response.StatusCode = 400;
                return;
            }

            string channel = null;
            if (pars.ContainsKey("channel"))
                channel = pars["channel"];
            if (String.IsNullOrEmpty(channel))
            {
                context.Response.StatusCode = 400;
                return;
            }

            if (publishingPoints.ContainsKey(channel))
            {
                var publishingPoint = publishingPoints[channel];

                var query = new Dictionary<string, string>();
                foreach (var keyValue in context.Request.Url.Query.Substring(1).Split('&'))
                {
                    var namePar = keyValue.Split('=');
                    if (namePar.Length >= 2)
                        query.Add(namePar[0], namePar[1]);
                    else query.Add(namePar[0], String.Empty);
                }

                // The client sink is built only to carry connection data to Connected handlers
                // and, when accepted, to track the peer.
                var client = new WebRtcClientSink() { PublishingPoint = channel, ReceivedUri = context.Request.Url.ToString(),
                    EndPoint = context.Request.RemoteEndPoint };
                // Handlers run synchronously on the processing task and must set Accept to true;
                // Accept defaults to false, so with no handler every sign-in is refused.
                Connected?.Invoke(this, client);
                // The limit overrides a handler's decision: with ConnectionLimit 100 and 100 peers
                // already signed in, the new client is refused.
                if (peerId2PublishingPoint.Count >= NetworkGlobal.ConnectionLimit)
                {
                    client.Accept = false;
                    Common.Log.ErrorFormat("Client {0} rejected: reached connection limit", client.EndPoint);
                }
                if (client.Accept)
                {
                    // A fresh random peer id that is not already signed in; LastActivity starts
                    // the 30-second inactivity clock.
                    client.PeerId = newPeerId();
                    client.LastActivity = DateTime.Now;
                    // When this sink reaches Terminated (through its Stop, including the one
                    // called by removeClient), a disconnect notice with instance 0 is queued so
                    // the processing task removes the peer on its own thread.
                    client.StateChanged += (object sender, MediaState e) => {
                        while(!Monitor.TryEnter(this))
                        {
                            if (!running)
                                return;
                            Task.Delay(10).Wait();
                        }
                        try
                        {
                            if (e == MediaState.Terminated)
                            {
                                var wclient = sender as WebRtcClientSink;
                                messageQueue.Enqueue(new Tuple<int, long, string>(0, wclient.PeerId, "disconnect"));
                            }
                        }
                        finally
                        {
                            Monitor.Exit(this);
                        }
                    };
                    // The peer is registered in the publishing point and the peer map before the
                    // native sink learns of it, so native messages for it can be routed.
                    publishingPoint.WebRtcClients.Add(client.PeerId, client);
                    peerId2PublishingPoint.Add(client.PeerId, publishingPoint);

                    publishingPoint.WebRtcSink.AddPeer(client.PeerId);

                    responseText = String.Format("client,{0},1\nserver,1,1\n", client.PeerId);
                    pragma = client.PeerId.ToString();
                    Common.Log.DebugFormat("Publishing point {0} new peer {1}", channel, client.PeerId);
                }
                else
                {
                    // A refused client never gets a peer id; Disconnected reports its UniqueId
                    // with UserRefusedConnection and the request gets 403.
                    Disconnected?.Invoke(client.UniqueId, ExtendedSocketError.UserRefusedConnection);
                    context.Response.StatusCode = 403;
                }
            }
            else context.Response.StatusCode = 404;
        }

        /// <summary>
        /// Draws random ids from a cryptographic generator until one is neither 0 nor 1 and not
        /// already signed in.
        /// </summary>
        private long newPeerId()
        {
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                long id;
                do
                {
                    rng.GetBytes(bytes);
                    // The mask keeps the low 53 bits, so ids lie between 0 and 2^53−1 and are
                    // never negative. The loop rejects 0, which the handlers treat as a missing
                    // peer_id, and 1, which the sign-in reply gives the server.
                    id = BitConverter.ToInt64(bytes, 0) & 0x1FFFFFFFFFFFFFL;
                } while (id <= 1 || peerId2PublishingPoint.ContainsKey(id));
                return id;
            }
        }

        bool processWait(HttpListenerContext context, Dictionary<string, string> pars, out string responseText, out string pragma)
        {
            responseText = null;
            pragma = null;

            if (String.IsNullOrEmpty(context.Request.Url.Query))
            {
                context.Response.StatusCode = 400;
                return true;
            }

            // An absent or unparsable peer_id becomes 0 and is answered with 400; a well-formed id
            // that is not signed in gets 403.
            long peerId = 0;
            if (pars.ContainsKey("peer_id"))
            {
                try { peerId = Int64.Parse(pars["peer_id"]); }
                catch { peerId = 0; }
            }
            if (peerId == 0)
            {
                context.Response.StatusCode = 400;
                return true;
            }

            if (!peerId2PublishingPoint.ContainsKey(peerId))
            {
                context.Response.StatusCode = 403;
                return true;
            }

            var client = peerId2PublishingPoint[peerId].WebRtcClients[peerId];
            // Queued messages are delivered one per wait request, oldest first.
            if (client.OutputMessages.Count > 0)
            {
                responseText = client.OutputMessages.Dequeue();
                pragma = "1";
                return true;
            }

            // Parking also refreshes LastActivity; checkTimeouts answers the parked request after
            // 10 to 20 seconds if no message arrives.
            client.PollingContext = context;
            client.LastActivity = DateTime.Now;
            return false;
        }

        /// <summary>
        /// Hands the posted body to the publishing point's native sink. Only messages addressed to
        /// the server (to=1) from a signed-in peer with a non-empty body are accepted.
        /// </summary>
        void processMessage(HttpListenerContext context, Dictionary<string, string> pars, out string responseText, out string pragma)
        {
            responseText = null;
            pragma = null;

            if (String.IsNullOrEmpty(context.Request.Url.Query))
            {
                context.Response.StatusCode = 400;
                return;
            }

            long peerId = 0;
            if (pars.ContainsKey("peer_id"))
            {
                try { peerId = Int64.Parse(pars["peer_id"]); }
                catch { peerId = 0; }
            }

            long to = 0;
            if (pars.ContainsKey("to"))
            {
                try { to = Int64.Parse(pars["to"]); }
                catch { to = 0; }
            }

            // Any target other than 1, including a missing or unparsable one, gives 400.
            if (peerId == 0 || to != 1)
            {
                context.Response.StatusCode = 400;
                return;
            }
            if (!peerId2PublishingPoint.ContainsKey(peerId))
            {
                context.Response.StatusCode = 403;
                return;
            }

            var publishingPoint = peerId2PublishingPoint[peerId];

            // The request body is read whole as text and passed on as-is.
            var text = new StreamReader(context.Request.InputStream).ReadToEnd();
            if (String.IsNullOrEmpty(text))
            {
                context.Response.StatusCode = 400;
                return;
            }

            Common.Log.DebugFormat("Peer {0} received message: {1}", peerId, text);
            // On success the response text stays null, so the client receives an empty response
            // with the default status.
            publishingPoint.WebRtcSink.ProcessPeerMessage(peerId, text);
        }

        /// <summary>
        /// Removes a signed-in peer on request; an unknown but well-formed id gives 403.
        /// </summary>
        void processSignOut(HttpListenerContext context, Dictionary<string, string> pars, out string responseText, out string pragma)
        {
            responseText = null;
            pragma = null;

            if (String.IsNullOrEmpty(context.Request.Url.Query))
            {
                context.Response.StatusCode = 400;
                return;
            }

            long peerId = 0;
            if (pars.ContainsKey("peer_id"))
            {
                try { peerId = Int64.Parse(pars["peer_id"]); }
                catch { peerId = 0; }
            }
            if (peerId == 0)
            {
                context.Response.StatusCode = 400;
                return;
            }

            if (peerId2PublishingPoint.ContainsKey(peerId))
            {
                var publishingPoint = peerId2PublishingPoint[peerId];
                // Not forced, so removeClient also stops the client sink with ConnectionAborted as
                // its error.
                removeClient(publishingPoint, publishingPoint.WebRtcClients[peerId],
                    ExtendedSocketError.ConnectionAborted, false);
            }
            else context.Response.StatusCode = 403;
        }

        /// <summary>
        /// Applies one queued create or delete notification to the lookup tables; exceptions, such
        /// as adding a path that is already registered, are logged and the notification is dropped.
        /// </summary>
        void processPublishingPoints(ref bool nothingToDo)
        {
            while(!Monitor.TryEnter(this))
            {
                if (!running)
                    return;
                Task.Delay(10).Wait();
            }

            Tuple<string, bool, PublishingPoint> notification = null;
            try
            {
                if (notificationQueue.Count > 0)
                    notification = notificationQueue.Dequeue();
            }
            finally
            {
                Monitor.Exit(this);
            }

            if (notification == null)
                return;

            nothingToDo = false;
            try
            {
                // For a creation, a point whose native session is 0 or below is reachable by path
                // only and cannot receive native messages.
                if (notification.Item2) // true if publishing point created
                {
                    var publishingPoint = notification.Item3;
                    publishingPoints.Add(notification.Item1, publishingPoint);
                    // Session ids at or below zero are never mapped, which keeps instance 0 free
                    // for the internal disconnect notice.
                    if (publishingPoint.WebRtcNativeSession > 0)
                        nativeSessionId2PublishingPoint.Add(publishingPoint.WebRtcNativeSession, publishingPoint);
                    
                    Common.Log.DebugFormat("Added publishing point {0}, native session {1}", 
                        notification.Item1, publishingPoint.WebRtcNativeSession);
                }
                else
                {
                    if (publishingPoints.ContainsKey(notification.Item1))
                    {
                        var publishingPoint = publishingPoints[notification.Item1];
                        
                        publishingPoints.Remove(notification.Item1);
                        if (publishingPoint.WebRtcNativeSession > 0 && 
                            nativeSessionId2PublishingPoint.ContainsKey(publishingPoint.WebRtcNativeSession))
                        {
                            nativeSessionId2PublishingPoint.Remove(publishingPoint.WebRtcNativeSession);
                        }

                        // Copied to an array because removeClient removes entries from
                        // WebRtcClients during the loop; each client is stopped with
                        // ConnectionReset.
                        foreach (var client in publishingPoint.WebRtcClients.Values.ToArray())
                        {
                            removeClient(publishingPoint, client, ExtendedSocketError.ConnectionReset, false);
                        }

                        Common.Log.DebugFormat("Deleted publishing point {0}, native session {1}",
                            notification.Item1, publishingPoint.WebRtcNativeSession);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.ErrorFormat("Unexpected exception: {0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Routes one queued message: instance 0 removes the peer, any other instance forwards the
        /// text to the peer's parked wait request or queues it.
        /// </summary>
        void processNativeMessages(ref bool nothingToDo)
        {
            while(!Monitor.TryEnter(this))
            {
                if (!running)
                    return;
                Task.Delay(10).Wait();
            }
            
            Tuple<int, long, string> message = null;
            try
            {
                if (messageQueue.Count > 0)
                    message = messageQueue.Dequeue();
            }
            finally
            {
                Monitor.Exit(this);
            }

            if (message == null)
                return;
            
            nothingToDo = false;
            try
            {
                int instance = message.Item1;
                long peerId = message.Item2;
                string text = message.Item3;

                // A disconnect notice for a peer that was already removed, such as one that
                // removeClient itself caused through client.Stop, is ignored.
                if (instance == 0)
                {
                    if (!peerId2PublishingPoint.ContainsKey(peerId))
                        return;
                    var publishingPoint = peerId2PublishingPoint[peerId];
                    if (!publishingPoint.WebRtcClients.ContainsKey(peerId))
                        return;

                    var client = publishingPoint.WebRtcClients[peerId];
                    // Forced, because the notice comes from the sink's own termination, so
                    // removeClient does not call Stop on it again.
                    removeClient(publishingPoint, client, ExtendedSocketError.Success, true);
                }
                else
                {
                    // Messages for unknown sessions or for peers not in that publishing point are
                    // dropped.
                    if (!nativeSessionId2PublishingPoint.ContainsKey(instance))
                        return;
                    var publishingPoint = nativeSessionId2PublishingPoint[instance];
                    if (!publishingPoint.WebRtcClients.ContainsKey(peerId))
                        return;

                    Common.Log.DebugFormat("New message for peer {0}: {1}", peerId, text);

                    var client = publishingPoint.WebRtcClients[peerId];
                    if (client.PollingContext != null)
                    {
                        sendHttpResponse(client.PollingContext, text, "1");
                        client.PollingContext = null;
                    }
                    else client.OutputMessages.Enqueue(text);
                }
            }
            catch (Exception ex)
            {
                Common.Log.ErrorFormat("Unexpected exception: {0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the processing task about every 5 seconds: drops idle clients and answers
        /// long-held wait requests so browsers poll again.
        /// </summary>
        void checkTimeouts()
        {
            try
            {
                var rnd = new Random();

                foreach (var publishingPoint in publishingPoints.Values)
                {
                    foreach (var client in publishingPoint.WebRtcClients.Values.ToArray())
                    {
                        // LastActivity changes only at sign-in and when a wait request is parked,
                        // so a client with no open poll for 30 seconds is removed with TimedOut.
                        if (client.PollingContext == null)
                        {
                            if ((DateTime.Now - client.LastActivity).Ticks >= InactivityTimeout)
                            {
                                Common.Log.DebugFormat("Peer {0} inactivity timeout", client.PeerId);

                                removeClient(publishingPoint, client,
                                    ExtendedSocketError.TimedOut, false);
                            }
                        }
                        else
                        {
                            // The limit is redrawn on every sweep as 10 seconds plus 0 to just
                            // under 10 seconds: a poll parked at 0 s might survive a 14 s limit at
                            // the 10 s sweep and be answered at the 15 s sweep.
                            long waitTimeout = WaitRequestTimeout + rnd.Next((int)WaitRequestTimeout);
                            if ((DateTime.Now - client.LastActivity).Ticks >= waitTimeout)
                            {
                                // An empty action object ends the long-poll without data;
                                // PollingContext is cleared so the next wait request can be
                                // parked.
                                sendHttpResponse(client.PollingContext, "{\"action\":\"none\"}", "1");
                                client.PollingContext = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Log.ErrorFormat("Unexpected exception: {0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Unregisters a peer from both lookup tables and the native sink, closes any parked wait
        /// request and, unless forced, marks the sink with the error and stops it.
        /// </summary>
        void removeClient(PublishingPoint publishingPoint, WebRtcClientSink client, ExtendedSocketError error, bool forcedDisconnect)
        {
            Common.Log.DebugFormat("Removing peer {0} error {1}", client.PeerId, error);
            
            // The maps are cleared first, so the disconnect notice that client.Stop queues finds
            // no peer and is ignored.
            peerId2PublishingPoint.Remove(client.PeerId);
            publishingPoint.WebRtcClients.Remove(client.PeerId);

            // The parked request is closed without a body so the browser's poll ends.
            if (client.PollingContext != null)
            {
                client.PollingContext.Response.Close();
                client.PollingContext = null;
            }

            var nativeSink = publishingPoint.WebRtcSink;
            if (nativeSink != null)
            {
                // The native sink may be null, in which case only the managed bookkeeping is
                // undone.
                nativeSink.DeletePeer(client.PeerId);
            }
            // The error is set before Stop because the sink's state event replaces a Success error
            // with ConnectionReset; forced removals skip this since the sink already terminated
            // itself.
            if (!forcedDisconnect)
            {                
                client.SocketError = error;
                client.Stop();
            }
        }
    }
}
