// Stand-in for the media SDK's network layer: the PRINEVO.Network contracts and globals, the
// embedded HTTP server, the byte transports (PRINEVO.Transport), the HTTP-tunnel request context
// (PRINEVO.HTTP) and the media payload encrypter (PRINEVO.Crypto). Contracts and data types are
// plain; the HTTP server and socket transport open no socket: nothing connects or is served.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.Network;

namespace PRINEVO.Network
{
    // Names shared with System.Net.Sockets.SocketError keep its values; Success and NoError both mean "no error".
    public enum ExtendedSocketError
    {
        Success = 0, NoError = 0, SocketError = -1, SocketIoPending = 997, ConnectionAborted = 10053, ConnectionReset = 10054,
        SocketShutDown = 10058, TimedOut = 10060,
        RemoteError = 20001, ConnectionError, NotAcceptable, UnknownError, UserRefusedConnection
    }

    public interface INetworkEndPoint { }

    public interface INetworkSink : IMediaSink
    {
        bool Accept { get; set; }
        string PublishingPoint { get; set; }
        string ReceivedUri { get; set; }
        IPEndPoint EndPoint { get; }
        ExtendedSocketError SocketError { get; }
    }

    public interface INetworkSource : IMediaSource
    {
        bool Accept { get; set; }
        string PublishingPoint { get; set; }
        string ReceivedUri { get; }
        IPEndPoint EndPoint { get; }
        ExtendedSocketError SocketError { get; }
    }

    public class NetworkStat { }

    // Limits the licence grants to the servers; set by StreamingServer from its licence checks.
    public static class NetworkGlobal
    {
        public static int ConnectionLimit { get; set; }
        public static int SessionDurationLimitSec { get; set; }
    }

    // Embedded HTTP/HTTPS server handing requests under a registered path to its handler. Opens no port here.
    public class HttpServer
    {
        public HttpServer(int httpPort, int httpsPort) { }
        public void Start() { }
        public void Stop() { }
        public void RegisterHandler(string path, Action<HttpServer, HttpListenerContext> handler) { }
        public void UnregisterHandler(string path) { }
    }
}

namespace PRINEVO.Transport
{
    public class TransportArgs : EventArgs
    {
        public IPEndPoint EndPoint { get; set; }
        public IPEndPoint RemoteEndPoint { get; set; }
        public object UserContext { get; set; }
        public PacketBuffer Packet { get; set; }
        public EventHandler<TransportArgs> ReceiveEventHandler { get; set; }
        public ExtendedSocketError SocketError { get; set; }
    }

    public class ConnectionParameters
    {
        public IPEndPoint RemoteEndPoint { get; set; }
        public IPEndPoint LocalBindingEndPoint { get; set; }
        public ProtocolType Protocol { get; set; }
        public bool UseTls { get; set; }
        public string CertificateServerName { get; set; }
        public int MaxSendQueueSize { get; set; } = -1;
        public object UserContext { get; set; }
        public EventHandler<TransportArgs> ConnectEventHandler { get; set; }
        public EventHandler<TransportArgs> DisconnectEventHandler { get; set; }
        public EventHandler<TransportArgs> ReceiveEventHandler { get; set; }
    }

    public class TransportStat
    {
        public double AverageSendSpeed { get; set; }
        public double LastSendSpeed { get; set; }
        public int SendQueueSize { get; set; }
        public int SendQueueLength { get; set; }
    }

    public class SendQueueOverflowException : Exception
    {
        public SendQueueOverflowException(string message) : base(message) { }
    }

    public interface INetworkTransport
    {
        event EventHandler<TransportArgs> Connected;
        event EventHandler<TransportArgs> Disconnected;
        event EventHandler<TransportArgs> Received;
        void Start();
        void Stop();
        bool Connect(ConnectionParameters pars);
        void Connect(IPEndPoint endPoint, ProtocolType protocolType);
        void Disconnect(IPEndPoint endPoint);
    }

    // TCP/TLS transport. Opens no socket here: a connection is never made, so no event is raised.
    public class SocketTransport : INetworkTransport
    {
        static readonly SocketTransport shared = new SocketTransport();
        public static SocketTransport SharedInstance() => shared;

        public int MaxConnections { get; set; }
        public int ReceiveContextPoolSize { get; set; }
        public int SendContextPoolSize { get; set; }
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }
        public event EventHandler<TransportArgs> Connected;
        public event EventHandler<TransportArgs> Disconnected;
        public event EventHandler<TransportArgs> Received;
        public void Start() { }
        public void Stop() { }
        public bool Connect(ConnectionParameters pars) => false;
        public void Connect(IPEndPoint endPoint, ProtocolType protocolType) { }
        public void Disconnect(IPEndPoint endPoint) { }
    }
}

namespace PRINEVO.HTTP
{
    public interface IHttpRequest
    {
        long ContentLength { get; }
        Stream Body { get; }
        string GetHeader(string name);
    }

    public interface IHttpResponse
    {
        string ContentType { get; set; }
        long ContentLength { get; set; }
        Stream Body { get; }
        void AddHeader(string name, string value);
    }

    // One server-side HTTP exchange of the RTMP HTTP tunnel.
    public interface IHttpRequestContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        void Release();
    }
}

namespace PRINEVO.Crypto
{
    public enum EncryptionType { Rijndael, AES128 }

    // Media payload encrypter handed to the RTMP session; the session stand-in sends nothing to encrypt.
    public class Encrypter
    {
        public Encrypter(EncryptionType type, byte[] key) { }
    }
}
