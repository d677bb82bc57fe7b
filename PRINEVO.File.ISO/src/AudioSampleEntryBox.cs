/*
 * Reads and writes the audio fields that follow the generic sample-entry header, on top of the
 * base sample-entry decode and encode. Decode handles three layouts chosen by EntryVersion and
 * adds the bytes it consumes to headerSize, so the running header length matches how far the
 * reader moved. Encode writes only the version 0 layout.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal abstract class AudioSampleEntryBox : SampleEntryBox
    {
        public ushort EntryVersion { get; set; }

        public ushort RevisionLevel { get; set; }

        public uint Vendor { get; set; }

        public ushort ChannelCount { get; set; } = 2;

        public ushort SampleSize { get; set; } = 16;

        public ushort CompressionId { get; set; }

        public ushort PacketSize { get; set; }

        public double SampleRate { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + 20;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (headerFinished) return true;

            if (!base.Decode(reader)) return false;

            // Rewinding by headerSize and zeroing it puts the reader back at the box start, so a
            // later call made after more data arrives decodes the whole entry again from scratch.
            if (reader.Length - reader.Position < 20)
            {
                reader.Seek(-headerSize, System.IO.SeekOrigin.Current);
                headerSize = 0;
                return false;
            }

            EntryVersion = reader.ReadUInt16();
            RevisionLevel = reader.ReadUInt16();
            Vendor = reader.ReadUInt32();

            if (EntryVersion == 0 || EntryVersion == 1)
            {
                ChannelCount = reader.ReadUInt16();
                SampleSize = reader.ReadUInt16();
                CompressionId = reader.ReadUInt16();
                PacketSize = reader.ReadUInt16();
                // Versions 0 and 1 store the rate as 16.16 fixed point. Only the integer half is
                // read here, so 44100 Hz reads as 44100.
                SampleRate = reader.ReadUInt16();

                // Seek past extra 2-byte SampleRate padding
                reader.Seek(2, System.IO.SeekOrigin.Current);

                // The 8 bytes of version, revision and vendor, plus five 16-bit fields and the
                // skipped fraction, give 8 + 10 + 2 = 20.
                headerSize += 20;

                if (EntryVersion == 1)
                {
                    // V1 has 16 extra bytes
                    reader.Seek(16, System.IO.SeekOrigin.Current);
                    headerSize += 16;
                }
            }
            else if (EntryVersion == 2)
            {
                // V2 has 16 unused bytes in the middle
                reader.Seek(12, System.IO.SeekOrigin.Current);

                // always 3 (means single audio channel)
                reader.ReadInt32();

                // big endian
                SampleRate = reader.ReadDouble();

                ChannelCount = (ushort)reader.ReadInt32();

                // always 0x7F000000
                reader.Seek(4, System.IO.SeekOrigin.Current);

                SampleSize = (ushort)reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt32();

                // The 8 leading bytes, plus 12 skipped, 4, 8, 4, 4 skipped, 4 and three more
                // 4-byte reads, give 56.
                headerSize += 56;
            }

            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // Only the version 0 layout is written, 20 bytes as EstimatedSize assumes. Revision,
            // vendor, compression ID and packet size go out as zeros, and the rate goes out as its
            // integer part.
            if (EntryVersion == 0)
            {
                writer.Write(EntryVersion);
                writer.Fill(0, 6);
                writer.Write(ChannelCount);
                writer.Write(SampleSize);
                writer.Fill(0, 4);
                writer.Write((ushort)SampleRate);
                writer.Fill(0, 2);
            }
            else
            {
                throw new System.ArgumentException("Unsupported AudioSampleEntry version");
            }
        }
    }
}
