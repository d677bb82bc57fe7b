/*
 * Reads and writes a container box whose children are decoded and encoded through ContainerBox,
 * then exposes its DataReferenceBox child directly. Decoding can span several calls: the header
 * step runs once, guarded by headerFinished, and later calls resume reading children.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.7.1 Data Information Box
    internal class DataInfoBox : ContainerBox
    {
        #region Children Properties

        /// <summary>
        /// Declares the location(s) of the media information for a track.
        /// </summary>
        public DataReferenceBox DataRef { get; set; }

        #endregion Children Properties

        public DataInfoBox()
        {
            BoxType = BoxType.DataInfo;
        }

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

            // This is the box's absolute end, equal to position minus bytes already consumed plus
            // Size; for example, position 108, headerSize 8 and Size 36 give 136. ReadSubboxes
            // updates headerSize to the bytes consumed so far, so a resumed call computes the same
            // end.
            long blockEnd = reader.Position - headerSize + (long)Size;
            bool res = ReadSubboxes(reader, blockEnd);

            if (res)
            {
                // get the subboxes
                foreach (var b in Subboxes)
                {
                    // If there are several reference children, the last one wins; DataRef stays
                    // null when there is none or decoding is unfinished.
                    if (b is DataReferenceBox)
                    {
                        DataRef = b as DataReferenceBox;
                    }
                }
            }
            return res;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }

        #endregion Box Overriden Methods
    }
}
