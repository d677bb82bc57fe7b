// Stand-in for the media SDK's codec bitstream helpers (PRINEVO.Codecs.*). No bitstream is parsed:
// Parse reports failure, no start code is found, and the conversions pass the data through unchanged.
using PRINEVO.Common;

namespace PRINEVO.Codecs.H264
{
    public class ConfigurationParser
    {
        public Rational FrameRate { get; private set; }
        public Rational AspectRatio { get; private set; }
        public int Parse(byte[] codecPrivateData) => -1;

        public static int FindNextStartCode(byte[] buffer, int offset, int count, ref int startCodeSize) => -1;
        public static int FindVideoStart(byte[] buffer, int offset, int count, ref int nalValue) => offset;
        public static void ConvertCodecPrivateDataToAvc(MediaType mediaType) { }

        public static void ConvertToAvcBitstream(byte[] buffer, int offset, int count, PacketBuffer output)
        {
            System.Array.Copy(buffer, offset, output.Buffer, 0, count);
            output.ActualSize = count;
        }

        public static void ConvertToAnnexBBitstream(PacketBuffer input, PacketBuffer output, int nalUnitSize) => ConvertToAvcBitstream(input.Buffer, 0, input.ActualSize, output);
    }
}

namespace PRINEVO.Codecs.AAC
{
    public static class ConfigurationParser
    {
        public static void GenerateCodecPrivateData(MediaType mediaType) { }
        public static void AdtsRemoveHeader(PacketBuffer input, ref PacketBuffer output) { output = input; input.AddRef(); }
    }
}

namespace PRINEVO.Codecs.Mpeg4
{
    public class ConfigurationParser
    {
        public Rational FrameRate { get; private set; }
        public Rational AspectRatio { get; private set; }
        public int Parse(byte[] codecPrivateData) => -1;
    }
}
