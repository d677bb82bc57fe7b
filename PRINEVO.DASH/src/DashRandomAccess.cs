/*
 * Records a random access interval, strategy and bandwidth, with MinBufferTime nullable so an
 * unset buffer stays distinct from zero.
 */
using System;

using PRINEVO.Common;

namespace PRINEVO.DASH
{
    internal class DashRandomAccess
    {
        public uint Interval { get; set; }
        public DashRandomAccessStrategy Strategy { get; set; }
        public TimeSpan? MinBufferTime { get; set; }
        public uint Bandwidth { get; set; }

        public DashRandomAccess() { }
    }
}
