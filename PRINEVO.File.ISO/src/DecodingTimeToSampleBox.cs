using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.6.1.2 Decoding Time to Sample Box
    internal class DecodingTimeToSampleBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// An integer that gives the number of entries in the following table (defaults to 0).
        /// </summary>
        public uint EntryCount { get; set; }

        #endregion Public Properties

        public DecodingTimeToSampleBox()
        {
            BoxType = BoxType.DecodingTimeToSample;
        }

        #region Children Properties

        /// <summary>
        /// An integer that counts the number of consecutive samples that have the given duration.
        /// </summary>
        public uint[] SampleCount { get; set; }

        /// <summary>
        /// An integer that gives the difference between the decoding timestamps
        /// (DT) between successive samples.
        /// </summary>
        public uint[] SampleDelta { get; set; }

        #endregion Children Properties

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // 4 bytes for the count plus 8 per entry. For example, 2 entries add 4 + 16 = 20
            // bytes.
            get { return base.EstimatedSize + 4 + 8 * EntryCount; }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

        /// <summary>
        /// Returns false while the box is not fully in the reader. Throws when the entry count
        /// cannot fit in the remaining box bytes.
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
            // Long arithmetic prevents overflow for large uint counts. The check runs before
            // allocating, so an oversized count never allocates.
            if ((long)EntryCount * 8 > blockEnd - reader.Position)
            {
                throw new InvalidDataException("Decoding Time to Sample Box entry count exceeds the box size");
            }
            // read entries
            SampleCount = new uint[EntryCount];
            SampleDelta = new uint[EntryCount];
            // Each entry means SampleCount[i] consecutive samples each last SampleDelta[i]. For
            // example, (10, 512) spans 5120 timescale units.
            for (int i = 0; i < EntryCount; i++)
            {
                SampleCount[i] = reader.ReadUInt32();
                SampleDelta[i] = reader.ReadUInt32();
            }

            IsComplete = true;
            return true;
        }

        /// <summary>
        /// The loop trusts EntryCount, so both arrays need at least that many elements.
        /// </summary>
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // write count
            writer.Write(EntryCount);
            // write entries
            for (int i = 0; i < EntryCount; i++)
            {
                writer.Write(SampleCount[i]);
                writer.Write(SampleDelta[i]);
            }
        }

        #endregion Box Overriden Methods
    }
}
