/*
 * Reads and writes a list of item entries, each decoded as a complete box. The list is preceded by
 * an entry count that is 16 bits wide for Version 0 and 32 bits otherwise. The entries belong to
 * this box and are disposed with it.
 */
using PRINEVO.Common;
using System.Collections.Generic;

namespace PRINEVO.File.ISO
{
    internal class ItemInfoBox : FullBox
    {
        public ItemInfoBox()
        {
            BoxType = BoxType.ItemInfo;
        }

        public override void Dispose()
        {
            if (Entries != null)
            {
                foreach (var child in Entries)
                    child.Dispose();
                Entries = null;
            }

            base.Dispose();
        }

        public List<Box> Entries { get; set; } = new List<Box>();

        public override ulong EstimatedSize
        {
            get
            {
                // Two or four count bytes, matching the width that Version selects in Decode and
                // Encode.
                ulong estimatedSize = base.EstimatedSize + (uint)(Version == 0 ? 2 : 4);

                foreach (var child in Entries)
                    estimatedSize += (ulong)child.Size;

                return estimatedSize;
            }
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

            var nextBoxOffset = reader.Position - headerSize + (long)Size;
            if (nextBoxOffset > reader.Length) // the subtype header has not been added to payload size
                return false;

            uint entryCount = 0;
            if (Version == 0)
                entryCount = reader.ReadUInt16();
            else
                entryCount = reader.ReadUInt32();

            // The loop stops at the declared count or at the end of the box, whichever comes
            // first, so an overstated count cannot read past the box.
            for (var j = 0; j < entryCount && reader.Position < nextBoxOffset; j++)
                Entries.Add(Box.Decode(Parameters, reader, nextBoxOffset));

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // The count written is the current list size, not the decoded count; for Version 0 it
            // is cut to 16 bits.
            var l = (uint)Entries.Count;

            if (Version == 0)
                writer.Write((ushort)l);
            else
                writer.Write(l);

            foreach (var child in Entries)
                child.Encode(writer);
        }
    }
}
