/*
 * Holds the segment timing and indexing fields shared with DashMultipleSegmentBase and its
 * subclasses.
 */
using System;

using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashSegmentBase
    {
        /// <summary>
        /// Starts at new Rational(1) rather than the type default.
        /// </summary>
        public Rational Timescale { get; set; } = new Rational(1);
        public long PresentationTimeOffset { get; set; }
        public long PresentationDuration { get; set; }
        public TimeSpan? TimeShiftBufferDepth { get; set; }
        public Tuple<long, long> IndexRange { get; set; }
        public bool IndexRangeExact { get; set; }
        public TimeSpan? AvailabilityTimeOffset { get; set; }
        /// <summary>
        /// Defaults to true, while DashUrl keeps its own copy as a nullable bool.
        /// </summary>
        public bool AvailabilityTimeComplete { get; set; } = true;
        public DashUrl Initialization { get; set; }
        public DashUrl RepresentationIndex { get; set; }

        public DashSegmentBase() { }
    }
}
