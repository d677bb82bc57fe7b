/*
 * Decodes a sub-track container box by reading its header and then every child box up to the box
 * end through ReadSubboxes.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SubTrackBox : ContainerBox
    {
        public SubTrackBox()
        {
            BoxType = BoxType.SubTrack;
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

            // Position minus headerSize is the box start, so adding Size gives the end passed to
            // ReadSubboxes.
            var boxEnd = reader.Position - headerSize + Size;

            return ReadSubboxes(reader, boxEnd);
        }
    }
}
