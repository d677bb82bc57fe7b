/*
 * Groups DashEvent entries under a scheme URI and value, with an optional external link that
 * defaults to OnRequest actuation.
 */
using System.Collections.Generic;

using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashEventStream
    {
        public string ExternalLink { get; set; }
        public DashExternalLinkActuate ExternalLinkActuate { get; set; } = DashExternalLinkActuate.OnRequest;
        public string SchemeIdUri { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Given a fresh Rational at construction rather than left at its default.
        /// </summary>
        public Rational Timescale { get; set; } = new Rational();
        public List<DashEvent> Events { get; set; } = new List<DashEvent>();

        public DashEventStream() { }
    }
}
