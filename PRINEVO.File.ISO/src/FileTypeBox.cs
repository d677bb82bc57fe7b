/*
 * Reads and writes a box that holds a major brand, a minor version and a list of compatible
 * brands, each stored as a 32-bit value. Decode first has the base class parse the header, then
 * reads the body only once the whole box is buffered. Encode writes the same fields back in the
 * same order.
 */
using System;
using System.Collections.Generic;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class FileTypeBox: Box
    {
        public Brand MajorBrand { get; set; }
        public UInt32 MinorVersion { get; set; }

        public List<Brand> CompatibleBrands { get; set; } = new List<Brand>();

        public FileTypeBox()
            : base()
        {
            this.BoxType = BoxType.FileType;
        }

        public override UInt64 EstimatedSize
        {
            get
            {
                // Adds 4 bytes each for the major brand, the minor version and every compatible
                // brand to the base size, so three compatible brands add 4 × 5 = 20 bytes.
                return base.EstimatedSize + 4 * (2 + (ulong)CompatibleBrands.Count);
            }
        }

        public override Boolean Decode(EndianBinaryReader reader)
        {
            if (!this.headerFinished)
            {
                if (base.Decode(reader))
                {
                    this.headerFinished = true;
                }
                else
                {
                    return false;
                }
            }

            // Subtracting headerSize from the position just after the header gives the box start,
            // and adding Size gives its end. If that end is not yet buffered, the method returns
            // false without reading the body. headerFinished then stops the header from being
            // decoded again on the next call.
            Int64 boxEndPosition = reader.Position - this.headerSize + (Int64)this.Size;
            if (boxEndPosition > reader.Length)
            {
                return false;
            }

            this.MajorBrand = (Brand)reader.ReadUInt32();
            this.MinorVersion = reader.ReadUInt32();
            // There is no count field, so the number of compatible brands comes from the bytes
            // left before the box end.
            while (reader.Position < boxEndPosition)
            {
                this.CompatibleBrands.Add((Brand)reader.ReadUInt32());
            }

            this.IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write((UInt32)this.MajorBrand);
            writer.Write(this.MinorVersion);
            foreach (Brand cb in CompatibleBrands)
            {
                UInt32 value = (UInt32)cb;
                writer.Write(value);
            }
        }
    }
}
