/*
 * Fans the media of one source out to a set of sinks (network clients, a file recorder, forwarders
 * and a lazily created Web-RTC sink), with optional forward buffering. Samples arrive through the
 * source's NewSample event. With buffering off, they are pushed to each registered sink at once,
 * under the instance lock. With memory or disk buffering, they are queued for a background pushing
 * task. That task moves them into a DTS-keyed buffering queue, either keeping the packets in
 * memory or appending them to per-key-frame files in a session folder, and releases each one to
 * the sinks once wall-clock time has run the configured buffer duration past the oldest queued
 * timestamp. Entry points serialize on the instance monitor by polling Monitor.TryEnter, and they
 * give up once the point is disposed; a source disconnect raises Finalized either at once or after
 * the pushing task drains its queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRINEVO.Collections;
using PRINEVO.Common;
using PRINEVO.File.ISO;
using PRINEVO.Media;
using PRINEVO.RTMP;
using PRINEVO.RTSP;

namespace PRINEVO.Network
{
    /// <summary>
    /// Publishing point in streaming server.
    /// </summary>
    public sealed class PublishingPoint : IDisposable
    {
        /// <summary>
        /// Buffer sample structure.
        /// </summary>
        private class BufferSample
        {
            /// <summary>
            /// Sequence number taken from bufferSampleCounter. When the sample opens a new buffer
            /// file, this Id, formatted to 16 digits, becomes the file's name.
            /// </summary>
            public long Id { get; set; }

            /// <summary>
            /// Set only in memory mode, where the queue holds its own reference to the packet. Disk
            /// entries leave it null, which is how cleanupBuffer tells the two apart.
            /// </summary>
            public PacketBuffer Sample { get; set; }

            /// <summary>
            /// Disk mode only: FilePath, Offset and Length give the buffer file, byte position and
            /// byte count of the written packet, which pushSamples uses to read it back.
            /// </summary>
            public string FilePath { get; set; }

            public long Offset { get; set; }

            public int Length { get; set; }
        }

        /// <summary>
        /// Disposed flag
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Source media stream.
        /// </summary>
        private IMediaSource source = null;

        /// <summary>
        /// Control: audio is allowed.
        /// </summary>
        private volatile bool allowAudio = true;

        /// <summary>
        /// List of all available media streams.
        /// </summary>
        /// <remarks>
        /// Some codec info can be updated during a session, for example avcC flag can turn on and SPS and PPS become available.
        /// </remarks>
        private List<MediaType> streams = new List<MediaType>();

        /// <summary>
        /// Anchor stream for buffer synchronization.
        /// </summary>
        private int anchorStreamIndex = -1;

        /// <summary>
        /// Session creation timestamp.
        /// </summary>
        public DateTime Created { get; private set; } = DateTime.Now;

        /// <summary>
        /// List of all sinks receiving media: clients, writers and forwarders.
        /// </summary>
        private SortedList<Guid, ConnectedClient> sinks = null;

        /// <summary>
        /// List of fake sinks used for statistics collection.
        /// </summary>
        private SortedList<Guid, ConnectedClient> virtualSinks = null;

        /// <summary>
        /// File sink writer.
        /// </summary>
        private IMediaSink fileWriter = null;

        /// <summary>
        /// Source sample processing queue.
        /// </summary>
        private Queue<Tuple<object, NewSampleEventArgs>> sourceSamples = new Queue<Tuple<object, NewSampleEventArgs>>();

        /// <summary>
        /// Finalizing mode flag.
        /// </summary>
        private volatile bool finalizing = false;

        /// <summary>
        /// Pushing task.
        /// </summary>
        private Task pushingTask;        

        /// <summary>
        /// Buffering queue.
        /// </summary>
        private SortedList<long, BufferSample> bufferingQueue = new SortedList<long, BufferSample>(new DuplicateKeyComparer<long>());

        /// <summary>
        /// Files last timestamps
        /// </summary>
        private SortedList<string, long> fileLastTimestamp = new SortedList<string, long>();

        /// <summary>
        /// Pushing task running flag.
        /// </summary>
        private volatile bool pushingTaskRunning = true;

        /// <summary>
        /// Pushing task finished flag.
        /// </summary>
        private volatile bool pushingTaskFinished = false;

        /// <summary>
        /// Buffer duration.
        /// </summary>
        private long bufferDuration = 0;

        /// <summary>
        /// Timestamp when pushing started.
        /// </summary>
        private long pushingStarted = long.MinValue;

        /// <summary>
        /// First timestamp in queue when pushing started.
        /// </summary>
        private long baseQueueTimestamp = long.MinValue;

        /// <summary>
        /// Buffering type.
        /// </summary>
        private BufferingType bufferingType = BufferingType.None;

        /// <summary>
        /// Buffer sample ID.
        /// </summary>
        private long bufferSampleCounter = 0;

        /// <summary>
        /// Buffering type.
        /// </summary>
        public enum BufferingType
        {
            /// <summary>
            /// No buffering: Source_NewSample pushes each sample to the sinks on the event thread.
            /// </summary>
            None,
            /// <summary>
            /// Samples are held in memory, each with an added reference, until they are due.
            /// </summary>
            Memory,
            /// <summary>
            /// Samples are appended to files in the session buffer folder and read back one at a
            /// time when due.
            /// </summary>
            Disk
        }

        /// <summary>
        /// This session buffer folder.
        /// </summary>
        private string sessionBufferFolder;

        /// <summary>
        /// Buffer file.
        /// </summary>
        private FileStream bufferFile = null;

        /// <summary>
        /// Web-RTC native session.
        /// </summary>
        private volatile int webRtcSession = 0;

        /// <summary>
        /// Web-RTC native sink.
        /// </summary>
        private WebRtcNativeSink webRtcSink = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="PublishingPoint"/> class.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="source"></param>
        /// <param name="connectionInfo"></param>
        internal PublishingPoint(string path, IMediaSource source, ConnectionInfo connectionInfo)
        {
            PublishingPath = path;
            this.source = source;
            this.source.NewStream += Source_NewStream;
            this.source.NewSample += Source_NewSample;
            this.ConnectionInfo = connectionInfo;
            streams = new List<MediaType>();
            sinks = new SortedList<Guid, ConnectedClient>();
            virtualSinks = new SortedList<Guid, ConnectedClient>();
            WebRtcClients = new SortedList<long, WebRtcClientSink>();
            // Each source gets its own buffer folder, named by its UniqueId, under the local
            // application data folder. cleanupBuffer deletes the folder's files and then the
            // folder itself.
            sessionBufferFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordeNex", "buffer", this.source.UniqueId.ToString());

            Log.DebugFormat("Publishing point {0} id {1} created", PublishingPath, this.source.UniqueId);
            // A source that is already connected has its media types copied now. Otherwise streams
            // stays empty until Source_NewStream or startClient fills it.
            if (this.source.State >= MediaState.SourceConnected)
            {
                for (int i = 0; i < this.source.StreamCount; i++)
                {
                    var mediaType = this.source.GetMediaType(i);
                    streams.Add(mediaType);
                    Log.DebugFormat("Publishing point {0} new stream {1}: {2}", PublishingPath, i, mediaType.ToString());
                }
            }
        }

        /// <summary>
        /// Destroys the instance of <see cref="PublishingPoint"/> class.
        /// </summary>
        ~PublishingPoint()
        {
            Dispose();
        }

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                // Cleared before the wait so the pushing loop exits. processSourceSamples and
                // pushSamples test this flag while polling for the lock, so they return instead of
                // blocking on the monitor this method holds.
                pushingTaskRunning = false;
                if (pushingTask != null)
                {
                    // Wait for pushing task to finish.
                    while (!pushingTaskFinished)
                    {
                        // Polls every millisecond until pushingRoutine sets pushingTaskFinished as
                        // its last step.
                        Task.Delay(1).Wait();
                    }
                    pushingTask = null;
                }

                if (sinks.Count > 0)
                {
                    // Each sink is stopped before it is disposed, and the lists are then cleared
                    // so later pushes find no sinks.
                    foreach (var pair in sinks.Values)
                    {
                        pair.Sink.Stop();
                        pair.Sink.Dispose();
                    }
                    sinks.Clear();
                }

                if (virtualSinks.Count > 0)
                {
                    foreach (var pair in virtualSinks.Values)
                    {
                        pair.Sink.Stop();
                        pair.Sink.Dispose();
                    }
                    virtualSinks.Clear();
                }

                // Samples still waiting for the pushing task carry the reference added in
                // Source_NewSample, which is released here.
                while (sourceSamples.Count > 0)
                {
                    var item = sourceSamples.Dequeue();
                    item.Item2.Sample.Release();
                }

                // Closes the open buffer file, releases the in-memory buffered samples and deletes
                // the session buffer folder.
                cleanupBuffer();

                fileWriter = null;
                disposed = true;
                webRtcSink = null;
                // Detaching the handlers stops the source from calling into this instance after
                // teardown.
                source.NewStream -= Source_NewStream;
                source.NewSample -= Source_NewSample;
                Log.DebugFormat("Publishing point {0} id {1} disposed", PublishingPath, source.UniqueId);
            }
        }

        /// <summary>
        /// Manual client added
        /// </summary>
        public delegate void ManualClientAddedHandler(PublishingPoint sender, ConnectedClient client);

        /// <summary>
        /// Manual client added
        /// </summary>
        public event ManualClientAddedHandler ManualClientAdded;

        /// <summary>
        /// Finalized handler.
        /// </summary>
        /// <param name="sender"></param>
        public delegate void FinalizedHandler(PublishingPoint sender);

        /// <summary>
        /// Finalized event.
        /// </summary>
        public event FinalizedHandler Finalized;

        /// <summary>
        /// Publishing point path.
        /// </summary>
        public string PublishingPath { get; private set; }

        /// <summary>
        /// Media source.
        /// </summary>
        internal IMediaSource Source
        {
            get
            {
                lock (this)
                {
                    return source;
                }
            }
        }

        /// <summary>
        /// Connection info
        /// </summary>
        public ConnectionInfo ConnectionInfo { get; private set; }

        /// <summary>
        /// Controls if audio is allowed.
        /// </summary>
        public bool AllowAudio
        {
            get
            {
                return allowAudio;
            }
            set
            {
                // This pattern recurs throughout: poll Monitor.TryEnter every 10 ms rather than
                // block, and give up as soon as the point is disposed. Here a disposed point
                // ignores the new value without any signal.
                while (!Monitor.TryEnter(this))
                {
                    if (disposed){
                        return;
                    }
                    Task.Delay(10).Wait();
                }
                // Changed under the lock so the flag stays fixed while AddClient, startClient or
                // Source_NewSample is partway through a pass over streams or a sample.
                allowAudio = value;
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Web-RTC sink used to pull media.
        /// </summary>
        internal WebRtcNativeSink WebRtcSink
        {
            get
            {
                // Returns null instead of a sink when the point is disposed, whether that happens
                // before or after the lock is taken.
                while (!Monitor.TryEnter(this))
                {
                    if (disposed){
                        return null;
                    }
                    Task.Delay(10).Wait();
                }
                try
                {
                    if (disposed){
                        return null;
                    }

                    // The sink is created once and reused, so later calls return the same instance
                    // until Dispose clears it.
                    if (webRtcSink != null){
                        return webRtcSink;
                    }

                    webRtcSink = new WebRtcNativeSink();
                    webRtcSink.Open();

                    // Stored in a volatile field so WebRtcNativeSession can be read without taking
                    // the lock.
                    webRtcSession = webRtcSink.NativeSession;

                    var client = new ConnectedClient(this, webRtcSink, null, ClientType.Unspecified);

                    // If the source has not started yet, OnStarted starts this client later along
                    // with the other sinks.
                    if (source.State == MediaState.Started)
                    {
                        startClient(client);
                    }

                    // Registered under a fresh Guid, so from here on it receives each pushed
                    // sample like any other entry in sinks.
                    var id = Guid.NewGuid();
                    sinks.Add(id, client);

                    return webRtcSink;
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Get the Web RTC native session.
        /// The value will change if the client disconnects and then reconnects.
        /// </summary>
        internal int WebRtcNativeSession
        {
            get
            {
                return webRtcSession;
            }
        }

        /// <summary>
        /// Clients indexed by their sinks.
        /// </summary>
        internal SortedList<long, WebRtcClientSink> WebRtcClients { get; set; }

        /// <summary>
        /// Disconnects the source.
        /// </summary>
        public void Disconnect()
        {
            // Cleared before the lock is taken so a running pushing task stops at once.
            // OnSourceDisconnected later finds a stopped task, waits for it to exit and raises
            // Finalized without draining the buffer.
            pushingTaskRunning = false;
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // Only the source is stopped here; sinks stay registered until Dispose or
                // RemoveClient removes them.
                source.Stop();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Starts recording of media into a file.
        /// </summary>
        /// <param name="path">File path.</param>
        public Guid StartRecording(string path)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return Guid.Empty;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return Guid.Empty;
                }

                // Only one recording runs at a time: a second call throws until StopRecording
                // clears fileWriter.
                if (fileWriter != null)
                {
                    throw new Exception("File writer is already started");
                }
                fileWriter = new IsoSink(new ParsingParameters { WriteMediaDataLast = true });
                fileWriter.Uri = path;
                fileWriter.Open();
                var client = new ConnectedClient(this, fileWriter, null, ClientType.FileWriter);
                // Started now if the source is already running; otherwise OnStarted starts it with
                // the other sinks.
                if (source.State == MediaState.Started)
                {
                    startClient(client);
                }
                // Keyed by the writer's UniqueId, which is also the Guid returned to the caller.
                sinks.Add(fileWriter.UniqueId, client);

                // The event is raised on a thread-pool task, so handlers run outside this
                // instance's lock.
                Task.Run(() =>
                {
                    ManualClientAdded?.Invoke(this, client);
                });

                return fileWriter.UniqueId;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Stops recording of media into a file.
        /// </summary>
        public void StopRecording()
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // Does nothing when no recording is active.
                if (fileWriter == null)
                {
                    return;
                }
                sinks.Remove(fileWriter.UniqueId);
                fileWriter.Stop();
                fileWriter.Dispose();
                fileWriter = null;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Starts forwarding of media to a URI.
        /// </summary>
        public Guid StartForwarding(string uri)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return Guid.Empty;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return Guid.Empty;
                }
                INetworkSink fwd = null;

                // A malformed URI makes the Uri constructor throw. The lower-cased scheme then
                // picks the publisher: rtmp or rtmps gives an RTMP publisher, rtsp or rtsps an
                // RTSP publisher, and any other scheme throws ArgumentException.
                Uri u = new Uri(uri);
                switch (u.Scheme.ToLower())
                {
                    case "rtmp":
                    case "rtmps":
                        fwd = new RtmpPublisherSink();
                        break;

                    case "rtsp":
                    case "rtsps":
                        fwd = new RtspPublisherSink();
                        break;

                    default:
                        throw new ArgumentException("Unsupported protocol");
                }

                fwd.Uri = uri;
                fwd.Accept = true;
                fwd.PublishingPoint = PublishingPath;
                fwd.ReceivedUri = uri;

                var client = new ConnectedClient(this, fwd, null, ClientType.RtmpPublisher);
                // The forwarder is not started here, unlike a recording; OnStarted or
                // OnStarted(Guid) starts it once its state is SourceConnected.
                sinks.Add(fwd.UniqueId, client);

                Task.Run(() =>
                {
                    ManualClientAdded?.Invoke(this, client);
                });

                // Opened after the ManualClientAdded task is queued, so the handler may run before
                // or after Open returns.
                fwd.Open();

                return fwd.UniqueId;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Enables forward buffering of the specified duration.
        /// </summary>
        /// <param name="durationSec"></param>
        public void SetBuffering(int durationSec, BufferingType bufferingType)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return;
                }
                // A zero or negative duration throws, even when the requested type is None.
                if (durationSec <= 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                // Converted to DateTime ticks, the unit that pushSamples adds to sample DTS
                // values. For example, 10 seconds becomes 100,000,000 ticks.
                bufferDuration = durationSec * TimeSpan.TicksPerSecond;
                this.bufferingType = bufferingType;
                switch (bufferingType)
                {
                    case BufferingType.None:
                        // Turning buffering off stops the pushing task, waits for it to exit, then
                        // drops everything in the buffering queue. Samples already sitting in
                        // sourceSamples stay there until Dispose releases them.
                        pushingTaskRunning = false;
                        if (pushingTask != null)
                        {
                            // Wait for pushing task to finish.
                            while (!pushingTaskFinished)
                            {
                                Task.Delay(1).Wait();
                            }
                            pushingTask = null;
                        }
                        cleanupBuffer();
                        break;

                    case BufferingType.Memory:
                    case BufferingType.Disk:
                        // A task that is already running is reused, so only bufferingType and
                        // bufferDuration change.
                        if (pushingTask == null)
                        {
                            pushingTaskRunning = true;
                            pushingTaskFinished = false;
                            pushingTask = Task.Run(() =>
                            {
                                pushingRoutine();
                            });
                        }
                        break;
                }
                Log.DebugFormat("Set buffering {0} seconds in {1}", durationSec, bufferingType);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Adds new client.
        /// </summary>
        internal ConnectedClient AddClient(INetworkSink client, ConnectionInfo connectionInfo, bool isVirtual)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return null;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return null;
                }

                // Prepare client stream info.
                int index = 0;
                // Audio streams are skipped when audio is disallowed, but index still advances so
                // each stream keeps its source index. With audio off and streams [video, audio,
                // data], the client gets streams 0 and 2.
                foreach (var s in streams)
                {
                    if (s.ContentType != ContentType.Audio || allowAudio)
                    {
                        client.AddStream(index, s);
                    }
                    index++;
                }

                // Any inbound URI starting with rtmp, which includes rtmps, marks the client as an
                // RTMP publisher; any other URI makes it an RTSP player.
                var mode = connectionInfo.InboundUri.StartsWith("rtmp") ? ClientType.RtmpPublisher : ClientType.RtspPlayer;
                var x = new ConnectedClient(this, client, connectionInfo, mode);
                // Virtual sinks are only tracked: samples are pushed to sinks alone, and OnStarted
                // never starts virtual ones.
                if (isVirtual){
                    virtualSinks.Add(client.UniqueId, x);
                }
                else{
                    sinks.Add(client.UniqueId, x);
                }
                return x;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Removes client.
        /// </summary>
        internal void RemoveClient(Guid clientId)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // The regular list is checked first, and a Guid found there returns without
                // checking virtualSinks. An unknown Guid does nothing.
                if (sinks.ContainsKey(clientId))
                {
                    sinks[clientId].Sink.Dispose();
                    sinks.Remove(clientId);
                    return;
                }

                if (virtualSinks.ContainsKey(clientId))
                {
                    virtualSinks[clientId].Sink.Dispose();
                    virtualSinks.Remove(clientId);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Starts pulling.
        /// </summary>
        internal void OnStarted()
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return;
                }

                // Start clients.
                foreach (var pair in sinks)
                {
                    // startClient skips any sink whose state is not SourceConnected.
                    startClient(pair.Value);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Starts pulling from specific client.
        /// </summary>
        internal void OnStarted(Guid clientId)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return;
                }
                // A client that connects before the source has started is left for OnStarted() to
                // start.
                if (source.State != MediaState.Started)
                {
                    return;
                }
                if (sinks.ContainsKey(clientId))
                {
                    var client = sinks[clientId];
                    startClient(client);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Handles source disconnection.
        /// Graceful shutdown of clients and self-destruction when it's done.
        /// </summary>
        internal void OnSourceDisconnected()
        {
            // Set before the lock so a running pushingRoutine can see it and raise Finalized once
            // its queue drains, even while this method is still waiting for the lock.
            finalizing = true;

            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                // A task stopped by Disconnect never raises Finalized itself, so this method waits
                // for it to exit and clears it.
                if (pushingTask != null && !pushingTaskRunning)
                {
                    // Pushing task was stopped and will not finalize; wait for it to finish.
                    while (!pushingTaskFinished)
                    {
                        Task.Delay(1).Wait();
                    }
                    pushingTask = null;
                }

                // With no pushing task (buffering off, or a stopped task just cleared), Finalized
                // is raised here, inside the lock. Otherwise pushingRoutine raises it later.
                if (pushingTask == null)
                {
                    Finalized?.Invoke(this);
                    return;
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #region IMediaSource event handlers

        /// <summary>
        /// Handles new stream event.
        /// </summary>
        private void Source_NewStream(object sender, NewStreamEventArgs e)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                Task.Delay(10).Wait();
            }
            try
            {
                if (disposed){
                    return;
                }
                // Streams may be announced out of order, so the list is padded with null
                // placeholders up to StreamCount, and startClient refills them from the source.
                // For example, stream 2 of 3 arriving first leaves [null, null, type].
                while (streams.Count < e.StreamCount)
                {
                    streams.Add(null);
                }
                streams[e.StreamIndex] = e.MediaType;
                Log.DebugFormat("Publishing point {0} new stream {1}: {2}", PublishingPath, e.StreamIndex, e.MediaType.ToString());
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Handles new sample event.
        /// </summary>
        private void Source_NewSample(object sender, NewSampleEventArgs e)
        {
            while (!Monitor.TryEnter(this))
            {
                if (disposed){
                    return;
                }
                // Polls every millisecond rather than every 10 ms, since this handler runs once
                // per sample.
                Task.Delay(1).Wait();
            }
            try
            {
                if (disposed){
                    return;
                }

                // Video anchor.
                if ((anchorStreamIndex < 0) && (source.State == MediaState.Started))
                {
                    // The anchor is chosen once, on the first sample after the source starts: the
                    // first video stream if any, else the first audio stream. For [audio, video,
                    // video], index 0 is taken first, index 1 replaces it because video beats
                    // audio, and index 2 leaves it at 1. Disk buffering starts a new file at each
                    // key frame of this stream.
                    int index = 0;
                    foreach (var media in streams)
                    {
                        if ((media.ContentType == ContentType.Video) || (media.ContentType == ContentType.Audio))
                        {
                            if ((anchorStreamIndex < 0) || ((streams[anchorStreamIndex].ContentType == ContentType.Audio) && (media.ContentType == ContentType.Video)))
                            {
                                anchorStreamIndex = index;
                            }
                        }
                        index++;
                    }
                }

                // Samples whose stream index has not been announced yet are dropped.
                if (e.Sample.StreamIndex < streams.Count)
                {
                    // Nothing is forwarded until the source reports Started, and audio samples are
                    // dropped while audio is disallowed.
                    bool write = (source.State == MediaState.Started);

                    var stream = streams[e.Sample.StreamIndex];
                    if (stream.ContentType == ContentType.Audio && allowAudio == false)
                    {
                        write = false;
                    }

                    if (write)
                    {
                        switch (bufferingType)
                        {
                            case BufferingType.None:
                                // Send frame to all registered clients.
                                foreach (var pair in sinks)
                                {
                                    // Pushed on the event thread while the lock is held; virtual
                                    // sinks receive nothing.
                                    pair.Value.Sink.PushMedia(e.Sample.StreamIndex, e.Sample);
                                }
                                break;

                            case BufferingType.Memory:
                            case BufferingType.Disk:
                                // Queue sample for processing.
                                if (pushingTaskRunning)
                                {
                                    // Queued only while the pushing task is meant to run. The
                                    // added reference keeps the packet alive after the handler
                                    // returns; processSourceSamples or Dispose releases it.
                                    sourceSamples.Enqueue(new Tuple<object, NewSampleEventArgs>(sender, e));
                                    e.Sample.AddRef();
                                }
                                break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion

        /// <summary>
        /// Starts the client.
        /// </summary>
        private void startClient(ConnectedClient client)
        {
            // Refreshes the cached media types from the source when streams is shorter than
            // StreamCount or holds placeholders from Source_NewStream. When this happens, every
            // existing entry is also overwritten with the source's current type.
            if (streams.Count < source.StreamCount || streams.Contains(null))
            {
                for (int i = 0; i < source.StreamCount; i++)
                {
                    if (i < streams.Count)
                    {
                        streams[i] = source.GetMediaType(i);
                    }
                    else
                    {
                        streams.Add(source.GetMediaType(i));
                    }
                }
            }

            // A sink that is not in the SourceConnected state is left untouched: no streams are
            // added and it is not started.
            if (client.Sink.State != MediaState.SourceConnected)
            {
                return;
            }

            int index = 0;
            // Same filtering as AddClient: audio streams are left out while audio is disallowed,
            // and each stream keeps its source index.
            foreach (var s in streams)
            {
                if (s.ContentType != ContentType.Audio || allowAudio)
                {
                    client.Sink.AddStream(index, s);
                }
                index++;
            }

            client.Sink.Start(false);
        }

        #region Buffering

        /// <summary>
        /// Pushing routine.
        /// </summary>
        private void pushingRoutine()
        {
            Log.DebugFormat("Pushing thread started");
            // Each pass moves newly arrived samples into the buffering queue, pushes whatever is
            // due, then sleeps 10 ms, so output timing has roughly that granularity.
            while (pushingTaskRunning && !disposed)
            {
                processSourceSamples();
                pushSamples();

                // While finalizing, the routine keeps pushing until the queue is empty, then
                // raises Finalized and exits.
                if (finalizing && (bufferingQueue.Count == 0))
                {
                    Finalized?.Invoke(this);
                    break;
                }

                Task.Delay(10).Wait();
            }
            Log.DebugFormat("Pushing thread finished");
            // Set last, so waiters in Dispose, SetBuffering and OnSourceDisconnected proceed only
            // after the loop has stopped touching the buffer and the sinks.
            pushingTaskFinished = true;
        }

        /// <summary>
        /// Cleans-up buffer, releases buffered media samples.
        /// </summary>
        private void cleanupBuffer()
        {
            // The buffer file is closed first, so it is no longer held open when the folder's
            // files are deleted below.
            if (bufferFile != null)
            {
                bufferFile.Dispose();
                bufferFile = null;
            }

            int count = 0;
            while (bufferingQueue.Count > 0)
            {
                // Disk entries have no Sample, so only in-memory packets are released and counted.
                if (bufferingQueue.Values[0].Sample != null)
                {
                    bufferingQueue.Values[0].Sample.Release();
                    count++;
                }
                bufferingQueue.RemoveAt(0);
            }

            Log.DebugFormat("Released {0} buffers", count);

            // Deletes each file in the session folder and then the folder; processSourceSample
            // recreates it at the next anchor key frame in disk mode.
            if (Directory.Exists(sessionBufferFolder))
            {
                foreach (var file in Directory.GetFiles(sessionBufferFolder))
                {
                    Log.DebugFormat("Deleting file {0}", file);
                    System.IO.File.Delete(file);
                }
                Log.DebugFormat("Deleting folder {0}", sessionBufferFolder);
                Directory.Delete(sessionBufferFolder);
            }
        }

        /// <summary>
        /// Processes source samples.
        /// </summary>
        private void processSourceSamples()
        {
            while (pushingTaskRunning && !disposed)
            {
                // Polls for the lock, and stops if the task is told to stop or the point is
                // disposed in the meantime.
                if (!Monitor.TryEnter(this))
                {
                    if (!pushingTaskRunning || disposed){
                        break;
                    }
                    Task.Delay(1).Wait();
                }
                else
                {
                    Tuple<object, NewSampleEventArgs> item = null;
                    if (sourceSamples.Count > 0)
                    {
                        item = sourceSamples.Dequeue();
                    }
                    // The lock covers only the dequeue, so Source_NewSample can keep queueing
                    // while this sample is buffered or written to disk.
                    Monitor.Exit(this);

                    if (item == null)
                    {
                        // Returns to pushingRoutine once the queue is empty.
                        break;
                    }

                    processSourceSample(item.Item1, item.Item2);
                    // Releases the reference added in Source_NewSample; memory mode has already
                    // added its own reference for the buffering queue.
                    item.Item2.Sample.Release();
                }
            }
        }

        /// <summary>
        /// Processes one source sample.
        /// </summary>
        private void processSourceSample(object sender, NewSampleEventArgs e)
        {
            // Quit some threads
            if (!pushingTaskRunning || disposed){
                return;
            }

            int streamIndex = e.Sample.StreamIndex;
            PacketBuffer sample = e.Sample;

            switch (bufferingType)
            {
                // Process in memory.
                case BufferingType.Memory:
                    // The queue keeps its own reference, which pushSamples releases after the
                    // push, or cleanupBuffer releases if the buffer is dropped.
                    var memItem = new BufferSample { Id = bufferSampleCounter++, Sample = sample };
                    bufferingQueue.Add(sample.Dts, memItem);
                    sample.AddRef();
                    break;

                // Process on disk.
                case BufferingType.Disk:
                    var fileItem = new BufferSample { Id = bufferSampleCounter++ };

                    // Create new file for IDR frames of primary stream.
                    if ((streamIndex == anchorStreamIndex) && sample.KeyFrame)
                    {
                        // Each key frame on the anchor stream closes the current file and starts a
                        // new one, creating the session folder if needed.
                        if (!Directory.Exists(sessionBufferFolder))
                        {
                            Log.DebugFormat("Creating folder {0}", sessionBufferFolder);
                            Directory.CreateDirectory(sessionBufferFolder);
                        }

                        // The name is the sample's Id zero-padded to 16 digits, so names sort in
                        // creation order. For example, Id 42 gives 0000000000000042. That ordering
                        // lets pushSamples delete the oldest files first.
                        var path = Path.Combine(sessionBufferFolder, fileItem.Id.ToString("D16"));
                        if (bufferFile != null)
                        {
                            bufferFile.Dispose();
                        }

                        // Opened with FileShare.Read so pushSamples can read entries back while
                        // this stream stays open for writing.
                        bufferFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        // The file's highest DTS starts at 0 and is raised below as samples are
                        // written.
                        fileLastTimestamp.Add(path, 0);
                    }
                    else if (bufferFile == null)
                    {
                        // Until the first anchor key frame opens a file, disk-mode samples are
                        // dropped, so buffered output begins at a key frame.
                        break;
                    }

                    // Offset is the write position before WriteTo, so Offset and Length locate
                    // exactly this packet's bytes.
                    fileItem.FilePath = bufferFile.Name;
                    fileItem.Offset = bufferFile.Position;
                    fileItem.Length = sample.ActualSize;

                    bufferingQueue.Add(sample.Dts, fileItem);
                    sample.WriteTo(bufferFile);
                    // Flushed so the bytes reach the file before pushSamples opens it separately
                    // to read them.
                    bufferFile.Flush();

                    // Update file timestamp.
                    if (sample.Dts > fileLastTimestamp[bufferFile.Name])
                    {
                        // Tracks the highest DTS written to each file; once a pushed sample's DTS
                        // passes it, pushSamples deletes the file.
                        fileLastTimestamp[bufferFile.Name] = sample.Dts;
                    }
                    break;
            }
        }

        /// <summary>
        /// Pushes samples from buffering queue.
        /// </summary>
        private void pushSamples()
        {
            // Outside finalizing, an empty queue resets the clock, so the next sample waits a
            // fresh full buffer duration instead of being pushed at once.
            if (bufferingQueue.Count == 0)
            {
                if (!finalizing && pushingStarted != long.MinValue)
                {
                    Log.DebugFormat("Publishing point {0} queue exhaused, re-synching...", PublishingPath);
                    pushingStarted = long.MinValue;
                    baseQueueTimestamp = long.MinValue;
                }
                return;
            }

            // Check if buffer is too long
            if (bufferingQueue.Count >= 2)
            {
                // If the queued span reaches one and a half times the buffer duration, the clock
                // is re-anchored to the oldest sample. With 10-second buffering, that span is 15
                // seconds, or 150,000,000 ticks.
                var length = bufferingQueue.Keys[bufferingQueue.Count - 1] - bufferingQueue.Keys[0];
                if (length >= bufferDuration * 3 / 2)
                {
                    Log.DebugFormat("Publishing point {0} queue is too long {1}, re-synching...", PublishingPath, length);
                    pushingStarted = long.MinValue;
                    baseQueueTimestamp = long.MinValue;
                }
            }         

            // Anchors wall-clock time to the oldest queued DTS; the arithmetic treats DTS values
            // as the same tick unit as DateTime.
            if (pushingStarted == long.MinValue)
            {
                pushingStarted = DateTime.Now.Ticks;
                baseQueueTimestamp = bufferingQueue.Keys[0];
            }

            // Samples with DTS up to this value are due, so the stream plays out at real-time
            // rate, delayed by bufferDuration. With a base DTS of 1,000,000,000, a 5-second buffer
            // (50,000,000) and 6 seconds elapsed (60,000,000), the value is 1,010,000,000, so
            // samples up to one second past the base are sent.
            long pushingTimestamp = DateTime.Now.Ticks - pushingStarted + baseQueueTimestamp - bufferDuration;
            if (pushingTimestamp < bufferingQueue.Keys[0])
            {
                return;
            }

            do
            {
                var timestamp = bufferingQueue.Keys[0];
                var item = bufferingQueue.Values[0];
                // The entry is removed before the lock is taken, so a sample whose push is
                // abandoned below is released and never retried.
                bufferingQueue.RemoveAt(0);

                PacketBuffer sample = null;
                switch (bufferingType)
                {
                    // Get in-memory sample.
                    case BufferingType.Memory:
                        sample = item.Sample;
                        break;

                    // Read one sample from a file.
                    case BufferingType.Disk:
                        // A separate read stream opened with FileShare.ReadWrite lets
                        // processSourceSample keep its file open for writing.
                        using (var stream = new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            stream.Position = item.Offset;

                            // Locks a buffer of the recorded Length and fills it from the stored
                            // offset; it is released after the push, like a memory sample.
                            sample = MediaGlobal.LockBuffer(item.Length);
                            sample.ReadFrom(stream);
                        }

                        // Delete obsolete files.
                        while ((fileLastTimestamp.Count > 0) && (fileLastTimestamp.Values[0] < timestamp))
                        {
                            // Files are visited oldest first by their padded names. Each one whose
                            // highest DTS is below this sample's is deleted, since the queue is
                            // drained in DTS order.
                            System.IO.File.Delete(fileLastTimestamp.Keys[0]);
                            fileLastTimestamp.RemoveAt(0);
                        }
                        break;
                }

                while (!Monitor.TryEnter(this))
                {
                    // If the task is stopping or the point is disposed, the sample is released and
                    // its push is dropped.
                    if (disposed || !pushingTaskRunning)
                    {
                        if (sample != null)
                        {
                            sample.Release();
                        }
                        return;
                    }
                    Task.Delay(1).Wait();
                }

                // Pushed under the lock so sinks cannot be added or removed mid-loop. An exception
                // from one sink skips the remaining sinks for this sample and is only logged.
                try
                {
                    // Send sample to all registered clients.
                    foreach (var pair in sinks)
                    {
                        pair.Value.Sink.PushMedia(sample.StreamIndex, sample);
                    }
                }
                catch (Exception e)
                {
                    Log.DebugFormat("Pushing exception: {0}", e.ToString());
                }
                finally
                {
                    Monitor.Exit(this);
                }


                // Releases the queue's reference in memory mode, or the buffer locked above in
                // disk mode.
                if (sample != null)
                {
                    sample.Release();
                }

            } while (bufferingQueue.Count > 0 && pushingTimestamp >= bufferingQueue.Keys[0]);
        }

        #endregion
    }
}
