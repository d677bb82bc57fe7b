/*
 * Holds a list of timeline segments, each with a duration, a media start time and a rate split
 * into integer and fraction parts. The box Version decides whether the duration and time are 32 or
 * 64 bits wide. Decode refuses entry counts that cannot fit in the box. EstimatedSize and Encode
 * use the same per-entry widths.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class EditListBox : FullBox
    {
        public List<Entry> Entries { get; set; } = new List<Entry>();

        public EditListBox()
        {
            BoxType = BoxType.EditList;
        }

        /// <summary>
        /// Each entry is 20 bytes in version 1 or 12 otherwise, after a 4-byte count. Three version
        /// 1 entries add 4 + 60 = 64.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + 4 + (UInt64)(((Version == 1 ? 16 : 8) + 4) * Entries.Count); } }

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

            // Returns false without reading any payload when the box reaches past the stream's
            // length.
            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            var payloadEnd = reader.Position - headerSize + (Int64)Size;

            var cnt = reader.ReadUInt32();

            // The multiplication is done in Int64 so a large count cannot wrap. Example: in
            // version 0, 5 entries need 60 bytes of the remaining payload.
            if ((Int64)cnt * ((Version == 1 ? 16 : 8) + 4) > payloadEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Entry count exceeds box size");
            }

            for (UInt32 i = 0; i < cnt; i++)
            {
                var entry = new Entry();

                if (Version == 1)
                {
                    entry.SegmentDuration = reader.ReadUInt64();
                    entry.MediaTime = reader.ReadInt64();
                }
                else
                {
                    entry.SegmentDuration = reader.ReadUInt32();
                    entry.MediaTime = reader.ReadInt32();
                }
                entry.MediaRateInteger = reader.ReadInt16();
                entry.MediaRateFraction = reader.ReadInt16();

                Entries.Add(entry);
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write((UInt32)Entries.Count);

            foreach (var entry in Entries)
            {
                if (Version == 1)
                {
                    writer.Write(entry.SegmentDuration);
                    writer.Write(entry.MediaTime);
                }
                else
                {
                    // In version 0 the values are cut to 32 bits. The cast keeps the low 32 bits,
                    // so a MediaTime of -1 is written as the four bytes that ReadInt32 turns back
                    // into -1.
                    writer.Write((UInt32)entry.SegmentDuration);
                    writer.Write((UInt32)entry.MediaTime);
                }
                writer.Write(entry.MediaRateInteger);
                writer.Write(entry.MediaRateFraction);
            }
        }

        public class Entry
        {
            public UInt64 SegmentDuration { get; set; }
            public Int64 MediaTime { get; set; }
            public Int16 MediaRateInteger { get; set; }
            public Int16 MediaRateFraction { get; set; }
        }
    }
}
