/*
 * Full box with one decode time whose width depends on Version: 64 bits in version 1 and 32 bits
 * otherwise, the same in EstimatedSize, Decode and Encode.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackFragmentDecodeTimeBox : FullBox
    {
        public TrackFragmentDecodeTimeBox()
        {
            BoxType = BoxType.TrackFragmentDecodeTime;
        }

        public ulong BaseMediaDecodeTime { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + (ulong)(Version == 1 ? 8 : 4);
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                // With the header done, a retry after a failed size check resumes at the time
                // field.
                headerFinished = true;
            }

            // In some cases, TrackFragmentDecodeTimeBox is written with wrong box size
            // Skip reading if there's not enough data available
            if (reader.Position - headerSize + (long)Size > reader.Length) return false;

            if (Version == 1)
            {
                BaseMediaDecodeTime = reader.ReadUInt64();
            }
            else
            {
                BaseMediaDecodeTime = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            if (Version == 1)
            {
                writer.Write(BaseMediaDecodeTime);
            }
            else
            {
                // The cast keeps only the low 32 bits, so a time above uint.MaxValue is written
                // intact only with Version set to 1. For example, 2^32 + 5 goes out as 5.
                writer.Write((uint)BaseMediaDecodeTime);
            }
        }
    }
}
