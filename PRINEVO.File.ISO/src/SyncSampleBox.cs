/*
 * Reads and writes a sync sample table, a 32-bit count followed by that many 32-bit sample
 * numbers. Decode always fills EntryCount and SampleNumber. For writing, ExtendedSampleNumber can
 * instead supply slices of other arrays; when it is not null both EstimatedSize and Encode use it
 * and ignore EntryCount and SampleNumber.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SyncSampleBox : FullBox
    {
        public SyncSampleBox()
        {
            BoxType = BoxType.SyncSample;
        }

        public uint EntryCount { get; set; }
        public uint[] SampleNumber { get; set; }
        /// <summary>
        /// Each tuple is a source array, a start index in it and a number of entries to take from
        /// that start.
        /// </summary>
        public List<Tuple<uint[], uint, uint>> ExtendedSampleNumber { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // Two slices of 3 and 2 entries give base + 4 + 20: one count field and five
                // 4-byte sample numbers.
                if (ExtendedSampleNumber != null)
                {
                    ulong size = base.EstimatedSize + sizeof(uint);
                    foreach (var srs in ExtendedSampleNumber)
                    {
                        size += (uint)(sizeof(uint) * srs.Item3);
                    }

                    return size;
                }
                else
                {
                    return base.EstimatedSize + sizeof (uint) + (uint)(sizeof(uint) * EntryCount);
                }
            }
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

            EntryCount = reader.ReadUInt32();
            // The count is checked in long arithmetic against the bytes left in the box before the
            // array is allocated.
            if (EntryCount > 0 && (long) sizeof(uint) * EntryCount > boxEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Entry count exceeds box size");
            }
            SampleNumber = new uint[EntryCount];

            for (var i = 0; i < EntryCount; i++)
            {
                SampleNumber[i] = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            if (ExtendedSampleNumber != null)
            {
                // Extended Sync Sample
                uint sizeTotal = 0;
                // The written count is the sum of all slice lengths, so it matches the entries
                // written below.
                foreach (var srs in ExtendedSampleNumber)
                {
                    sizeTotal += srs.Item3;
                }
                writer.Write(sizeTotal);
                foreach (var srs in ExtendedSampleNumber)
                {
                    // Copies Item1 from index Item2 for Item3 entries; with start 5 and count 3
                    // this writes indices 5, 6 and 7, so each source array must reach at least
                    // start plus count.
                    for (uint i = srs.Item2; i < srs.Item2 + srs.Item3; ++i)
                    {
                        writer.Write(srs.Item1[i]);
                    }
                }
            }
            else
            {
                writer.Write(EntryCount);
                for (var i = 0; i < EntryCount; i++)
                {
                    writer.Write(SampleNumber[i]);
                }
            }
        }
    }
}
