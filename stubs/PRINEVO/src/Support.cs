// Stand-in for the media SDK's support types: the licence server's client (License), the logger
// facade (Log, writing to System.Diagnostics.Trace), clocks (MediaTime, NtpTime), the sorted-list
// comparer that keeps duplicate keys (PRINEVO.Collections) and the platform resolver (PRINEVO.Platform).
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PRINEVO.Common
{
    // The licence server is not here: every check is refused, whatever product and functions it is asked for.
    public static class License
    {
        public enum Functions { None, FileIso, Client, RTMP_Publisher, Server, PRINEVO_NET_WebRtcSink, ExtendedConnectionLimit, UnlimitedConnections, UnlimitedSessionDuration }

        public static bool Check(string product, params Functions[] functions) => false;
    }

    public static class Log
    {
        static void Write(string level, string message) => Trace.WriteLine(level + " " + message);
        static string Format(string format, object[] args) => args == null || args.Length == 0 ? format : string.Format(format, args);

        public static void Debug(string message) => Write("DEBUG", message);
        public static void Debug(Guid id, string message) => Write("DEBUG", id + " " + message);
        public static void DebugFormat(string format, params object[] args) => Write("DEBUG", Format(format, args));
        public static void DebugFormat(Guid id, string format, params object[] args) => Write("DEBUG", id + " " + Format(format, args));
        public static void WarnFormat(string format, params object[] args) => Write("WARN", Format(format, args));
        public static void WarnFormat(Guid id, string format, params object[] args) => Write("WARN", id + " " + Format(format, args));
        public static void Error(string message) => Write("ERROR", message);
        public static void Error(Guid id, string message) => Write("ERROR", id + " " + message);
        public static void ErrorFormat(string format, params object[] args) => Write("ERROR", Format(format, args));
        public static void ErrorFormat(Guid id, string format, params object[] args) => Write("ERROR", id + " " + Format(format, args));
    }

    public static class MediaTime
    {
        // Monotonic time in 100-ns ticks.
        public static long Get() => (long)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency));

        // Rescales v from one timescale (seconds per unit) to another.
        public static long Convert(long v, Rational from, Rational to) => (long)((decimal)v * from.Num * to.Den / ((decimal)from.Den * to.Num));
    }

    public static class NtpTime
    {
        public static DateTime NowAsUtcDateTime() => DateTime.UtcNow;
    }
}

namespace PRINEVO.Collections
{
    // Never answers "equal", so a SortedList accepts several entries with the same key.
    public class DuplicateKeyComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y) { int c = x.CompareTo(y); return c == 0 ? 1 : c; }
    }
}

namespace PRINEVO.Platform
{
    public class Resolver
    {
        public static Resolver Current { get; } = new Resolver();
        public int[] GetAssemblyVersion(Type t) { var v = t.Assembly.GetName().Version; return new[] { v.Major, v.Minor, v.Build, v.Revision }; }
    }
}
