/*
 * Reads and writes a sample size table. A nonzero SampleSize means every sample has that size and
 * no table follows; zero means a 32-bit size is stored for each of SampleCount samples. Decode
 * also totals the sample sizes into TrackSize and stores the count in
 * Parameters.CurrentSampleCount.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SampleSizeBox : FullBox
    {
        public SampleSizeBox()
        {
            BoxType = BoxType.SampleSize;
        }

        public uint SampleSize { get; set; }
        public uint SampleCount { get; set; }
        public uint[] EntrySize { get; set; }

        // statistical fields, for easy fettching
        public long TrackSize { get; private set; }

        public override ulong EstimatedSize
        {
            // The table is counted only when SampleSize is 0; 10 samples then give base + 8 + 40,
            // but base + 8 when all samples share one size.
            get { return base.EstimatedSize + sizeof (uint) + sizeof (uint) + (SampleSize == 0 ? sizeof (uint)*SampleCount : 0); }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                {
                    headerFinished = true;
                }
                else
                {
                    return false;
                }
            }

            var boxEnd = reader.Position - headerSize + Size;
            if (boxEnd > reader.Length)
            {
                return false;
            }

            SampleSize = reader.ReadUInt32();
            SampleCount = reader.ReadUInt32();

            // Zero marks the per-sample table; the count is checked in long arithmetic against the
            // bytes left before the array is allocated.
            if (SampleSize == 0)
            {
                if (SampleCount > 0 && (long) sizeof(uint) * SampleCount > boxEnd - reader.Position)
                {
                    throw new System.IO.InvalidDataException("Sample count exceeds box size");
                }
                EntrySize = new uint[SampleCount];
                for (var i = 0; i < SampleCount; i++)
                {
                    EntrySize[i] = reader.ReadUInt32();
                    // TrackSize adds each size as it is read, so it ends as the sum of all sample
                    // sizes.
                    TrackSize += EntrySize[i];
                }
            }
            else
            {
                // With a shared size the total is that size times the count, for example 4 samples
                // of 1000 give 4000.
                TrackSize = SampleSize*SampleCount;
            }
            Parameters.CurrentSampleCount = SampleCount;

            IsComplete = true;
            return true;
        }
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(SampleSize);
            writer.Write(SampleCount);

            // EntrySize is written only for the per-sample case and must then hold at least
            // SampleCount values.
            if (SampleSize == 0)
            {
                for (var i = 0; i < SampleCount; i++)
                {
                    writer.Write(EntrySize[i]);
                }
            }
        }
    }
}
