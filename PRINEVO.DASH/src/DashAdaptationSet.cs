/*
 * Holds one adaptation set of a presentation description. It inherits the shared media attributes
 * from DashCommonElementsBase and adds grouping, bandwidth and size ranges, descriptor lists,
 * content components, base URLs, optional segment information and its DashRepresentation children.
 * Every list starts empty, so callers can append without null checks, while the string and
 * DashSegmentBase properties stay null until assigned.
 */
using System.Collections.Generic;

using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashAdaptationSet : DashCommonElementsBase
    {
        public string ExternalLink { get; set; }
        /// <summary>
        /// Defaults to OnRequest when no actuation is given.
        /// </summary>
        public DashExternalLinkActuate ExternalLinkActuate { get; set; } = DashExternalLinkActuate.OnRequest;
        /// <summary>
        /// Uses the same uint type as DashSubset.AdaptationSetIds, so subsets refer to sets by this
        /// value.
        /// </summary>
        public uint Id { get; set; }
        public uint Group { get; set; }
        public string Language { get; set; }
        public ContentType ContentType { get; set; }
        public Rational Par { get; set; }
        public uint MinBandwidth { get; set; }
        public uint MaxBandwidth { get; set; }
        public uint MinWidth { get; set; }
        public uint MaxWidth { get; set; }
        public uint MinHeight { get; set; }
        public uint MaxHeight { get; set; }
        public Rational MinFrameRate { get; set; }
        public Rational MaxFrameRate { get; set; }
        public bool SegmentAlignment { get; set; }
        public bool SubsegmentAlignment { get; set; }
        public bool BitstreamSwitching { get; set; }
        public DashSapType SubsegmentStartsWithSAP { get; set; }
        public List<DashDescriptor> Accessibility { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Role { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Rating { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Viewpoint { get; set; } = new List<DashDescriptor>();
        public List<DashMediaContentComponent> ContentComponents { get; set; } = new List<DashMediaContentComponent>();
        public List<DashUrl> BaseUrls { get; set; } = new List<DashUrl>();
        /// <summary>
        /// Typed as the base class, so it can also hold a DashSegmentList or DashSegmentTemplate;
        /// null means none was set at this level.
        /// </summary>
        public DashSegmentBase SegmentInformation { get; set; }
        public List<DashRepresentation> Representations { get; set; } = new List<DashRepresentation>();

        public DashAdaptationSet() { }
    }
}
