/*
 * Reads and writes a user data container: Decode reads the header and then each child box up to
 * the box end through ReadSubboxes, and Encode writes the header and then the children through
 * WriteSubboxes.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class UserDataBox : ContainerBox
    {
        public UserDataBox()
        {
            BoxType = BoxType.UserData;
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

            // Position minus headerSize is the box start, so adding Size gives the end where child
            // reading stops.
            var boxEnd = reader.Position - headerSize + Size;

            return ReadSubboxes(reader, boxEnd);
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }
    }
}
