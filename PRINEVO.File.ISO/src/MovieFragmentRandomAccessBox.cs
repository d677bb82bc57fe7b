/*
 * Container box with no fields of its own. Decode hands every byte between the header and the box
 * end to the child-box reader, and Encode writes the header followed by the children.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class MovieFragmentRandomAccessBox : ContainerBox
    {
        public MovieFragmentRandomAccessBox()
        {
            BoxType = BoxType.MovieFragmentRandomAccess;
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
