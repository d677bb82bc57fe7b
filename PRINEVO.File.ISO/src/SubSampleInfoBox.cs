/*
 * Holds per-sample lists of subsample fields: size, priority, discardable flag and codec
 * parameters. Decode reads the full-box header once, then reads the entries, and Encode writes
 * them back in the same order. All the outer arrays share the index from 0 to EntryCount - 1, and
 * each inner array holds SubSampleCount[i] items. Version 1 stores subsample sizes in 32 bits, and
 * any other version stores them in 16 bits.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubSampleInfoBox : FullBox
    {
        public SubSampleInfoBox()
        {
            BoxType = BoxType.SubSampleInfo;
        }

        /// <summary>
        /// EntryCount drives every loop, so each outer array must hold at least this many items, or
        /// EstimatedSize and Encode index out of range.
        /// </summary>
        public uint EntryCount { get; set; }

        public uint[] SampleDelta { get; set; }

        public ushort[] SubSampleCount { get; set; }

        public uint[][] SubSampleSize { get; set; }

        public byte[][] SubSamplePriority { get; set; }

        public byte[][] Discardable { get; set; }

        public uint[][] CodecSpecificParameters { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                ulong size = base.EstimatedSize + 4;

                for (int i = 0; i < EntryCount; ++i)
                {
                    // Each entry takes 4 delta bytes and 2 count bytes, and each subsample adds a
                    // size field plus 1 + 1 + 4 bytes. For example, version 0 with 3 subsamples
                    // gives 6 + 3 × 8 = 30 bytes.
                    size += 4 + 2 + SubSampleCount[i] * ((ulong)(Version == 1 ? 4 : 2) + 1 + 1 + 4);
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

            // In some cases, SubSampleInfoBox is written with wrong box size
            // Skip reading if there's not enough data available
            long endPosition = reader.Position - headerSize + (long)Size;
            // Nothing is read when the stream is short. Because the header flag stays set, a later
            // call resumes after the header.
            if (endPosition > reader.Length) return false;

            // This position is saved so a rejected entry count can be rewound and read again
            // later.
            long startPosition = reader.Position;

            EntryCount = reader.ReadUInt32();

            // Each entry needs at least 6 bytes, and the cast to long keeps the product from
            // overflowing uint. For example, 10 entries need 60 bytes, and only 40 left rewinds
            // the stream and fails.
            if ((long)EntryCount * 6 > endPosition - reader.Position)
            {
                reader.Seek(startPosition, System.IO.SeekOrigin.Begin);
                return false;
            }

            SampleDelta = new uint[EntryCount];
            SubSampleCount = new ushort[EntryCount];
            SubSampleSize = new uint[EntryCount][];
            SubSamplePriority = new byte[EntryCount][];
            Discardable = new byte[EntryCount][];
            CodecSpecificParameters = new uint[EntryCount][];

            for (int i = 0; i < EntryCount; ++i)
            {
                SampleDelta[i] = reader.ReadUInt32();
                ushort subSampleCount = reader.ReadUInt16();
                SubSampleCount[i] = subSampleCount;
                SubSampleSize[i] = new uint[subSampleCount];
                SubSamplePriority[i] = new byte[subSampleCount];
                Discardable[i] = new byte[subSampleCount];
                CodecSpecificParameters[i] = new uint[subSampleCount];

                if (subSampleCount > 0)
                {
                    for (int j = 0; j < subSampleCount; ++j)
                    {
                        if (Version == 1)
                        {
                            SubSampleSize[i][j] = reader.ReadUInt32();
                        }
                        else
                        {
                            // The 16-bit version-0 sizes are widened into the shared uint array.
                            SubSampleSize[i][j] = reader.ReadUInt16();
                        }

                        SubSamplePriority[i][j] = reader.ReadByte();
                        Discardable[i][j] = reader.ReadByte();
                        CodecSpecificParameters[i][j] = reader.ReadUInt32();
                    }
                }
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(EntryCount);

            for (int i = 0; i < EntryCount; ++i)
            {
                writer.Write(SampleDelta[i]);
                ushort subSampleCount = SubSampleCount[i];
                writer.Write(SubSampleCount[i]);

                if (subSampleCount > 0)
                {
                    for (int j = 0; j < subSampleCount; ++j)
                    {
                        if (Version == 1)
                        {
                            writer.Write(SubSampleSize[i][j]);
                        }
                        else
                        {
                            // Only the low 16 bits are written, which matches the version-0 read.
                            writer.Write((ushort)SubSampleSize[i][j]);
                        }

                        writer.Write(SubSamplePriority[i][j]);
                        writer.Write(Discardable[i][j]);
                        writer.Write(CodecSpecificParameters[i][j]);
                    }
                }
            }
        }
    }
}
