using System;
using System.Collections.Generic;
using System.Net;
using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.Network;
using PRINEVO.Streaming;
using PRINEVO.Transport;

namespace PRINEVO.RTMP
{
  /// <summary>
  /// Supports pushing media data to remote RTMP server.
  /// </summary>
  public class RtmpClientSink : PRINEVO.Network.INetworkSink
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="RtmpClientSink"/> class.
    /// </summary>
    internal RtmpClientSink()
    {
      // Each sink gets its own id at construction. Callers may replace it through the setter.
      this.UniqueId = Guid.NewGuid();
    }

    /// <summary>
    /// Releases all resources used by this <see cref="RtmpClientSink"/> object. Used for non-client pull sinks only.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Gets or sets a value indicating whether incoming transport connection is accepted or not.
    /// </summary>
    public bool Accept { get; set; }

    /// <summary>
    /// Gets or sets the unique id of the object.
    /// </summary>
    public Guid UniqueId { get; set; }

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
    public IPEndPoint EndPoint { get; internal set; }

    /// <summary>
    /// Gets socket error for incoming transport connection.
    /// </summary>
    public ExtendedSocketError SocketError { get; internal set; }

    /// <summary>
    /// Gets or sets an URI of a media source or a media sink. Whether set to the source it will be used to pull media stream from. Not supported for sinks.
    /// </summary>
    /// <exception cref="NotSupportedException"/>
    public string Uri { get { return this.ReceivedUri; } set { throw new NotSupportedException("Setting URI is not supported"); } }

    /// <summary>
    /// Gets or sets function returning an URI of a media sink for the next media file. Sinks only.
    /// </summary>
    /// <exception cref="NotSupportedException"/>
    public Func<string> NextUri { get { return null; } set { throw new NotSupportedException("Setting URI is not supported"); } }

    /// <summary>
    /// Gets media sink state.
    /// </summary>
    public MediaState State { get { return this.state; } }

    /// <summary>
    /// Gets a value indicating whether object is a network sink.
    /// </summary>
    public bool IsNetworkSink { get { return true; } }

    /// <summary>
    /// Gets or sets time period in milliseconds in which media destination rotates among URL's. Machine, day time, and date dependent part of last URL can contain # symbol that will be replaced with the current value. Optional, provided for last URL if not set; set to 0 to disable rotation. Specify one for each file for media sinks if NextUri is not implemented.
    /// </summary>
    public int RotationPeriod { get { throw new NotSupportedException("Rotation is not supported"); } set { throw new NotSupportedException("Rotation is not supported"); } }

    /// <summary>
    /// Gets or sets media stream descriptions.
    /// </summary>
    public SortedList<int, MediaType> Streams { get; set; }

