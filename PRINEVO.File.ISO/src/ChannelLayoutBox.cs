/*
 * Reads and writes a channel layout payload whose shape is chosen by the low two bits of
 * StreamStructure. Bit 0 adds a layout byte, followed either by per-channel speaker positions when
 * the layout is 0 or by a 64-bit omitted-channel map otherwise; bit 1 adds an object count. The
 * number of speaker positions is not stored in the box: Decode takes it from the channel count in
 * the shared Parameters, so that count must be set before this box is decoded. Encode and
 * EstimatedSize follow the same structure from the stored lists.
 */
using PRINEVO.Common;
using System.Collections.Generic;
using System.IO;

namespace PRINEVO.File.ISO
{
    internal class ChannelLayoutBox : FullBox
    {
        // speaker position given explicitly by azimuth and elevation
        private const byte ExplicitSpeakerPosition = 126;

        public ChannelLayoutBox()
        {
            BoxType = BoxType.ChannelLayout;
        }

        public override ulong EstimatedSize
        {
            // Example: StreamStructure 1 with layout 0 and two positions, one of them explicit,
            // gives 1 + 1 + 2 + 3 = 7 bytes above the base. StreamStructure 3 with a nonzero
            // layout gives 1 + 1 + 8 + 1 = 11.
            get { return base.EstimatedSize + 1u + ((StreamStructure & 0x1) > 0 ? 1 + (DefinedLayout == 0 ? (uint)SpeakerPosition.Count + (uint)Azimuth.Count * 3 : 8) : 0) + ((StreamStructure & 0x2) > 0 ? 1u : 0); }
        }

        public byte StreamStructure { get; set; }

        public byte DefinedLayout { get; set; }

        public List<byte> SpeakerPosition { get; set; } = new List<byte>();

        public List<short> Azimuth { get; set; } = new List<short>();

        public List<byte> Elevation { get; set; } = new List<byte>();

        public ulong OmittedChannelsMap { get; set; }

        public byte ObjectCount { get; set; }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }

            var nextBoxOffset = reader.Position - headerSize + (long)Size;
            if (nextBoxOffset > reader.Length) // the subtype header has not been added to payload size
                return false;

            StreamStructure = reader.ReadByte();
            if ((StreamStructure & 0x1) > 0)
            {
                DefinedLayout = reader.ReadByte();
                if (DefinedLayout == 0)
                {
                    byte position;

                    for (var i = 0; i < Parameters.CurrentChannelCount; i++)
                    {
                        position = reader.ReadByte();
                        // Note: The Azimuth and Elevation handling have been retained in order to correctly move over these values in the stream
                        if (position == ExplicitSpeakerPosition)
                        {
                            // Azimuth and Elevation are appended only for explicit positions, so
                            // their indexes count explicit entries, not channels.
                            Azimuth.Add(reader.ReadInt16());
                            Elevation.Add(reader.ReadByte());
                        }

                        SpeakerPosition.Add(position);
                    }
                }
                else
                    OmittedChannelsMap = reader.ReadUInt64();
            }

            if ((StreamStructure & 0x2) > 0)
                ObjectCount = reader.ReadByte();

            // A channel count in Parameters that does not match the data leaves the reader
            // somewhere else; seeking to the computed end keeps the next box aligned.
            if (nextBoxOffset != reader.Position)
            {
                Common.Log.DebugFormat($"ChannelLayoutBox recieved wrong parsing parameter ChannelCount of value {Parameters.CurrentChannelCount}");
                reader.Seek(nextBoxOffset, SeekOrigin.Begin);
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(StreamStructure);

            // l indexes Azimuth and Elevation and advances only on explicit positions, so both
            // lists need one entry per explicit position, in the same order as SpeakerPosition.
            var l = 0;
            if ((StreamStructure & 0x1) > 0)
            {
                writer.Write(DefinedLayout);
                if (DefinedLayout == 0)
                {
                    foreach (var position in SpeakerPosition)
                    {
                        writer.Write(position);
                        if (position == ExplicitSpeakerPosition)
                        {
                            writer.Write(Azimuth[l]);
                            writer.Write(Elevation[l]);
                            l++;
                        }
                    }
                }
                else
                    writer.Write(OmittedChannelsMap);
            }

            if ((StreamStructure & 0x2) > 0)
                writer.Write(ObjectCount);
        }
    }
}
