using System;
using System.Net;
using System.Net.Sockets;
using PRINEVO.Media;

namespace PRINEVO.Network
{
    /// <summary>
    /// Used to hold information about connected clients to media streams
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// The connection ID
        /// </summary>
        public Guid ConnectionId { get; set; }

        /// <summary>
        /// Identifies the protocol that the connection is using
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// If known, the inbound uri for the client (not inlcuding query string). May be null.
        /// </summary>
        public string InboundUri { get; set; }

        /// <summary>
        /// The IP end point of the client
        /// </summary>
        public IPEndPoint EndPoint { get; set; }

        /// <summary>
        /// Indicates whether the connection info is valid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Holds the socket error. If IsValid is false, this value can be used to identity the error.
        /// </summary>
        public ExtendedSocketError SocketError { get; set; }
    }
}
