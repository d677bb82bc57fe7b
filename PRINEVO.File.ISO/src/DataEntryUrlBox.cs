using System.IO;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.7.2.2 Data Entry URL Box
    internal class DataEntryUrlBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// A character string giving the location of the media data for this track.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// An indication that the media data is in the same file as the
        /// <see cref="MovieBox"/> containing this data reference. If this is true the
        /// <see cref="Location"/> string returned by <see cref="Decode"/> is undefined and should be ignored.
        /// </summary>
        public bool IsSelfContained { get; private set; }

        #endregion Public Properties

        public const int FlagSelfContained = 0x000001;

        /// <summary>
        /// IsSelfContained is derived from Flags during Decode.
        /// </summary>
        public DataEntryUrlBox()
        {
            BoxType = BoxType.DataEntryUrl;
        }

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // UTF-8 byte count plus one terminator byte. For example, "a.mp4" adds 6. A null or
            // empty Location adds nothing, matching Encode.
            get { return base.EstimatedSize + (ulong)(string.IsNullOrEmpty(Location) ? 0 : Encoding.UTF8.GetByteCount(Location) + 1); }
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
            if (blockEnd > reader.Length)
            {
                return false;
            }

            // A box that ends right after the FullBox header carries no string, and Location stays
            // as it was.
            if (blockEnd != reader.Position)
            {
                // Everything up to the last byte is text. The last byte is taken as the terminator
                // and skipped.
                Location = Encoding.UTF8.GetString(reader.ReadBytes((int)(blockEnd - reader.Position - 1)));
                reader.Seek(1, SeekOrigin.Current); // null-terminated
            }

            // This is the only place the private setter is used, so the property reflects Flags
            // only after a Decode.
            IsSelfContained = (Flags & FlagSelfContained) != 0;
            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // A null or empty Location writes no bytes at all, not even a terminator.
            if (!string.IsNullOrEmpty(Location))
            {
                writer.Write(Encoding.UTF8.GetBytes(Location));
                writer.Write((byte)0); // null-terminated
            }
        }

        #endregion Box Overriden Methods
    }
}
