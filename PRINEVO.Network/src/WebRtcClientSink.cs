#pragma warning disable 1591

using System;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using PRINEVO.Common;
using PRINEVO.Media;

namespace PRINEVO.Network
{
    /// <summary>
    /// WebRTC client sink.
    /// </summary>
    public class WebRtcClientSink : INetworkSink, IMediaSink, IDisposable, INetworkEndPoint
    {
        /// <summary>
        /// Volatile, so the State getter and thread-pool handlers see the latest value written by
        /// Stop.
        /// </summary>
        volatile MediaState state = MediaState.Started;
        Semaphore         sem = new Semaphore(1, 1);

        /// <summary>
        /// Construct client sink.
        /// </summary>
        public WebRtcClientSink()
        {
            UniqueId        = Guid.NewGuid();
            // Created here so the queue is non-null from construction onward.
            OutputMessages  = new Queue<string>();
        }
        
        public void Dispose()
        {
        }

        /// <summary>
        /// The event driven when an error occur.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;
        /// <summary>
        /// The event driven when media state is changed.
        /// </summary>
        public event EventHandler<MediaState> StateChanged;

        /// <summary>
        /// Destination stream URI: rtsp://xxx.xxx.xxx.xxx/yyyy
        /// </summary>
        public string Uri { get; set; }
        /// <summary>
        /// Callback function to obtain next URI. Called when no RTSP response to ANNOUNCE command received in specified timeout.
        /// </summary>
        public Func<string> NextUri { get; set; }
        /// <summary>
        /// The state of media sink.
        /// </summary>
        public MediaState State
        {
            get { return state; }
        }
        /// <summary>
        /// <c>True</c> to use network sink, otherwise - <c>false</c>.
        /// </summary>
        public bool IsNetworkSink
        {
            get { return true; }
        }
        /// <summary>
        /// Network connection timeout in milliseconds: after this period of time connection will be restarted with next URI.
        /// </summary>
        public int RotationPeriod { get; set; }

        /// <summary>
        /// True to accept WebRTC connection, false to reject it
        /// </summary>
        public bool Accept { get; set; }
        /// <summary>
        /// A unique connection identifier
        /// </summary>
        public Guid UniqueId { get; set; }
        /// <summary>
        /// Publishing point to which this connection relates
        /// </summary>
        public string PublishingPoint { get; set; }
        /// <summary>
        /// Received URI
        /// </summary>
        public string ReceivedUri { get; set; }
        /// <summary>
        /// Client connection end point
        /// </summary>
        public IPEndPoint EndPoint { get; internal set; }
        /// <summary>
        /// The socket error that caused disconnection
        /// </summary>
        public ExtendedSocketError SocketError { get; internal set; }

        internal long PeerId { get; set; }
        internal DateTime LastActivity { get; set; }
        internal HttpListenerContext PollingContext { get; set; }
        internal Queue<string> OutputMessages { get; set; }

        /// <summary>
        /// Open sink.
        /// </summary>
        public void Open()
        {
        }
        /// <summary>
        /// Start connection with server.
        /// </summary>
        public void Start(bool delayedStart = false)
        {
        }
        /// <summary>
        /// Stop connection with server.
        /// </summary>
        public void Stop()
        {
            // Only the first transition to Terminated raises StateChanged, so repeated Stop calls
            // have no further effect. This relies on Terminated ordering after the running states
            // in MediaState.
            if (state < MediaState.Terminated)
            {
                state = MediaState.Terminated;
                invokeStateEvent();
            }
        }

        /// <summary>
        /// Try to add stream with specified media type.
        /// </summary>
        public void AddStream(int streamIndex, MediaType mediaType)
        {
        }
        /// <summary>
        /// Send audio/video packet.
        /// </summary>
        public void PushMedia(int streamIndex, PacketBuffer packet)
        {
        }

        private void invokeStateEvent()
        {
            // No task is queued when nobody is subscribed.
            if (StateChanged != null)
            {
                // Handlers run on the thread pool, so Stop returns without waiting for them, and
                // the state passed to them is read when the task runs, not when the event is
                // raised.
                Task.Run(() =>
                {
                    // A disconnection with no recorded socket error is reported as
                    // ConnectionReset, so StateChanged handlers never see Success as the reason
                    // for termination.
                    if (SocketError == ExtendedSocketError.Success)
                        SocketError = ExtendedSocketError.ConnectionReset;
                    // The handler list is read again here because subscribers may have changed
                    // since the check above.
                    StateChanged?.Invoke(this, state);
                });    
            }
        }
        private void raiseError(string errorDescription, bool isCritical)
        {
            if (Error != null)
            {
                // Errors are also delivered on the thread pool, so the caller is never blocked by
                // a handler.
                Task.Run(() =>
                {
                    Error(this, new ErrorEventArgs()
                    {
                        ErrorDescription = errorDescription,
                        IsCritical = isCritical
                    });
                });    
            }
        }
    }
}
