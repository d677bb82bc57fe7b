using System.IO;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.3 Handler Reference Box
    internal class HandlerBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// Track media type. 'vide' or 'soun' most likely.
        /// </summary>
        public HandlerType HandlerType { get; set; }

        /// <summary>
        /// The manufacturer's code of the media handler for this track.
        /// </summary>
        public HandlerVendor HandlerVendor { get; set; }

        /// <summary>
        /// Helpful name for track type.
        /// </summary>
        public string Name { get; set; }

        #endregion Public Properties

        #region Constructor

        public HandlerBox()
        {
            BoxType = BoxType.Handler;
        }

        #endregion Constructor

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // 20 fixed bytes are pre-defined 4, handler type 4, vendor 4 and reserved 8. The
            // terminator is always counted. For example, "Video" gives 20 + 5 + 1 = 26.
            get { return base.EstimatedSize + 20 + (ulong)(string.IsNullOrEmpty(Name) ? 0 : Encoding.UTF8.GetByteCount(Name)) + 1; }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

        /// <summary>
        /// The fixed fields are read in their on-disk order: pre-defined, type, vendor, reserved.
        /// Only then is the optional name read.
        /// </summary>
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

            reader.Seek(4, SeekOrigin.Current); // Skip pre-defined
            HandlerType = (HandlerType)reader.ReadUInt32();
            HandlerVendor = (HandlerVendor)reader.ReadUInt32();
            reader.Seek(8, SeekOrigin.Current); // Skip reserved

            // When the box holds only the fixed fields, Name stays null. Otherwise the last byte
            // is taken as the terminator.
            if (blockEnd > reader.Position)
            {
                // with file having new file format, the box ends abruptly -
                // without reading the rest of the 'hdlr' box (there is a subbox)
                Name = Encoding.UTF8.GetString(reader.ReadBytes((int)(blockEnd - reader.Position - 1)));
                reader.Seek(1, SeekOrigin.Current); // null-terminated
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // The two reserved writes follow the same 4-byte layout, filling the 20 fixed bytes
            // counted in EstimatedSize.
            writer.Write(0); // Pre-defined

            writer.Write((uint)HandlerType);

            writer.Write((uint)HandlerVendor);

            writer.Write(0); // Reserved
            writer.Write(0); // Reserved

            if (!string.IsNullOrEmpty(Name))
            {
                writer.Write(Encoding.UTF8.GetBytes(Name));
            }

            // Unlike the data entry boxes, the terminator is written even for an empty Name,
            // matching the +1 in EstimatedSize.
            writer.Write((byte)0); // Null-terminated
        }

        #endregion Box Overriden Methods
    }
}
