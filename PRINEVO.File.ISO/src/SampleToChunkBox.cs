using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.18 Sample To Chunk Box
    internal class SampleToChunkBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// An integer that gives the number of entries in the following table (defaults to 0).
        /// </summary>
        public uint EntryCount { get; set; }

        #endregion Public Properties

        public SampleToChunkBox()
        {
            BoxType = BoxType.SampleToChunk;
        }

        #region Children Properties

        /// <summary>
        /// An integer that gives the index of the first chunk in this run of chunks
        /// that share the same samples-per-chunk and sample-description-index;
        /// the index of the first chunk in a track has the value 1
        /// (the first_chunk of the first record in this box has the value 1,
        /// identifying that the first sample maps to the first chunk).
        /// </summary>
        public uint[] FirstChunk { get; set; }

        /// <summary>
        /// An integer that gives the number of samples in each of these chunks.
        /// </summary>
        public uint[] SamplesPerChunk { get; set; }

        /// <summary>
        /// An integer that gives the index of the sample entry that describes the samples
        /// in this chunk; the index ranges from 1 to the number of sample entries in the
        /// Sample Description Box.
        /// </summary>
        public uint[] SampleDescriptionIndex { get; set; }

        #endregion Children Properties

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // 4 bytes for the count plus 12 per entry. For example, 3 entries add 4 + 36 = 40
            // bytes.
            get { return base.EstimatedSize + 4 + 12 * EntryCount; }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

        /// <summary>
        /// Returns false while the box is not fully in the reader. Throws when the entry count
        /// cannot fit in the box.
        /// </summary>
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

            long blockEnd = reader.Position - headerSize + (long)Size;
            if (blockEnd > reader.Length)
            {
                return false;
            }

            // read count
            EntryCount = reader.ReadUInt32();
            // Long arithmetic keeps large uint counts from wrapping. The check runs before
            // allocation.
            if ((long)EntryCount * 12 > blockEnd - reader.Position)
            {
                throw new InvalidDataException("Sample To Chunk Box entry count exceeds the box size");
            }
            // read entries
            FirstChunk = new uint[EntryCount];
            SamplesPerChunk = new uint[EntryCount];
            SampleDescriptionIndex = new uint[EntryCount];
            // Each entry is first chunk, samples per chunk, description index. For example,
            // (1,10,1),(5,4,1) puts 10 samples in chunks 1 to 4 and 4 samples per chunk from chunk
            // 5.
            for (int i = 0; i < EntryCount; i++)
            {
                FirstChunk[i] = reader.ReadUInt32();
                SamplesPerChunk[i] = reader.ReadUInt32();
                SampleDescriptionIndex[i] = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }

        /// <summary>
        /// The loop trusts EntryCount, so all three arrays need at least that many elements.
        /// </summary>
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // write count
            writer.Write(EntryCount);
            // write entries
            for (int i = 0; i < EntryCount; i++)
            {
                writer.Write(FirstChunk[i]);
                writer.Write(SamplesPerChunk[i]);
                writer.Write(SampleDescriptionIndex[i]);
            }
        }

        #endregion Box Overriden Methods
    }
}
