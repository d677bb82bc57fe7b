using PRINEVO.Media;

namespace PRINEVO.Network
{
    /// <summary>
    /// Used to hold information about connected clients to media streams
    /// </summary>
    public sealed class ConnectedClient
    {
        /// <summary>
        /// Constructor for ConnectedClient
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="clientType"></param>
        internal ConnectedClient(PublishingPoint pp, IMediaSink sink, ConnectionInfo connectionInfo, ClientType clientType)
        {
            // References are stored as passed, without null checks; ClientType cannot change after
            // this, while ConnectionInfo stays publicly settable.
            PublishingPoint = pp;
            Sink = sink;
            ConnectionInfo = connectionInfo;
            ClientType = clientType;
        }

        /// <summary>
        /// Returns a ConnectionInfo object describing the connection
        /// </summary>
        public ConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// The type of client
        /// </summary>
        public ClientType ClientType { get; private set; }
        
        // The publishing point for this client
        internal PublishingPoint PublishingPoint { get; set; }
        
        // The media sink for the client
        internal IMediaSink Sink { get; set; }

        /// <summary>
        /// Disconnects a client
        /// </summary>
        public void Disconnect()
        {
            // Disconnecting only stops the sink, so Sink must be non-null; the publishing point
            // and connection info are left unchanged here.
            Sink.Stop();
        }
    }
}