    /// <summary>
    /// Gets or sets RTMP message stream.
    /// </summary>
    internal RtmpMessageStream MessageStream { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the metadata has been already sent to the client.
    /// </summary>
    internal bool MetadataSent { get; set; }

    /// <summary>
    /// Opens media sink. Invoked automatically by Streams.Add when the sink is the part of a media archive.
    /// </summary>
    public void Open()
    {
    }

    /// <summary>
    /// Starts media sink. Invoked automatically by Streams.Add when the sink is the part of a media archive.
    /// </summary>
    /// <param name="delayedStart">If true sink is not started until Start() method is called</param>
    public void Start(bool delayedStart = false)
    {
      // Nothing is started here. ForceStart is raised so that its subscriber can start the sink
      // once the session is initialized. delayedStart is not read.
      ForceStart?.Invoke(this, null);
    }

    /// <summary>
    /// Stops media sink. Invoked automatically by Streams.Remove when the sink is the part of a media archive.
    /// </summary>
    public void Stop()
    {
      // Only ForceDisconnect is raised here. Its subscriber drops the incoming connection, and the
      // sink state is not changed by this call.
      ForceDisconnect?.Invoke(this, null);
    }

    /// <summary>
    /// Adds new media stream description.
    /// </summary>
    /// <param name="streamIndex">Index of the media stream. Should be unique within this object</param>
    /// <param name="mediaType">Media stream description</param>
    public void AddStream(int streamIndex, MediaType mediaType)
    {
      // The list is created on the first AddStream, so Streams stays null until a stream is added.
      if (this.Streams == null) this.Streams = new SortedList<int, MediaType>();
      // A clone is stored, so later changes to the caller's MediaType do not affect the sink.
      // SortedList.Add throws ArgumentException for an index that is already present.
      this.Streams.Add(streamIndex, (MediaType)mediaType.Clone());
    }

    /// <summary>
    /// Pushes encoded media data to the sink.
    /// </summary>
    /// <param name="streamIndex">Index of the media stream</param>
    /// <param name="sample">Media data buffer</param>
    public void PushMedia(int streamIndex, PacketBuffer sample)
    {
      // The property is read once into a local so the null check and the push use the same
      // instance, even if MessageStream is replaced meanwhile.
      RtmpMessageStream messageStream = this.MessageStream;
      // Samples are dropped without notice until a message stream is attached, and also for
      // indexes never registered through AddStream.
      if (messageStream != null && this.Streams.ContainsKey(streamIndex))
      {
        object packetType;
        // A sample is a header only when ExtraData carries the flags attribute with the Header bit
        // set. When the attribute is missing, the sample is treated as media data.
        bool isHeader = (sample.ExtraData.TryGetValue(VersatileBuffer.FlagsAttribute, out packetType) && ((PacketBufferFlag)packetType).HasFlag(PacketBufferFlag.Header));

        // long.MinValue means no sample has been pushed yet. The base is fixed by the first sample
        // and never reset afterwards.
        if (this.baseTimestamp == long.MinValue)
        {
          // If the first sample is a header, the base is 0 and timestamps stay absolute. Otherwise
          // the first sample's Pts becomes time zero.
          if (isHeader) this.baseTimestamp = 0;
          else this.baseTimestamp = sample.Pts;
        }

        // Pts is treated as ticks, with 10,000 ticks per millisecond, and integer division
        // truncates. For example, base 50,000,000 and Pts 50,405,000 give 40 ms.
        long dts = (sample.Pts - this.baseTimestamp) / TimeSpan.TicksPerMillisecond;
        // The same value is passed for both timestamps, so no composition offset is sent.
        messageStream.PushMediaData(streamIndex, this.Streams[streamIndex].ContentType, RtmpMediaPacketType.Media, dts, dts, isHeader, sample.KeyFrame, sample.Buffer, sample.ActualSize);
      }
    }

    /// <summary>
    /// Occurs when fatal error is signalized.
    /// </summary>
    public event EventHandler<ErrorEventArgs> Error;

    /// <summary>
    /// Occurs when state of the media sink is changed.
    /// </summary>
    public event EventHandler<MediaState> StateChanged;

    /// <summary>
    /// Occurs when media sink is rotated to the next URI.
    /// </summary>
    public event EventHandler<UriRotatedEventArgs> UriRotated;

    /// <summary>
    /// Helps to postpone start of the sink until all session initialized.
    /// </summary>
    internal event EventHandler ForceStart;

    /// <summary>
    /// Helps to disconnect incoming connection if session is disconnected by another side.
    /// </summary>
    internal event EventHandler ForceDisconnect;

    /// <summary>
    /// Called internally when external client disconnects.
    /// </summary>
    internal void OnDisconnect()
    {
      // Only states ordered below Failed move to Failed. Repeated disconnects therefore raise
      // StateChanged once.
      if (this.state < MediaState.Failed)
      {
        this.state = MediaState.Failed;
        StateChanged?.Invoke(this, this.state);
      }
    }

    /// <summary>
    /// Called internally when fatal error is signalized.
    /// </summary>
    /// <param name="errorDescription">Error description.</param>
    internal void OnError(string errorDescription)
    {
      // Every error reported through this path is marked critical.
      Error?.Invoke(this, new ErrorEventArgs() { ErrorDescription = errorDescription, IsCritical = true });
    }

    /// <summary>
    /// Helper method used to invoke UriRotated event and analyzed by SONAR.
    /// </summary>
    private void invokeUriRotated()
    {
      UriRotated?.Invoke(this, null);
    }

    /// <summary>
    /// State of the RTMP sink.
    /// </summary>
    private volatile MediaState state = MediaState.Open;

    /// <summary>
    /// Base time stamp used to produce RTMP time stamps. Set when first sample is pushed to the sink.
    /// </summary>
    private long baseTimestamp = long.MinValue;
  }
}
