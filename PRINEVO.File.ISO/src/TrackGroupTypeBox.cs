/*
 * Reads and writes a plain box, with no version or flags, whose payload is one 32-bit group
 * identifier. The box type is supplied through the constructor, so the one class serves any
 * group-type code it is built with.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.3.4.3 Track Group Type Box
    internal class TrackGroupTypeBox : Box
    {
        #region Public Properties

        /// <summary>
        /// Group ID.
        /// </summary>
        public uint GroupID { get; set; }

        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// This constructor assigns no BoxType itself, unlike the other one.
        /// </summary>
        public TrackGroupTypeBox()
        {
        }

        public TrackGroupTypeBox(BoxType boxType)
        {
            BoxType = boxType;
        }

        #endregion Constructor

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // The 4 bytes are for GroupID.
            get { return base.EstimatedSize + 4; }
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

            // Decode returns false until the whole box is in the reader; after that it reads only
            // the first 4 payload bytes.
            if (reader.Position - headerSize + (long)Size > reader.Length)
            {
                return false;
            }

            GroupID = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(GroupID);
        }

        #endregion Box Overriden Methods
    }
}
