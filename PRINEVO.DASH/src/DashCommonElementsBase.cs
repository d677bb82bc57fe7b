/*
 * Collects the media attributes shared by adaptation sets, preselections, representations and
 * sub-representations, each of which derives from this class. It only stores values, and its
 * defaults make an unset element read as playout rate 1.0, progressive scan and selection priority
 * 1.
 */
using System;
using System.Collections.Generic;

using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashCommonElementsBase
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public Rational Sar { get; set; }
        public Rational Framerate { get; set; }
        /// <summary>
        /// Unlike the other lists this one has no initializer, so it stays null until assigned and
        /// readers must check it before enumerating.
        /// </summary>
        public List<int> AudioSamplingRate { get; set; }
        public double MaxPlayoutRate { get; set; } = 1.0;
        public DashScanType ScanType { get; set; } = DashScanType.Progressive;
        public string MimeType { get; set; }
        public uint SelectionPriority { get; set; } = 1;
        public List<string> Profiles { get; set; } = new List<string>();
        public List<string> SegmentProfiles { get; set; } = new List<string>();
        public List<string> Codecs { get; set; } = new List<string>();
        /// <summary>
        /// Nullable so that an absent value stays distinct from a zero period.
        /// </summary>
        public TimeSpan? MaximumSAPPeriod { get; set; }
        public DashSapType StartWithSAP { get; set; }
        public bool CodingDependency { get; set; }
        public List<DashDescriptor> FramePacking { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> AudioChannelConfiguration { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> ContentProtection { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> EssentialProperty { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> SupplementalProperty { get; set; } = new List<DashDescriptor>();
        public List<DashEventStream> InbandEventStream { get; set; } = new List<DashEventStream>();
        public List<DashSwitching> Switching { get; set; } = new List<DashSwitching>();
        public List<DashRandomAccess> RandomAccess { get; set; } = new List<DashRandomAccess>();
        public List<DashLabel> GroupLabels { get; set; } = new List<DashLabel>();
        public List<DashLabel> Labels { get; set; } = new List<DashLabel>();
        public string Tag { get; set; }

        public DashCommonElementsBase() { }
    }
}
