/*
 * Pairs a label text with a numeric id and a language string.
 */
namespace PRINEVO.DASH
{
    internal class DashLabel
    {
        public string Label { get; set; }
        public uint Id { get; set; }
        public string Language { get; set; }

        public DashLabel() { }
    }
}
