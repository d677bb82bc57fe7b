/*
 * Holds a subsegment index: a count of subsegments, each with its own list of ranges, where every
 * range has a one-byte level and a 24-bit size. The data is kept in three parallel lists indexed
 * by subsegment, and the two inner lists are indexed by range. Decode checks each count against
 * the bytes left in the box. EstimatedSize and Encode walk SubsegmentCount entries.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubsegmentIndexBox : FullBox
    {
        public SubsegmentIndexBox()
        {
            BoxType = BoxType.SubsegmentIndex;
        }

        /// <summary>
        /// RangeCount[i] gives the length of Level[i] and RangeSize[i]. Encode and EstimatedSize
        /// rely on these agreeing, and on each outer list having at least SubsegmentCount items.
        /// </summary>
        public List<UInt32> RangeCount { get; set; } = new List<UInt32>();
        public List<List<Byte>> Level { get; set; } = new List<List<Byte>>();
        public List<List<UInt32>> RangeSize { get; set; } = new List<List<UInt32>>();

        public UInt32 SubsegmentCount { get; set; }

        public override UInt64 EstimatedSize
        {
            get
            {
                // Each subsegment costs 4 for its count plus 4 per range. Two subsegments with 1
                // and 3 ranges give 8 + 16 = 24, and the total is base + 28.
                UInt32 rangesSize = 0;

                for (Int32 i = 0; i < (Int64)SubsegmentCount; i++)
                {
                    rangesSize += 4 + RangeCount[i] * 4;
                }

                return base.EstimatedSize + 4 + rangesSize;
            }
        }

        public override Boolean Decode(EndianBinaryReader reader)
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

            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            var payloadEnd = reader.Position - headerSize + (Int64)Size;

            SubsegmentCount = reader.ReadUInt32();

            // Each subsegment needs at least its 4-byte range count, so the count is checked in
            // Int64 against the remaining payload.
            if ((Int64)SubsegmentCount * 4 > payloadEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Subsegment count exceeds box size");
            }

            for (Int32 i = 0; i < (Int64)SubsegmentCount; i++)
            {
                UInt32 rangeCount = reader.ReadUInt32();

                // Each range is 4 bytes, so this count is also bounded by the payload still unread
                // at this point.
                if ((Int64)rangeCount * 4 > payloadEnd - reader.Position)
                {
                    throw new System.IO.InvalidDataException("Range count exceeds box size");
                }

                Level.Add(new List<Byte>());
                RangeSize.Add(new List<UInt32>());

                RangeCount.Add(rangeCount);

                for (Int32 j = 0; j < (Int64)rangeCount; j++)
                {
                    Level[i].Add(reader.ReadByte());
                    // A one-byte level followed by a 24-bit size fills one 32-bit word per range.
                    RangeSize[i].Add((UInt32)reader.ReadBits(24));
                }
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(SubsegmentCount);

            for (Int32 i = 0; i < (Int64)SubsegmentCount; i++)
            {
                writer.Write(RangeCount[i]);

                for (Int32 j = 0; j < (Int64)RangeCount[i]; j++)
                {
                    writer.Write(Level[i][j]);
                    writer.WriteBits(RangeSize[i][j], 24);
                }
            }
        }
    }
}
