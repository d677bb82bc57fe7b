/*
 * Reads and writes a full box holding a 32-bit entry count followed by sample entry boxes, each
 * decoded through Box.Decode bounded by this box's end and kept in SampleEntries in file order.
 * All entries are read in one call once the whole box is in the reader. Sizing and encoding take
 * the count and bytes from the list, so edits to SampleEntries carry through to the output.
 */
using System.Collections.Generic;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.5.2 Sample Description Box
    internal class SampleDescriptionBox : FullBox
    {
        #region Children Properties

        /// <summary>
        /// Contains one or more sample entries; for media streams different sample
        /// entry formats are used.
        /// </summary>
        public List<Box> SampleEntries { get; set; } = new List<Box>();

        #endregion Children Properties

        public SampleDescriptionBox()
        {
            BoxType = BoxType.SampleDescription;
        }

        #region Box Overriden Methods

        /// <summary>
        /// Each entry is disposed before the list is nulled; the box must not be sized or encoded
        /// afterwards.
        /// </summary>
        public override void Dispose()
        {
            if (SampleEntries != null)
            {
                foreach (var e in SampleEntries)
                {
                    e.Dispose();
                }
                SampleEntries = null;
            }
            base.Dispose();
        }

        #endregion Box Overriden Methods

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            get
            {
                // The estimate is 4 bytes for the count plus each entry's Size; for example, one
                // 86-byte entry gives the header estimate plus 90.
                ulong size = base.EstimatedSize + 4 /* entry_count */;
                foreach (var e in SampleEntries)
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

            // The absolute end of this box bounds every entry decode and is the seek target when
            // an entry cannot be read.
            long blockEnd = reader.Position - headerSize + (long)Size;
            if (blockEnd > reader.Length)
            {
                return false;
            }

            uint entryCount = reader.ReadUInt32();
            // Entries are read until the stored count is reached; at the first one for which
            // Box.Decode returns null, the reader jumps to blockEnd, the rest are dropped, and the
            // box is still marked complete.
            for (int i = 0; i < entryCount; ++i)
            {
                Box subbox = Box.Decode(Parameters, reader, blockEnd);
                if (subbox == null)
                {
                    // unsupported sample description box 
                    Log.DebugFormat("Sample Description Box contains unsupported box");
                    reader.Seek(blockEnd, SeekOrigin.Begin);
                    break;
                }
                SampleEntries.Add(subbox);
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // The written count is the list length, not the count read during decoding.
            writer.Write((uint)SampleEntries.Count); /* entry-count */
            foreach (var e in SampleEntries)
            {
                e.Encode(writer);
            }
        }

        #endregion Box Overriden Methods
    }
}
