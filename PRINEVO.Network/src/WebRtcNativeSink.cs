/*
 * Pushes media packets into a native WebRTC channel and forwards peer signalling to it, acting as
 * a network media sink. The expected order is Open to create the native session, AddStream for
 * each input, Start to register at most one video and one audio stream natively, PushMedia per
 * packet, and finally Stop or Dispose to close the session. Compressed audio goes through a
 * Decoder before pushing, while PCM and video pass through unchanged. One semaphore guards the
 * session handle, stream table and state, and the frequently called entry points poll it and give
 * up once stopping is set instead of blocking behind Stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using PRINEVO.Common;
using PRINEVO.MediaFoundation;
using PRINEVO.File.ISO;
using PRINEVO.Media;

namespace PRINEVO.Network
{
    public class WebRtcNativeSink : IMediaSink
    {
        /// <summary>
        /// Per-input bookkeeping: the type as adjusted in AddStream, whether packets are still
        /// sent, the caller's index, the native output index, and an optional audio decoder whose
        /// output replaces the input.
        /// </summary>
        private class StreamDescriptor
        {
            public MediaType MediaType { get; set; }

            public bool IsEnabled { get; set; }

            public int InputIndex { get; set; }

            public int OutputIndex { get; set; }

            public Decoder Decoder { get; set; }
        }
    
        /// <summary>
        /// Keyed by the caller's input stream index. Because the list is sorted, Start walks it in
        /// ascending index order, so the lowest accepted video and audio indices win the single
        /// slots. Open replaces it with an empty table.
        /// </summary>
        private SortedList<int, StreamDescriptor> streams;

        private bool disposed;

        /// <summary>
        /// Volatile because the task queued by invokeStateEvent reads it outside sem. Checks such
        /// as state &gt;= MediaState.Stopped rely on the enum's declared order.
        /// </summary>
        private volatile MediaState state;

        /// <summary>
        /// Stop sets this under sem, but the polling loops read it without sem, so waiting callers
        /// notice a shutdown and return instead of queuing behind it.
        /// </summary>
        private volatile bool stopping;

        private DateTime started = DateTime.Now;

        /// <summary>
        /// A binary semaphore used as a non-reentrant lock. A method that holds it must not call a
        /// member that takes it again, such as State or NativeSession, or it blocks itself.
        /// </summary>
        private Semaphore sem = new Semaphore(1, 1);

        /// <summary>
        /// Native session handle, where zero means no session. Each method that calls into the
        /// session returns early or throws while it is zero.
        /// </summary>
        private int webRtcSession;


        /// <summary>
        /// Throws before any state is created when the license check fails; otherwise it only
        /// assigns a fresh UniqueId.
        /// </summary>
        public WebRtcNativeSink()
        {
            if (!License.Check("WebRTC", PRINEVO.Common.License.Functions.PRINEVO_NET_WebRtcSink))
                throw new UnauthorizedAccessException("Invalid license");

            this.UniqueId = Guid.NewGuid();
        }


        public void Dispose()
        {
            // Release the resources
            Stop();

            // Taken again only after Stop has returned, because Stop acquires and releases sem
            // itself.
            sem.WaitOne();
            try
            {
                if (webRtcSession != 0)
                {
                    NativeMethods.WebRtcClose(webRtcSession);
                    webRtcSession = 0;
                }

                // Dispose decoders
                if (streams != null)
                    foreach (var stream in streams.Values)
                        if (stream.Decoder != null)
                            stream.Decoder.Dispose();

                // Once this is set, PushMedia and the peer methods return without touching the
                // session.
                disposed = true;
            }
            catch { }
            finally
            {
                sem.Release();
            }
        }


        public event EventHandler<ErrorEventArgs>   Error = null;

        public event EventHandler<MediaState>       StateChanged = null;


        public Guid UniqueId
        {
            get;
            set;
        }


        public string Uri
        {
            get;
            set;
        }


        public Func<string> NextUri
        {
            get;
            set;
        }


        /// <summary>
        /// Reads under sem, so it waits while Open, Start, Stop or a push holds the lock. Calling
        /// it from code already holding sem would block forever.
        /// </summary>
        public MediaState State
        {
            get
            {
                sem.WaitOne();
                var res = state;
                sem.Release();
                return res;
            }
        }


        public bool IsNetworkSink
        {
            get
            {
                return true;
            }
        }


        public int RotationPeriod
        {
            get;
            set;
        }


        /// <summary>
        /// Handle visible within the assembly, read under sem. It is zero before Open and after
        /// Stop.
        /// </summary>
        internal int NativeSession
        {
            get
            {
                sem.WaitOne();
                var res = webRtcSession;
                sem.Release();
                return res;
            }
        }


        public void Open()
        {
            sem.WaitOne();
            try
            {
                // Sanity
                if (state != MediaState.Undefined)
                    throw new Exception("Already opening");

                // Cleared here so the polling loops in the other methods wait for the lock instead
                // of bailing out.
                stopping = false;

                // The table is created only here. AddStream called before Open returns early on
                // the zero session handle and records nothing.
                streams = new SortedList<int, StreamDescriptor>();

                // Create WebRTC client
                if (NativeMethods.WebRtcCreateChannel(ref webRtcSession) != 0)
                    throw new Exception("Failed to create WebRTC session");

                // Reached only when the native channel was created. On failure the exception
                // propagates with the state still Undefined and no event raised.
                state = MediaState.Opened;
                invokeStateEvent();
            }
            finally
            {
                sem.Release();
            }
        }


        public void Start(bool delayedStart = false)
        {
            Log.DebugFormat("Starting pushing...");

            sem.WaitOne();
            try
            {
                // Sanity
                if (webRtcSession == 0)
                    throw new Exception("WebRTC session not ready");

                // Open must have succeeded and Start must not have run yet. On any throw below,
                // the state stays Opened.
                if (state != MediaState.Opened)
                    throw new Exception("WebRTC session not ready");

                if (streams == null || streams.Count == 0)
                    throw new ArgumentException("No media streams specified");

                // Output indices are dense, and only streams the native side accepts take one.
                // With inputs 0 video, 1 video and 2 audio, input 0 gets output 0, input 1 is
                // disabled and input 2 gets output 1.
                int outIndex = 0;

                bool hasVideo = false;
                bool hasAudio = false;

                // Initialize media streams
                foreach (var stream in streams.Values)
                {
                    var mediaType = stream.MediaType;

                    // Streams already disabled in AddStream are skipped and take no output index.
                    if (!stream.IsEnabled)
                        continue;

                    // Only one audio and one video stream can be activated
                    if (mediaType.ContentType == ContentType.Video)
                    {
                        if (hasVideo)
                        {
                            stream.IsEnabled = false;
                            continue;
                        }
                    }
                    else if (mediaType.ContentType == ContentType.Audio)
                    {
                        if (hasAudio)
                        {
                            stream.IsEnabled = false;
                            continue;
                        }
                    }
                    else
                    {
                        // Streams that are neither audio nor video are disabled for good, so
                        // PushMedia drops their packets.
                        stream.IsEnabled = false;
                        continue;
                    }

                    // A decoded stream is announced with the decoder's output type, which matches
                    // what PushMedia actually sends.
                    if (stream.Decoder != null)
                        mediaType = stream.Decoder.OutputMediaType;

                    var mediaParameter = mediaType.ToParameterString();
                    Log.DebugFormat("Adding stream {0} {1}", outIndex, mediaParameter);

                    // The second argument gives the media kind: 0 for video, 1 for audio. A
                    // nonzero result disables only this stream and claims no slot, so a later
                    // stream of the same kind can still be registered.
                    if (NativeMethods.WebRtcAddMediaType(webRtcSession, outIndex,
                        mediaType.ContentType == ContentType.Video ? 0 : 1,
                        mediaParameter) == 0)
                    {
                        stream.OutputIndex = outIndex++;

                        if (mediaType.ContentType == ContentType.Video)
                            hasVideo = true;
                        else if (mediaType.ContentType == ContentType.Audio)
                            hasAudio = true;
                    }
                    else
                    {
                        stream.IsEnabled = false;
                    }
                }

                // Start session
                if (NativeMethods.WebRtcStart(webRtcSession) != 0)
                    throw new Exception("Failed to start WebRTC session");

                // Set only after the native start succeeds. The event is queued while sem is still
                // held, which is why invokeStateEvent hands it to the thread pool.
                state = MediaState.Started;
                invokeStateEvent();

                Log.DebugFormat("Pushing started");
            }
            finally
            {
                sem.Release();
            }
        }


        public void Stop()
        {
            Log.DebugFormat("Stopping pushing...");

            sem.WaitOne();
            try
            {
                // Sanity
                if (state >= MediaState.Stopped)
                    return;

                // Set first so that callers polling for sem in AddStream, PushMedia and the peer
                // methods give up instead of waiting. Repeated Stop calls, including the one from
                // Dispose, return above without touching the session.
                stopping = true;

                // After the handle is zeroed, later native calls in the other methods return
                // early.
                if (webRtcSession != 0)
                {
                    NativeMethods.WebRtcClose(webRtcSession);
                    webRtcSession = 0;
                }

                // Dispose decoders
                if (streams != null)
                    foreach (var stream in streams.Values)
                        if (stream.Decoder != null)
                            stream.Decoder.Dispose();

                if (state < MediaState.Stopped)
                {
                    state = MediaState.Stopped;
                    invokeStateEvent();
                }

                Log.DebugFormat("Pushing stopped");
            }
            finally
            {
                sem.Release();
            }
        }


        public void AddStream(int streamIndex, MediaType mediaType)
        {
            Log.DebugFormat("Adding stream {0} {1}", streamIndex, mediaType);

            // Polls with a zero timeout every 10 ms instead of blocking. If Stop has begun, it
            // returns silently and the stream is not recorded.
            while (!sem.WaitOne(0))
            {
                if (stopping)
                    return;

                Task.Delay(10).Wait();
            }

            try
            {
                // Sanity
                if (webRtcSession == 0)
                    return;

                // Defaults below are written to the result of Clone, not to the mediaType
                // argument.
                var mt = mediaType.Clone();
                // A missing frame duration is derived at 10,000,000 units per second. For video it
                // is Den * 10,000,000 / Num, so 25/1 gives 400000. Audio assumes 1024 samples per
                // frame, so 44100 Hz gives 1024 * 10,000,000 / 44100 = 232199 after integer
                // division.
                if (mt.FrameDuration == 0)
                {
                    if (mt.ContentType == ContentType.Video)
                    {
                        // A null framerate is replaced by Rational(30) before dividing by its
                        // numerator.
                        if (mt.Framerate.IsNull())
                            mt.Framerate = new PRINEVO.Common.Rational(30);

                        mt.FrameDuration = mt.Framerate.Den * 10000000L / mt.Framerate.Num;
                    }
                    else if (mt.ContentType == ContentType.Audio)
                    {
                        // Defaulting a zero sample rate keeps the division below from dividing by
                        // zero.
                        if (mt.SampleRate == 0)
                            mt.SampleRate = 44100;

                        mt.FrameDuration = 1024 * 10000000L / mt.SampleRate;
                    }
                }

                Decoder decoder = null;
                var enabled = true;
                // Only audio is screened here. Video of any codec stays enabled and is passed
                // through as is.
                if (mt.ContentType == ContentType.Audio)
                {
                    // Check if audio type is supported
                    switch (mt.CodecId)
                    {
                        // PCM_S16LE audio is sent without a decoder.
                        case PRINEVO.Common.Codec.PCM_S16LE:

                            // Supported
                            break;
                        
                        case PRINEVO.Common.Codec.AAC:
                        case PRINEVO.Common.Codec.MP3:
                        case PRINEVO.Common.Codec.AC3:
                        case PRINEVO.Common.Codec.AMR:
                        case PRINEVO.Common.Codec.DTS:
                        case PRINEVO.Common.Codec.WMA:
                        case PRINEVO.Common.Codec.WMADRC:

                            // Try to create decoder
                            decoder = new Decoder(mt, null);
                            // A decoder that cannot be used is disposed. The stream is still
                            // recorded but disabled, so its packets are dropped rather than sent
                            // undecoded.
                            if (!decoder.IsUsable)
                            {
                                decoder.Dispose();
                                decoder = null;
                                enabled = false;
                            }

                            // Supported with decoder
                            break;

                        // Any other audio codec is recorded but disabled.
                        default:

                            // Unsupported
                            enabled = false;
                            break;
                    }
                }

                // Store stream info
                var stream = new StreamDescriptor()
                {
                    IsEnabled = enabled,
                    InputIndex = streamIndex,
                    OutputIndex = -1,
                    MediaType = mt,
                    Decoder = decoder,
                };
                // A duplicate streamIndex makes SortedList.Add throw. The catch only logs it, so
                // the first registration stays.
                streams.Add(streamIndex, stream);
            }
            catch (Exception x)
            {
                // Exceptions are logged and swallowed, so the caller's stream setup continues.
                Log.DebugFormat("Unexpected exception {0}", x.ToString());
            }
            finally
            {
                sem.Release();
            }
        }


        public void PushMedia(int streamIndex, PacketBuffer packet)
        {
            // Polls every 1 ms, faster than the other methods, and drops the packet if Stop has
            // begun.
            while (!sem.WaitOne(0))
            {
                if (stopping)
                    return;

                Task.Delay(1).Wait();
            }

            PacketBuffer packet2 = null;
            try
            {
                if (disposed)
                    return;

                // Sanity
                if (state >= MediaState.Stopped || webRtcSession == 0)
                    return;

                // Packets for unknown inputs or disabled streams, including those Start disabled,
                // are dropped silently.
                if (!streams.ContainsKey(streamIndex))
                    return;

                var stream = streams[streamIndex];
                if (!stream.IsEnabled)
                    return;

                // Decode
                if (stream.Decoder != null)
                {
                    // The decoder may hold back output for this input. After each push, Read is
                    // called again to drain any further decoded packets.
                    stream.Decoder.Write(packet);
                    packet2 = stream.Decoder.Read();
                }
                else
                {
                    // The pass-through packet gets an extra reference, so the Release after
                    // pushing balances it and leaves the caller's reference intact.
                    packet2 = packet;
                    packet2.AddRef();
                }

                while (packet2 != null)
                {
                    // Pass packet to channel
                    IntPtr dataPointer = IntPtr.Zero;
                    // dataMaxSize goes in as the packet size and is compared afterwards as the
                    // native buffer's capacity. The dataStreamIndex returned with the buffer is
                    // passed back to WebRtcPushMedia.
                    int dataMaxSize = packet2.ActualSize;
                    int dataStreamIndex = 0;

                    // If no native buffer is obtained, the packet is skipped but still released.
                    if (NativeMethods.WebRtcGetBuffer(ref dataPointer, ref dataMaxSize, ref dataStreamIndex) == 0)
                    {
                        // An oversized packet is cut to the buffer capacity after this warning,
                        // not split.
                        if (packet2.ActualSize > dataMaxSize)
                        {
                            Log.WarnFormat("Stream {0} [{1}] actual media size {2} is bigger than native packet size {3}", stream.InputIndex, stream.MediaType.ContentType, packet2.ActualSize, dataMaxSize);
                        }

                        // Copy data
                        Marshal.Copy(packet2.Buffer, 0, dataPointer, Math.Min(packet2.ActualSize, dataMaxSize));

                        // Timestamps and the key-frame flag pass through unchanged, and the output
                        // index is the one Start assigned.
                        NativeMethods.WebRtcPushMedia(webRtcSession, stream.OutputIndex, dataStreamIndex, Math.Min(packet2.ActualSize, dataMaxSize), packet2.Dts, packet2.Pts, packet2.KeyFrame);
                    }

                    // This drops the reference held for the push, whether the packet came from the
                    // decoder or from the AddRef above.
                    packet2.Release();
                    packet2 = null;

                    // Get available data from decoder
                    if (stream.Decoder != null)
                        packet2 = stream.Decoder.Read();
                }
            }
            finally
            {
                // sem is released first. packet2 is non-null here only when an exception left the
                // loop before its Release.
                sem.Release();
                if (packet2 != null)
                    packet2.Release();
            }
        }


        internal void AddPeer(long peerId)
        {
            // Peer signalling is forwarded only while the session is open. Calls arriving during
            // or after Stop, or after Dispose, are dropped.
            while (!sem.WaitOne(0))
            {
                if (stopping)
                    return;

                Task.Delay(10).Wait();
            }

            try
            {
                // Sanity
                if (disposed || stopping || state >= MediaState.Stopped || webRtcSession == 0)
                    return;

                // peerId is passed to the native session unchanged.
                NativeMethods.WebRtcAddPeer(webRtcSession, peerId);
            }
            finally
            {
                sem.Release();
            }
        }


        internal void DeletePeer(long peerId)
        {
            // Uses the same poll-and-bail pattern as AddPeer, so a removal that arrives during
            // shutdown is dropped.
            while (!sem.WaitOne(0))
            {
                if (stopping)
                    return;

                Task.Delay(10).Wait();
            }

            try
            {
                // Sanity
                if (disposed || stopping || state >= MediaState.Stopped || webRtcSession == 0)
                    return;

                // Not forwarded once the session is closed, since closing the session already ends
                // every native peer.
                NativeMethods.WebRtcDeletePeer(webRtcSession, peerId);
            }
            finally
            {
                sem.Release();
            }
        }


        internal void ProcessPeerMessage(long peerId, string message)
        {
            while (!sem.WaitOne(0))
            {
                if (stopping)
                    return;

                Task.Delay(10).Wait();
            }

            try
            {
                // Sanity
                if (disposed || stopping || state >= MediaState.Stopped || webRtcSession == 0)
                    return;

                // The message goes to the native session without any parsing here.
                NativeMethods.WebRtcProcessPeerMessage(webRtcSession, peerId, message);
            }
            finally
            {
                sem.Release();
            }
        }



        /// <summary>
        /// Raises StateChanged on the thread pool so handlers never run while sem is held. The
        /// handler receives state as read when the task runs, which can already be later than the
        /// transition that queued it.
        /// </summary>
        private void invokeStateEvent()
        {
            if (StateChanged != null)
                Task.Run(() =>
                {
                    StateChanged?.Invoke(this, this.state);
                });
        }


        /// <summary>
        /// Queues the Error event on the thread pool with the given description and criticality,
        /// the same way state changes are raised.
        /// </summary>
        private void raiseError(string errorDescription, bool isCritical)
        {
            if (Error != null)
                Task.Run(() =>
                {
                    Error.Invoke(this, new ErrorEventArgs()
                    {
                        ErrorDescription = errorDescription,
                        IsCritical = isCritical
                    });
                });
        }
    }
}
