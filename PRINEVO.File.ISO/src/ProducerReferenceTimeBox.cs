/*
 * Links a track ID to a 64-bit NTP timestamp and a media time. Version 0 stores the media time in
 * 32 bits, and other versions store it in 64 bits. Decode, Encode and EstimatedSize share this
 * rule.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class ProducerReferenceTimeBox : FullBox
    {
        public ProducerReferenceTimeBox()
        {
            BoxType = BoxType.ProducerReferenceTime;
        }

        public UInt32 ReferenceTrackID { get; set; }

        public UInt64 NtpTimestamp { get; set; }
        public UInt64 MediaTime { get; set; }

        /// <summary>
        /// 12 bytes cover the track ID and the 64-bit timestamp, and the media time adds 4 or 8.
        /// Version 0 therefore gives base + 16, and version 1 gives base + 20.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + 12 + (UInt64)(Version == 0 ? 4 : 8); } }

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

            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            ReferenceTrackID = reader.ReadUInt32();
            NtpTimestamp = reader.ReadUInt64();

            // Only MediaTime changes width with Version. The track ID and timestamp keep a fixed
            // size.
            if (Version == 0)
            {
                MediaTime = reader.ReadUInt32();
            }
            else
            {
                MediaTime = reader.ReadUInt64();
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(ReferenceTrackID);
            writer.Write(NtpTimestamp);

            if (Version == 0)
            {
                // In version 0 only the low 32 bits of MediaTime are written, matching the 32-bit
                // read in Decode.
                writer.Write((UInt32)MediaTime);
            }
            else
            {
                writer.Write(MediaTime);
            }
        }
    }
}
