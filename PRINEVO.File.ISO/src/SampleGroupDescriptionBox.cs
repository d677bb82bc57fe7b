/*
 * Reads and writes a sample group description table: a grouping type, version-dependent default
 * fields and an entry count, then one description per group, decoded by
 * SampleGroupDescriptionEntry with an end position for each entry. In version 1 with DefaultLength
 * 0, each entry is prefixed by its own 32-bit length, kept in DescriptionLength; otherwise every
 * entry uses DefaultLength. EstimatedSize, Decode and Encode follow the same version branches, so
 * a change must go into all three.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SampleGroupDescriptionBox : FullBox
    {
        public SampleGroupDescriptionBox()
        {
            BoxType = BoxType.SampleGroupDescription;
        }

        public uint GroupingType { get; set; }

        public uint DefaultLength { get; set; }

        public uint DefaultSampleDescriptionIndex { get; set; }

        public uint EntryCount { get; set; }

        public uint[] DescriptionLength { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // The 8 covers grouping type and entry count, plus 4 for DefaultLength in version
                // 1 and 4 for the default index from version 2 on. For example, version 1 with
                // DefaultLength 0 and entries of 6 and 10 bytes adds 4+6+4+10 = 24 more.
                ulong size = base.EstimatedSize + 8 + (ulong)(Version == 1 ? 4 : 0) + (ulong)(Version >= 2 ? 4 : 0);

                if (Version == 1 && DefaultLength == 0)
                {
                    for (uint i = 0; i < EntryCount; ++i)
                    {
                        size += 4 + DescriptionLength[i];
                    }
                }
                else
                {
                    size += DefaultLength * EntryCount;
                }

                return size;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // In some cases, SampleGroupDescriptionBox is written with wrong box size
            // Skip reading if there's not enough data available
            long endPosition = reader.Position - headerSize + (long)Size;
            if (endPosition > reader.Length) return false;

            long startPosition = reader.Position;

            GroupingType = reader.ReadUInt32();
            if (Version == 1) DefaultLength = reader.ReadUInt32();

            uint length = DefaultLength;

            if (Version >= 2) DefaultSampleDescriptionIndex = reader.ReadUInt32();

            EntryCount = reader.ReadUInt32();

            // This is the cheapest possible entry: a 4-byte length prefix when lengths are per
            // entry, otherwise DefaultLength but at least 1. For example, 1000 entries of 8 bytes
            // need 8000 bytes left before the arrays are allocated.
            long minEntrySize = (Version == 1 && DefaultLength == 0) ? 4 : System.Math.Max(DefaultLength, 1U);
            if ((long)EntryCount * minEntrySize > endPosition - reader.Position)
            {
                // Rewinding to just after the full-box header lets a retry read these fields
                // again, while headerFinished skips the header.
                reader.Seek(startPosition, System.IO.SeekOrigin.Begin);
                return false;
            }

            DescriptionLength = new uint[EntryCount];
            GroupDescriptions = new SampleGroupDescriptionEntry[EntryCount];

            for (int i = 0; i < EntryCount; ++i)
            {
                if (Version == 1 && DefaultLength == 0)
                {
                    length = reader.ReadUInt32();
                    DescriptionLength[i] = length;
                }

                GroupDescriptions[i] = SampleGroupDescriptionEntry.Decode(GroupingType, Parameters, reader, reader.Position + length);
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(GroupingType);

            if (Version == 1) writer.Write(DefaultLength);
            if (Version >= 2) writer.Write(DefaultSampleDescriptionIndex);

            writer.Write(EntryCount);

            for (int i = 0; i < EntryCount; ++i)
            {
                if (Version == 1 && DefaultLength == 0)
                {
                    writer.Write(DescriptionLength[i]);
                }

                GroupDescriptions[i].Encode(writer);
            }
        }

        public SampleGroupDescriptionEntry[] GroupDescriptions { get; set; }
    }
}
