/*
 * Describes one representation with its id, bandwidth and quality ranking, the ids it depends on
 * or associates with, its own base URLs, its sub-representations and optional segment information.
 * It inherits the shared media attributes, and all lists start empty.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashRepresentation : DashCommonElementsBase
    {
        public string Id { get; set; }
        public uint Bandwidth { get; set; }
        public uint QualityRanking { get; set; } = 0;
        public List<string> DependencyIds { get; set; } = new List<string>();
        public List<string> AssociationIds { get; set; } = new List<string>();
        public List<string> AssociationTypes { get; set; } = new List<string>();
        public List<string> MediaStreamStructureIds { get; set; } = new List<string>();
        public List<DashUrl> BaseUrls { get; set; } = new List<DashUrl>();
        public List<DashSubRepresentation> SubRepresentations { get; set; } = new List<DashSubRepresentation>();
        public DashSegmentBase SegmentInformation { get; set; }

        public DashRepresentation() { }
    }
}
