/*
 * Holds one timeline entry's start time, duration, segment number and repeat count; SegmentCount
 * defaults to one and RepeatCount to zero.
 */
namespace PRINEVO.DASH
{
    internal class DashSegmentTimelineElement
    {
        public long StartTime { get; set; }
        public long Duration { get; set; }
        public long SegmentNumber { get; set; }
        public int RepeatCount { get; set; }
        public long SegmentCount { get; set; } = 1;

        public DashSegmentTimelineElement() { }
    }
}
