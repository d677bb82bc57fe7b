/*
 * Pairs a switching interval with a switching strategy.
 */
namespace PRINEVO.DASH
{
    internal class DashSwitching
    {
        public uint Interval { get; set; }
        public DashSwitchingStrategy Strategy { get; set; }

        public DashSwitching() { }
    }
}
