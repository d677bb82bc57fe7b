/*
 * Container that decodes its children and keeps a direct reference to a MovieExtendsHeaderBox
 * among them.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class MovieExtendsBox : ContainerBox
    {
        public MovieExtendsBox()
        {
            BoxType = BoxType.MovieExtends;
        }

        public MovieExtendsHeaderBox Header { get; set; }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            long endPosition = reader.Position - headerSize + (long)Size;

            bool retVal = ReadSubboxes(reader, endPosition);

            if (retVal)
            {
                // The loop has no break, so with several header boxes the last one wins. Header
                // stays null if there is none, and it is set only when the child read succeeds.
                foreach (Box b in Subboxes)
                {
                    if (b is MovieExtendsHeaderBox)
                    {
                        Header = b as MovieExtendsHeaderBox;
                    }
                }
            }

            return retVal;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // Encoding writes Subboxes only, so assigning Header without adding it to Subboxes
            // changes nothing in the output.
            WriteSubboxes(writer);
        }
    }
}
