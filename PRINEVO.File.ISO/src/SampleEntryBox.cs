using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    /// <summary>
    /// Base of sample entries: 6 reserved bytes and a 16-bit data reference index follow the box
    /// header.
    /// </summary>
    internal abstract class SampleEntryBox : ContainerBox
    {
        /// <summary>
        /// Defaults to 1, the first entry of the data reference table.
        /// </summary>
        public ushort DataReferenceIndex { get; set; } = 1;

        #region Constructor

        protected SampleEntryBox()
        {
        }

        #endregion Constructor

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 8; }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

        public override bool Decode(EndianBinaryReader reader)
        {
            // Returns true once the header has been read, so derived classes continue with their
            // own fields.
            if (headerFinished)
            {
                return true;
            }

            if (!base.Decode(reader))
            {
                return false; // not enough bytes to continue
            }

            // The 6 reserved bytes and the 2-byte index must both be available. Otherwise the
            // reader rewinds so the next call rereads the header from its start.
            if ((reader.Length - reader.Position) < (7 + 1))
            {
                // go back at the start of the box header
                reader.Seek(-headerSize, SeekOrigin.Current);
                headerSize = 0; // reset this, because the box header has not been read 
                return false; // not enough bytes to continue
            }

            reader.Seek(6, SeekOrigin.Current); // reserved

            DataReferenceIndex = reader.ReadUInt16();

            // Counting these 8 bytes keeps Position - headerSize equal to the box start for
            // derived classes.
            headerSize += 8; // update header size
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Fill(0, 6);// reserved
            writer.Write(DataReferenceIndex);
        }

        #endregion Box Overriden Methods
    }
}
