/*
 * Reads and writes a sub-track information box: a 16-bit switch group, a 16-bit alternate group, a
 * 32-bit sub-track ID and then a list of 32-bit attributes that fills the rest of the box. No
 * count is stored; Decode works out how many attributes there are from the bytes left.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubTrackInfoBox : FullBox
    {
        public List<uint> AttributeList { get; set; } = new List<uint>();

        public SubTrackInfoBox()
        {
            BoxType = BoxType.SubTrackInfo;
        }

        public short SwitchGroup { get; set; }
        public short AlternateGroup { get; set; }
        public uint SubTrackID { get; set; }

        public override ulong EstimatedSize
        {
            // 8 is 2 + 2 + 4 bytes for the two groups and the ID; each attribute adds 4.
            get { return base.EstimatedSize + 8 + (ulong) AttributeList.Count * 4; }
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

            SwitchGroup = reader.ReadInt16();
            AlternateGroup = reader.ReadInt16();
            SubTrackID = reader.ReadUInt32();

            // The attribute count is the remaining bytes divided by 4, rounding down; 14 bytes
            // left give 3 attributes and leave 2 bytes unread.
            var attributeCount = (int) ((boxEnd - reader.Position) / 4);
            for (var i = 0; i < attributeCount; i++)
            {
                AttributeList.Add(reader.ReadUInt32());
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(SwitchGroup);
            writer.Write(AlternateGroup);
            writer.Write(SubTrackID);
            for (var i = 0; i < AttributeList.Count; i++)
            {
                writer.Write(AttributeList[i]);
            }
        }
    }
}
