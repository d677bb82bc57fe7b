/*
 * Full box carrying a single 32-bit fragment sequence number after the version and flags.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class MovieFragmentHeaderBox : FullBox
    {
        public MovieFragmentHeaderBox()
        {
            BoxType = BoxType.MovieFragmentHeader;
        }

        public uint SequenceNumber { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + 4;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                // Marking the header done means a call that fails the size check below can be
                // retried later and resume here without rereading the header.
                headerFinished = true;
            }

            // In some cases, MovieFragmentHeaderBox is written with wrong box size
            // Skip reading if there's not enough data available
            if (reader.Position - headerSize + (long)Size > reader.Length) return false;

            // Four bytes, matching the +4 in EstimatedSize and the single field that Encode
            // writes.
            SequenceNumber = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(SequenceNumber);
        }
    }
}
