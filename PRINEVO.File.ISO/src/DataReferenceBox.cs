/*
 * Reads and writes a full box holding a 32-bit entry count followed by that many child boxes, each
 * decoded by Box.Decode within this box's bounds and kept in DataEntryBoxes in file order. All
 * entries are read in one call once the whole box is in the reader, and sizing and encoding are
 * derived from the list rather than a stored count.
 */
using System.Collections.Generic;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.7.2 Data Reference Box
    internal class DataReferenceBox : FullBox
    {
        #region Children Properties

        /// <summary>
        /// Contains a record of the locations of the data for this track.
        /// </summary>
        public List<Box> DataEntryBoxes { get; set; } = new List<Box>();

        #endregion Children Properties

        public DataReferenceBox()
        {
            BoxType = BoxType.DataReference;
        }

        #region Box Overriden Methods

        /// <summary>
        /// Each entry is disposed before the list is nulled, so the box must not be sized or
        /// encoded after disposal.
        /// </summary>
        public override void Dispose()
        {
            if (DataEntryBoxes != null)
            {
                foreach (var b in DataEntryBoxes)
                {
                    b.Dispose();
                }
                DataEntryBoxes = null;
            }
            base.Dispose();
        }

        #endregion Box Overriden Methods

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            get
            {
                // The estimate is 4 bytes for the count plus each entry's Size; for example,
                // entries of 12 and 20 bytes add 36.
                ulong size = base.EstimatedSize + 4 /* ent_count*/;
                foreach (var e in DataEntryBoxes)
                {
                    size += (ulong)e.Size;
                }
                return size;
            }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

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

            long blockEnd = reader.Position - headerSize + (long)Size;
            // Returning false here consumes no payload, so a later call can retry with the header
            // already decoded.
            if (blockEnd > reader.Length)
            {
                return false;
            }

            uint entryCount = reader.ReadUInt32();
            for (int i = 0; i < entryCount; ++i)
            {
                var subbox = Box.Decode(Parameters, reader, blockEnd);
                // When Box.Decode returns null, the reader jumps to the box end so it sits at the
                // next sibling, the remaining entries are dropped, and the box is still marked
                // complete.
                if (subbox == null)
                {
                    // unsupported data entry box 
                    Log.DebugFormat("Data Reference Box contains unsupported box");
                    reader.Seek(blockEnd, SeekOrigin.Begin);
                    break;
                }
                DataEntryBoxes.Add(subbox);
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // The count comes from the list length, so it always matches the entries written after
            // it.
            writer.Write((uint)DataEntryBoxes.Count); /* entry-count */
            foreach (var e in DataEntryBoxes)
            {
                e.Encode(writer);
            }
        }

        #endregion Box Overriden Methods
    }
}
