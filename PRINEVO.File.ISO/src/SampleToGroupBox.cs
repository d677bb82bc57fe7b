/*
 * Reads and writes a run-length map from samples to group descriptions: a grouping type, an extra
 * parameter in version 1, then EntryCount pairs of sample count and group description index, held
 * in two parallel arrays.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SampleToGroupBox : FullBox
    {
        public SampleToGroupBox()
        {
            BoxType = BoxType.SampleToGroup;
        }

        public uint GroupingType { get; set; }

        public uint GroupingTypeParameter { get; set; }

        public uint EntryCount { get; set; }

        public uint[] SampleCount { get; set; }

        public uint[] GroupDescriptionIndex { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // The 8 is for grouping type and entry count, with 4 more in version 1 and 8 per
                // pair. For example, version 0 with 3 entries adds 8 + 24 = 32.
                return base.EstimatedSize + 8 + (uint)(Version == 1 ? 4 : 0) + (EntryCount * 8);
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // In some cases, SampleToGroupBox is written with wrong box size
            // Skip reading if there's not enough data available
            long endPosition = reader.Position - headerSize + (long)Size;
            if (endPosition > reader.Length) return false;

            long startPosition = reader.Position;

            GroupingType = reader.ReadUInt32();

            if (Version == 1) GroupingTypeParameter = reader.ReadUInt32();

            EntryCount = reader.ReadUInt32();

            // Each pair is 8 bytes, so a count larger than the remaining bytes can hold rewinds to
            // just after the header and fails before any array is allocated.
            if ((long)EntryCount * 8 > endPosition - reader.Position)
            {
                reader.Seek(startPosition, System.IO.SeekOrigin.Begin);
                return false;
            }

            SampleCount = new uint[EntryCount];
            GroupDescriptionIndex = new uint[EntryCount];

            for (int i = 0; i < EntryCount; ++i)
            {
                SampleCount[i] = reader.ReadUInt32();
                GroupDescriptionIndex[i] = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(GroupingType);

            if (Version == 1) writer.Write(GroupingTypeParameter);

            writer.Write(EntryCount);

            // Both arrays must hold at least EntryCount items, since the loop takes its count from
            // EntryCount and not from the arrays.
            for (int i = 0; i < EntryCount; ++i)
            {
                writer.Write(SampleCount[i]);
                writer.Write(GroupDescriptionIndex[i]);
            }
        }
    }
}
