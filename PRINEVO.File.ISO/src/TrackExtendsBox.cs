/*
 * Holds one track's defaults: track ID, sample description index, duration, size, and the default
 * sample flags split into separate fields. Decode reads four 32-bit words, then one 32-bit word
 * whose bits are unpacked into the flag properties. Encode packs the fields back in the same order
 * and widths.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackExtendsBox : FullBox
    {
        public TrackExtendsBox()
        {
            BoxType = BoxType.TrackExtends;
        }

        public UInt32 TrackID { get; set; }
        /// <summary>
        /// Starts at 1 rather than 0 for boxes that are built in code instead of decoded.
        /// </summary>
        public UInt32 DefaultSampleDescriptionIndex { get; set; } = 1;
        public UInt32 DefaultSampleDuration { get; set; }
        public UInt32 DefaultSampleSize { get; set; }
        public UInt32 DefaultSampleFlagsIsLeading { get; set; }
        public UInt32 DefaultSampleFlagsSampleDependsOn { get; set; }
        public UInt32 DefaultSampleFlagsSampleIsDependedOn { get; set; }
        public UInt32 DefaultSampleFlagsSampleHasRedundancy { get; set; }
        public UInt32 DefaultSampleFlagsSamplePaddingValue { get; set; }
        public Boolean DefaultSampleFlagsSampleIsNonSyncSample { get; set; }
        public UInt32 DefaultSampleFlagsSampleDegradationPriority { get; set; }

        /// <summary>
        /// 20 bytes: four 32-bit fields plus one 32-bit word holding all the flag bits.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + 20; } }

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

            // Returns false when the declared box runs past the stream end, so no fields are read.
            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            TrackID = reader.ReadUInt32();
            DefaultSampleDescriptionIndex = reader.ReadUInt32();
            DefaultSampleDuration = reader.ReadUInt32();
            DefaultSampleSize = reader.ReadUInt32();

            // The flags word splits as 4 reserved bits, then 2+2+2+2, 3, 1 and 16 bits. That is 32
            // bits in all, and the reserved part is skipped here.
            reader.SeekBits(4, System.IO.SeekOrigin.Current);

            DefaultSampleFlagsIsLeading = (UInt32)reader.ReadBits(2);
            DefaultSampleFlagsSampleDependsOn = (UInt32)reader.ReadBits(2);
            DefaultSampleFlagsSampleIsDependedOn = (UInt32)reader.ReadBits(2);
            DefaultSampleFlagsSampleHasRedundancy = (UInt32)reader.ReadBits(2);
            DefaultSampleFlagsSamplePaddingValue = (UInt32)reader.ReadBits(3);
            // Any bit value other than 1 reads as false. A single bit can only be 0 or 1.
            DefaultSampleFlagsSampleIsNonSyncSample = reader.ReadBits(1) == 1 ? true : false;
            DefaultSampleFlagsSampleDegradationPriority = (UInt32)reader.ReadBits(16);

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(TrackID);
            writer.Write(DefaultSampleDescriptionIndex);
            writer.Write(DefaultSampleDuration);
            writer.Write(DefaultSampleSize);

            // The 4 reserved bits are written as zero. Values read from them are never kept.
            writer.WriteBits(0, 4);

            writer.WriteBits(DefaultSampleFlagsIsLeading, 2);
            writer.WriteBits(DefaultSampleFlagsSampleDependsOn, 2);
            writer.WriteBits(DefaultSampleFlagsSampleIsDependedOn, 2);
            writer.WriteBits(DefaultSampleFlagsSampleHasRedundancy, 2);
            // Each value is written with the same bit width Decode reads, so the packed word keeps
            // its layout. For example, the padding value takes 3 bits.
            writer.WriteBits(DefaultSampleFlagsSamplePaddingValue, 3);
            writer.WriteBits(DefaultSampleFlagsSampleIsNonSyncSample ? 1 : 0, 1);
            writer.WriteBits(DefaultSampleFlagsSampleDegradationPriority, 16);
        }
    }
}
