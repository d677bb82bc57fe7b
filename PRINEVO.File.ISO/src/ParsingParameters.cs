/*
 * Holds the options for reading or writing a file together with the state that the boxes share
 * while doing so. That state includes the stream table, the DTS-keyed sample list and the base
 * timestamp. CopyInitialParamerersFrom carries only the public options over into a new instance.
 */
using System;
using System.Collections.Generic;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    public class ParsingParameters
    {
        internal const long MaxTimestampGap = 30000000;
        internal const uint MaxSampleCountGap = 100;
        /// <summary>
        /// The starting value of HeadersUpdateIntervalInFrames and the value it is reset to when
        /// copying from null.
        /// </summary>
        internal const long DefaultHeadersUpdateInterval = 30;

        public bool IsNetwork { get; set; }
        public bool ReadMediaData { get; set; }
        public bool WriteMediaDataLast { get; set; }
        public bool UseSegments { get; set; }
        public bool PrefillHeaders { get; set; }
        public TimeSpan ExpectedFileDuration { get; set; }
        public long HeadersUpdateIntervalInFrames { get; set; } = DefaultHeadersUpdateInterval;
        public bool PreserveH264Nals { get; set; }

        internal ushort CurrentChannelCount { get; set; }
        internal uint CurrentSampleCount { get; set; }
        internal uint AnchorTrackId { get; set; }

        /// <summary>
        /// Streams is keyed by track ID. Samples is keyed by DTS, so it holds at most one sample
        /// per DTS value across all tracks.
        /// </summary>
        internal SortedList<uint, StreamInformation> Streams { get; set; }
        internal SortedList<long, PacketBuffer> Samples { get; set; }
        /// <summary>
        /// long.MinValue means not yet set. Until it is set, MediaDataBox holds samples back as
        /// pre-roll and FlushMedia writes nothing.
        /// </summary>
        internal long BaseTimestamp { get; set; } = long.MinValue;
        /// <summary>
        /// Together these count how many samples in a row were read from the same track, and the
        /// count resets whenever the track changes.
        /// </summary>
        internal uint LastReadStream { get; set; }
        internal long ConsecutiveReads { get; set; }

        internal HandlerBox CurrentHandler { get; set; }

        /// <summary>
        /// Copies only the public options and leaves internal state such as Streams, Samples and
        /// BaseTimestamp untouched. A null source resets those options to false, a zero duration
        /// and the default update interval.
        /// </summary>
        internal void CopyInitialParamerersFrom(ParsingParameters from)
        {
            if (from != null)
            {
                this.IsNetwork = from.IsNetwork;
                this.ReadMediaData = from.ReadMediaData;
                this.WriteMediaDataLast = from.WriteMediaDataLast;
                this.UseSegments = from.UseSegments;
                this.PrefillHeaders = from.PrefillHeaders;
                this.ExpectedFileDuration = from.ExpectedFileDuration;
                this.HeadersUpdateIntervalInFrames = from.HeadersUpdateIntervalInFrames;
                this.PreserveH264Nals = from.PreserveH264Nals;
            }
            else
            {
                this.IsNetwork = false;
                this.ReadMediaData = false;
                this.WriteMediaDataLast = false;
                this.UseSegments = false;
                this.PrefillHeaders = false;
                this.ExpectedFileDuration = TimeSpan.FromSeconds(0);
                this.HeadersUpdateIntervalInFrames = DefaultHeadersUpdateInterval;
                this.PreserveH264Nals = false;
            }
        }
    }
}
