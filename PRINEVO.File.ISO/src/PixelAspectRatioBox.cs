/*
 * Plain box, without version and flags, that stores the pixel aspect ratio as two 32-bit spacings,
 * HSpacing to VSpacing.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class PixelAspectRatioBox : Box
    {
        public PixelAspectRatioBox()
        {
            BoxType = BoxType.PixelAspectRatio;
        }

        public uint HSpacing { get; set; }

        public uint VSpacing { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // The +8 covers the two 4-byte spacings.
                return base.EstimatedSize + 8;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // Returns false, with the header already consumed, until the whole box is in the
            // stream. headerFinished keeps a retry from rereading the header.
            if (reader.Position - headerSize + (long)Size > reader.Length) return false;

            HSpacing = reader.ReadUInt32();
            VSpacing = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(HSpacing);
            writer.Write(VSpacing);
        }
    }
}
