/*
 * Runs a multi-protocol streaming relay: RTMP and RTSP listeners, plus WebRTC signaling and
 * MPEG-DASH endpoints that share one HTTP server, feed publishers and players into a registry
 * keyed by publishing path. Each accepted publisher or manually created source becomes a
 * PublishingPoint, stored in publishingPoints by path and in sources by connection id. Each player
 * becomes a ConnectedClient in sinks. Socket connections are tracked in endPoints by remote
 * endpoint text, and WebRTC/DASH sessions in virtualEndPoints by id. Start must run first because
 * it creates these collections; event handlers and public lookups serialize on the instance
 * monitor and give up once running is false. A background loop rechecks license limits and stops
 * sources that exceed the session duration limit.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.RTMP;
using PRINEVO.RTSP;
using PRINEVO.DASH;
using PRINEVO.MediaFoundation;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using PRINEVO.TS;

namespace PRINEVO.Network
{
  public class StreamingServer
  {
    /// <summary>
    /// Passed to the RTMP globals and the RTSP server and scaled for MediaGlobal; the
    /// per-connection admission check uses NetworkGlobal.ConnectionLimit rather than this value.
    /// </summary>
    private int maxConnectionCount;
    /// <summary>
    /// Read without the lock by handlers spinning for the monitor and by the background loop; Stop
    /// clears it first so both of them bail out.
    /// </summary>
    private volatile bool running = false;
    /// <summary>
    /// Set only in the background loop's finally block; Stop polls it to learn that the loop has
    /// exited.
    /// </summary>
    private volatile bool finished = false;
    private Task processingTask;

    /// <summary>
    /// Created lazily by whichever of WebRTC or DASH starts first, and reused by the other so both
    /// share one listener.
    /// </summary>
    private HttpServer httpServer;
    /// <summary>
    /// Keyed by the remote IPEndPoint's ToString text, holding RTMP/RTSP socket connections and
    /// opened network sources; its count plus virtualEndPoints' count is compared with the
    /// connection limit.
    /// </summary>
    private SortedList<string, ConnectionInfo> endPoints;
    /// <summary>
    /// Keyed by the client's UniqueId text for WebRTC and DASH sessions, which are identified by id
    /// rather than by a socket owned by this class.
    /// </summary>
    private SortedList<string, ConnectionInfo> virtualEndPoints;
    /// <summary>
    /// Recreated by Start with a case-insensitive comparer, so paths differing only in letter case
    /// count as the same stream.
    /// </summary>
    private SortedList<string, PublishingPoint> publishingPoints;
    /// <summary>
    /// Maps a publisher's connection id to its point; onPublisherDisconnected removes the entry
    /// before the point itself is finalized.
    /// </summary>
    private SortedList<Guid, PublishingPoint> sources;
    /// <summary>
    /// Holds players and outbound RTMP re-publishers by connection id, so Client_StateChanged and
    /// onClientDisconnected can find them.
    /// </summary>
    private SortedList<Guid, ConnectedClient> sinks;

    /// <summary>
    /// Occurs when publishing connection is authorized
    /// </summary>
    public event AuthorizeHandler Authorize;
    /// <summary>
    /// Occurs when publisher is connected
    /// </summary>
    public event PublisherConnectedHandler PublisherConnected;
    /// <summary>
    /// Occurs when client is connected
    /// </summary>
    public event ClientConnectedHandler ClientConnected;
    /// <summary>
    /// Occurs when connection is disconnected
    /// </summary>
    public event DisconnectedHandler Disconnected;
    /// <summary>
    /// Occurs on internal error
    /// </summary>
    public event ErrorHandler Error;
    /// <summary>
    /// Occurs when recording to file is stopped
    /// </summary>
    public event RecordingStoppedHandler RecordingStopped;

    /// <summary>
    /// Gets or sets RTMP port
    /// </summary>
    public int RtmpPort { get; set; }

    /// <summary>
    /// Gets or sets RTMPS port
    /// </summary>
    public int RtmpsPort { get; set; }

    /// <summary>
    /// Gets or sets RTSP port
    /// </summary>
    public int RtspPort { get; set; }

    /// <summary>
    /// Gets or sets RTSPS port
    /// </summary>
    public int RtspsPort { get; set; }

    /// <summary>
    /// Gets or sets HTTP port
    /// </summary>
    public int HttpPort { get; set; }

    /// <summary>
    /// Gets or sets HTTPS port
    /// </summary>
    public int HttpsPort { get; set; }

    /// <summary>
    /// Gets or sets WebRTC signals path
    /// </summary>
    public string WebRtcPath { get; set; }

    /// <summary>
    /// Gets or sets MPEG-DASH path
    /// </summary>
    public string MpegDashPath { get; set; }

    /// <summary>
    /// Gets or sets RTMP application name
    /// </summary>
    public string RtmpApplication { get; set; } = "live";

    /// <summary>
    /// Gets or sets ice servers for WebRTC
    /// </summary>
    public string IceServers { get; set; }

    /// <summary>
    /// Gets or sets certificate thumbprint
    /// </summary>
    public string CertificateThumbprint { get; set; }

    /// <summary>
    /// Initializes a new instance of the StreamingServer class
    /// </summary>
    /// <param name="maxConnectionCount">Maximum connections count</param>
    public StreamingServer(int maxConnectionCount = 1000)
    {
      // The license is checked at construction too, so an unlicensed setup throws before any
      // process-wide setting below is touched.
      if (!License.Check("Network", default(License.Functions)))
      {
        throw new UnauthorizedAccessException("Invalid license");
      }

      this.maxConnectionCount = maxConnectionCount;

      // These RtmpGlobal and MediaGlobal members are static, so every StreamingServer instance
      // constructed in the process overwrites the same settings.
      RtmpGlobal.RtmpMaxConnections = maxConnectionCount;
      RtmpGlobal.RtmpDefaultAckWindowSize = 2500000;
      RtmpGlobal.RtmpDefaultOurChunkSize = 1024;
      RtmpGlobal.RtmpSessionInactivityTimeoutMs = 30000;

      // Float division: the default 1000 connections gives 50.0, while 10 gives 0.5 rather than 0.
      MediaGlobal.Initialize(maxConnectionCount / 20.0f);
    }

    /// <summary>
    /// Start the server
    /// </summary>
    public void Start()
    {
      // Start blocks on the monitor instead of using the TryEnter spin, because running is still
      // false here and the spin would give up immediately.
      Monitor.Enter(this);
      try
      {
        // Throws UnauthorizedAccessException on an invalid license before any state is reset or
        // any listener is started; it also sets the connection and duration limits that the
        // handlers read.
        updateLicense();

        // reset internal state
        endPoints = new SortedList<string, ConnectionInfo>();
        virtualEndPoints = new SortedList<string, ConnectionInfo>();
        // The ignore-case comparer makes duplicate checks and client lookups by path
        // case-insensitive.
        publishingPoints = new SortedList<string, PublishingPoint>(StringComparer.InvariantCultureIgnoreCase);
        sources = new SortedList<Guid, PublishingPoint>();
        sinks = new SortedList<Guid, ConnectedClient>();

        // start RTMP server
        if (RtmpPort > 0)
        {
          // The application name is copied into the process-wide RTMP setting before the RTMP
          // server is created and started.
          RtmpGlobal.RtmpApplication = RtmpApplication;
          rtmpServer = new RtmpServer();
          rtmpServer.Connected += Server_Connected;
          rtmpServer.Disconnected += Server_Disconnected;
          rtmpServer.PublisherConnected += Server_PublisherConnected;
          rtmpServer.ClientConnected += Server_ClientConnected;
          // The RTMPS port and certificate thumbprint are handed over together with the plain
          // port; what RtmpServer does with a zero RTMPS port is up to that class.
          rtmpServer.Start(RtmpPort, RtmpsPort, CertificateThumbprint);
        }

        // start RTSP server
        if (RtspPort > 0)
        {
          // RTSP starts only when its plain port is positive; the RTSPS port is simply passed
          // along, as with RTMP.
          rtspServer = new RtspServer(maxConnectionCount);
          rtspServer.Connected += Server_Connected;
          rtspServer.Disconnected += Server_Disconnected;
          rtspServer.PublisherConnected += Server_PublisherConnected;
          rtspServer.ClientConnected += Server_ClientConnected;
          rtspServer.Start(RtspPort, RtspsPort, CertificateThumbprint);
        }

        // start WebRTC signaling server
        if (HttpPort > 0 || HttpsPort > 0)
        {
          // WebRTC needs both an HTTP or HTTPS port and a non-empty path; with only a port
          // configured, no signaling server is created.
          if (!string.IsNullOrEmpty(WebRtcPath))
          {
            // Paired with the MFShutdown call in Stop.
            NativeMethods.MFStartup(0x20070, 0);
            // Reuses an HTTP server left from an earlier setup step so WebRTC and DASH attach to
            // the same listener.
            if (httpServer == null)
            {
              httpServer = new HttpServer(HttpPort, HttpsPort);
              httpServer.Start();
            }
            // The signaling server is later told about each publishing point as it is created or
            // deleted.
            webRtcServer = new WebRtcSignalingServer(httpServer, WebRtcPath, IceServers);
            webRtcServer.Connected += WebRtc_Connected;
            webRtcServer.Disconnected += WebRtc_Disconnected;
            webRtcServer.Start();
          }
        }

        // start MPEG-DASH server
        if (HttpPort > 0 || HttpsPort > 0)
        {
          if (!string.IsNullOrEmpty(MpegDashPath))
          {
            // The same lazy creation as in the WebRTC branch, so when both paths are set the HTTP
            // server is created only once.
            if (httpServer == null)
            {
              httpServer = new HttpServer(HttpPort, HttpsPort);
              httpServer.Start();
            }
            // Authorize, CreateSink and Disconnected from DASH are all routed into this class's
            // registry handlers.
            dashServer = new DashServer(httpServer, MpegDashPath);
            dashServer.Authorize += DashServer_Authorize;
            dashServer.CreateSink += DashServer_CreateSink;
            dashServer.Disconnected += DashServer_Disconnected;
            dashServer.Start();
          }
        }

        // running is set before the task starts so the loop does not exit on its first check;
        // finished is reset so Stop waits for this new loop rather than a previous one.
        running = true;
        finished = false;
        // The loop runs on a thread-pool task and is awaited only through the finished flag.
        processingTask = Task.Run(() =>
        {
          processingThread();
        });
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Stop the server
    /// </summary>
    public void Stop()
    {
      Monitor.Enter(this);
      try
      {
        // Clearing running first ends the loop and makes handlers that are waiting for the monitor
        // return instead of blocking until Stop releases it.
        running = false;

        if (processingTask != null)
        {
          // Polls every millisecond while holding the monitor; the loop observes running as false
          // within about 100 ms, because it sleeps that long between passes.
          while (!finished)
          {
            Task.Delay(1).Wait();
          }
          processingTask = null;
        }

        // close all input streams
        while (publishingPoints.Count > 0)
        {
          // Always takes index 0 because a forced disconnect reaches finalizePublishingPoint,
          // which removes the entry and shrinks the list on each pass.
          onPublisherDisconnected(publishingPoints.Values[0], true);
        }

        // stop RTMP server
        if (rtmpServer != null)
        {
          // Protocol servers are stopped only after every publishing point has been finalized, so
          // Disconnected events for publishers are raised while the servers still exist.
          rtmpServer.Stop();
          rtmpServer = null;
        }

        // stop RTSP server
        if (rtspServer != null)
        {
          rtspServer.Stop();
          rtspServer = null;
        }

        // stop WebRTC server
        if (webRtcServer != null)
        {
          webRtcServer.Stop();
          webRtcServer = null;
        }
        // Called whether or not the WebRTC branch ran MFStartup in Start.
        NativeMethods.MFShutdown();

        // stop HTTP server
        if (httpServer != null)
        {
          httpServer.Stop();
          httpServer = null;
        }

        // The collections are dropped here and recreated by the next Start.
        endPoints = null;
        virtualEndPoints = null;
        publishingPoints = null;
        sources = null;
        sinks = null;
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Gets publishing point associated with specified source connection identifier
    /// </summary>
    /// <param name="connectionId">Source connection identifier</param>
    /// <returns>Publishing point or null if not found</returns>
    public PublishingPoint GetPublishingPoint(Guid connectionId)
    {
      // Spins with TryEnter every 10 ms instead of blocking, and returns null as soon as the
      // server is not running, including before Start.
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return null;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // The lookup key is the source connection id returned by CreatePublishingPoint or passed
        // to PublisherConnected.
        if (sources.ContainsKey(connectionId))
        {
          return sources[connectionId];
        }
        return null;
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Gets connected client associated with specified client connection identifier
    /// </summary>
    /// <param name="connectionId">Client connection identifier</param>
    /// <returns>Connected client or null if not found</returns>
    public ConnectedClient GetConnectedClient(Guid connectionId)
    {
      // Uses the same spin-and-give-up locking as the other lookups; a null result can mean either
      // an unknown id or a server that has stopped.
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return null;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Only clients registered in sinks are found; FileWriter recordings are never added there.
        if (sinks.ContainsKey(connectionId))
        {
          return sinks[connectionId];
        }
        return null;
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Creates publishing point with specified path and source URI
    /// </summary>
    /// <param name="publishingPath">Publishing point path</param>
    /// <param name="sourceUri">Source URI, currently supporting "udp://server:port/" for MPEG-TS over UDP, "rtmp://" and "rtmps://" for RTMP and RTMPS, "rtp://", "rtsp://", and "rtsps://" for RTP and RTSP and RTSPS</param>
    /// <returns>Source connection identifier</returns>
    /// <exception cref="System.Exception">Stream already published</exception>
    /// <exception cref="System.ArgumentException">Unsupported protocol</exception>
    public Guid CreatePublishingPoint(string publishingPath, string sourceUri)
    {
      // Returns Guid.Empty instead of throwing when the server is not running, so callers must
      // check for it.
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return Guid.Empty;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // The duplicate check uses the case-insensitive comparer and throws a plain Exception
        // before any object is built.
        if (publishingPoints.ContainsKey(publishingPath))
        {
          throw new Exception(string.Format("Stream {0} already published", publishingPath));
        }

        INetworkSource source = null;
        // new Uri throws on malformed or relative strings, again before any state changes.
        Uri uri = new Uri(sourceUri);
        // The scheme picks the source class: udp gives TsSource, rtmp and rtmps give
        // RtmpClientSource, and rtp, rtsp and rtsps give RtspClientSource; anything else throws
        // ArgumentException.
        switch (uri.Scheme.ToLower())
        {
          case "udp":
            source = new TsSource();
            break;
          case "rtmp":
          case "rtmps":
            source = new RtmpClientSource();
            break;
          case "rtp":
          case "rtsp":
          case "rtsps":
            source = new RtspClientSource();
            break;
          default:
            throw new ArgumentException("Unsupported protocol");
        }

        source.Uri = sourceUri;
        source.PublishingPoint = publishingPath;
        // State changes drive the rest of the setup: on Open, Publisher_StateChanged records the
        // endpoint, raises PublisherConnected and starts the source.
        source.StateChanged += Publisher_StateChanged;
        source.Error += EndPoint_Error;

        // Manual sources are marked valid at once and never raise Authorize; EndPoint stays unset
        // until the source reports Open.
        ConnectionInfo connectionInfo = new ConnectionInfo()
        {
          ConnectionId = source.UniqueId,
          ConnectionType = ConnectionType.Publisher,
          InboundUri = sourceUri,
          IsValid = true,
        };

        PublishingPoint publishingPoint = new PublishingPoint(publishingPath, source, connectionInfo);
        publishingPoint.ManualClientAdded += PublishingPoint_ManualClientAdded;
        publishingPoint.Finalized += PublishingPoint_Finalized;

        // Both maps are filled before Open is called, so the state-change handler can find the
        // point through sources.
        publishingPoints.Add(publishingPath, publishingPoint);
        sources.Add(source.UniqueId, publishingPoint);

        // Other front ends learn about the new path so they can serve it to WebRTC and DASH
        // viewers.
        if (webRtcServer != null)
        {
          webRtcServer.NotifyPublishingPointCreated(source.PublishingPoint, publishingPoint);
        }

        if (dashServer != null)
        {
          dashServer.NotifyPublishingPointCreated(source.PublishingPoint);
        }

        Log.DebugFormat("Created manual publishing point {0} id {1} uri {2}", source.PublishingPoint, source.UniqueId, source.Uri);

        // start opening source
        source.Open();
        // The returned id is the key in sources; opening continues asynchronously through the
        // StateChanged events, and the call itself then calls source.Open.
        return source.UniqueId;
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Creates publishing point with specified path and source
    /// </summary>
    /// <param name="publishingPath">Publishing point path</param>
    /// <param name="source">Source</param>
    /// <returns>Source connection identifier</returns>
    /// <exception cref="System.Exception">Unexpected source state</exception>
    /// <exception cref="System.Exception">Stream already published</exception>
    public Guid CreatePublishingPoint(string publishingPath, IMediaSource source)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return Guid.Empty;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Relies on MediaState ordering: Closing and every later state are rejected, so a closed
        // source cannot be registered.
        if (source.State >= MediaState.Closing)
        {
          throw new Exception("Unexpected source state");
        }

        if (publishingPoints.ContainsKey(publishingPath))
        {
          throw new Exception(string.Format("Stream {0} already published", publishingPath));
        }

        // Subscribed before registration and before any state replay below, so no notification
        // from the source is missed.
        source.StateChanged += Publisher_StateChanged;
        source.Error += EndPoint_Error;

        // InboundUri comes from the source itself, since there is no source URI string to copy for
        // this overload.
        ConnectionInfo connectionInfo = new ConnectionInfo()
        {
          ConnectionId = source.UniqueId,
          ConnectionType = ConnectionType.Publisher,
          InboundUri = source.Uri,
          IsValid = true,
        };

        PublishingPoint publishingPoint = new PublishingPoint(publishingPath, source, connectionInfo);
        publishingPoint.ManualClientAdded += PublishingPoint_ManualClientAdded;
        publishingPoint.Finalized += PublishingPoint_Finalized;

        // Duplicate-path and already-closed checks have passed, so adding here does not collide on
        // the path key.
        publishingPoints.Add(publishingPath, publishingPoint);
        sources.Add(source.UniqueId, publishingPoint);

        if (webRtcServer != null)
        {
          webRtcServer.NotifyPublishingPointCreated(publishingPath, publishingPoint);
        }

        if (dashServer != null)
        {
          dashServer.NotifyPublishingPointCreated(publishingPath);
        }

        Log.DebugFormat("Created manual publishing point {0} id {1} uri {2}", publishingPath, source.UniqueId, source.Uri);

        // A source can arrive in any state below Closing: an Idle source is opened, while an open
        // or started one gets its missed notifications replayed.
        if (source.State == MediaState.Idle)
        {
          source.Open();
        }
        else if (source.State >= MediaState.Started)
        {
          // Replayed synchronously while this thread holds the monitor; Monitor is reentrant, so
          // the handler's TryEnter succeeds. Replaying Open also calls Start on the source.
          Publisher_StateChanged(source, MediaState.Open);
          Publisher_StateChanged(source, MediaState.Started);
        }
        else if (source.State >= MediaState.Open)
        {
          // An open but not yet started source replays only Open, whose handler then calls Start.
          Publisher_StateChanged(source, MediaState.Open);
        }
        return source.UniqueId;
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Each of these stays null when its port or path is not configured, and handlers check for
    /// null before notifying it.
    /// </summary>
    private RtmpServer rtmpServer;
    private RtspServer rtspServer;
    private WebRtcSignalingServer webRtcServer;
    private DashServer dashServer;

    // open RTMP/RTSP connection
    private void Server_Connected(object sender, IPEndPoint e)
    {
      // If the server stops while this handler waits for the monitor, the connection event is
      // dropped.
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Every new socket gets a fresh id; its type stays Undetermined until a publish or play
        // request arrives.
        ConnectionInfo connectionInfo = new ConnectionInfo()
        {
          ConnectionId = Guid.NewGuid(),
          ConnectionType = ConnectionType.Undetermined,
          EndPoint = e,
        };

        Log.DebugFormat("New connection from {0}", e);

        // SortedList.Add throws if the same endpoint text is already tracked.
        endPoints.Add(e.ToString(), connectionInfo);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // close RTMP/RTSP connection
    private void Server_Disconnected(object sender, IPEndPoint e, SocketError socketError)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Endpoints that were never tracked, or were already cleaned up, are ignored without
        // raising Disconnected.
        if (endPoints.ContainsKey(e.ToString()))
        {
          Log.DebugFormat("Cleaning up connection {0}", e);
          ConnectionInfo connectionInfo = endPoints[e.ToString()];

          // A connection that became a publisher is torn down without force, so the point can
          // finish its clients before it is finalized.
          if (sources.ContainsKey(connectionInfo.ConnectionId))
          {
            onPublisherDisconnected(sources[connectionInfo.ConnectionId], false);
          }
          else if (sinks.ContainsKey(connectionInfo.ConnectionId))
          {
            // A player connection is removed through the sink's own cleanup path.
            ConnectedClient connectedClient = sinks[connectionInfo.ConnectionId];
            onClientDisconnected(connectedClient.Sink as INetworkSink);
          }
          else
          {
            // A connection that never became a publisher or player is removed here, and
            // Disconnected is raised directly.
            Log.DebugFormat("Removing unattended connection {0}", e);
            endPoints.Remove(e.ToString());

            // Connections rejected by Authorize (IsValid false) report ConnectionError; otherwise
            // the raw socket error is cast to ExtendedSocketError.
            ExtendedSocketError extendedSocketError = connectionInfo.IsValid ? (ExtendedSocketError)socketError : ExtendedSocketError.ConnectionError;
            Disconnected?.Invoke(connectionInfo.ConnectionId, extendedSocketError);
          }
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // publish request from RTMP/RTSP
    private void Server_PublisherConnected(object sender, INetworkSource publisher)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        ConnectionInfo connectionInfo = null;
        // A publish for an endpoint that Server_Connected never registered gets a new entry, so
        // the rest of the method can proceed.
        if (!endPoints.ContainsKey(publisher.EndPoint.ToString()))
        {
          Log.WarnFormat("End point {0} not found", publisher.EndPoint);
          connectionInfo = new ConnectionInfo()
          {
            ConnectionId = Guid.NewGuid(),
            ConnectionType = ConnectionType.Undetermined,
            EndPoint = publisher.EndPoint,
          };
          endPoints.Add(publisher.EndPoint.ToString(), connectionInfo);
        }
        else
        {
          connectionInfo = endPoints[publisher.EndPoint.ToString()];
        }

        // A duplicate path is refused before any id or authorization step, so the connection keeps
        // its Undetermined type.
        if (publishingPoints.ContainsKey(publisher.PublishingPoint))
        {
          Log.ErrorFormat("Stream {0} already published", publisher.PublishingPoint);
          publisher.Accept = false;
          return;
        }

        // The publisher takes the socket connection's id, so sources, endPoints and Disconnected
        // events all share one key.
        publisher.UniqueId = connectionInfo.ConnectionId;
        connectionInfo.ConnectionType = ConnectionType.Publisher;
        connectionInfo.InboundUri = publisher.ReceivedUri;

        // authorization
        Authorize?.Invoke(publisher.UniqueId, connectionInfo);
        publisher.Accept = connectionInfo.IsValid;

        // check license limitations
        if (endPoints.Count + virtualEndPoints.Count > NetworkGlobal.ConnectionLimit)
        {
          publisher.Accept = false;
          Log.ErrorFormat("Publisher {0} rejected: reached connection limit", publisher.EndPoint);
        }

        // Only accepted publishers get event handlers and registry entries; rejected ones are left
        // only in endPoints.
        if (publisher.Accept)
        {
          publisher.StateChanged += Publisher_StateChanged;
          publisher.Error += EndPoint_Error;

          PublishingPoint publishingPoint = new PublishingPoint(publisher.PublishingPoint, publisher, connectionInfo);
          publishingPoint.ManualClientAdded += PublishingPoint_ManualClientAdded;
          publishingPoint.Finalized += PublishingPoint_Finalized;

          publishingPoints.Add(publisher.PublishingPoint, publishingPoint);
          sources.Add(publisher.UniqueId, publishingPoint);

          if (webRtcServer != null)
          {
            webRtcServer.NotifyPublishingPointCreated(publisher.PublishingPoint, publishingPoint);
          }

          if (dashServer != null)
          {
            dashServer.NotifyPublishingPointCreated(publisher.PublishingPoint);
          }

          // Raised on a pool thread so subscribers do not run while this handler holds the
          // monitor.
          Task.Run(() =>
          {
            PublisherConnected?.Invoke(publisher.UniqueId, publishingPoint);
          });
        }

        Log.DebugFormat("Publisher {0} publishing point {1} id {2} {3}", publisher.EndPoint, publisher.PublishingPoint, publisher.UniqueId, publisher.Accept ? "accepted" : "reqjected");
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // play request from RTMP/RTSP
    private void Server_ClientConnected(object sender, INetworkSink client)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        ConnectionInfo connectionInfo = null;
        // As with publishers, a play request from an unregistered endpoint gets a new endpoint
        // entry.
        if (!endPoints.ContainsKey(client.EndPoint.ToString()))
        {
          Log.WarnFormat("End point {0} not found", client.EndPoint);
          connectionInfo = new ConnectionInfo()
          {
            ConnectionId = Guid.NewGuid(),
            ConnectionType = ConnectionType.Undetermined,
            EndPoint = client.EndPoint,
          };
          endPoints.Add(client.EndPoint.ToString(), connectionInfo);
        }
        else
        {
          connectionInfo = endPoints[client.EndPoint.ToString()];
        }

        // The sink takes the socket connection's id, so sinks and endPoints refer to the same
        // connection.
        client.UniqueId = connectionInfo.ConnectionId;

        // isVirtual is false because the connection is an RTMP or RTSP socket already counted in
        // endPoints.
        authorizeClient(client, connectionInfo, false);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // open WebRTC
    private void WebRtc_Connected(object sender, WebRtcClientSink client)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        ConnectionInfo connectionInfo = null;
        // A repeated connect with the same id reuses the existing entry, so the session is counted
        // only once against the limit.
        if (!virtualEndPoints.ContainsKey(client.UniqueId.ToString()))
        {
          connectionInfo = new ConnectionInfo()
          {
            ConnectionId = client.UniqueId,
            ConnectionType = ConnectionType.Client,
            EndPoint = client.EndPoint, // web rtc uses real endpoint
          };
          virtualEndPoints.Add(client.UniqueId.ToString(), connectionInfo);
        }
        else
        {
          connectionInfo = virtualEndPoints[client.UniqueId.ToString()];
        }

        // The virtual entry is created before authorization, so this client already counts itself
        // in the connection-limit check.
        authorizeClient(client, connectionInfo, true);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // close WebRTC
    private void WebRtc_Disconnected(Guid connectionId, ExtendedSocketError socketError)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Only forwards the event; nothing is removed from virtualEndPoints or sinks here.
        Disconnected?.Invoke(connectionId, socketError);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // authorization request from HTTP
    private void DashServer_Authorize(object sender, DashServer.AuthorizeEventArgs e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        ConnectionInfo connectionInfo = null;
        // DASH clients are tracked by id in the same way as WebRTC clients, and keep their
        // received URI.
        if (!virtualEndPoints.ContainsKey(e.Client.UniqueId.ToString()))
        {
          connectionInfo = new ConnectionInfo()
          {
            ConnectionId = e.Client.UniqueId,
            ConnectionType = ConnectionType.Client,
            EndPoint = e.Client.EndPoint, // DASH uses real endpoint
            InboundUri = e.Client.ReceivedUri,
          };
          virtualEndPoints.Add(e.Client.UniqueId.ToString(), connectionInfo);
        }
        else
        {
          connectionInfo = virtualEndPoints[e.Client.UniqueId.ToString()];
        }
        // Passes isVirtual as true, like WebRTC.
        authorizeClient(e.Client, connectionInfo, true);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // create sink request from HTTP
    private void DashServer_CreateSink(object sender, DashServer.CreateSinkEventArgs e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // This server-side sink skips Authorize, the connection limit and ClientConnected; it is
        // only attached once the path exists and its source has started.
        if (!publishingPoints.ContainsKey(e.Sink.PublishingPoint))
        {
          Log.ErrorFormat("Client {0} publishing point {1} not found", e.Sink, e.Sink.PublishingPoint);
          return;
        }
        PublishingPoint publishingPoint = publishingPoints[e.Sink.PublishingPoint];
        if (publishingPoint.Source.State != MediaState.Started)
        {
          Log.ErrorFormat("Client {0} publishing point {1} not started", e.Sink, e.Sink.PublishingPoint);
          return;
        }

        // The fixed InboundUri marks the sink as internal; with no EndPoint set,
        // onClientDisconnected looks it up in virtualEndPoints by id.
        ConnectionInfo connectionInfo = new ConnectionInfo()
        {
          ConnectionId = e.Sink.UniqueId,
          ConnectionType = ConnectionType.Client,
          InboundUri = "dash://server_sink",
        };

        e.Sink.StateChanged += Client_StateChanged;
        e.Sink.Error += EndPoint_Error;

        // Attached as a non-virtual client; the returned ConnectedClient is what sinks stores.
        ConnectedClient client = publishingPoint.AddClient(e.Sink, connectionInfo, false);
        // SortedList.Add throws if a sink with the same id is already registered.
        sinks.Add(e.Sink.UniqueId, client);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Only forwards DASH disconnects; registry cleanup for DASH sinks happens when they report
    /// Closed.
    /// </summary>
    private void DashServer_Disconnected(object sender, DashServer.DisconnectedEventArgs e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        Disconnected?.Invoke(e.ConnectionId, e.SocketError);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // add additional outbound connection to FileWriter or RTMP server
    private void PublishingPoint_ManualClientAdded(PublishingPoint sender, ConnectedClient client)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // FileWriter clients are watched only to raise RecordingStopped and are never put in
        // sinks. RtmpPublisher sinks are registered like players, so their Closed state runs
        // onClientDisconnected. Other client types are ignored.
        switch (client.ClientType)
        {
          case ClientType.FileWriter:
            client.Sink.StateChanged += FileWriter_StateChanged;
            break;
          case ClientType.RtmpPublisher:
            INetworkSink sink = client.Sink as INetworkSink;
            sink.StateChanged += Client_StateChanged;
            sink.Error += EndPoint_Error;
            sinks.Add(sink.UniqueId, client);
            break;
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // finalize publishing point and close input connection from RTMP/RTSP server
    private void PublishingPoint_Finalized(PublishingPoint sender)
    {
      // Finalization is moved to a pool task that takes the monitor itself, so it waits until
      // whatever code raised the event has released the monitor.
      Task.Run(() =>
      {
        while (!Monitor.TryEnter(this))
        {
          if (!running)
          {
            return;
          }
          Task.Delay(10).Wait();
        }
        try
        {
          finalizePublishingPoint(sender);
        }
        finally
        {
          Monitor.Exit(this);
        }
      });
    }

    // source or client error
    private void EndPoint_Error(object sender, ErrorEventArgs e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // A sender that is neither a source nor a sink is reported with Guid.Empty.
        Guid connectionId = Guid.Empty;
        if (sender is IMediaSource)
        {
          connectionId = (sender as IMediaSource).UniqueId;
        }
        else if (sender is IMediaSink)
        {
          connectionId = (sender as IMediaSink).UniqueId;
        }
        // Every error is logged and forwarded; the connection itself is not closed here.
        Log.ErrorFormat("End point {0} error {1}", connectionId, e.ErrorDescription);

        Error?.Invoke(connectionId, e.ErrorDescription);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // source state change
    private void Publisher_StateChanged(object sender, MediaState e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        IMediaSource publisher = sender as IMediaSource;
        PublishingPoint publishingPoint = null;
        // Sources already removed by onPublisherDisconnected only log a warning, so a second
        // Closed for the same source does not disconnect it again.
        if (sources.TryGetValue(publisher.UniqueId, out publishingPoint))
        {
          switch (e)
          {
            case MediaState.Open:
              // A network source learns its remote endpoint only once it is open, so it is
              // registered then and starts counting toward the connection limit.
              if (sender is INetworkSource)
              {
                publishingPoint.ConnectionInfo.EndPoint = (sender as INetworkSource).EndPoint;
                if (!endPoints.ContainsKey(publishingPoint.ConnectionInfo.EndPoint.ToString()))
                {
                  endPoints.Add(publishingPoint.ConnectionInfo.EndPoint.ToString(), publishingPoint.ConnectionInfo);
                }
              }

              // Raised on a pool thread, outside the monitor.
              Task.Run(() =>
              {
                PublisherConnected?.Invoke(publisher.UniqueId, publishingPoint);
              });

              Log.DebugFormat("Opened publishing point {0} id {1} uri {2}", publishingPoint.PublishingPath, publisher.UniqueId, publisher.Uri);

              // Opening leads straight to Start; the later Started notification is what lets
              // players attach, because authorizeClient requires a Started source.
              publisher.Start();
              break;

            case MediaState.Started:
              // Tells the point its source is running.
              publishingPoint.OnStarted();
              Log.DebugFormat("Started publishing point {0} id {1} uri {2}", publishingPoint.PublishingPath, publisher.UniqueId, publisher.Uri);
              break;

            case MediaState.Closed:
              if (sender is INetworkSource)
              {
                // The socket error is saved before disconnecting so the Disconnected event raised
                // by finalizePublishingPoint carries it.
                publishingPoint.ConnectionInfo.SocketError = (sender as INetworkSource).SocketError;
              }
              onPublisherDisconnected(publishingPoint, false);
              break;
          }
        }
        else
        {
          Log.WarnFormat("Publishing point associated with source {0} not found", publisher.UniqueId);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // client state change
    private void Client_StateChanged(object sender, MediaState e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        switch (e)
        {
          case MediaState.Open:
            INetworkSink sink = sender as INetworkSink;
            // OnStarted with the sink id tells the point that this client is ready to receive.
            if (publishingPoints.ContainsKey(sink.PublishingPoint))
            {
              publishingPoints[sink.PublishingPoint].OnStarted(sink.UniqueId);
            }
            if (sinks.ContainsKey(sink.UniqueId))
            {
              ConnectedClient client = sinks[sink.UniqueId];
              // A registered client without connection info gets one built from the sink and
              // marked valid, so ClientConnected subscribers always see one.
              if (client.ConnectionInfo == null)
              {
                client.ConnectionInfo = new ConnectionInfo()
                {
                  ConnectionId = sink.UniqueId,
                  ConnectionType = ConnectionType.Client,
                  InboundUri = sink.ReceivedUri,
                  EndPoint = sink.EndPoint,
                  IsValid = true,
                };
              }
            }
            // Raised later on a pool thread; the sink is looked up again because it may have been
            // removed by then.
            Task.Run(() =>
            {
              if (sinks.ContainsKey(sink.UniqueId))
              {
                ConnectedClient client = sinks[sink.UniqueId];
                ClientConnected?.Invoke(sink.UniqueId, client);
              }
            });
            break;
          // PendingClose is answered by stopping the sink; cleanup waits for its Closed state.
          case MediaState.PendingClose:
            (sender as INetworkSink).Stop();
            break;
          case MediaState.Closed:
            // Closed removes the sink from the maps and from its publishing point, then raises
            // Disconnected.
            onClientDisconnected(sender as INetworkSink);
            break;
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    // file recording state change
    private void FileWriter_StateChanged(object sender, MediaState e)
    {
      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          return;
        }
        Task.Delay(10).Wait();
      }
      try
      {
        // Closing and every later state count as stopped, so RecordingStopped fires for each such
        // change raised, for example once for Closing and once for Closed.
        if (e >= MediaState.Closing)
        {
          IMediaSink sink = sender as IMediaSink;
          RecordingStopped?.Invoke(sink.UniqueId);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Each 100 ms pass rechecks the license every 60 seconds and session durations every 10
    /// seconds, until running is cleared or an exception escapes.
    /// </summary>
    private void processingThread()
    {
      Log.DebugFormat("Streaming server thread started");

      // The license timer starts at now because Start has just checked it; checkTimeStamp starts
      // at MinValue so the session check runs on the first pass.
      DateTime licenseCheckTimeStamp = DateTime.Now;
      double licenseCheckIntervalSec = 60.0;
      DateTime checkTimeStamp = DateTime.MinValue;
      double checkIntervalSec = 10.0;

      try
      {
        while (running)
        {
          DateTime nowTimeStamp = DateTime.Now;

          if ((nowTimeStamp - licenseCheckTimeStamp).TotalSeconds >= licenseCheckIntervalSec)
          {
            updateLicense();
            licenseCheckTimeStamp = nowTimeStamp;
          }

          // The session check needs the monitor because it walks publishingPoints, which the
          // handlers change.
          if ((nowTimeStamp - checkTimeStamp).TotalSeconds >= checkIntervalSec)
          {
            while (!Monitor.TryEnter(this))
            {
              if (!running)
              {
                break;
              }
              Task.Delay(10).Wait();
            }
            try
            {
              try
              {
                foreach (var publisher in publishingPoints)
                {
                  // With the unlicensed 120-second limit, a point created at time 0 is stopped at
                  // the first check at or after 120 s, so within about 130 s.
                  if ((nowTimeStamp - publisher.Value.Created).TotalSeconds >= NetworkGlobal.SessionDurationLimitSec)
                  {
                    // Sources are only stopped here; the maps are changed through their
                    // state-change handling.
                    publisher.Value.Source.Stop();
                  }
                }
              }
              catch (Exception e)
              {
                // An error while walking the points is logged, and the loop continues.
                Log.ErrorFormat("Unexpected processing exception: {0}\n{1}", e.Message, e.StackTrace);
              }
            }
            finally
            {
              Monitor.Exit(this);
            }
            checkTimeStamp = nowTimeStamp;
          }

          Task.Delay(100).Wait();
        }
      }
      catch (Exception e)
      {
        // Any escaping exception, such as updateLicense throwing on revocation, ends the loop.
        Log.ErrorFormat("Unexpected thread exception: {0}\n{1}", e.Message, e.StackTrace);
        // Stop runs on another task because it waits for finished, which this thread sets only in
        // its finally block; calling it inline would block forever.
        Task.Run(() => { Stop(); });
      }
      finally
      {
        finished = true;
        Log.DebugFormat("Streaming server thread finished");
      }
    }

    // update license
    private void updateLicense()
    {
      // On revocation, both limits drop to zero before throwing, so new publishers and clients are
      // refused even though the exception ends the loop.
      if (!License.Check("Network", default(License.Functions)))
      {
        NetworkGlobal.ConnectionLimit = 0;
        NetworkGlobal.SessionDurationLimitSec = 0;

        throw new UnauthorizedAccessException("License revoked");
      }

      // Tiers: base 10, extended 100, unlimited int.MaxValue; the later check wins, so the
      // unlimited tier overrides the extended one.
      int connectionLimit = 10;
      if (License.Check("Network", License.Functions.ExtendedConnectionLimit))
      {
        connectionLimit = 100;
      }
      if (License.Check("Network", License.Functions.UnlimitedConnections))
      {
        connectionLimit = int.MaxValue;
      }

      // The shared limit is written and logged only when it changes, so the 60-second recheck
      // stays quiet.
      if (connectionLimit != NetworkGlobal.ConnectionLimit)
      {
        NetworkGlobal.ConnectionLimit = connectionLimit;
        Log.DebugFormat("Connection limit updated to {0}", NetworkGlobal.ConnectionLimit);
      }

      // Sessions are capped at 120 seconds unless the unlimited-duration function is licensed.
      int sessionDurationLimitSec = 120;
      if (License.Check("Network", License.Functions.UnlimitedSessionDuration))
      {
        sessionDurationLimitSec = int.MaxValue;
      }

      if (sessionDurationLimitSec != NetworkGlobal.SessionDurationLimitSec)
      {
        NetworkGlobal.SessionDurationLimitSec = sessionDurationLimitSec;
        Log.DebugFormat("Session duration limit updated to {0}", NetworkGlobal.SessionDurationLimitSec);
      }
    }

    /// <summary>
    /// Shared by RTMP/RTSP players (isVirtual false) and WebRTC/DASH clients (true); must be called
    /// with the monitor held.
    /// </summary>
    private void authorizeClient(INetworkSink client, ConnectionInfo connectionInfo, bool isVirtual)
    {
      // A missing or not-yet-started point returns early, leaving client.Accept unchanged.
      if (!publishingPoints.ContainsKey(client.PublishingPoint))
      {
        Log.ErrorFormat("Client {0} publishing point {1} not found", client.EndPoint, client.PublishingPoint);
        return;
      }
      // only open publishing points with associated clients
      PublishingPoint publishingPoint = publishingPoints[client.PublishingPoint];
      if (publishingPoint.Source.State != MediaState.Started)
      {
        Log.ErrorFormat("Client {0} publishing point {1} not started", client.EndPoint, client.PublishingPoint);
        return;
      }

      // The connection becomes a Client and gets its URI before Authorize runs, so subscribers can
      // decide from them.
      connectionInfo.ConnectionType = ConnectionType.Client;
      connectionInfo.InboundUri = client.ReceivedUri;

      Authorize?.Invoke(client.UniqueId, connectionInfo);
      // A subscriber can reject the client by clearing IsValid.
      client.Accept = connectionInfo.IsValid;

      if (client.Accept)
      {
        // avoid adding more clients than necessary
        if (!sinks.ContainsKey(client.UniqueId))
        {
          // Uses the same inclusive count as for publishers: the client's own entry is already in
          // one of the two maps.
          if (endPoints.Count + virtualEndPoints.Count > NetworkGlobal.ConnectionLimit)
          {
            client.Accept = false;
            Log.ErrorFormat("Client {0} rejected: reached connection limit", client.EndPoint);
          }

          if (client.Accept)
          {
            client.StateChanged += Client_StateChanged;
            client.Error += EndPoint_Error;

            // AddClient with isVirtual attaches the sink to the point; the returned
            // ConnectedClient is stored in sinks.
            ConnectedClient sink = publishingPoint.AddClient(client, connectionInfo, isVirtual);

            sinks.Add(client.UniqueId, sink);

            // Raised on a pool thread, outside the monitor.
            Task.Run(() =>
            {
              ClientConnected?.Invoke(client.UniqueId, sink);
            });
          }
        }
      }

      Log.DebugFormat("Client {0} publishing point {1} id {2} {3}", client.EndPoint, client.PublishingPoint, client.UniqueId, client.Accept ? "accepted" : "reqjected");
    }

    /// <summary>
    /// force true (from Stop) finalizes at once; false lets the point finish its clients and raise
    /// Finalized, which returns here through PublishingPoint_Finalized.
    /// </summary>
    private void onPublisherDisconnected(PublishingPoint publishingPoint, bool force)
    {
      Log.DebugFormat("Publisher {0} disconnected", publishingPoint.ConnectionInfo.EndPoint);

      // EndPoint is cleared after removal, so a repeated call for the same point skips this block.
      if (publishingPoint.ConnectionInfo.EndPoint != null)
      {
        if (endPoints.ContainsKey(publishingPoint.ConnectionInfo.EndPoint.ToString()))
        {
          endPoints.Remove(publishingPoint.ConnectionInfo.EndPoint.ToString());
        }
        else
        {
          // if source closed connection without error it will call onPublisherDisconnected twice, once when connection is closed and again when source is stopped
          Log.WarnFormat("End point {0} not found", publishingPoint.ConnectionInfo.EndPoint);
        }
        publishingPoint.ConnectionInfo.EndPoint = null;
      }

      // Removing the source id makes later state changes for this source only log a warning.
      if (sources.ContainsKey(publishingPoint.Source.UniqueId))
      {
        sources.Remove(publishingPoint.Source.UniqueId);
      }
      else
      {
        Log.WarnFormat("Source {0} not found", publishingPoint.Source.UniqueId);
      }

      if (force)
      {
        finalizePublishingPoint(publishingPoint);
      }
      else
      {
        // force to complete all clients and call Finalize event
        publishingPoint.OnSourceDisconnected();
      }
    }

    /// <summary>
    /// Frees the path for republishing, notifies WebRTC and DASH, disposes the point and then
    /// raises Disconnected for the source.
    /// </summary>
    private void finalizePublishingPoint(PublishingPoint publishingPoint)
    {
      string publishingPath = publishingPoint.PublishingPath;
      Log.DebugFormat("Finalizing publishing point {0}", publishingPath);

      if (publishingPoints.ContainsKey(publishingPoint.PublishingPath))
      {
        publishingPoints.Remove(publishingPoint.PublishingPath);
      }
      else
      {
        Log.WarnFormat("Publishing point {0} not found", publishingPoint.PublishingPath);
      }

      if (webRtcServer != null)
      {
        webRtcServer.NotifyPublishingPointDeleted(publishingPoint.PublishingPath);
      }

      if (dashServer != null)
      {
        dashServer.NotifyPublishingPointDeleted(publishingPoint.PublishingPath);
      }

      // The id and socket error are read before Dispose, so Disconnected still has them
      // afterwards.
      Guid sourceId = publishingPoint.Source.UniqueId;
      ExtendedSocketError socketError = publishingPoint.ConnectionInfo.SocketError;

      publishingPoint.Dispose();

      Log.DebugFormat("Disposed publishing point {0}", publishingPath);

      Disconnected?.Invoke(sourceId, socketError);
    }

    /// <summary>
    /// Cleanup order: endpoint maps, then sinks, then the point's client list, then Disconnected
    /// with the sink's socket error.
    /// </summary>
    private void onClientDisconnected(INetworkSink client)
    {
      Log.DebugFormat("Client {0} disconnected", client.EndPoint);

      // RTMP/RTSP clients are found by endpoint text; WebRTC and DASH clients also carry real
      // endpoints but are keyed by id, so the id lookup is the fallback.
      if (client.EndPoint != null)
      {
        if (endPoints.ContainsKey(client.EndPoint.ToString()))
        {
          endPoints.Remove(client.EndPoint.ToString());
        }
        else if (virtualEndPoints.ContainsKey(client.UniqueId.ToString()))
        {
          virtualEndPoints.Remove(client.UniqueId.ToString());
        }
        else
        {
          Log.WarnFormat("End point {0} not found", client.EndPoint);
        }
      }
      else if (virtualEndPoints.ContainsKey(client.UniqueId.ToString()))
      {
        // Clients without an endpoint, such as DASH server-side sinks, are removed by id.
        virtualEndPoints.Remove(client.UniqueId.ToString());
      }

      if (sinks.ContainsKey(client.UniqueId))
      {
        sinks.Remove(client.UniqueId);
      }
      else
      {
        Log.WarnFormat("Sink {0} not found", client.UniqueId);
      }

      if (publishingPoints.ContainsKey(client.PublishingPoint))
      {
        PublishingPoint publishingPoint = publishingPoints[client.PublishingPoint];
        // The point may already have been finalized, in which case only an error is logged.
        publishingPoint.RemoveClient(client.UniqueId);
      }
      else
      {
        Log.ErrorFormat("Stream {0} is not published", client.PublishingPoint);
      }

      Disconnected?.Invoke(client.UniqueId, client.SocketError);
    }

    /// <summary>
    /// Handlers receive the live ConnectionInfo and reject the connection by setting IsValid to
    /// false.
    /// </summary>
    public delegate void AuthorizeHandler(Guid connectionId, ConnectionInfo connectionInfo);

    public delegate void PublisherConnectedHandler(Guid connectionId, PublishingPoint publishingPoint);

    public delegate void ClientConnectedHandler(Guid connectionId, ConnectedClient client);

    /// <summary>
    /// Raised for publishers, players, unattended sockets and WebRTC/DASH sessions, with the saved
    /// or mapped socket error.
    /// </summary>
    public delegate void DisconnectedHandler(Guid connectionId, ExtendedSocketError socketError);

    public delegate void ErrorHandler(Guid connectionId, string errorDescription);

    public delegate void RecordingStoppedHandler(Guid recordingId);
  }
}
