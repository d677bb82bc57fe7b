/*
 * Reads and writes a track reference box as a container of child boxes, decoding its header once
 * before its children.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class TrackReferenceBox : ContainerBox
    {
        public TrackReferenceBox()
        {
            BoxType = BoxType.TrackReference;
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

            // Box end offset: the position after the header, minus headerSize, plus Size; e.g. 108
            // - 8 + 40 = 140.
            var msg = reader.Position - headerSize + Size;
            // Fails until the whole box is in the stream.
            if (msg > reader.Length)
                return false;

            if (!ReadSubboxes(reader, msg))
                return false;
            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            // The header is written before the child boxes.
            base.Encode(writer);

            WriteSubboxes (writer);
        }
    }
}
