// Stand-in for the media SDK's RTSP engine (PRINEVO.RTSP: server, pulling source, publishing sink)
// and MPEG-TS over UDP source (PRINEVO.TS). No protocol runs and no socket is opened: sources
// produce no stream, the sink sends nothing, the server accepts no connection.
using System;
using System.Net;
using System.Net.Sockets;
using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.Network;

namespace PRINEVO.RTSP
{
    public class RtspServer
    {
        public RtspServer(int maxConnections) { }
        public event Action<object, IPEndPoint> Connected;
        public event Action<object, IPEndPoint, SocketError> Disconnected;
        public event Action<object, INetworkSource> PublisherConnected;
        public event Action<object, INetworkSink> ClientConnected;
        public void Start(int port, int tlsPort, string certificateThumbprint) { }
        public void Stop() { }
    }

    public class RtspClientSource : INetworkSource
    {
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<NewStreamEventArgs> NewStream;
        public event EventHandler<NewSampleEventArgs> NewSample;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; }
        public int StreamCount => 0;
        public bool Accept { get; set; }
        public string PublishingPoint { get; set; }
        public string ReceivedUri => Uri;
        public IPEndPoint EndPoint { get; }
        public ExtendedSocketError SocketError { get; }
        public MediaType GetMediaType(int streamIndex) => throw new ArgumentOutOfRangeException(nameof(streamIndex));
        public void Open() { }
        public void Start() { }
        public void Stop() { }
    }

    public class RtspPublisherSink : INetworkSink
    {
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; }
        public bool Accept { get; set; }
        public string PublishingPoint { get; set; }
        public string ReceivedUri { get; set; }
        public IPEndPoint EndPoint { get; }
        public ExtendedSocketError SocketError { get; }
        public void Open() { }
        public void Start(bool delayedStart = false) { }
        public void Stop() { }
        public void AddStream(int streamIndex, MediaType mediaType) { }
        public void PushMedia(int streamIndex, PacketBuffer packet) { }
        public void Dispose() { }
    }
}

namespace PRINEVO.TS
{
    public class TsSource : INetworkSource
    {
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<NewStreamEventArgs> NewStream;
        public event EventHandler<NewSampleEventArgs> NewSample;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; }
        public int StreamCount => 0;
        public bool Accept { get; set; }
        public string PublishingPoint { get; set; }
        public string ReceivedUri => Uri;
        public IPEndPoint EndPoint { get; }
        public ExtendedSocketError SocketError { get; }
        public MediaType GetMediaType(int streamIndex) => throw new ArgumentOutOfRangeException(nameof(streamIndex));
        public void Open() { }
        public void Start() { }
        public void Stop() { }
    }
}
