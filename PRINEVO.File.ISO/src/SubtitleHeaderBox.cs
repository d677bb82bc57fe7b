/*
 * Marks a full box with no payload of its own. Decode reads the version and flags header through
 * the base class, and Encode writes only that header.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubtitleHeaderBox : FullBox
    {
        public SubtitleHeaderBox()
        {
            BoxType = BoxType.SubtitleHeader;
        }

        public override UInt64 EstimatedSize { get { return base.EstimatedSize; } }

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

            // Still returns false when the declared size reaches past the stream, even though
            // there are no fields to read.
            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
        }
    }
}
