/*
 * Reads a media file's duration as milliseconds by running ffprobe through NReco.VideoInfo's
 * FFProbe.
 */
using NReco.VideoInfo;

namespace pelroVo.Helpers
{
    public class Video_Helper
    {
        public static bool Get_Video_Length(string toolFolder, string fileName, out double length)
        {
            FFProbe ffProbeFluent = new FFProbe();
            if (toolFolder.Length > 0)
                ffProbeFluent.ToolPath = toolFolder;

            MediaInfo mi = ffProbeFluent.GetMediaInfo(fileName);

            length = mi.Duration.TotalMilliseconds;

            // Any exception from GetMediaInfo propagates, so the method never returns false.
            return true;
        }

    }
}
