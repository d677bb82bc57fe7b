/*
 * Presents an incoming RTMP publish as a media source. The owning RTMP code drives it through the
 * internal OnStart, OnNewSample, OnDisconnect, OnError and OnPing calls, and Stop only asks that
 * code to drop the connection through ForceDisconnect. A caller may ask for per-stream output
 * types with SetDesiredOutputType, and matching decoders convert samples for those streams while
 * other streams pass through unchanged. The first sample after a decoder change is flagged as a
 * discontinuity, and Open, Start and the reference counting do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;

using PRINEVO.Common;
using PRINEVO.Media;
using PRINEVO.Network;

namespace PRINEVO.RTMP
{
    /// <summary>
    /// RTMP publishing source.
    /// </summary>
    public class RtmpPublisherSource : INetworkSource
    {
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<NewStreamEventArgs> NewStream;
        public event EventHandler<NewSampleEventArgs> NewSample;
        public event EventHandler<MediaState> StateChanged;

        public event EventHandler<TimeSpan> PingReceived;
        internal event EventHandler ForceDisconnect;

        public bool Accept { get; set; }
        public string PublishingPoint { get; set; }
        public string ReceivedUri { get; set; }
        public IPEndPoint EndPoint { get; internal set; }
        public ExtendedSocketError SocketError { get; internal set; }

        public string Uri { get { return ReceivedUri; } set { } }

        public int StreamCount => Streams.Count;
        /// <summary>
        /// Only OnStart and OnDisconnect move the state forward, and each step raises StateChanged
        /// synchronously.
        /// </summary>
        public MediaState State { get; internal set; } = MediaState.Opening;

        public bool IsNetworkSource => true;
        public bool IsDisposed => false;
        public int RefCount => 0;

        public NetworkStat CurrentStat { get; internal set; } = null;

        /// <summary>
        /// Input media types by stream index, read by OnStart and createDecoders.
        /// </summary>
        internal List<MediaType> Streams { get; set; } = new List<MediaType>();

        private bool desiredTypesDirty = false;
        private List<MediaType> desiredTypes = new List<MediaType>();
        /// <summary>
        /// desiredTypes, decoders and discontinuity are parallel lists indexed by stream index and
        /// grown together.
        /// </summary>
        private List<IDecoder> decoders = new List<IDecoder>(); // corresponding to desired types
        private List<bool> discontinuity = new List<bool>(); // corresponding to decoders
        private List<MediaType> outputTypes = new List<MediaType>();
        
        internal RtmpPublisherSource()
        {
        }

        ~RtmpPublisherSource()
        {
            Dispose();
        }

        public void AddRef()
        {
        }

        public void Release()
        {
        }

        public void Open()
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
            ForceDisconnect?.Invoke(this, null);
        }

        public MediaType GetMediaType(int streamIndex)
        {
            if (streamIndex >= outputTypes.Count)
            {
                return null;
            }
            return outputTypes[streamIndex].Clone();
        }

        public void Discard(Dictionary<int, bool> values)
        {
            throw new NotSupportedException();
        }

        public void SetDesiredOutputType(int streamIndex, MediaType mediaType)
        {
            // Grows the parallel lists with empty entries; for example, index 2 on empty lists
            // adds three entries.
            while (desiredTypes.Count <= streamIndex)
            {
                desiredTypes.Add(null);
                decoders.Add(null);
                discontinuity.Add(false);
            }
            desiredTypes[streamIndex] = mediaType.Clone();

            // Replacing a type disposes the old decoder and flags the stream, so its next output
            // is marked as a discontinuity.
            if (streamIndex < decoders.Count && decoders[streamIndex] != null)
            {
                decoders[streamIndex].Dispose();
                decoders[streamIndex] = null;
                discontinuity[streamIndex] = true;
            }

            desiredTypesDirty = true;

            // Before the start, decoders are built later in OnStart.
            if (State == MediaState.Started)
            {
                createDecoders();
            }
        }

        public void Dispose()
        {
            foreach (var decoder in decoders)
            {
                if (decoder != null)
                {
                    decoder.Dispose();
                }
            }
            decoders.Clear();
        }

        internal void OnNewSample(PacketBuffer mediaSample)
        {
            IDecoder decoder = null;

            if (mediaSample.StreamIndex < decoders.Count)
            {
                decoder = decoders[mediaSample.StreamIndex];
            }

            // Without a decoder, the sample itself is forwarded, and the pending discontinuity
            // flag is moved onto it.
            if (decoder == null)
            {
                if (mediaSample.StreamIndex < discontinuity.Count && discontinuity[mediaSample.StreamIndex])
                {
                    mediaSample.Discontinuity = true;
                    discontinuity[mediaSample.StreamIndex] = false;
                }
                NewSample?.Invoke(this, new NewSampleEventArgs { Sample = mediaSample });
                return;
            }

            try
            {
                decoder.Write(mediaSample);
            }
            catch (Exception x)
            {
                Log.DebugFormat(UniqueId, "Decode write exception {0}", x.ToString());
            }

            PacketBuffer outputSample = null;
            // Drains all decoded output until Read returns null or throws; each output is released
            // right after the NewSample handlers return, and empty outputs are released without
            // being raised.
            do
            {
                if (outputSample != null)
                {
                    if (outputSample.ActualSize > 0)
                    {
                        outputSample.StreamIndex = mediaSample.StreamIndex;
                        if (mediaSample.StreamIndex < discontinuity.Count && discontinuity[mediaSample.StreamIndex])
                        {
                            outputSample.Discontinuity = true;
                            discontinuity[mediaSample.StreamIndex] = false;
                        }
                        NewSample?.Invoke(this, new NewSampleEventArgs { Sample = outputSample });
                    }

                    outputSample.Release();
                    outputSample = null;
                }

                try
                {
                    outputSample = (PacketBuffer)decoder.Read();
                }
                catch (Exception x)
                {
                    Log.DebugFormat(UniqueId, "Decode read exception {0}", x.ToString());
                }

            } while (outputSample != null);
        }

        internal void OnStart()
        {
            if (State < MediaState.Connected)
            {
                State = MediaState.Connected;
                StateChanged?.Invoke(this, State);
            }

            // Output types start as copies of the input types, and createDecoders then replaces
            // those of decoded streams.
            for (int index = 0; index < Streams.Count; ++index)
            {
                outputTypes.Add(Streams[index].Clone());
            }

            if (desiredTypesDirty)
            {
                createDecoders();
            }

            // Announces each stream with its final output type before the state becomes Started.
            for (int index = 0; index < Streams.Count; ++index)
            {
                NewStream?.Invoke(this, new NewStreamEventArgs {
                    StreamIndex = index,
                    StreamCount = StreamCount,
                    MediaType = outputTypes[index].Clone()
                });
            }

            if (State < MediaState.Started)
            {
                State = MediaState.Started;
                StateChanged?.Invoke(this, State);
            }
        }

        internal void OnDisconnect()
        {
            if (State < MediaState.Disconnected)
            {
                State = MediaState.Disconnected;
                StateChanged?.Invoke(this, State);
            }
        }

        internal void OnError(string errorDescription)
        {
            Error?.Invoke(this, new ErrorEventArgs { ErrorDescription = errorDescription, IsCritical = true });
        }

        internal void OnPing(TimeSpan ts)
        {
            PingReceived?.Invoke(this, ts);
        }

        /// <summary>
        /// Skips streams with no desired type or with an existing decoder, and stops at the first
        /// index beyond the known input streams. When a decoder can't be built, the failure is
        /// logged and that stream passes through undecoded.
        /// </summary>
        private void createDecoders()
        {
            for (int index = 0; index < desiredTypes.Count; ++index)
            {
                var desiredType = desiredTypes[index];
                if (desiredType == null || decoders[index] != null)
                {
                    continue;
                }

                if (index >= Streams.Count)
                {
                    return;
                }

                var inputType = Streams[index];

                var decoder = DecoderFactory.Create(inputType, desiredType, null);
                if (decoder == null || decoder.IsUsable == false)
                {
                    if (decoder != null)
                    {
                        decoder.Dispose();
                    }
                    Log.ErrorFormat(UniqueId, "Failed to create decoder from {0} to {1}", inputType, desiredType);
                    continue;
                }

                decoders[index] = decoder;
                outputTypes[index] = decoder.OutputMediaType.Clone();
                discontinuity[index] = true;

                // After the start, a new decoder's output type is announced at once with
                // NewStream.
                if (State == MediaState.Started)
                {
                    NewStream?.Invoke(this, new NewStreamEventArgs {
                        MediaType = decoder.OutputMediaType.Clone(),
                        StreamCount = Streams.Count,
                        StreamIndex = index
                    });
                }
            }
            desiredTypesDirty = true;
        }
    }
}
