/*
 * Wraps an ordered list of timeline elements, empty at construction.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashSegmentTimeline
    {
        public List<DashSegmentTimelineElement> Elements { get; set; } = new List<DashSegmentTimelineElement>();

        public DashSegmentTimeline() { }
    }
}
