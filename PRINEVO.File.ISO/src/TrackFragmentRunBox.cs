/*
 * Reads and writes a track fragment run: a sample count, an optional data offset and first-sample
 * flags, then per-sample records whose fields depend on the box flags. On decode the flags from
 * the header choose which fields exist and which arrays are allocated. On encode and size
 * estimation updateFlags rebuilds the flags from which properties are set, so the header always
 * describes what follows. A decoded box therefore re-encodes with the same set of fields, since
 * each flag allocated exactly the array that updateFlags looks for.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackFragmentRunBox : FullBox
    {
        /// <summary>
        /// Bit values in the full-box flags; each one marks an optional field as present.
        /// </summary>
        public const int FlagDataOffsetPresent = 0x000001;
        public const int FlagFirstSampleFlagsPresent = 0x000004;
        public const int FlagSampleDurationPresent = 0x000100;
        public const int FlagSampleSizePresent = 0x000200;
        public const int FlagSampleFlagsPresent = 0x000400;
        public const int FlagSampleCompositionTimeOffsetsPresent = 0x000800;

        public TrackFragmentRunBox()
        {
            BoxType = BoxType.TrackFragmentRun;
        }

        public uint SampleCount { get; set; }
        public int? DataOffset { get; set; }
        public uint? FirstSampleFlags { get; set; }
        /// <summary>
        /// Count arrays pair with the delta and offset arrays; Decode sets each count to 1, one
        /// entry per sample, and Encode does not write them.
        /// </summary>
        public uint[] SampleDtsCount { get; set; }
        public uint[] SampleDtsDelta { get; set; }
        public uint[] SampleSize { get; set; }
        public uint[] SampleFlags { get; set; }
        public uint[] SamplePtsCount { get; set; }
        /// <summary>
        /// Held as long so both the unsigned version 0 and signed later-version offsets fit without
        /// loss.
        /// </summary>
        public long[] SamplePtsOffset { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // Rebuilds Flags first so the size matches what Encode would write.
                updateFlags();
                // For example a data offset plus durations and sizes for 10 samples give base + 4
                // + 4 + 40 + 40.
                return base.EstimatedSize +
                    sizeof (uint) +
                    (uint)((Flags & FlagDataOffsetPresent)        != 0 ? sizeof(uint) : 0) +
                    (uint)((Flags & FlagFirstSampleFlagsPresent)  != 0 ? sizeof(uint) : 0) +
                    (uint)((Flags & FlagSampleDurationPresent)    != 0 ? (sizeof(uint) * SampleCount) : 0) +
                    (uint)((Flags & FlagSampleSizePresent)        != 0 ? (sizeof(uint) * SampleCount) : 0) +
                    (uint)((Flags & FlagSampleFlagsPresent)       != 0 ? (sizeof(uint) * SampleCount) : 0) +
                    (uint)((Flags & FlagSampleCompositionTimeOffsetsPresent) != 0 ? (sizeof(uint) * SampleCount) : 0);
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

            SampleCount = reader.ReadUInt32();

            if ((Flags & FlagDataOffsetPresent) != 0)
            {
                DataOffset = reader.ReadInt32();
            }

            if ((Flags & FlagFirstSampleFlagsPresent) != 0)
            {
                FirstSampleFlags = reader.ReadUInt32();
            }

            // Each present per-sample field adds 4 bytes; durations and sizes together make 8, so
            // 100 samples need 800 bytes left in the box.
            var bytesPerSample = 0;
            if ((Flags & FlagSampleDurationPresent) != 0)
            {
                bytesPerSample += sizeof(uint);
            }
            if ((Flags & FlagSampleSizePresent) != 0)
            {
                bytesPerSample += sizeof(uint);
            }
            if ((Flags & FlagSampleFlagsPresent) != 0)
            {
                bytesPerSample += sizeof(uint);
            }
            if ((Flags & FlagSampleCompositionTimeOffsetsPresent) != 0)
            {
                bytesPerSample += sizeof(uint);
            }

            // The product is taken in long so a large count cannot wrap below the bytes available.
            var requiredBytes = (long) bytesPerSample * SampleCount;
            if (requiredBytes > 0 && requiredBytes > boxEnd - reader.Position)
            {
                throw new System.IO.InvalidDataException("Sample count exceeds box size");
            }

            // Arrays are allocated only for flagged fields; unflagged ones stay null, which
            // updateFlags later reads as absent.
            if ((Flags & FlagSampleDurationPresent) != 0)
            {
                SampleDtsDelta = new uint[SampleCount];
                SampleDtsCount = new uint[SampleCount];
            }

            if ((Flags & FlagSampleSizePresent) != 0)
            {
                SampleSize = new uint[SampleCount];
            }

            if ((Flags & FlagSampleFlagsPresent) != 0)
            {
                SampleFlags = new uint[SampleCount];
            }

            if ((Flags & FlagSampleCompositionTimeOffsetsPresent) != 0)
            {
                SamplePtsOffset = new long[SampleCount];
                SamplePtsCount = new uint[SampleCount];
            }

            for (var i = 0u; i < SampleCount; i++)
            {
                if ((Flags & FlagSampleDurationPresent) != 0)
                {
                    SampleDtsDelta[i] = reader.ReadUInt32();
                    SampleDtsCount[i] = 1;
                }

                if ((Flags & FlagSampleSizePresent) != 0)
                {
                    SampleSize[i] = reader.ReadUInt32();
                }

                if ((Flags & FlagSampleFlagsPresent) != 0)
                {
                    SampleFlags[i] = reader.ReadUInt32();
                }

                if ((Flags & FlagSampleCompositionTimeOffsetsPresent) != 0)
                {
                    // Version 0 reads the offset as unsigned and other versions as signed;
                    // widening to long keeps either value intact.
                    if (Version == 0)
                    {
                        SamplePtsOffset[i] = reader.ReadUInt32();
                    }
                    else
                    {
                        SamplePtsOffset[i] = reader.ReadInt32();
                    }
                    SamplePtsCount[i] = 1;
                }
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            // Must run before base.Encode so the flags written in the header match the fields
            // written after it.
            updateFlags();
            base.Encode(writer);

            writer.Write(SampleCount);

            if ((Flags & FlagDataOffsetPresent) != 0)
            {
                writer.Write(DataOffset.Value);
            }

            if ((Flags & FlagFirstSampleFlagsPresent) != 0)
            {
                writer.Write(FirstSampleFlags.Value);
            }

            // Every present array must hold at least SampleCount values, since each is indexed up
            // to SampleCount - 1.
            for (var i = 0; i < SampleCount; i++)
            {
                if ((Flags & FlagSampleDurationPresent) != 0)
                {
                    writer.Write(SampleDtsDelta[i]);
                }

                if ((Flags & FlagSampleSizePresent) != 0)
                {
                    writer.Write(SampleSize[i]);
                }

                if ((Flags & FlagSampleFlagsPresent) != 0)
                {
                    writer.Write(SampleFlags[i]);
                }

                if ((Flags & FlagSampleCompositionTimeOffsetsPresent) != 0)
                {
                    // Casts back to the width used by the version, the reverse of the reads in
                    // Decode.
                    if (Version == 0)
                    {
                        writer.Write((uint) SamplePtsOffset[i]);
                    }
                    else
                    {
                        writer.Write((int) SamplePtsOffset[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Clears every flag bit and sets only those whose property is present, so any other bits
        /// in Flags are dropped.
        /// </summary>
        private void updateFlags()
        {
            Flags = 0;

            if (DataOffset.HasValue)
            {
                Flags |= FlagDataOffsetPresent;
            }

            if (FirstSampleFlags.HasValue)
            {
                Flags |= FlagFirstSampleFlagsPresent;
            }

            // Durations are flagged by SampleDtsDelta alone; SampleDtsCount has no effect on the
            // flags.
            if (SampleDtsDelta != null)
            {
                Flags |= FlagSampleDurationPresent;
            }

            if (SampleSize != null)
            {
                Flags |= FlagSampleSizePresent;
            }

            if (SampleFlags != null)
            {
                Flags |= FlagSampleFlagsPresent;
            }

            if (SamplePtsOffset != null)
            {
                Flags |= FlagSampleCompositionTimeOffsetsPresent;
            }
        }
    }
}
