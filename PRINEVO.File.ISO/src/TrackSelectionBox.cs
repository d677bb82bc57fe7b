/*
 * Decodes a track selection box: a signed 32-bit switch group followed by 32-bit attributes that
 * run to the end of the box. No count is stored; the number of attributes comes from the bytes
 * left.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackSelectionBox : FullBox
    {
        public List<uint> AttributeList { get; set; } = new List<uint>();

        public TrackSelectionBox()
        {
            BoxType = BoxType.TrackSelection;
        }

        public int SwitchGroup { get; set; }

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

            SwitchGroup = reader.ReadInt32();

            // The remaining bytes divided by 4, rounding down; 10 bytes left give 2 attributes and
            // leave 2 bytes unread.
            var attributeCount = (int) ((boxEnd - reader.Position) / 4);
            for (var i = 0; i < attributeCount; i++)
            {
                AttributeList.Add(reader.ReadUInt32());
            }

            IsComplete = true;
            return true;
        }
    }
}
