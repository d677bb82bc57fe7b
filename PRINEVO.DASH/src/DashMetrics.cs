/*
 * Lists metric names with their reporting descriptors and a set of long pairs kept sorted by key,
 * where adding a repeated key throws.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashMetrics
    {
        public List<string> Metrics { get; set; } = new List<string>();
        public SortedList<long, long> Ranges { get; set; } = new SortedList<long, long>();
        public List<DashDescriptor> Reportings { get; set; } = new List<DashDescriptor>();

        public DashMetrics() { }
    }
}
