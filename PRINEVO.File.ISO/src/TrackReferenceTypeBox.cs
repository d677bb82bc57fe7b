/*
 * Stores a list of 32-bit track IDs under a box type chosen at construction. It derives from Box
 * rather than FullBox, so its body is just the IDs, read until the declared size is used and
 * written back in list order.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class TrackReferenceTypeBox : Box
    {
        public List<uint> TrackIDs { get; set; } = new List<uint> ();

        public TrackReferenceTypeBox()
        { }

        public TrackReferenceTypeBox(BoxType boxType)
        {
            BoxType = boxType;
        }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + (ulong)TrackIDs.Count * 4;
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

            if (reader.Position - headerSize + Size > reader.Length)
                return false;

            // The count is the body bytes over 4: Size 20 with an 8-byte header gives 3 IDs, and a
            // remainder under 4 bytes is not read.
            ushort refCount = (ushort)(((long)Size - headerSize) / 4);
            for (int i = 0; i < refCount; i++)
            {
                TrackIDs.Add (reader.ReadUInt32 ());
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            for (int i = 0; i < TrackIDs.Count; i++)
            {
                writer.Write (TrackIDs [i]);
            }
        }
    }
}
