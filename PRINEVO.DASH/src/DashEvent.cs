/*
 * Stores one event's presentation time, duration and id; the two long values start at zero.
 */
namespace PRINEVO.DASH
{
    internal class DashEvent
    {
        public long PresentationTime { get; set; }
        public long Duration { get; set; }
        public string Id { get; set; }

        public DashEvent() { }
    }
}
