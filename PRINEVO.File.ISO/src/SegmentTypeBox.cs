/*
 * Plain box holding a major brand, a minor version and a list of compatible brands, each 32 bits.
 * Decode reads the two fixed values and then brands until the box end, so the brand count comes
 * from Size. Encode writes the brands as raw uint values in the same order.
 */
using PRINEVO.Common;
using System;
using System.Collections.Generic;

namespace PRINEVO.File.ISO
{
    class SegmentTypeBox : Box
    {
        #region Properties

        public uint MinorVersion
        {
            get;
            set;
        }

        public Brand MajorBrand
        {
            get;
            set;
        }

        public List<Brand> CompatibleBrands
        {
            get;
            set;
        } = new List<Brand>();

        #endregion Properties

        #region Box Overrides

        public override ulong EstimatedSize
        {
            get
            {
                // Example: three compatible brands give 4 * (2 + 3) = 20 bytes over the base size.
                return base.EstimatedSize
                        + (uint)(4 * (2 + this.CompatibleBrands.Count)); //2 for minor version and for major version, 4 because every Brand/uint gets the size of 32 bit, therefore 4*8bit = 4byte
            }
        }

        #endregion Box Overrides

        public SegmentTypeBox() : base()
        {
            BoxType = BoxType.SegmentType;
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

            
            long end = reader.Position - headerSize + Size;
            if (end > reader.Length)
                return false;

            // The major brand comes before the minor version in the stream, though the properties
            // are declared the other way round.
            MajorBrand = (Brand)reader.ReadUInt32();
            MinorVersion = reader.ReadUInt32();

            // Decode appends to the existing list, so brands already present stay ahead of those
            // read.
            while (reader.Position < end)
                CompatibleBrands.Add((Brand)reader.ReadUInt32());


            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            //We are writing a uint, cause Brand cannot be written it is only a container for numbers
            writer.Write((uint)MajorBrand);
            writer.Write(MinorVersion);
            foreach (Brand i in CompatibleBrands)
            {
                uint tmp = (uint)i;
                writer.Write(tmp);
            }
        }
    }
}
