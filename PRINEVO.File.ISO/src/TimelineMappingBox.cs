/*
 * Stores five signed composition timing values. Version 0 stores them in 32 bits each, and other
 * versions in 64 bits. Decode reads them as Int32 or Int64 into Int64 properties, and Encode
 * writes them back at the same width. EstimatedSize follows the same version rule.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TimelineMappingBox : FullBox
    {
        public TimelineMappingBox()
        {
            BoxType = BoxType.TimelineMapping;
        }

        public Int64 CompositionToDTSShift { get; set; }
        public Int64 LeastDecodeToDisplayDelta { get; set; }
        public Int64 GreatestDecodeToDisplayDelta { get; set; }
        public Int64 CompositionStartTime { get; set; }
        public Int64 CompositionEndTime { get; set; }

        /// <summary>
        /// Five fields at 4 or 8 bytes give 20 or 40 bytes of payload.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + (UInt64)(Version == 0 ? 20 : 40); } }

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

            // Returns false before reading any field when the box would run past the stream
            // length.
            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            // Version 0 values are signed 32-bit, so negative shifts and deltas are kept when
            // widened into the Int64 properties.
            if (Version == 0)
            {
                CompositionToDTSShift = reader.ReadInt32();
                LeastDecodeToDisplayDelta = reader.ReadInt32();
                GreatestDecodeToDisplayDelta = reader.ReadInt32();
                CompositionStartTime = reader.ReadInt32();
                CompositionEndTime = reader.ReadInt32();
            }
            else
            {
                CompositionToDTSShift = reader.ReadInt64();
                LeastDecodeToDisplayDelta = reader.ReadInt64();
                GreatestDecodeToDisplayDelta = reader.ReadInt64();
                CompositionStartTime = reader.ReadInt64();
                CompositionEndTime = reader.ReadInt64();
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            if (Version == 0)
            {
                // Each value is cut to 32 bits, so a value outside the Int32 range does not come
                // back the same when read again.
                writer.Write((Int32)CompositionToDTSShift);
                writer.Write((Int32)LeastDecodeToDisplayDelta);
                writer.Write((Int32)GreatestDecodeToDisplayDelta);
                writer.Write((Int32)CompositionStartTime);
                writer.Write((Int32)CompositionEndTime);
            }
            else
            {
                writer.Write(CompositionToDTSShift);
                writer.Write(LeastDecodeToDisplayDelta);
                writer.Write(GreatestDecodeToDisplayDelta);
                writer.Write(CompositionStartTime);
                writer.Write(CompositionEndTime);
            }
        }
    }
}
