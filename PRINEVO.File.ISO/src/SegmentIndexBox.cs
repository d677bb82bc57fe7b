/*
 * Holds a segment index: a reference ID, a timescale, the earliest presentation time, a first
 * offset and a list of references. Each reference is spread across six parallel lists at the same
 * index. Version 0 stores the time and offset in 32 bits, and other versions store them in 64
 * bits. Decode checks the reference count against the remaining payload before filling the lists,
 * and Encode packs each reference back into 12 bytes.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SegmentIndexBox : FullBox
    {
        public SegmentIndexBox()
        {
            BoxType = BoxType.SegmentIndex;
        }

        /// <summary>
        /// All six lists are read at the same index, and Encode runs over ReferenceType.Count. The
        /// other five lists need at least that many items.
        /// </summary>
        public List<Boolean> ReferenceType { get; set; } = new List<Boolean>();
        public List<UInt32> ReferencedSize { get; set; } = new List<UInt32>();
        public List<UInt32> SubsegmentDuration { get; set; } = new List<UInt32>();
        public List<Boolean> StartsWithSAP { get; set; } = new List<Boolean>();
        public List<Byte> SAPType { get; set; } = new List<Byte>();
        public List<UInt32> SAPDeltaTime { get; set; } = new List<UInt32>();

        public UInt32 ReferenceID { get; set; }
        public UInt32 TimeScale { get; set; }
        public UInt64 EarliestPresentationTime { get; set; }
        public UInt64 FirstOffset { get; set; }

        /// <summary>
        /// The fixed part is ID, timescale, reserved and count (12) plus time and offset (8 or 16).
        /// Each reference adds 12. Version 0 with 2 references gives base + 44.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + 12 + (UInt64)(Version == 0 ? 8 : 16) + ((UInt64)(ReferenceType.Count)) * 12; } }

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

            ReferenceID = reader.ReadUInt32();
            TimeScale = reader.ReadUInt32();

            if (Version == 0)
            {
                EarliestPresentationTime = reader.ReadUInt32();
                FirstOffset = reader.ReadUInt32();
            }
            else
            {
                EarliestPresentationTime = reader.ReadUInt64();
                FirstOffset = reader.ReadUInt64();
            }

            // Skips the 2 reserved bytes that come before the 16-bit reference count.
            reader.Seek(2, System.IO.SeekOrigin.Current);
            var referenceCount = reader.ReadUInt16();

            // Each reference takes 12 bytes, so the count must fit in what is left of the box.
            // This check comes before any list grows.
            if ((Int64)referenceCount * 12 > payloadEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Reference count exceeds box size");
            }

            for (Int32 i = 0; i < referenceCount; i++)
            {
                // Per reference: 1 type bit and 31 size bits make 4 bytes, then a 4-byte duration,
                // then 1 + 3 + 28 bits for the SAP fields make another 4.
                ReferenceType.Add(reader.ReadBits(1) == 0 ? false : true);
                ReferencedSize.Add((UInt32)reader.ReadBits(31));
                SubsegmentDuration.Add(reader.ReadUInt32());
                StartsWithSAP.Add(reader.ReadBits(1) == 0 ? false : true);
                SAPType.Add((Byte)reader.ReadBits(3));
                SAPDeltaTime.Add((UInt32)reader.ReadBits(28));
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(ReferenceID);
            writer.Write(TimeScale);

            if (Version == 0)
            {
                writer.Write((UInt32)EarliestPresentationTime);
                writer.Write((UInt32)FirstOffset);
            }
            else
            {
                writer.Write(EarliestPresentationTime);
                writer.Write(FirstOffset);
            }

            // Reserved field written as zero, matching the 2 bytes Decode skips.
            writer.Write((UInt16)0); // Reserved
            writer.Write((UInt16)ReferenceType.Count);

            for (Int32 i = 0; i < ReferenceType.Count; i++)
            {
                // Bit widths mirror Decode exactly, so each reference again spans three 32-bit
                // words.
                writer.WriteBits(ReferenceType[i] ? 1 : 0, 1);
                writer.WriteBits(ReferencedSize[i], 31);
                writer.Write(SubsegmentDuration[i]);
                writer.WriteBits(StartsWithSAP[i] ? 1 : 0, 1);
                writer.WriteBits(SAPType[i], 3);
                writer.WriteBits(SAPDeltaTime[i], 28);
            }
        }
    }
}
