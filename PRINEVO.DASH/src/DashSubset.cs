/*
 * Groups adaptation set ids, matching the uint type of DashAdaptationSet.Id, under a string id.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashSubset
    {
        public List<uint> AdaptationSetIds { get; set; } = new List<uint>();
        public string Id { get; set; }

        public DashSubset() { }
    }
}
