/*
 * Stores a URL with its service location and optional byte range; both availability fields are
 * nullable, so unset stays distinct from zero or false.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashUrl
    {
        public string Url { get; set; }
        public string ServiceLocation { get; set; }
        public Tuple<long,long> ByteRange { get; set; }
        public TimeSpan? AvailabilityTimeOffset { get; set; }
        public bool? AvailabilityTimeComplete { get; set; }

        public DashUrl() { }
    }
}
