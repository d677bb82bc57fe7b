// Stand-in for the media SDK's RTMP engine (PRINEVO.RTMP): URI, session, message stream and server.
// No protocol runs: the session never leaves Uninitialized, the message stream sends nothing and
// the server listens on no port. RtmpUri splits its URI with System.Uri and resolves no host name.
using System;
using System.Net;
using System.Net.Sockets;
using PRINEVO.Common;
using PRINEVO.Crypto;
using PRINEVO.Network;
using PRINEVO.Transport;

namespace PRINEVO.RTMP
{
    public enum RtmpError { NoError, AuthorizationFailed, LowBandwidth }
    public enum RtmpSessionState { Uninitialized, AuthenticationInProgress, Active, Error }
    public enum RtmpMediaPacketType { Media }

    public class RtmpCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsEmpty() => string.IsNullOrEmpty(UserName);
    }

    public class RtmpUri
    {
        public RtmpUri(string uri)
        {
            var u = new Uri(uri);
            string[] user = Uri.UnescapeDataString(u.UserInfo).Split(new[] { ':' }, 2);
            OriginalUri = uri;
            SafeUri = u.UserInfo.Length == 0 ? uri : uri.Replace(u.UserInfo + "@", "");
            HostName = u.Host;
            UseTls = u.Scheme == "rtmps" || u.Scheme == "rtmpts";
            UseHttpTunnel = u.Scheme.StartsWith("rtmpt");
            HttpUri = (UseTls ? "https://" : "http://") + u.Authority;
            StreamName = u.Segments[u.Segments.Length - 1];
            FullStreamName = StreamName + u.Query;
            Credentials = new RtmpCredentials { UserName = user[0], Password = user.Length > 1 ? user[1] : null };
            if (IPAddress.TryParse(u.Host, out var address)) EndPoint = new IPEndPoint(address, u.IsDefaultPort ? 1935 : u.Port);
        }

        public string OriginalUri { get; }
        public string SafeUri { get; }
        public string HostName { get; }
        public IPEndPoint EndPoint { get; }
        public bool UseTls { get; }
        public bool UseHttpTunnel { get; }
        public string HttpUri { get; }
        public string StreamName { get; }
        public string FullStreamName { get; }
        public RtmpCredentials Credentials { get; }
        public byte[] ParEncryptionKey { get; }
        public int ParSendBufferDuration { get; }
    }

    public class RtmpMessageStream : IDisposable
    {
        public Guid UniqueId { get; set; }
        public string PublishName { get; set; }
        public string FullPublishName { get; set; }
        public string FullPublishNameWithPars { get; set; }
        public int SendBufferDuration { get; set; }
        public Encrypter Encrypter { get; set; }
        public int RegisterMedia(int streamIndex, MediaType mediaType) => 0;
        public void PushMediaData(int streamIndex, ContentType contentType, RtmpMediaPacketType packetType, long dts, long pts, bool isHeader, bool keyFrame, byte[] buffer, int size) { }
        public void PushMediaData(int streamIndex, ContentType contentType, RtmpMediaPacketType packetType, long dts, long pts, bool isHeader, bool keyFrame, byte[] buffer, int offset, int size) { }
        public void Dispose() { }
    }

    public class RtmpSession : IDisposable
    {
        public enum Mode { Client, Publisher }

        public RtmpSession(Mode mode, int streamCount, INetworkTransport transport, RtmpUri uri, IPEndPoint endPoint, INetworkSource receiver, Encrypter encrypter) { }
        public Guid UniqueId { get; set; }
        public RtmpSessionState State { get; private set; }
        public RtmpError ErrorCode { get; private set; }
        public ExtendedSocketError SocketError { get; private set; }
        public NetworkStat CurrentStat { get; } = new NetworkStat();
        public void OnReceive(object sender, TransportArgs e) { }
        public void Publish(RtmpMessageStream ms) { }
        public void Unpublish(RtmpMessageStream ms) { }
        public void Dispose() { }
    }

    public class RtmpServer
    {
        public event Action<object, IPEndPoint> Connected;
        public event Action<object, IPEndPoint, SocketError> Disconnected;
        public event Action<object, INetworkSource> PublisherConnected;
        public event Action<object, INetworkSink> ClientConnected;
        public void Start(int port, int tlsPort, string certificateThumbprint) { }
        public void Stop() { }
    }
}

namespace PRINEVO.Streaming { static class StreamingAnchor { } }
