/*
 * Container box with nothing of its own past the header: Decode hands the bytes up to the box end
 * to ReadSubboxes, and Encode writes the header and then the children.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class EditListContBox : ContainerBox
    {
        public EditListContBox()
        {
            BoxType = BoxType.EditListCont;
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            long endPosition = reader.Position - headerSize + (long)Size;

            return ReadSubboxes(reader, endPosition);
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }
    }
}
