using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PRINEVO.Media;
using PRINEVO.Common;
using PRINEVO.Network;

namespace PRINEVO.DASH
{
    /// <summary>
    /// DASH client sink
    /// </summary>
    /// 
    public class DashClientSink : INetworkSink
    {
        #region Generic sink properties

        /// <summary>
        /// Occurs on errors.
        /// </summary>
        /// 
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Occurs on state changed.
        /// </summary>
        /// 
        public event EventHandler<MediaState> StateChanged;

        /// <summary>
        /// Some netwark URI specifying the sink
        /// </summary>
        /// 
        public string Uri { get; set; }

        /// <summary>
        /// Property Value
        /// </summary>
        /// 
        public Func<string> NextUri { get; set; }

        /// <summary>
        /// Reports sink state
        /// </summary>
        /// 
        public MediaState State
        {
            // Reads a volatile field, so a state set by Stop on another thread is seen here.
            get { return state; }
        }
        /// <summary>
        /// Initial state is Playing. Only Stop changes it in this class.
        /// </summary>
        volatile MediaState state = MediaState.Playing;

        /// <summary>
        /// Indicates if this is network sink
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The property indicates to
        /// <see cref="MediaSource">sources</see> which have sinks
        /// on their own to send the data to network or to let it
        /// driven by the network sink.
        /// </para>
        /// </remarks>
        /// 
        public bool IsNetworkSink
        {
            // Always true, so sources hand their data to this sink rather than sending it to the
            // network themselves.
            get { return true; }
        }

        /// <summary>
        /// Rotate files after specified number of seconds
        /// </summary>
        /// 
        public int RotationPeriod { get; set; }

        #endregion

        #region Network sink properties

        /// <summary>
        /// True if HTTP-connection or false if UDP or other
        /// </summary>
        /// 
        public bool Accept { get; set; }

        /// <summary>
        /// On UDP-socket it indicates local IP binding
        /// On HTTP-connection it indicates client IP
        /// </summary>
        /// 
        public IPEndPoint EndPoint { get; internal set; }

        /// <summary>
        /// Causes of dash errors
        /// </summary>
        /// 
        public ExtendedSocketError SocketError { get; internal set; }

        /// <summary>
        /// Unique identifier of the sink
        /// </summary>
        /// 
        public Guid UniqueId { get; set; }

        /// <summary>
        /// URL path for HTTP or MCAST address #local|address
        /// </summary>
        /// 
        public string PublishingPoint { get; set; }

        /// <summary>
        /// Requested URL with path and params
        /// </summary>
        /// 
        public string ReceivedUri { get; set; }

        #endregion

        /// <summary>
        /// Time of the last activity
        /// </summary>
        /// 
        internal DateTime LastActivity { get; set; }

        /// <summary>
        /// HTTP context of the polling request
        /// </summary>
        /// 
        internal HttpListenerContext PollingContext { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// 
        public DashClientSink()
        {
            // assign new key
            this.UniqueId = Guid.NewGuid();
        }

        /// <summary>
        /// Disposes all resources
        /// </summary>
        /// 
        public void Dispose()
        {

        }

        /// <summary>
        /// Open the sink
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The method is synchronous. Asynchronous <see cref="Start">start</see> and <see cref="Stop">stop</see>
        /// methods allow to work in multi-threaded environment.</para>
        /// </remarks>
        /// 
        public void Open()
        {

        }

        /// <summary>
        /// Start streaming
        /// </summary>
        /// 
        /// <param name="delayedStart">Indicates hot or cold (delayed) start</param>
        /// 
        /// <remarks>
        /// <para>The <paramref name="delayedStart">delayd</paramref> method parameter is working
        /// only with local sinks, while network streaming sinks can ignore this parameter.</para>
        /// </remarks>
        /// 
        public void Start(bool delayedStart = false)
        {
            
        }

        /// <summary>
        /// Method raises the <see cref="DashClientSink.StateChanged"/> event
        /// </summary>
        /// 
        private void invokeStateEvent()
        {
            // With no subscribers nothing happens, including the SocketError update below.
            if (StateChanged == null) return;
            // Handlers run on a thread-pool task, so Stop returns without waiting. The state
            // passed is read when the task runs, not when the event was raised.
            Task.Run(() =>
            {
                // SocketError moves from Success to SocketIoPending when a state event runs. Any
                // other error value is left as it is.
                if (SocketError == ExtendedSocketError.Success)
                    SocketError = ExtendedSocketError.SocketIoPending;
                // Checked again because subscribers may have detached before the task ran.
                if (StateChanged != null)
                    StateChanged(this, state);
            });
        }

        /// <summary>
        /// Method raises the <see cref="DashClientSink.Error"/> event
        /// </summary>
        /// 
        /// <param name="errorDescription">Description of the error occured</param>
        /// <param name="isCritical">If <b>true</b> then sink will not can recover from this error and it is <see cref="Stop">stopped</see></param>
        /// 
        private void raiseError(string errorDescription, bool isCritical)
        {
            // With no subscriber the error is dropped without notice.
            if (Error == null) return;
            // Handlers run on a thread-pool task so the caller is not blocked by them.
            Task.Run(() =>
            {
                Error(this, new ErrorEventArgs()
                {
                    ErrorDescription = errorDescription,
                    IsCritical = isCritical
                });
            });
        }

        /// <summary>
        /// Stop streaming
        /// </summary>
        /// 
        public void Stop()
        {
            // Relies on MediaState ordering. Only a state before Stopping moves to Stopping, so
            // repeated Stop calls raise StateChanged once.
            if (state < MediaState.Stopping)
            {
                // Set before the event is raised so handlers and State both see Stopping.
                state = MediaState.Stopping;
                invokeStateEvent();
            }
        }

        /// <summary>
        /// Project stream in sink
        /// </summary>
        /// 
        /// <param name="streamIndex">Input stream index in the <see cref="MediaSource"/> or <see cref="MediaFormat"/> object</param>
        /// <param name="mediaType">Content type and attributes</param>
        /// 
        public void AddStream(int streamIndex, MediaType mediaType)
        {
        }

        /// <summary>
        /// Stream network packet
        /// </summary>
        /// 
        /// <param name="streamIndex">Index of the stream</param>
        /// <param name="packet">Media packet</param>
        /// 
        public void PushMedia(int streamIndex, PacketBuffer packet)
        {

        }
    }
}
