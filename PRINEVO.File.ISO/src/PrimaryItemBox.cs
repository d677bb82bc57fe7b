/*
 * Reads and writes a single item identifier whose width depends on Version: 16 bits for Version 0
 * and 32 bits otherwise, matching the 2 or 4 bytes that EstimatedSize adds.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class PrimaryItemBox : FullBox
    {
        public PrimaryItemBox()
        {
            BoxType = BoxType.PrimaryItem;
        }

		public uint ItemID { get; set; }
		
        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + (uint)(Version == 0 ? 2 : 4); }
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

            // Returns false without reading when the box runs past the available data; the header
            // is not read again on retry.
            if (reader.Position - headerSize + (long)Size > reader.Length) // the subtype header has not been added to payload size
                return false;

            if (Version == 0)
                ItemID = reader.ReadUInt16();
            else
                ItemID = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // For Version 0 only the low 16 bits are written, so an ItemID of 70000 would be
            // written as 4464.
            if (Version == 0)
                writer.Write((ushort)ItemID);
            else
                writer.Write(ItemID);
        }
    }
}
