/*
 * Describes one content component with its id, language, content type and aspect ratio, plus the
 * same four descriptor lists that DashAdaptationSet and DashPreselection carry; every list starts
 * empty.
 */
using System.Collections.Generic;

using PRINEVO.Common;
namespace PRINEVO.DASH
{
    internal class DashMediaContentComponent
    {
        public uint Id { get; set; }
        public string Language { get; set; }
        public ContentType ContentType { get; set; }
        /// <summary>
        /// Starts as a new Rational rather than the type default.
        /// </summary>
        public Rational Par { get; set; } = new Rational();
        public string Tag { get; set; }
        public List<DashDescriptor> Accessibility { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Role { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Rating { get; set; } = new List<DashDescriptor>();
        public List<DashDescriptor> Viewpoint { get; set; } = new List<DashDescriptor>();

        public DashMediaContentComponent() { }
    }
}
