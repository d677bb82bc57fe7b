/*
 * Decodes a sub-track sample group box: a 32-bit grouping type, a 16-bit group count, and that
 * many 32-bit group description indices, added in file order to GroupDescriptionIndex.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubTrackSampleGroupBox : FullBox
    {
        public List<uint> GroupDescriptionIndex { get; set; } = new List<uint>();

        public SubTrackSampleGroupBox()
        {
            BoxType = BoxType.SubTrackSampleGroup;
        }

        public uint GroupingType { get; set; }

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

            if (reader.Position - headerSize + Size > reader.Length)
            {
                return false;
            }

            GroupingType = reader.ReadUInt32();
            // The count is 16 bits, so at most 65535 indices follow, 4 bytes each.
            var groupCount = reader.ReadUInt16();

            for (var i = 0; i < groupCount; i++)
            {
                GroupDescriptionIndex.Add(reader.ReadUInt32());
            }

            IsComplete = true;
            return true;
        }
    }
}
