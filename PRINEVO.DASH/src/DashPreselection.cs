/*
 * Shares the common media attributes and adds a list of component strings, a language and four
 * descriptor lists.
 */
using System.Collections.Generic;

namespace PRINEVO.DASH
{
    internal class DashPreselection : DashCommonElementsBase
    {
        /// <summary>
        /// Defaults to the string "1" rather than null, so an unnamed preselection still has an id.
        /// </summary>
        public string Id { get; set; } = "1";
        public List<string> PreselectionComponents { get; set; } = new List<string>();
        public string Language { get; set; }
        public List<DashDescriptor> Accessibility { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Role { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Rating { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Viewpoint { get; set; } = new List<DashDescriptor>();

        public DashPreselection() { }
    }
}
