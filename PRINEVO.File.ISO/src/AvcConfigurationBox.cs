/*
 * Keeps a box's whole payload as an opaque byte array: Decode copies every byte from the end of
 * the header to the end of the box, and Encode writes the header followed by those bytes
 * unchanged.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class AvcConfigurationBox : Box
    {
        public AvcConfigurationBox()
        {
            BoxType = BoxType.AvcConfiguration;
        }

        public byte[] AvcPrivateData { get; set; }

        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + (ulong)AvcPrivateData.Length; }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            // headerFinished stays set once the header has been read, so a call that returned
            // false can be repeated later without reading the header again.
            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }

            // Subtracting headerSize goes back to the start of the box, so adding Size gives the
            // offset just past this box.
            var nextBoxOffset = reader.Position - headerSize + (long)Size;
            if (nextBoxOffset > reader.Length) // the subtype header has not been added to payload size
                return false;

            AvcPrivateData = reader.ReadBytes((int)(nextBoxOffset - reader.Position));

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(AvcPrivateData);
        }
    }
}
