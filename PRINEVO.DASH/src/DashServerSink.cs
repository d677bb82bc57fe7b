using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PRINEVO.Media;
using PRINEVO.Common;
using PRINEVO.Network;
using PRINEVO.File.ISO;

namespace PRINEVO.DASH
{
    /// <summary>
    /// DASH server sink. Single client per sink.
    /// </summary>
    /// 
    public class DashServerSink : INetworkSink, IDisposable
    {
        /// <summary>
        /// Stream descriptor
        /// </summary>
        /// 
        private class StreamDescriptor
        {
            public MediaType MediaType { get; set; }
            public int InputIndex { get; set; }
        }

        private SortedList<int, StreamDescriptor> streams;
        private bool disposed = false;
        private volatile bool stopping;
        private DateTime started = DateTime.Now;
        private IsoSink sink = new IsoSink(new ParsingParameters() { UseSegments = true });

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
            get { return state; }
            private set
            {
                if (state != value)
                {
                    state = value;
                    if (StateChanged != null)
                    {
                        Task.Run(() =>
                        {
                            if (StateChanged != null)
                                StateChanged(this, state);
                        });
                    }
                }
            }
        }
        volatile MediaState state;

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
        /// Causes of sink errors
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
        /// Default constructor
        /// </summary>
        /// 
        public DashServerSink()
        {
            // check current license
            if (!License.Check("DASH"))
                throw new UnauthorizedAccessException("Invalid license");
            // assign new key
            this.UniqueId = Guid.NewGuid();
        }

        /// <summary>
        /// Disposes all resources
        /// </summary>
        /// 
        public void Dispose()
        {
            Stop();

            lock (this)
            {
                try
                {
                    if (sink != null)
                    {
                        sink.Dispose();
                        sink = null;
                    }

                    disposed = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Open the sink
        /// </summary>
        /// 
        /// <exception cref="Exception">Sink is already opening</exception>
        /// 
        public void Open()
        {
            lock (this)
            {
                if (state != MediaState.Idle)
                    throw new Exception("Already opening");

                stopping = false;
                streams = new SortedList<int, StreamDescriptor>();
                sink.Uri = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dash_" + UniqueId.ToString("N") + ".mp4");
                sink.Open();

                State = MediaState.Started;
            }
        }
        
        /// <summary>
        /// Start streaming
        /// </summary>
        /// 
        /// <remarks>
        /// <para>During the method execution state is changing from <see cref="MediaState.Started"/>
        /// to <see cref="MediaState.Playing"/>.</para>
        /// <para>The <paramref name="delayedStart">delayd</paramref> method parameter is working
        /// only with local sinks, while network streaming sinks can ignore this parameter.</para>
        /// </remarks>
        /// 
        /// <exception cref="ArgumentException">No streams added for streaming</exception>
        /// <exception cref="Exception">DASH session not ready</exception>
        /// 
        public void Start(bool delayedStart = false)
        {
            Log.DebugFormat("Starting DASH server sink...");
            lock (this)
            {
                if (state != MediaState.Started)
                    throw new Exception("DASH session not ready");

                if (streams == null || streams.Count < 1)
                    throw new ArgumentException("No media streams specified");

                foreach (StreamDescriptor st in streams.Values)
                {
                    sink.AddStream(st.InputIndex, st.MediaType);
                }

                sink.Start();

                State = MediaState.Playing;

                Log.DebugFormat("DASH server sink started");
            }
        }
        
        /// <summary>
        /// Stop streaming
        /// </summary>
        /// 
        public void Stop()
        {
            Log.DebugFormat("Stopping DASH server sink...");

            // flag to avoid async locking
            stopping = true;

            lock (this)
            {
                if (state >= MediaState.Closing)
                    return;

                if (sink != null)
                    sink.Stop();

                if (state < MediaState.Stopping)
                    State = MediaState.Stopping;

                Log.DebugFormat("DASH server sink stopped");
            }
        }

        /// <summary>
        /// Method is for internal HTTP server purposes
        /// </summary>
        /// 
        /// <param name="context">HTTP request context</param>
        /// <param name="dashPath">A path in **dashPath** string variable</param>
        /// 
        public void ProcessRequest(HttpListenerContext context, string dashPath)
        {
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
            Log.DebugFormat("Adding stream {0} {1}", streamIndex, mediaType.ToString());

            while (!Monitor.TryEnter(this))
            {
                if (stopping)
                    return;

                Task.Delay(10).Wait();
            }
            try
            {
                if (sink == null)
                    return;

                StreamDescriptor st = new StreamDescriptor()
                {
                    InputIndex = streamIndex,
                    MediaType = mediaType.Clone()
                };
                streams.Add(streamIndex, st);
            }
            catch (Exception x)
            {
                Log.DebugFormat("Unexpected exception {0}", x.ToString());
            }
            finally
            {
                Monitor.Exit(this);
            }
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
            while (!Monitor.TryEnter(this))
            {
                if (stopping)
                    return;

                Task.Delay(1).Wait();
            }
            try
            {
                // sink disposed
                if (disposed || state >= MediaState.Closing || sink == null)
                    return;

                if (!streams.ContainsKey(streamIndex))
                    return;

                StreamDescriptor sd = streams[streamIndex];
                sink.PushMedia(sd.InputIndex, packet);
            }
            catch (Exception x)
            {
                Log.DebugFormat("Unexpected exception {0}", x.ToString());
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Method raises the <see cref="DashServerSink.Error"/> event
        /// </summary>
        /// 
        /// <param name="errorDescription">Description of the error occured</param>
        /// <param name="isCritical">If <b>true</b> then sink will not can recover from this error and it is <see cref="Stop">stopped</see></param>
        /// 
        private void raiseError(string errorDescription, bool isCritical)
        {
            if (Error == null) return;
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
