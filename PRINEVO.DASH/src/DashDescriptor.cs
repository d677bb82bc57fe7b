/*
 * Holds a scheme identifier, a value and an id as plain strings, all null until set.
 */
namespace PRINEVO.DASH
{
    internal class DashDescriptor
    {
        public string SchemeIdUri { get; set; }
        public string Value { get; set; }
        public string Id { get; set; }

        public DashDescriptor() { }
    }
}
