/*
 * Models the top of a presentation description: timing values, profiles, base URLs, locations and
 * the ordered periods, metrics and descriptor lists. Each collection starts empty, and optional
 * times are nullable so an absent value stays distinct from zero.
 */
using System;
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashMediaPresentationDescription
    {
        public string Id { get; set; }
        public DashMediaPresentationType PresentationType { get; set; }
        public DateTime? PublishTime { get; set; }
        public DateTime? AvailabilityStartTime { get; set; }
        public DateTime? AvailabilityEndTime { get; set; }
        public TimeSpan? Duration { get; set; }
        public TimeSpan? MinUpdatePeriod { get; set; }
        /// <summary>
        /// The only non-nullable duration here, so it reads as TimeSpan.Zero when never set.
        /// </summary>
        public TimeSpan MinBufferTime { get; set; }
        public TimeSpan? TimeShiftBufferDepth { get; set; }
        public TimeSpan? SuggestedPresentationDelay { get; set; }
        public TimeSpan? MaxSegmentDuration { get; set; }
        public TimeSpan? MaxSubsegmentDuration { get; set; }
        public List<string> Profiles { get; set; } = new List<string>();
        public List<DashProgramInformation> ProgramInformations { get; set; } = new List<DashProgramInformation>();
        public List<DashUrl> BaseUrls { get; set; } = new List<DashUrl>();
        public List<string> Locations { get; set; } = new List<string>();
        /// <summary>
        /// Keyed by a long, so periods enumerate in ascending key order whatever the insertion
        /// order; adding a second period with the same key throws ArgumentException.
        /// </summary>
        public SortedList<long, DashPeriod> Periods { get; set; } = new SortedList<long, DashPeriod>();
        public List<DashMetrics> Metrics { get; set; } = new List<DashMetrics>();
        public List<DashDescriptor> EssentialProperty { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> SupplementalProperty { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> UtcTiming { get; set; } = new List<DashDescriptor>();

        public DashMediaPresentationDescription() { }
    }
}
