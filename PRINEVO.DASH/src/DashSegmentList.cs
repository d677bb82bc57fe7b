/*
 * Adds an optional external link and an ordered list of DashUrl pairs to the multiple-segment
 * fields.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashSegmentList : DashMultipleSegmentBase
    {
        public string ExternalLink { get; set; }
        public DashExternalLinkActuate ExternalLinkActuate {get; set; } = DashExternalLinkActuate.OnRequest;
        /// <summary>
        /// Tuples are immutable; replace a pair to change it.
        /// </summary>
        public List<Tuple<DashUrl, DashUrl>> SegmentUrls { get; set; } = new List<Tuple<DashUrl, DashUrl>>();

        public DashSegmentList() { }
    }
}
