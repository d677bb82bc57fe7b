/*
 * Represents one period: optional start and duration, base URLs, event streams, segment
 * information, and the adaptation sets, subsets, labels and preselections it contains. Every list
 * starts empty and BitstreamSwitching is explicitly false.
 */
using System;
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashPeriod
    {
        public string ExternalLink { get; set; }
        public DashExternalLinkActuate ExternalLinkActuate { get; set; } = DashExternalLinkActuate.OnRequest;
        public string Id { get; set; }
        public DateTime? Start { get; set; }
        public TimeSpan? Duration { get; set; }
        public bool BitstreamSwitching { get; set; } = false;
        public List<DashUrl> BaseUrls { get; set; } = new List<DashUrl>();
        public List<DashEventStream> EventStreams { get; set; } = new List<DashEventStream>();
        /// <summary>
        /// Held as the base type so a segment list or template can be stored here; null when the
        /// period sets none.
        /// </summary>
        public DashSegmentBase SegmentInformation { get; set; }
        public List<DashAdaptationSet> AdaptationSets { get; set; } = new List<DashAdaptationSet>();
        public List<DashSubset> Subsets { get; set; } = new List<DashSubset>();
        public DashDescriptor AssetIdentifier { get; set; }
        public List<DashDescriptor> SupplementalProperty { get; set; } = new List<DashDescriptor>();
        /// <summary>
        /// Kept apart from AdaptationSets, so code enumerating that list does not see these
        /// entries.
        /// </summary>
        public List<DashAdaptationSet> EmptyAdaptationSets { get; set; } = new List<DashAdaptationSet>();
        public List<DashLabel> GroupLabels { get; set; } = new List<DashLabel>();
        public List<DashPreselection> Preselections { get; set; } = new List<DashPreselection>();

        public DashPeriod() { }
    }
}
