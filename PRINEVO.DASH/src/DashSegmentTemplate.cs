/*
 * Stores media, index, initialization and bitstream switching templates as strings on top of the
 * multiple-segment fields.
 */
namespace PRINEVO.DASH
{
    internal class DashSegmentTemplate : DashMultipleSegmentBase
    {
        public string MediaTemplate { get; set; }
        public string IndexTemplate { get; set; }
        public string InitializationTemplate { get; set; }
        public string BitstreamSwitchingTemplate { get; set; }

        public DashSegmentTemplate() { }
    }
}
