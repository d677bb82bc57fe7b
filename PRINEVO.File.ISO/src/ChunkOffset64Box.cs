/*
 * Reads and writes a 32-bit count followed by that many 64-bit chunk offsets. Before allocating,
 * Decode checks the count against the bytes left in the box. If the count does not fit, it keeps
 * an empty list, skips to the end of the box and still reports success.
 */
using PRINEVO.Common;
using System.IO;

namespace PRINEVO.File.ISO
{
    internal class ChunkOffset64Box : FullBox
    {
        public ChunkOffset64Box()
        {
            BoxType = BoxType.ChunkOffset64;
        }

        public uint EntryCount { get; set; }

        public ulong[] ChunkOffset { get; set; }

        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 4u + 8u * EntryCount; }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }

            var nextBoxOffset = reader.Position - headerSize + (long)Size;
            if (nextBoxOffset > reader.Length) // the subtype header has not been added to payload size
                return false;

            EntryCount = reader.ReadUInt32();
            // Math.Max keeps a negative remainder from wrapping around when it is cast to ulong.
            // Example: a count of 1000 needs 8000 bytes, so with 80 bytes left the data is
            // dropped.
            if ((ulong)EntryCount * 8u > (ulong)System.Math.Max(0, nextBoxOffset - reader.Position))
            {
                Common.Log.ErrorFormat($"Corrupted co64 entry count {EntryCount}, drop remaining data");
                EntryCount = 0;
                ChunkOffset = new ulong[0];
                reader.Seek(nextBoxOffset, SeekOrigin.Begin);
                IsComplete = true;
                return true;
            }
            ChunkOffset = new ulong[EntryCount];

            for (var j = 0; j < EntryCount; j++)
                ChunkOffset[j] = reader.ReadUInt64();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(EntryCount);

            // The loop runs on EntryCount, not on the array length, so the two must agree after
            // any edit.
            for (var j = 0; j < EntryCount; j++)
                writer.Write(ChunkOffset[j]);
        }
    }
}
