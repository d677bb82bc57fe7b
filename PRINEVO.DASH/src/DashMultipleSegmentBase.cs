/*
 * Extends DashSegmentBase with a duration, a start number, an optional timeline and a bitstream
 * switching URL; StartNumber defaults to zero.
 */
namespace PRINEVO.DASH
{
    internal class DashMultipleSegmentBase : DashSegmentBase
    {
        public long Duration { get; set; }
        public long StartNumber { get; set; }
        public DashSegmentTimeline SegmentTimeline { get; set; }
        public DashUrl BitstreamSwitching { get; set; }

        public DashMultipleSegmentBase() { }
    }
}
