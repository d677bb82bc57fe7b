using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PRINEVO.Common;
using PRINEVO.Crypto;
using PRINEVO.Media;
using PRINEVO.Network;
using PRINEVO.Platform;
using PRINEVO.Transport;

namespace PRINEVO.RTMP
{
  /// <summary>
  /// Supports pulling media data from remote RTMP server.
  /// </summary>
  public class RtmpClientSource : PRINEVO.Network.INetworkSource
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RtmpClientSource"/> class.
    /// </summary>
    public RtmpClientSource()
    {
      // The license is checked before any field is used. Without it, construction throws
      // UnauthorizedAccessException.
      if (!License.Check("RTMP", License.Functions.Client)) throw new UnauthorizedAccessException("Invalid license");
    }

    /// <summary>
    /// Releases all resources used by this <see cref="RtmpClientSource"/> object. Used for non-client pull sinks only.
    /// </summary>
    public void Dispose()
    {
      // Release calls Dispose while already holding this lock. Monitor is reentrant, so this does
      // not block.
      Monitor.Enter(this);
      try
      {
        if (!this.disposed)
        {
          // Disposing is refused while references remain. Release only gets here after the count
          // reaches zero.
          if (this.refCount > 0) throw new InvalidOperationException("Object can't be disposed if reference count is not zero");
          this.Stop();
          this.disposed = true;
          Log.DebugFormat(this.UniqueId, "Disposed");
        }
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Gets or sets a value indicating whether incoming transport connection is accepted or not.
    /// </summary>
    public bool Accept { get; set; } = true;

    /// <summary>
    /// Gets or sets the unique id of the object.
    /// </summary>
    public Guid UniqueId { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets publishing point (stream name) for RTMP server client. The value is ignored for other types of sinks.
    /// </summary>
    public string PublishingPoint { get; set; }

    /// <summary>
    /// Gets undecoded (original) URI received by the server.
    /// </summary>
    public string ReceivedUri { get; set; }

    /// <summary>
    /// Gets remote endpoint for incoming transport connection.
    /// </summary>
    public IPEndPoint EndPoint { get; private set; }

    /// <summary>
    /// Gets socket error for incoming transport connection.
    /// </summary>
    public ExtendedSocketError SocketError { get; private set; }

    /// <summary>
    /// Gets the number of media streams.
    /// </summary>
    public int StreamCount { get { return this.streams.Count; } }

    /// <summary>
    /// Gets or sets a media sink state.
    /// </summary>
    public MediaState State
    {
      get { return this.state; }
      private set
      {
        if (this.state != value)
        {
          this.state = value;
          // Handlers run on a pool task, so they never execute under the caller's lock, and
          // notifications may arrive out of order. The lambda captures value, so each handler sees
          // the state set by this change.
          if (this.StateChanged != null) Task.Run(() => StateChanged?.Invoke(this, value));
        }
      }
    }

    /// <summary>
    /// Gets a value indicating whether source is a network source.
    /// </summary>
    public bool IsNetworkSource { get { return true; } }

    /// <summary>
    /// Gets or sets an URI of a media source or a media sink. Whether set to the source it will be used to pull media stream from. Not supported for sinks.
    /// </summary>
    public string Uri
    {
      get { return this.serverUri.OriginalUri; }
      set
      {
        Monitor.Enter(this);
        try
        {
          // The URI can only change while the source is Closed. Once Open has run, it is fixed.
          if (this.State != MediaState.Closed) throw new Exception("Value can't be changed after the streaming started");
          this.serverUri = new RtmpUri(value);
          // ReceivedUri holds the SafeUri form, while the Uri getter returns OriginalUri.
          this.ReceivedUri = this.serverUri.SafeUri;
        }
        finally { Monitor.Exit(this); }
      }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is disposed.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
    /// </value>
    public bool IsDisposed { get { return this.disposed; } }

    /// <summary>
    /// Gets reference count.
    /// </summary>
    public int RefCount { get { return this.refCount; } }

    /// <summary>
    /// Increments reference count.
    /// </summary>
    public void AddRef()
    {
      Monitor.Enter(this);
      ++this.refCount;
      Monitor.Exit(this);
    }

    /// <summary>
    /// Decrements reference count and when it falls to zero object is disposed.
    /// </summary>
    public void Release()
    {
      Monitor.Enter(this);
      try
      {
        if (--this.refCount == 0) Dispose();
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Opens media source.
    /// </summary>
    public void Open()
    {
      Monitor.Enter(this);
      try
      {
        // Open is a no-op unless the state is Closed, so a repeated call returns without doing
        // anything.
        if (this.State != MediaState.Closed) return;
        if (this.serverUri == null) throw new ArgumentException("URI is not set");

        // The socket transport is limited to one connection and uses
        // RtmpGlobal.TransportBufferSize for both directions.
        if (this.serverUri.UseHttpTunnel)
          this.transport = new HttpTunnelTransport(this.UniqueId, this.serverUri.HttpUri);
        else
          this.transport = new SocketTransport() { MaxConnections = 1, ReceiveContextPoolSize = 10, SendContextPoolSize = 200, ReceiveBufferSize = RtmpGlobal.TransportBufferSize, SendBufferSize = RtmpGlobal.TransportBufferSize };

        // Handlers are attached before Start and Connect, so the connected event cannot be missed.
        this.transport.Connected += this.Transport_Connected;
        this.transport.Disconnected += this.Transport_Disconnected;
        this.transport.Received += this.Transport_Received;

        Log.DebugFormat(this.UniqueId, "Opening source {0}...", this.serverUri);
        this.State = MediaState.Opening;
        // A key in the URI enables encryption. Otherwise a null encrypter is passed to the
        // session.
        if (this.serverUri.ParEncryptionKey != null) this.encrypter = new Encrypter(EncryptionType.Rijndael, this.serverUri.ParEncryptionKey);
        this.transport.Start();
        // The TLS certificate name is checked against the URI host name, not the resolved end
        // point.
        ConnectionParameters parameters = new ConnectionParameters() { Protocol = System.Net.Sockets.ProtocolType.Tcp, RemoteEndPoint = this.serverUri.EndPoint, UseTls = this.serverUri.UseTls, CertificateServerName = this.serverUri.HostName };
        this.transport.Connect(parameters);
        // The task is long-running because it polls the session every millisecond until failure,
        // Closing or Stop.
        this.controlThread = Task.Factory.StartNew(() => ControlThread(), TaskCreationOptions.LongRunning);
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Starts media source and starts reading samples.
    /// </summary>
    public void Start()
    {
      Task.Run(() =>
      {
        Monitor.Enter(this);
        try
        {
          // Start returns immediately. Its failures reach the caller only through the Error event
          // and the Failed state.
          if (this.State >= MediaState.Playing) return;
          Log.DebugFormat(this.UniqueId, "Starting streaming...");
          // Starting needs the session created on connect and at least one reported stream.
          if (this.session == null) throw new Exception("Session not ready");
          if (this.streams.Count == 0) throw new ArgumentException("No media data found");
          this.State = MediaState.Playing;

          Log.DebugFormat(this.UniqueId, "Streaming started");
        }
        catch (Exception ex)
        {
          // The error is raised on another task, so handlers do not run under this lock.
          Task.Run(() => Error?.Invoke(this, new ErrorEventArgs() { ErrorDescription = ex.Message, IsCritical = true }));
          this.State = MediaState.Failed;
        }
        finally { Monitor.Exit(this); }
      });
    }

    /// <summary>
    /// Stops media source and frees all resources. Invalidates media source object.
    /// </summary>
    public void Stop()
    {
      Monitor.Enter(this);
      try
      {
        // While more than one reference is held, Stop does nothing. The last holder performs the
        // shutdown.
        if (this.refCount > 1) return;
        Log.DebugFormat(this.UniqueId, "Stopping streaming...");
        // This flag must be set before waiting. The control loop and transport handlers retry the
        // lock in 10 ms steps and quit once they see it; otherwise waiting on the control task
        // while holding the lock could block forever.
        this.stoppingStreaming = true;

        if (this.controlThread != null)
        {
          this.controlThread.Wait();
          this.controlThread = null;
        }

        // The connection is closed first, then the session is disposed, then the transport is
        // stopped.
        if (this.transport != null && this.connectionEndPoint != null)
          this.transport.Disconnect(this.connectionEndPoint);

        if (this.session != null)
        {
          // A failing session dispose is ignored, so the transport is still stopped.
          try { this.session.Dispose(); }
          catch { }
          this.session = null;
        }

        if (this.transport != null)
          this.transport.Stop();

        // A socket error recorded earlier is kept. Only Success is replaced, so a local stop reads
        // as SocketShutDown.
        if (this.SocketError == ExtendedSocketError.Success)
          this.SocketError = ExtendedSocketError.SocketShutDown;

        this.transport = null;
        // Stop ends in Failed, not Closed. Open and the Uri setter both require Closed, so a
        // stopped source is not reopened.
        this.State = MediaState.Failed;
        Log.DebugFormat(this.UniqueId, "Streaming stopped");
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Gets media stream description.
    /// </summary>
    /// <param name="streamIndex">Index of media stream</param>
    /// <returns>Media stream description or null for invalid streamIndex</returns>
    public MediaType GetMediaType(int streamIndex)
    {
      if (streamIndex >= this.streams.Count) return null;
      // A clone is returned, so callers cannot alter the stored description.
      return this.streams[streamIndex].Clone();
    }

    /// <summary>
    /// Gets a value indicating which media streams are or are not (well) demultiplexed.
    /// If set to true for a stream it does not need to be pulled.
    /// </summary>
    /// <param name="values">Dictionary with values for media streams</param>
    public void Discard(Dictionary<int, bool> values)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Sets how the media source should provide given media stream.
    /// Allows media source to perform internal transcoding.
    /// Must be called AFTER the media source is opened.
    /// </summary>
    /// <param name="streamIndex">Stream index</param>
    /// <param name="mediaType">Media type</param>
    public void SetDesiredOutputType(int streamIndex, MediaType mediaType)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Transport connected event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Connection arguments</param>
    private void Transport_Connected(object sender, TransportArgs e)
    {
      // The flag is checked before and during the 10 ms lock retries, so this handler never holds
      // up a Stop that owns the lock.
      if (this.stoppingStreaming) return;
      while (!Monitor.TryEnter(this, 10)) if (this.stoppingStreaming) return;
      try
      {
        Log.DebugFormat(this.UniqueId, "Connection to {0} has been established", this.serverUri.EndPoint.ToString());
        this.EndPoint = this.serverUri.EndPoint;
        // The publisher source receives the pulled media. It shares this UniqueId, so log entries
        // of both objects match.
        RtmpPublisherSource publisherSource = new RtmpPublisherSource() { PublishingPoint = this.serverUri.StreamName, ReceivedUri = string.Format("rtmp://*/{0}/{1}", RtmpGlobal.RtmpApplication, this.serverUri.FullStreamName), EndPoint = e.EndPoint, UniqueId = this.UniqueId };
        publisherSource.NewStream += this.session_NewStream;
        publisherSource.NewSample += this.session_NewSample;
        this.session = new RtmpSession(RtmpSession.Mode.Client, 1, this.transport, this.serverUri, e.EndPoint, publisherSource, this.encrypter);
        this.session.UniqueId = this.UniqueId;
        // This end point is what Stop and the control loop later disconnect.
        this.connectionEndPoint = e.EndPoint;
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Transport disconnected event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Connection arguments</param>
    private void Transport_Disconnected(object sender, TransportArgs e)
    {
      while (!Monitor.TryEnter(this, 10)) if (this.stoppingStreaming) return;
      try
      {
        // Only this connection's disconnect counts. Before a connection is recorded, it is matched
        // against the server end point, and afterwards against the recorded one. Both comparisons
        // are by reference.
        if (((this.connectionEndPoint == null && this.serverUri != null && this.serverUri.EndPoint != null && object.ReferenceEquals(this.serverUri.EndPoint, e.EndPoint)) || (this.connectionEndPoint != null && object.ReferenceEquals(this.connectionEndPoint, e.EndPoint))))
        {
          // preventError is set during the deliberate reconnect for authentication, so that
          // disconnect is not reported.
          if (this.state > MediaState.Closed && !this.preventError)
          {
            this.SocketError = e.SocketError;
            // Success is replaced so a failed connection never reports a Success socket error.
            if (this.SocketError == ExtendedSocketError.Success) this.SocketError = ExtendedSocketError.UnknownError;
            Log.DebugFormat(this.UniqueId, "Connection to {0} failed", this.serverUri.EndPoint.ToString());
            // The control loop reports an error only 3 s after this time.
            this.disconnected = DateTime.Now;
            this.State = MediaState.Failed;
          }
        }
        else Log.DebugFormat(this.UniqueId, "Session {0} doesn't exist", e.EndPoint.ToString());

        // The recorded end point is cleared on every disconnect, matched or not.
        this.connectionEndPoint = null;
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Transport data received event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">Connection arguments</param>
    private void Transport_Received(object sender, TransportArgs e)
    {
      if (this.stoppingStreaming) return;
      while (!Monitor.TryEnter(this, 10)) if (this.stoppingStreaming) return;
      try
      {
        // Data that arrives before the session exists is logged and dropped.
        if (this.session != null) this.session.OnReceive(sender, e);
        else Log.DebugFormat(this.UniqueId, "Out of bound message received from {0}, size {1}", e.EndPoint.ToString(), e.Packet != null ? e.Packet.ActualSize : 0);
      }
      finally { Monitor.Exit(this); }
    }

    /// <summary>
    /// Session new stream event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">New stream arguments</param>
    private void session_NewStream(object sender, NewStreamEventArgs e)
    {
      // Monitor is reentrant, so when raised from Transport_Received on the same thread this runs
      // inline. If another thread holds the lock, handling moves to a task that retries until the
      // lock is free or stopping begins.
      if (Monitor.TryEnter(this))
      {
        try
        {
          this.onNewStream(sender, e);
        }
        finally { Monitor.Exit(this);  }
      }
      else
      {
        if (this.stoppingStreaming) return;
        Task.Run(() =>
        {
          while (!Monitor.TryEnter(this, 10)) if (this.stoppingStreaming) return;
          try
          {
            this.onNewStream(sender, e);
          }
          finally { Monitor.Exit(this); }
        });
      }
    }

    /// <summary>
    /// Session new sample event handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e">New sample arguments</param>
    private void session_NewSample(object sender, NewSampleEventArgs e)
    {
      // Samples are dropped until Start sets Playing.
      if (this.State != MediaState.Playing) return;
      NewSample?.Invoke(this, e);
    }

    /// <summary>
    /// Control thread procedure.
    /// </summary>
    private void ControlThread()
    {
      Log.DebugFormat(this.UniqueId, "RTMP client {0} started, {1}", this.serverUri, RtmpGlobal.LibraryName);

      while ((this.state != MediaState.Failed || this.disconnected != DateTime.MinValue) && this.state != MediaState.Closing && !this.stoppingStreaming)
      {
        RtmpSessionState sessionState = RtmpSessionState.Uninitialized;
        RtmpError errorCode = RtmpError.NoError;
        string errorDescription = null;

        bool shouldProceed = true;
        // The lock is retried in 10 ms steps, so Stop, which holds the lock while waiting for this
        // task, can end the loop.
        while (!Monitor.TryEnter(this, 10)) if (this.stoppingStreaming) { shouldProceed = false; break; }
        if (shouldProceed)
        {
          try
          {
            if (this.session != null)
            {
              sessionState = this.session.State;
              // The session state is only read under the lock. Disconnects and events run after
              // the lock is released. A disconnect turns into an error 3 s after it happened; for
              // example, a disconnect at t=0 is reported at t≥3 s.
              if (sessionState == RtmpSessionState.Error) { errorCode = this.session.ErrorCode; errorDescription = "Session error"; }
              else if (sessionState == RtmpSessionState.AuthenticationInProgress) { errorDescription = "Authentication error"; }
              else if (this.disconnected != DateTime.MinValue && (DateTime.Now - this.disconnected).TotalSeconds >= 3) { sessionState = RtmpSessionState.Error; errorDescription = "Server disconnected"; }
            }
            else if (this.disconnected != DateTime.MinValue)
              if ((DateTime.Now - this.disconnected).TotalSeconds >= 3)
              { sessionState = RtmpSessionState.Error; errorDescription = "Connection failed"; }
          }
          finally { Monitor.Exit(this); }
        }

        switch (sessionState)
        {
          case RtmpSessionState.AuthenticationInProgress:
            // Without credentials, authentication cannot continue, so the connection is closed
            // with AuthorizationFailed.
            if (this.serverUri.Credentials.IsEmpty())
            {
              Log.Error(this.UniqueId, "Authentication credentials not provided");
              this.transport.Disconnect(this.connectionEndPoint);
              this.errorCode = RtmpError.AuthorizationFailed;
              this.errorDescription = errorDescription;
              Task.Run(() => Error?.Invoke(this, new ErrorEventArgs() { ErrorDescription = this.errorDescription, IsCritical = true }));
              this.State = MediaState.Closing;
            }
            else
            {
              Log.Debug(this.UniqueId, "Continue authentication in a new session");
              // preventError keeps this disconnect from failing the source. The disconnect time is
              // reset so the 3 s timer does not fire for the new connection.
              this.preventError = true;
              this.transport.Disconnect(this.connectionEndPoint);
              this.preventError = false;
              this.disconnected = DateTime.MinValue;
              // The new connection raises Transport_Connected, which builds a fresh session.
              this.transport.Connect(this.serverUri.EndPoint, System.Net.Sockets.ProtocolType.Tcp);
            }
            break;

          case RtmpSessionState.Error:
            Log.ErrorFormat(this.UniqueId, "RTMP client {0} error: {1} {2}", this.serverUri, errorCode, errorDescription);
            if (this.connectionEndPoint != null) this.transport.Disconnect(this.connectionEndPoint);
            this.errorCode = errorCode;
            this.errorDescription = errorDescription;
            Task.Run(() => { Error?.Invoke(this, new ErrorEventArgs() { ErrorDescription = this.errorDescription, IsCritical = true }); });
            // Closing ends the polling loop.
            this.State = MediaState.Closing;
            break;
        }

        // A 1 ms pause keeps the loop from spinning.
        Task.Delay(1).Wait();
      }
      Log.DebugFormat(this.UniqueId, "RTMP client {0} finished", this.serverUri);
    }

    /// <summary>
    /// Called when new media stream has been added.
    /// </summary>
    /// <param name="sender">Object which has originated the event.</param>
    /// <param name="e">Event arguments.</param>
    private void onNewStream(object sender, NewStreamEventArgs e)
    {
       RtmpPublisherSource source = (RtmpPublisherSource)sender;

      // adds new stream description to the list

      while (this.streams.Count < e.StreamCount) this.streams.Add(null);
      // The StreamIndex metadata is added to the stored copy, not to the event's object.
      MediaType mediaType = (MediaType)e.MediaType.Clone();
      // The list is padded with nulls up to StreamCount, so indexes may arrive in any order. A
      // null slot means that stream is not described yet.
      this.streams[e.StreamIndex] = mediaType;
      mediaType.Metadata["StreamIndex"] = e.StreamIndex.ToString();

      // if all streams have been added

      while (this.streams.Count < e.StreamCount) this.streams.Add(null);
      bool initialized = true;
      foreach (MediaType mt in this.streams) if (mt == null) { initialized = false; break; }
      if (initialized)
      {
        Log.DebugFormat(this.UniqueId, "Stream has been opened");
        if (this.NewStream != null) for (int i = 0; i < this.streams.Count; ++i)
          {
            // The index is copied per iteration so each task sees its own value. Each handler also
            // receives its own clone.
            int index = i;
            MediaType mt = (MediaType)this.streams[i].Clone();
            Task.Run(() => NewStream(this, new NewStreamEventArgs() { MediaType = mt, StreamIndex = index, StreamCount = this.streams.Count }));
          }
        // Open is set only once every slot is filled.
        this.State = MediaState.Open;
      }
    }

    /// <summary>
    /// Indicates source error.
    /// </summary>
    public event EventHandler<ErrorEventArgs> Error;

    /// <summary>
    /// Indicates new media stream.
    /// </summary>
    public event EventHandler<NewStreamEventArgs> NewStream;

    /// <summary>
    /// Indicates new media sample.
    /// </summary>
    public event EventHandler<NewSampleEventArgs> NewSample;

    /// <summary>
    /// Indicates media state change.
    /// </summary>
    public event EventHandler<MediaState> StateChanged;

    /// <summary>
    /// Reference count.
    /// </summary>
    private int refCount = 0;

    /// <summary>
    /// Media source state.
    /// </summary>
    private volatile MediaState state = MediaState.Closed;

    /// <summary>
    /// RTMP server session.
    /// </summary>
    private RtmpSession session;

    /// <summary>
    /// Defines error value in case State == MediaState.Error.
    /// </summary>
    private RtmpError errorCode;

    /// <summary>
    /// Defines error description in case State == MediaState.Error.
    /// </summary>
    private string errorDescription;

    /// <summary>
    /// Represents streams.
    /// </summary>
    private List<MediaType> streams = new List<MediaType>();

    /// <summary>
    /// Transport used.
    /// </summary>
    private INetworkTransport transport;

    /// <summary>
    /// Task permanently checking this.state and the session state.
    /// </summary>
    private Task controlThread;

    /// <summary>
    /// URI of the RTMP receiver.
    /// </summary>
    private RtmpUri serverUri;

    /// <summary>
    /// Last disconnection time.
    /// </summary>
    private DateTime disconnected = DateTime.MinValue;

    /// <summary>
    /// Prevents signalization of error by lost connection.
    /// </summary>
    private bool preventError;

    /// <summary>
    /// The object is disposed.
    /// </summary>
    private volatile bool disposed = false;

    /// <summary>
    /// Set to true when streams stopping streaming.
    /// </summary>
    private volatile bool stoppingStreaming = false;

    /// <summary>
    /// Stream has been opened.
    /// </summary>
    private DateTime started = DateTime.Now;

    /// <summary>
    /// Stream encrypter.
    /// </summary>
    private Encrypter encrypter;

    /// <summary>
    /// Connection end point.
    /// </summary>
    private IPEndPoint connectionEndPoint;
  }
}
