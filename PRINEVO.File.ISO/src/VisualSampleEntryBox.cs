/*
 * Reads and writes the 70 bytes of video fields that follow the generic sample-entry header: size,
 * resolution, frame count, a fixed 32-byte compressor name and depth. Decode adds the 70 bytes to
 * headerSize so it keeps matching how far the reader moved.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal abstract class VisualSampleEntryBox : SampleEntryBox
    {
        public ushort Width { get; set; }

        public ushort Height { get; set; }

        /// <summary>
        /// The value is 16.16 fixed point: 0x00480000 is 72.0, the common 72 dpi default.
        /// </summary>
        public uint HorizontalResolution { get; set; } = 0x00480000;

        public uint VerticalResolution { get; set; } = 0x00480000;

        public ushort FrameCount { get; set; } = 1;

        /// <summary>
        /// Should always be 24 for modern MP4 H.264 files.
        /// </summary>
        public ushort Depth { get; set; } = 24;

        public string CompressorName { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + 70;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (headerFinished) return true;

            if (!base.Decode(reader)) return false;

            if (reader.Length - reader.Position < 70)
            {
                // Seek back and give up if there's not enough data available
                reader.Seek(-headerSize, System.IO.SeekOrigin.Current);
                // Zeroing headerSize after the rewind makes the next call decode from the box
                // start.
                headerSize = 0;
                return false;
            }

            // The 70 bytes are 16 skipped + 4 size + 8 resolution + 4 skipped + 2 frame count + 32
            // name + 2 depth + 2 reserved.
            reader.Seek(16, System.IO.SeekOrigin.Current);
            Width = reader.ReadUInt16();
            Height = reader.ReadUInt16();
            HorizontalResolution = reader.ReadUInt32();
            VerticalResolution = reader.ReadUInt32();
            reader.Seek(4, System.IO.SeekOrigin.Current);
            FrameCount = reader.ReadUInt16();

            long startPosition = reader.Position;
            byte nameLength = reader.ReadByte();

            if (nameLength > 0)
            {
                CompressorName = System.Text.Encoding.ASCII.GetString(reader.ReadBytes(nameLength));
            }

            // The name field is always 32 bytes, a length byte and then padded text, so the reader
            // jumps to its end whatever the length. A zero length leaves CompressorName unchanged.
            reader.Seek(startPosition + 32, System.IO.SeekOrigin.Begin);

            Depth = reader.ReadUInt16();
            reader.Seek(2, System.IO.SeekOrigin.Current); // reserved

            headerSize += 70;

            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Fill(0, 16);

            writer.Write(Width);
            writer.Write(Height);
            writer.Write(HorizontalResolution);
            writer.Write(VerticalResolution);
            writer.Fill(0, 4);
            writer.Write(FrameCount);

            if (!string.IsNullOrEmpty(CompressorName))
            {
                byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(CompressorName);
                byte nameLength = (byte)nameBytes.Length;

                writer.Write(nameLength);

                for (int i = 0; i < nameLength; ++i)
                {
                    writer.Write(nameBytes[i]);
                }

                // The length byte, the name bytes and 31 - nameLength zeros keep the field at 32
                // bytes, as long as the name fits in 31 bytes.
                writer.Fill(0, 31 - nameLength);
            }
            else
            {
                writer.Fill(0, 32);
            }

            writer.Write(Depth);
            writer.Write((short)-1); // reserved
        }
    }
}
