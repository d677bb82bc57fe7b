/*
 * Publishes media samples to an RTMP server and keeps the connection alive. Open parses the target
 * URI, starts a connect through restart and launches controlThread, which polls the session state
 * and handles errors. The transport callbacks create the session on connect, record drops, and
 * pass received data to the session. AddStream registers media on one shared message stream, Start
 * publishes it, and PushMedia rebases each sample's timestamp before sending it. All shared state
 * is guarded by a single-count semaphore, and callers poll it but give up once Stop clears
 * running. The usual order is: set Uri or NextUri, call Open, wait for Connected, call AddStream
 * for each stream, then call Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using PRINEVO.Common;
using PRINEVO.Crypto;
using PRINEVO.Media;
using PRINEVO.Network;
using PRINEVO.Transport;

namespace PRINEVO.RTMP
{
    /// <summary>
    /// RTMP publishing sink.
    /// </summary>
    public class RtmpPublisherSink : INetworkSink
    {
        /// <summary>
        /// Upper bound, in seconds, for the reconnection back-off that restart doubles after each
        /// disconnect.
        /// </summary>
        private const int MaxReconnectionIntervalSec = 600;

        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<MediaState> StateChanged;
        public event EventHandler<UriRotatedEventArgs> UriRotated;

        private string uri;
        private Func<string> nextUri;        
        private MediaType videoMediaType;
        private MediaType audioMediaType;
        internal RtmpSession session;
        private RtmpError errorCode;
        private string errorDescription;
        private bool disposed;

        /// <summary>
        /// Read without the lock in several places, hence volatile; changes should go through State
        /// so that StateChanged is raised.
        /// </summary>
        private volatile MediaState state = MediaState.Undefined;
        /// <summary>
        /// Counts session errors other than low bandwidth and authorization failure; it returns to
        /// zero only when the control loop sees an Active session, and reaching three fails the
        /// sink.
        /// </summary>
        private int consecutiveErrors = 0;
        private INetworkTransport transport;
        private Task task = null;
        private RtmpUri serverUri = null;
        private int mediaStreamCounter = 0;
        private Encrypter encrypter = null;
        private IPEndPoint connectionEndPoint = null;
        /// <summary>
        /// Set when this class asks the transport to disconnect, so the Disconnected callback and
        /// the control loop treat the drop as a planned release and not as a server failure;
        /// restart clears it before the next connect.
        /// </summary>
        private bool internalDisonnection = false;
        /// <summary>
        /// Set by restart just before transport.Connect and cleared by the Connected or
        /// Disconnected callback or a failed attempt; while it is set, restart returns early, so at
        /// most one connect from restart is pending.
        /// </summary>
        private bool connectingInProgress = false;
        /// <summary>
        /// Set only when restart built its own HTTP tunnel transport, which Stop then stops; the
        /// shared socket transport is left running.
        /// </summary>
        private bool disposeTransport = false;

        private int inputVideoStreamId = -1;
        private int inputAudioStreamId = -1;
        /// <summary>
        /// Keyed by the caller's input stream index, with the media stream id from
        /// mediaStreamCounter as the value; restart empties it on each connect attempt.
        /// </summary>
        private Hashtable input2OutputStreamIndex = new Hashtable(); // maps input stream index to media stream index
        private int streamingVideoStreamId = -1;
        private int streamingAudioStreamId = -1;
        /// <summary>
        /// long.MinValue means no base is set yet; PushMedia subtracts the base from each sample's
        /// Pts.
        /// </summary>
        private long baseTimestamp = long.MinValue;

        private DateTime lastConnected = DateTime.Now;
        /// <summary>
        /// MinValue until the first drop, so the first connect neither waits nor doubles the
        /// interval.
        /// </summary>
        private DateTime lastDisconnected = DateTime.MinValue;
        private int currentReconnectionIntervalSec = 1;
        private DateTime started = DateTime.Now;
        /// <summary>
        /// Stop clears this first; every polling wait on sem checks it and gives up, so the
        /// callbacks and the control loop stop competing once shutdown begins.
        /// </summary>
        private volatile bool running = true;

        /// <summary>
        /// Binary lock over the session, message streams, mappings and connection fields; most
        /// entry points poll it with WaitOne(0) and a 10 ms delay instead of blocking.
        /// </summary>
        private Semaphore sem = new Semaphore(1, 1);

        /// <summary>
        /// Maps a media stream id to the message stream that carries it; addStream maps every id to
        /// the single stream at messageStreams[0].
        /// </summary>
        private Dictionary<int, RtmpMessageStream> mediaStream2MessageStream = new Dictionary<int, RtmpMessageStream>();
        private List<RtmpMessageStream> messageStreams = new List<RtmpMessageStream>();

        public RtmpPublisherSink()
        {
            // Construction throws UnauthorizedAccessException when the license check fails.
            if (!License.Check("RTMP", License.Functions.RTMP_Publisher))
            {
                throw new UnauthorizedAccessException("Invalid license");
            }
        }

        public void Dispose()
        {
            // Stop runs first; setting disposed afterwards makes any later PushMedia return at
            // once.
            Stop();
            disposed = true;
        }

        public string Uri
        {
            get
            {
                sem.WaitOne();
                string ret = uri;
                sem.Release();
                return ret;
            }
            set
            {
                sem.WaitOne();
                try
                {
                    // The URI can only change while the state is Undefined, that is, before Open;
                    // restart reads the field again on every connect attempt.
                    if (state != MediaState.Undefined)
                    {
                        throw new Exception("Value can't be changed after the streaming started");
                    }
                    uri = value;
                }
                finally
                {
                    sem.Release();
                }
            }
        }

        public Func<string> NextUri
        {
            get
            {
                sem.WaitOne();
                Func<string> ret = nextUri;
                sem.Release();
                return ret;
            }
            set
            {
                sem.WaitOne();
                try
                {
                    // NextUri is used only when Uri is blank, and restart calls it once per
                    // connect attempt.
                    if (state != MediaState.Undefined)
                    {
                        throw new Exception("Value can't be changed after the streaming started");
                    }
                    nextUri = value;
                }
                finally
                {
                    sem.Release();
                }
            }
        }

        public MediaState State
        {
            get
            {
                return state;
            }
            private set
            {
                if (state != value)
                {
                    state = value;
                    if (StateChanged != null)
                    {
                        MediaState newState = value;
                        // The captured value is raised on a thread-pool task, so handlers run
                        // asynchronously and two quick changes may reach them in either order.
                        Task.Run(() => StateChanged?.Invoke(this, newState));
                    }
                }
            }
        }

        public bool IsNetworkSink { get { return true; } }

        public int RotationPeriod { get { return 0; } set { throw new NotSupportedException(); } }

        public bool Accept { get; set; }
        public string PublishingPoint { get; set; }
        public string ReceivedUri { get; set; }
        public IPEndPoint EndPoint { get; internal set; }
        public ExtendedSocketError SocketError { get; internal set; }
        public NetworkStat CurrentStat
        {
            get
            {
                // Polls for the lock; it returns null if shutdown has begun, if there is no
                // session, or if reading the statistics throws.
                while (!sem.WaitOne(0))
                {
                    if (!running)
                    {
                        return null;
                    }
                    Task.Delay(10).Wait();
                }
                try
                {
                    if (session == null)
                    {
                        return null;
                    }
                    return session.CurrentStat;
                }
                catch
                {
                    return null;
                }
                finally
                {
                    sem.Release();
                }
            }
        }

        public void Open()
        {
            sem.WaitOne();
            try
            {
                // Open may succeed only once, from Undefined.
                if (state != MediaState.Undefined)
                {
                    throw new Exception("Already opening");
                }

                State = MediaState.Opening;

                // Runs the first connect attempt while the lock is held; an invalid URI moves the
                // state to Failed here.
                restart();

                task = Task.Factory.StartNew(() =>
                {
                    controlThread();
                }, TaskCreationOptions.LongRunning);
            }
            finally
            {
                sem.Release();
            }
        }

        public void Start(bool delayedStart = false)
        {
            Log.DebugFormat(UniqueId, "Starting streaming...");

            sem.WaitOne();
            try
            {
                // Needs a session from Transport_Connected and at least one media type registered
                // through AddStream.
                if (session == null)
                {
                    throw new Exception("RTMP connection not ready");
                }

                if (audioMediaType == null && videoMediaType == null)
                {
                    throw new ArgumentException("No media streams specified");
                }

                foreach (var ms in messageStreams)
                {
                    session.Publish(ms);
                }

                State = MediaState.Started;

                Log.DebugFormat(UniqueId, "Streaming started");
            }
            finally
            {
                sem.Release();
            }
        }

        public void Stop()
        {
            Log.DebugFormat(UniqueId, "Stopping streaming...");

            // Cleared before taking the lock, so the control loop and any callback that is polling
            // for sem leave, which lets task.Wait below return while this method holds sem.
            running = false;

            sem.WaitOne();
            try
            {
                foreach (var ms in messageStreams)
                {
                    session.Unpublish(ms);
                }

                if (task != null)
                {
                    task.Wait();
                    task = null;
                }

                // The connection is closed before the session and message streams are disposed.
                if (transport != null && connectionEndPoint != null)
                {
                    transport.Disconnect(connectionEndPoint);
                }
                if (session != null)
                {
                    session.Dispose();
                    session = null;
                }
                foreach (var ms in messageStreams)
                {
                    ms.Dispose();
                }
                messageStreams.Clear();

                if (transport != null)
                {
                    if (disposeTransport)
                    {
                        transport.Stop();
                    }
                    transport = null;
                }
                // After Stop, SocketError never reads NoError; a generic socket error replaces it
                // when nothing more specific was recorded.
                if (SocketError == ExtendedSocketError.NoError)
                {
                    SocketError = ExtendedSocketError.SocketError;
                }
                if (state != MediaState.Disconnected)
                {
                    State = MediaState.Disconnected;
                }

                Log.DebugFormat(UniqueId, "Streaming stopped");
            }
            finally
            {
                sem.Release();
            }
        }

        public void AddStream(int streamIndex, MediaType mediaType)
        {
            Log.DebugFormat(UniqueId, "Adding stream {0} {1}", streamIndex, mediaType.ToString());

            // Gives up without registering if shutdown begins while it waits for the lock.
            while (!sem.WaitOne(0))
            {
                if (!running)
                {
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                addStream(streamIndex, mediaType);
            }
            catch { }
            finally
            {
                sem.Release();
            }
        }

        public void PushMedia(int streamIndex, PacketBuffer sample)
        {
            while (!sem.WaitOne(0))
            {
                if (!running)
                {
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed || state >= MediaState.Disconnecting)
                {
                    return;
                }
                if (session == null)
                {
                    return;
                }
                if (!input2OutputStreamIndex.ContainsKey(streamIndex))
                {
                    return;
                }
                // The mapping is rebuilt on each reconnect, so samples for an input index are
                // dropped until addStream registers it on the new session.
                int mediaStreamId = (int)input2OutputStreamIndex[streamIndex];

                ContentType streamType = ContentType.Undefined;
                Rational timescale = null;

                if (mediaStreamId == streamingVideoStreamId)
                {
                    streamType = ContentType.Video;
                    timescale = videoMediaType.Timescale;

                    // Video before the first key frame is dropped while no base exists, so the
                    // video starts on a key frame; once an audio sample has set the base, this
                    // check no longer applies.
                    if (baseTimestamp == long.MinValue && !sample.KeyFrame)
                    {
                        return;
                    }
                }
                else
                {
                    streamType = ContentType.Audio;
                    timescale = audioMediaType.Timescale;
                }

                object objFlags = null;
                // True when the sample's flags include WallclockMode; it is passed on as the
                // marker and forces the base to 0.
                bool marker = sample.ExtraData.TryGetValue(VersatileBuffer.FlagsAttribute, out objFlags) &&
                    ((PacketBufferFlag)objFlags).HasFlag(PacketBufferFlag.WallclockMode);

                // The base is set by the first accepted sample and moved back when an earlier Pts
                // arrives, so the difference below is never negative.
                if (baseTimestamp == long.MinValue || sample.Pts < baseTimestamp)
                {
                    if (marker)
                    {
                        baseTimestamp = 0;
                    }
                    else
                    {
                        Log.DebugFormat(UniqueId, "{0} sample initializing base timestamp {1} -> {2}", streamType, baseTimestamp, sample.Pts);
                        baseTimestamp = sample.Pts;
                    }
                }
                // For example, with a 90 kHz timescale, a base of 180000 and a Pts of 270000, the
                // difference of 90000 is one second, which becomes one second in
                // RtmpGlobal.RtmpTimescale units.
                long pts = MediaTime.Convert(sample.Pts - baseTimestamp, timescale, RtmpGlobal.RtmpTimescale);

                if (!mediaStream2MessageStream.ContainsKey(mediaStreamId))
                {
                    return;
                }

                var ms = mediaStream2MessageStream[mediaStreamId];

                // The same converted value is passed as both timestamps.
                ms.PushMediaData(streamIndex, streamType, RtmpMediaPacketType.Media, pts, pts, marker, sample.KeyFrame, sample.Buffer, 0, sample.ActualSize);

            }
            finally
            {
                sem.Release();
            }
        }
        
        private void Transport_Connected(object sender, TransportArgs e)
        {
            while (!sem.WaitOne(0))
            {
                if (!running)
                {
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                Log.DebugFormat(UniqueId, "Connection to {0} local end point {1} has been established", serverUri.EndPoint.ToString(), e.EndPoint.ToString());

                // Each connection gets a fresh session, because restart disposed the previous one.
                session = new RtmpSession(RtmpSession.Mode.Publisher, 1, transport, serverUri, e.EndPoint, null, null);
                session.UniqueId = UniqueId;
                
                connectionEndPoint = e.EndPoint;
                connectingInProgress = false;

                EndPoint = serverUri.EndPoint;

                // The first connection only moves the state to Connected; on later connections the
                // remembered audio and video types are registered again and republished, because
                // restart disposed the old message streams and mappings.
                if (state < MediaState.Connected)
                {
                    State = MediaState.Connected;
                }
                else
                {
                    if (videoMediaType != null)
                    {
                        addStream(inputVideoStreamId, videoMediaType);
                    }
                    if (audioMediaType != null)
                    {
                        addStream(inputAudioStreamId, audioMediaType);
                    }
                    
                    foreach (var ms in messageStreams)
                    {
                        session.Publish(ms);
                    }
                }

                // Control loop uses this time to reset the back-off after 60 seconds.
                lastConnected = DateTime.Now;
            }
            finally
            {
                sem.Release();
            }
        }

        private void Transport_Disconnected(object sender, TransportArgs e)
        {
            while (!sem.WaitOne(0))
            {
                if (!running)
                {
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // Matches the event to this sink: before the connect completes it compares the
                // server end point, and after that the recorded connection end point; other events
                // are only logged.
                if ((connectionEndPoint == null && serverUri != null && serverUri.EndPoint != null && serverUri.EndPoint == e.EndPoint) || 
                    (connectionEndPoint != null && connectionEndPoint == e.EndPoint))
                {
                    if (internalDisonnection)
                    {
                        Log.DebugFormat(UniqueId, "Connection to {0} released", serverUri.EndPoint.ToString());
                    }
                    else
                    {
                        // Keeps the first error recorded, and substitutes a generic socket error
                        // when the event carries NoError.
                        if (SocketError == ExtendedSocketError.NoError)
                        {
                            SocketError = e.SocketError;
                            if (SocketError == ExtendedSocketError.NoError)
                            {
                                SocketError = ExtendedSocketError.SocketError;
                            }
                        }
                        Log.DebugFormat(UniqueId, "Connection to {0} failed", serverUri.EndPoint.ToString());
                        // Starts the back-off timer that restart checks.
                        lastDisconnected = DateTime.Now;
                    }
                }
                else
                {
                    Log.DebugFormat(UniqueId, "Unknown connection {0}", e.EndPoint.ToString());
                }
                
                // Clearing the end point lets the control loop see the drop and call restart.
                connectionEndPoint = null;
                connectingInProgress = false;
            }
            finally
            {
                sem.Release();
            }
        }

        private void Transport_Received(object sender, TransportArgs e)
        {
            while (!sem.WaitOne(0))
            {
                if (!running)
                {
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // Incoming data goes to the current session; data that arrives while there is no
                // session is logged and dropped.
                if (session != null)
                {
                    session.OnReceive(sender, e);
                }
                else
                {
                    Log.DebugFormat(UniqueId, "Out of bound message received from {0}, size {1}", e.EndPoint.ToString(), e.Packet != null ? e.Packet.ActualSize : 0);
                }
            }
            finally
            {
                sem.Release();
            }
        }
        
        private void controlThread()
        {
            Log.DebugFormat(UniqueId, "RTMP publisher {0} started, {1}", serverUri, RtmpGlobal.LibraryName);

            // Each pass takes a snapshot of the session state under the lock and then acts on it
            // outside the lock; the loop ends once running is cleared or the state moves past
            // Started.
            while (running && state <= MediaState.Started)
            {
                RtmpSessionState sessionState = RtmpSessionState.Uninitialized;
                RtmpError sessionError = RtmpError.NoError;
                ExtendedSocketError lastError = ExtendedSocketError.NoError;
                string lastErrorDesc = null;

                bool processState = true;

                while (!sem.WaitOne(0))
                {
                    if (!running)
                    {
                        processState = false;
                        break;
                    }
                    Task.Delay(10).Wait();
                }
                if (processState)
                {
                    try
                    {
                        if (session != null)
                        {
                            sessionState = session.State;
                            lastError = session.SocketError;

                            // The error of a session whose disconnect was requested here has
                            // already been handled, so it is not handled again.
                            if (internalDisonnection && sessionState == RtmpSessionState.Error)
                            {
                                sessionState = RtmpSessionState.Uninitialized;
                            }

                            if (sessionState == RtmpSessionState.Active)
                            {
                                // Only a session seen as Active resets the error count, so errors
                                // are counted across reconnects until one connection comes fully
                                // up.
                                consecutiveErrors = 0;
                            }                            
                            if (sessionState == RtmpSessionState.Error)
                            {
                                sessionError = session.ErrorCode;
                                lastErrorDesc = "Session error";
                            }
                            else if (sessionState == RtmpSessionState.AuthenticationInProgress)
                            {
                                lastErrorDesc = "Authentication error";
                            }
                            else if (connectionEndPoint == null)
                            {
                                if (internalDisonnection)
                                {
                                    restart();
                                }
                                else
                                {
                                    sessionState = RtmpSessionState.Error;
                                    lastErrorDesc = "Server disconnected";
                                }
                            }
                        }
                        else if (connectionEndPoint == null)
                        {
                            // With no session and no connection, restart retries; it returns at
                            // once during back-off, so this branch runs on every pass until the
                            // interval has passed.
                            restart();
                        }

                        // Once 60 seconds have passed since the last connect, the back-off returns
                        // to 1 second.
                        if ((DateTime.Now - lastConnected).TotalSeconds >= 60)
                        {
                            currentReconnectionIntervalSec = 1;
                        }
                    }
                    finally
                    {
                        sem.Release();
                    }
                }

                switch (sessionState)
                {
                    case RtmpSessionState.AuthenticationInProgress:
                        // Without credentials the sink fails; otherwise it disconnects on purpose
                        // so that the next restart opens a new session that continues the
                        // authentication.
                        if (serverUri.Credentials.IsEmpty())
                        {
                            Log.Error(UniqueId, "Authentication credentials not provided");
                            SocketError = lastError;
                            errorCode = RtmpError.AuthorizationFailed;
                            errorDescription = lastErrorDesc;
                            raiseStreamingError("Authorization failed", true);
                            State = MediaState.Failed;
                            internalDisonnection = true;
                            transport.Disconnect(connectionEndPoint);
                        }
                        else
                        {
                            Log.Debug(UniqueId, "Continue authentication in a new session");
                            internalDisonnection = true;
                            transport.Disconnect(connectionEndPoint);
                        }
                        break;
                    case RtmpSessionState.Error:
                    {
                        Log.ErrorFormat(UniqueId, "RTMP client {0} error: {1} {2}", serverUri, sessionError, lastErrorDesc);

                        errorCode = sessionError;
                        errorDescription = lastErrorDesc;
                        lastDisconnected = DateTime.Now;
                        // Low bandwidth and authorization failure are fatal at once; other errors
                        // are fatal on the third count, so three sessions that fail with no Active
                        // state in between give counts 1 and 2 as non-critical errors, and then
                        // Failed.
                        switch (errorCode)
                        {
                            case RtmpError.LowBandwidth:
                                SocketError = lastError;
                                Log.ErrorFormat(UniqueId, "Bandwidth is not enough");
                                raiseStreamingError("Upload bandwidth of internet connection is too low! Please set lower resolution and bitrate.", true);
                                State = MediaState.Failed;
                                break;
                            case RtmpError.AuthorizationFailed:
                                SocketError = lastError;
                                Log.ErrorFormat(UniqueId, "Authorization failed");
                                raiseStreamingError("Authorization failed", true);
                                State = MediaState.Failed;
                                break;
                            default:
                                if (++consecutiveErrors >= 3)
                                {
                                    SocketError = lastError;
                                    Log.ErrorFormat(UniqueId, "Too many consecutive errors");
                                    raiseStreamingError("Too many consecutive errors", true);
                                    State = MediaState.Failed;
                                }
                                else
                                {
                                    Log.ErrorFormat(UniqueId, errorDescription);
                                    raiseStreamingError(errorDescription, false);

                                    // When the transport has already dropped, the lock is taken
                                    // again to reconnect at once; otherwise the disconnect below
                                    // is done first.
                                    if (connectionEndPoint == null)
                                    {
                                        bool locked = true;
                                        while (!sem.WaitOne(0))
                                        {
                                            if (!running)
                                            {
                                                locked = false;
                                                break;
                                            }
                                            Task.Delay(10).Wait();
                                        }
                                        if (locked)
                                        {
                                            try
                                            {
                                                restart();
                                            }
                                            finally
                                            {
                                                sem.Release();
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                        // A planned disconnect, so the Disconnected callback logs it as a release
                        // and later passes call restart.
                        if (connectionEndPoint != null)
                        {
                            internalDisonnection = true;
                            transport.Disconnect(connectionEndPoint);
                        }

                    }
                    break;
                }

                // Short pause between polling passes.
                Task.Delay(1).Wait();
            }

            Log.DebugFormat(UniqueId, "RTMP publisher {0} finished", serverUri);
        }

        private void restart()
        {
            // Every caller holds sem. Nothing happens while a connection is up, and the old
            // session and message streams are disposed before the back-off check, so no stale
            // session stays around during a wait.
            if (connectionEndPoint != null)
            {
                return;
            }

            if (session != null)
            {
                session.Dispose();
                session = null;
            }
            if (messageStreams.Count > 0)
            {
                foreach (var ms in messageStreams)
                {
                    ms.Dispose();
                }

                messageStreams = new List<RtmpMessageStream>();
                mediaStream2MessageStream = new Dictionary<int, RtmpMessageStream>();
                input2OutputStreamIndex = new Hashtable();

                streamingAudioStreamId = -1;
                streamingVideoStreamId = -1;
            }

            // For example, with an interval of 2 and a drop 1.5 s ago it returns; from 2 s on, it
            // goes on.
            if ((DateTime.Now - lastDisconnected).TotalSeconds < currentReconnectionIntervalSec)
            {
                return;
            }

            if (connectingInProgress)
            {
                return;
            }

            // Each attempt after a drop doubles the interval for the next one: 1, 2, 4 and so on
            // up to 512, then 600, because 1024 is capped.
            if (lastDisconnected != DateTime.MinValue)
            {
                currentReconnectionIntervalSec *= 2;
                if (currentReconnectionIntervalSec > MaxReconnectionIntervalSec)
                {
                    currentReconnectionIntervalSec = MaxReconnectionIntervalSec;
                }
            }

            bool uriParsed = false;
            try
            {
                string targetUri = null;

                // Uri takes priority; NextUri is called on each attempt, so it can supply a
                // different target every time.
                if (!string.IsNullOrWhiteSpace(uri))
                {
                    targetUri = uri;
                }
                else if (nextUri != null)
                {
                    targetUri = nextUri();
                }

                if (string.IsNullOrWhiteSpace(targetUri))
                {
                    throw new ArgumentException("RTMP URI is not set");
                }

                serverUri = new RtmpUri(targetUri);
                uriParsed = true;
                // The encrypter is attached to the message stream that addStream creates later.
                if (serverUri.ParEncryptionKey != null)
                {
                    encrypter = new Encrypter(EncryptionType.AES128, serverUri.ParEncryptionKey);
                }

                // The transport is created once and reused across reconnects.
                if (transport == null)
                {
                    if (serverUri.UseHttpTunnel)
                    {
                        transport = new HttpTunnelTransport(UniqueId, serverUri.HttpUri);
                        transport.Start();
                        disposeTransport = true;
                    }
                    else
                    {
                        transport = SocketTransport.SharedInstance();
                    }
                }
                
                Log.DebugFormat(UniqueId, "(Re)connecting to {0}...", targetUri);

                input2OutputStreamIndex = new Hashtable();

                internalDisonnection = false;
                connectingInProgress = true;

                // The three handlers are attached on every connect, so each callback arrives
                // through this sink's lock logic.
                var cp = new ConnectionParameters
                {
                    Protocol = System.Net.Sockets.ProtocolType.Tcp,
                    RemoteEndPoint = serverUri.EndPoint,
                    UseTls = serverUri.UseTls,
                    CertificateServerName = serverUri.HostName,
                    ConnectEventHandler = Transport_Connected,
                    DisconnectEventHandler = Transport_Disconnected,
                    ReceiveEventHandler = Transport_Received
                };

                transport.Connect(cp);
            }
            catch (Exception x)
            {
                Log.ErrorFormat(UniqueId, "Failed to create RTMP client: {0}", x.ToString());
                connectingInProgress = false;
                lastDisconnected = DateTime.Now;
                // An unset or unparsable URI is fatal; other failures only stamp lastDisconnected,
                // so the next attempt waits out the back-off.
                if (!uriParsed)
                {
                    raiseStreamingError("RTMP URI is not set or invalid", true);
                    State = MediaState.Failed;
                }
            }
        }

        /// <summary>
        /// The caller must hold sem. It does nothing without a session. Every stream shares one
        /// message stream, which is built on the first call with names, send buffer and encrypter
        /// from the URI. A non-zero result from RegisterMedia skips the stream, and Hashtable.Add
        /// throws when streamIndex is already mapped.
        /// </summary>
        public void addStream(int streamIndex, MediaType mediaType)
        {
            if (session == null)
            {
                return;
            }

            RtmpMessageStream ms = null;

            if (messageStreams.Count == 0)
            {
                ms = new RtmpMessageStream();
                ms.UniqueId = UniqueId;
                ms.FullPublishNameWithPars = serverUri.FullStreamName;
                ms.FullPublishName = serverUri.StreamName;
                ms.PublishName = serverUri.StreamName;
                ms.SendBufferDuration = serverUri.ParSendBufferDuration;
                ms.Encrypter = encrypter;
                messageStreams.Add(ms);
            }
            else
            {
                ms = messageStreams[0];
            }

            if (ms.RegisterMedia(streamIndex, mediaType.Clone()) != 0)
            {
                Log.DebugFormat(this.UniqueId, "Failed to register stream {0}", streamIndex);
                return;
            }

            // Ids are never reused, even across reconnects, which keeps old and new mappings
            // apart.
            int mediaStreamId = mediaStreamCounter++;

            mediaStream2MessageStream.Add(mediaStreamId, ms);

            // The last audio and video types and input indexes are remembered so that
            // Transport_Connected can register them again after a reconnect.
            if (mediaType.ContentType == ContentType.Audio)
            {
                inputAudioStreamId = streamIndex;
                audioMediaType = mediaType.Clone();
                streamingAudioStreamId = mediaStreamId;
            }

            else if (mediaType.ContentType == ContentType.Video)
            {
                inputVideoStreamId = streamIndex;                
                videoMediaType = mediaType.Clone();
                streamingVideoStreamId = mediaStreamId;
            }

            input2OutputStreamIndex.Add(streamIndex, mediaStreamId);
        }

        private void raiseStreamingError(string errorDescription, bool isCritical)
        {
            if (Error != null)
            {
                // Raised on a thread-pool task; here every critical error is followed by the state
                // moving to Failed.
                Task.Run(() => Error.Invoke(this, new ErrorEventArgs { ErrorDescription = errorDescription, IsCritical = isCritical }));
            }
        }

        private void invokeUriRotated()
        {
            UriRotated?.Invoke(this, null);
        }
    }
}
