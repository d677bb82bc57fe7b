using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.6.1.3 Composition Time to Sample Box
    internal class CompositionTimeToSampleBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// An integer that gives the number of entries in the following table (defaults to 0).
        /// </summary>
        public uint EntryCount { get; set; }

        #endregion Public Properties

        public CompositionTimeToSampleBox()
        {
            BoxType = BoxType.CompositionTimeToSample;
        }

        #region Children Properties

        /// <summary>
        /// An integer that counts the number of consecutive samples that have the given offset.
        /// </summary>
        public uint[] SampleCount { get; set; }

        /// <summary>
        /// signed case only: an integer that gives the offset between CT and DT,
        /// such that CT(n) = DT(n) + CTTS(n)
        /// </summary>
        public long[] SampleOffset { get; set; }

        #endregion Children Properties

        #region Box Overriden Properties

        /// <summary>
        /// 4 bytes for the count plus 8 per entry (count and offset). For example, 3 entries add 4
        /// + 24 = 28 bytes.
        /// </summary>
        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 4 + 8 * EntryCount; }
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
            // Long arithmetic keeps a count near uint.MaxValue from wrapping. The check runs
            // before the arrays are allocated, so an oversized count never reaches the allocation.
            if ((long)EntryCount * 8 > blockEnd - reader.Position)
            {
                throw new InvalidDataException("Composition Time to Sample Box entry count exceeds the box size");
            }
            // read entries
            SampleCount = new uint[EntryCount];
            SampleOffset = new long[EntryCount];
            // Version 0 offsets are unsigned 32-bit and version 1 offsets are signed. Both widen
            // into long, so one array holds either.
            if (Version == 0)
            {
                for (int i = 0; i < EntryCount; i++)
                {
                    SampleCount[i] = reader.ReadUInt32();
                    SampleOffset[i] = reader.ReadUInt32();
                }
            }
            else
            {
                for (int i = 0; i < EntryCount; i++)
                {
                    SampleCount[i] = reader.ReadUInt32();
                    SampleOffset[i] = reader.ReadInt32();
                }
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // write count
            writer.Write(EntryCount);
            // write entries
            if (Version == 0)
            {
                // Each offset is narrowed back to the 32-bit type of the current Version.
                // SampleCount and SampleOffset need at least EntryCount elements.
                for (int i = 0; i < EntryCount; i++)
                {
                    writer.Write(SampleCount[i]);
                    writer.Write((uint)SampleOffset[i]);
                }
            }
            else
            {
                for (int i = 0; i < EntryCount; i++)
                {
                    writer.Write(SampleCount[i]);
                    writer.Write((int)SampleOffset[i]);
                }
            }
        }

        #endregion Box Overriden Methods
    }
}
