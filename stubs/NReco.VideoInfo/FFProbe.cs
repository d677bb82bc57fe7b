// Stand-in for NReco.VideoInfo (not served): only what the callers use, FFProbe with ToolPath and
// GetMediaInfo(file).Duration. It runs ffprobe (Debian package ffmpeg) and reads the container duration.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace NReco.VideoInfo
{
    public class FFProbe
    {
        /// <summary>Folder holding the ffprobe executable; empty means ffprobe from the PATH.</summary>
        public string ToolPath { get; set; } = "";

        public MediaInfo GetMediaInfo(string inputFile)
        {
            string exe = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffprobe.exe" : "ffprobe";
            var psi = new ProcessStartInfo(string.IsNullOrEmpty(ToolPath) ? exe : Path.Combine(ToolPath, exe),
                "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"" + inputFile + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                if (p.ExitCode != 0 || !double.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    throw new FFProbeException("ffprobe failed on " + inputFile + ": " + err.Result.Trim());
                return new MediaInfo { Duration = TimeSpan.FromSeconds(seconds) };
            }
        }
    }

    public class MediaInfo
    {
        public TimeSpan Duration { get; internal set; }
    }

    public class FFProbeException : Exception
    {
        public FFProbeException(string message) : base(message) { }
    }
}
