/*
 * Maps 32-bit handler type codes to track kinds such as audio, video, hint, timecode and metadata.
 */
namespace PRINEVO.File.ISO
{
    internal enum HandlerType : uint
    {
        Null = 0x6E756C6C,
        AudioTrack = 0x736F756E,
        HintTrack = 0x68696E74,
        Metadata = 0x6D646972,
        VideoTrack = 0x76696465,
        TimecodeTrack = 0x746D6364,
    }
}
