/*
 * Reads and writes a chunk offset table: a 32-bit entry count followed by one 32-bit offset per
 * entry. Decode checks the box fits in the stream and that the count fits in the bytes left before
 * allocating the array; the offsets are held as ulong but stored on disk as 32-bit values.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class ChunkOffsetBox : FullBox
    {
        public ChunkOffsetBox()
        {
            BoxType = BoxType.ChunkOffset;
        }

        public uint EntryCount { get; set; }
        public ulong[] ChunkOffset { get; set; }

        public override ulong EstimatedSize
        {
            // 4 bytes for the count plus 4 per entry; 10 entries give base + 44.
            get { return base.EstimatedSize + sizeof (uint) + sizeof (uint) * EntryCount; }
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
            // The multiply is done in long so a huge count cannot wrap: 0x40000000 entries would
            // need 2^32 bytes, which in 32-bit arithmetic would wrap to 0 and pass the check.
            if (EntryCount > 0 && (long) sizeof(uint) * EntryCount > boxEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Entry count exceeds box size");
            }
            ChunkOffset = new ulong[EntryCount];

            for (var i = 0; i < EntryCount; i++)
            {
                ChunkOffset[i] = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(EntryCount);
            for (var i = 0; i < EntryCount; i++)
            {
                // Offsets are cast down to 32 bits on write, matching the 32-bit reads in Decode.
                writer.Write((uint) ChunkOffset[i]);
            }
        }
    }
}
