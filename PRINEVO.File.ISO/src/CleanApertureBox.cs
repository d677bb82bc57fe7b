/*
 * Reads and writes eight 32-bit unsigned values that form four numerator and denominator pairs:
 * width, height, horizontal offset and vertical offset. The payload has a fixed size of 32 bytes,
 * which EstimatedSize adds to the base header size. Encode writes the fields in the same order
 * that Decode reads them.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class CleanApertureBox : Box
    {
        public CleanApertureBox()
        {
            BoxType = BoxType.CleanAperture;
        }

        /// <summary>
        /// Each value is stored exactly as read; no division or validation happens in this class.
        /// </summary>
        public uint CleanApertureWidthN { get; set; }

        public uint CleanApertureWidthD { get; set; }

        public uint CleanApertureHeightN { get; set; }

        public uint CleanApertureHeightD { get; set; }

        public uint HorizOffN { get; set; }

        public uint HorizOffD { get; set; }

        public uint VertOffN { get; set; }

        public uint VertOffD { get; set; }

        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 32u; }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }

            // When the end of the box lies past the available data, no payload is read and false
            // is returned. Because headerFinished stays set, a later call resumes directly at the
            // payload.
            if (reader.Position - headerSize + (long)Size > reader.Length) // the subtype header has not been added to payload size
                return false;

            CleanApertureWidthN = reader.ReadUInt32();
            CleanApertureWidthD = reader.ReadUInt32();
            CleanApertureHeightN = reader.ReadUInt32();
            CleanApertureHeightD = reader.ReadUInt32();
            HorizOffN = reader.ReadUInt32();
            HorizOffD = reader.ReadUInt32();
            VertOffN = reader.ReadUInt32();
            VertOffD = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(CleanApertureWidthN);
            writer.Write(CleanApertureWidthD);
            writer.Write(CleanApertureHeightN);
            writer.Write(CleanApertureHeightD);
            writer.Write(HorizOffN);
            writer.Write(HorizOffD);
            writer.Write(VertOffN);
            writer.Write(VertOffD);
        }
    }
}
