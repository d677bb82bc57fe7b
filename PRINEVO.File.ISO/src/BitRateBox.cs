using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.5.2.3 MPEG-4 Bit Rate Box
    internal class BitRateBox : Box
    {
        #region Public Properties

        /// <summary>
        /// Gives the size, in bytes, of the decoding buffer for the elementary stream.
        /// </summary>
        public uint BufferSizeDB { get; set; }

        /// <summary>
        /// Gives the maximum rate in bits/second over any window of one second.
        /// </summary>
        public uint MaxBitrate { get; set; }

        /// <summary>
        /// Gives the average rate in bits/second over the entire presentation.
        /// </summary>
        public uint AvgBitrate { get; set; }

        #endregion Public Properties

        public BitRateBox()
        {
            BoxType = BoxType.BitRate;
        }

        #region Box Overriden Properties

        /// <summary>
        /// Three 32-bit fields follow the header: buffer size, max bitrate and average bitrate, 12
        /// bytes in all.
        /// </summary>
        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 12; }
        }

        #endregion Box Overriden Properties

        #region Box Overriden Methods

        /// <summary>
        /// On a repeat call the header is not read again. Returns false, leaving IsComplete unset,
        /// while the full box is not yet in the reader.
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

            // Position minus headerSize is the box start, so adding Size gives its end. For
            // example, header 8, Size 20, position 108 gives an end of 120.
            if (reader.Position - headerSize + (long)Size > reader.Length)
            {
                return false;
            }

            BufferSizeDB = reader.ReadUInt32();
            MaxBitrate = reader.ReadUInt32();
            AvgBitrate = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(BufferSizeDB);
            writer.Write(MaxBitrate);
            writer.Write(AvgBitrate);
        }

        #endregion Box Overriden Methods
    }
}
