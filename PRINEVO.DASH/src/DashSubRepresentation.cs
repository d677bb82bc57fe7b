/*
 * Adds a level, dependency levels, bandwidth and content component ids to the common media
 * attributes.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashSubRepresentation : DashCommonElementsBase
    {
        /// <summary>
        /// Starts at -1, so an unassigned level differs from level 0.
        /// </summary>
        public int Level { get; set; } = -1;
        public List<int> DependencyLevels { get; set; } = new List<int>();
        public uint Bandwidth { get; set; }
        public List<string>ContentComponents { get; set; } = new List<string>();

        public DashSubRepresentation() { }
    }
}
