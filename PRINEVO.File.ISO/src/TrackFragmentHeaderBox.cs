/*
 * Full box for a track fragment header: a track ID followed by up to five optional fields, each
 * present only when its flag bit is set. Decode reads the fields whose bits are set in the decoded
 * flags into nullable properties. For writing, updateFlags recomputes the presence bits from which
 * properties have values, so callers set or clear fields rather than flags.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackFragmentHeaderBox : FullBox
    {
        /// <summary>
        /// Presence bits sit in the low byte and select the optional fields. The two higher flags
        /// are left to the caller.
        /// </summary>
        public const int FlagBaseDataOffsetPresent = 0x000001;
        public const int FlagSampleDescriptionIndexPresent = 0x000002;
        public const int FlagDefaultSampleDurationPresent = 0x000008;
        public const int FlagDefaultSampleSizePresent = 0x000010;
        public const int FlagDefaultSampleFlagsPresent = 0x000020;
        public const int FlagDurationIsEmpty = 0x010000;
        public const int FlagDefaultBaseIsMoof = 0x020000;

        public TrackFragmentHeaderBox()
        {
            BoxType = BoxType.TrackFragmentHeader;
        }

        public uint TrackID { get; set; }

        public ulong? BaseDataOffset { get; set; }

        public uint? SampleDescriptionIndex { get; set; }

        public uint? DefaultSampleDuration { get; set; }

        public uint? DefaultSampleSize { get; set; }

        public uint? DefaultSampleFlags { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // This getter calls updateFlags and so changes Flags. For example, with
                // BaseDataOffset and DefaultSampleSize set, the result is base + 4 + 8 + 4.
                updateFlags();

                return base.EstimatedSize + 4 +
                    ((Flags & FlagBaseDataOffsetPresent) != 0 ? 8U : 0U) +
                    ((Flags & FlagSampleDescriptionIndexPresent) != 0 ? 4U : 0U) +
                    ((Flags & FlagDefaultSampleDurationPresent) != 0 ? 4U : 0U) +
                    ((Flags & FlagDefaultSampleSizePresent) != 0 ? 4U : 0U) +
                    ((Flags & FlagDefaultSampleFlagsPresent) != 0 ? 4U : 0U);
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // In some cases, TrackFragmentHeaderBox is written with wrong box size
            // Skip reading if there's not enough data available
            if (reader.Position - headerSize + (long)Size > reader.Length) return false;

            TrackID = reader.ReadUInt32();
            // Fields not selected by the flags keep whatever value they held before, since nothing
            // resets them to null.
            if ((Flags & FlagBaseDataOffsetPresent) != 0) BaseDataOffset = reader.ReadUInt64();
            if ((Flags & FlagSampleDescriptionIndexPresent) != 0) SampleDescriptionIndex = reader.ReadUInt32();
            if ((Flags & FlagDefaultSampleDurationPresent) != 0) DefaultSampleDuration = reader.ReadUInt32();
            if ((Flags & FlagDefaultSampleSizePresent) != 0) DefaultSampleSize = reader.ReadUInt32();
            if ((Flags & FlagDefaultSampleFlagsPresent) != 0) DefaultSampleFlags = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            // Flags must be synced before the base writes them, so the header's bits match the
            // optional fields written below.
            updateFlags();
            base.Encode(writer);
            writer.Write(TrackID);
            if ((Flags & FlagBaseDataOffsetPresent) != 0) writer.Write(BaseDataOffset.Value);
            if ((Flags & FlagSampleDescriptionIndexPresent) != 0) writer.Write(SampleDescriptionIndex.Value);
            if ((Flags & FlagDefaultSampleDurationPresent) != 0) writer.Write(DefaultSampleDuration.Value);
            if ((Flags & FlagDefaultSampleSizePresent) != 0) writer.Write(DefaultSampleSize.Value);
            if ((Flags & FlagDefaultSampleFlagsPresent) != 0) writer.Write(DefaultSampleFlags.Value);
        }

        private void updateFlags()
        {
            // The mask clears the lowest 8 bits and keeps bits 8 to 23, so the duration-is-empty
            // and default-base-is-moof bits survive. For example, Flags 0x020000 with
            // BaseDataOffset and DefaultSampleSize set becomes 0x020011.
            Flags &= 0xFFFF00;

            if (BaseDataOffset.HasValue) Flags |= FlagBaseDataOffsetPresent;
            if (SampleDescriptionIndex.HasValue) Flags |= FlagSampleDescriptionIndexPresent;
            if (DefaultSampleDuration.HasValue) Flags |= FlagDefaultSampleDurationPresent;
            if (DefaultSampleSize.HasValue) Flags |= FlagDefaultSampleSizePresent;
            if (DefaultSampleFlags.HasValue) Flags |= FlagDefaultSampleFlagsPresent;
        }
    }
}
