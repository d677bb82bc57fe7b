/*
 * Reads and writes an elementary stream descriptor held in a full box, using the tag,
 * variable-length size and content layout of MPEG-4 descriptors. Decode reads the ES header flags
 * and optional fields, then loops over nested descriptors up to the end of the box. It takes
 * stream settings and decoder-specific bytes from the decoder configuration and three-letter codes
 * from language descriptors, and skips other descriptors by their size. Encode rebuilds a fixed
 * layout: a zero ES ID, an optional URL, the decoder configuration, a predefined SL configuration
 * and one language descriptor per entry, with every size written as two bytes.
 */
using PRINEVO.Common;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PRINEVO.File.ISO
{
    internal class Mp4EsDescriptorBox : FullBox
    {
        public Mp4EsDescriptorBox()
        {
            BoxType = BoxType.Mp4EsDescriptor;
        }

        public int StreamPriority { get; set; }

        public List<byte> ProfileLevelIndicationIndices { get; set; } = new List<byte>();

        public string Url { get; set; }

        public Mp4ObjectType ObjectType { get; set; }

        public Mp4StreamType StreamType { get; set; }

        public bool Upstream { get; set; }

        public uint BufferSizeDb { get; set; }

        public uint MaxBitrate { get; set; }

        public uint AvgBitrate { get; set; }

        public byte[] CodecPrivateData { get; set; }

        public List<string> Languages { get; set; } = new List<string>();

        public override ulong EstimatedSize
        {
            // The terms are 6 bytes for the tag, size, ES ID and flags; 1 plus the URL bytes when
            // a URL is set; 19 for the decoder configuration with its nested specific-info header;
            // the codec bytes; 3 for the SL configuration; and 5 per language.
            get { return base.EstimatedSize + 6u + (string.IsNullOrEmpty(Url) ? 0u : 1u + (uint)Encoding.UTF8.GetByteCount(Url)) + 19u + (uint)(CodecPrivateData?.Length ?? 0) + 3u + (uint)(5 * Languages.Count); }
        }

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

            var tag = (Mp4DescriptorTag)reader.ReadByte();
            if (tag != Mp4DescriptorTag.ElementaryStream)
                Common.Log.ErrorFormat($"Unexpected descriptor tag {tag}");

            // A mismatch with the remaining box bytes is only logged; parsing continues and uses
            // nextBoxOffset as the bound.
            var dataSize = readSizeOfInstance(reader);
            if ((long)dataSize != nextBoxOffset - reader.Position)
                Common.Log.ErrorFormat($"Corrupted ES descriptor size {dataSize}, expected {nextBoxOffset - reader.Position}");

            reader.SeekBits(16, SeekOrigin.Current); // ES_ID
            // These three flags and the 5-bit priority fill the byte after the ES ID, and each
            // flag decides whether its optional field follows.
            var streamDependenceFlag = reader.ReadBits(1) != 0;
            var urlFlag = reader.ReadBits(1) != 0;
            var ocrStreamFlag = reader.ReadBits(1) != 0;
            StreamPriority = (int)reader.ReadBits(5);
            if (streamDependenceFlag)
                reader.Seek(2, SeekOrigin.Current); // dependsOn_ES_ID
            if (urlFlag)
            {
                var len = reader.ReadByte();
                Url = Encoding.UTF8.GetString(reader.ReadBytes(len));
            }
            if (ocrStreamFlag)
                reader.Seek(2, SeekOrigin.Current); // OCR_ES_ID
            var foundDecoderConfig = false;
            while (reader.Position < nextBoxOffset)
            {
                tag = (Mp4DescriptorTag)reader.ReadByte();
                dataSize = readSizeOfInstance(reader);
                // Each nested descriptor's end is checked against the end of the box before its
                // contents are read; an oversized descriptor drops the rest of the box.
                var localNextBoxOffset = reader.Position + (long)dataSize;
                if (localNextBoxOffset > nextBoxOffset)
                {
                    Common.Log.ErrorFormat($"Corrupted descriptor {tag} size {dataSize}, drop remaining data");
                    reader.Seek(nextBoxOffset, SeekOrigin.Begin);
                    break;
                }
                switch (tag)
                {
                    case Mp4DescriptorTag.DecoderConfig:
                        ObjectType = (Mp4ObjectType)reader.ReadByte();
                        StreamType = (Mp4StreamType)(byte)reader.ReadBits(6);
                        Upstream = reader.ReadBits(1) != 0;
                        reader.SeekBits(1, SeekOrigin.Current); // reserved
                        BufferSizeDb = reader.ReadUInt32(3);
                        MaxBitrate = reader.ReadUInt32();
                        AvgBitrate = reader.ReadUInt32();
                        while (reader.Position < localNextBoxOffset)
                        {
                            tag = (Mp4DescriptorTag)reader.ReadByte();
                            dataSize = readSizeOfInstance(reader);
                            var localLocalNextBoxOffset = reader.Position + (long)dataSize;
                            if (localLocalNextBoxOffset > localNextBoxOffset)
                            {
                                Common.Log.ErrorFormat($"Corrupted sub-descriptor {tag} size {dataSize}, drop remaining data");
                                reader.Seek(localNextBoxOffset, SeekOrigin.Begin);
                                break;
                            }
							switch(tag)
							{
                                case Mp4DescriptorTag.DecSpecificInfo:
									// The decoder-specific bytes run to the end of that inner
									// descriptor; a later descriptor with the same tag replaces an
									// earlier one.
									CodecPrivateData = reader.ReadBytes((int)(localLocalNextBoxOffset - reader.Position));
                                    break;
                                case Mp4DescriptorTag.ProfileLevelIndicationIndex:
                                    ProfileLevelIndicationIndices.Add(reader.ReadByte());
                                    break;

                                default:
                            		reader.Seek((long)dataSize, SeekOrigin.Current);
                                	break;
							}
                        }
                        foundDecoderConfig = true;
                        break;
                    case Mp4DescriptorTag.Language:
                        Languages.Add(Encoding.ASCII.GetString(reader.ReadBytes(3)));
                        break;
                    case Mp4DescriptorTag.SlConfig:
                    default:
                        reader.Seek((long)dataSize, SeekOrigin.Current);
                        break;
                }
            }
            if (!foundDecoderConfig)
                Common.Log.ErrorFormat($"Mandatory decoder config not found");

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            var startOfBox = writer.Position;
            base.Encode(writer);

            writer.Write((byte)0x3); // IOD_Tag
            // These are the bytes left in the box after this tag, minus the two size bytes about
            // to be written, so Size must already describe the full encoded box.
            var len = (long)Size - writer.Position + startOfBox - 2;
            // Sizes are written as two bytes: the first carries the continuation bit and bits 7 to
            // 13, the second the low seven bits, so values up to 16383 fit. Example: 300 becomes
            // 0x82, 0x2C, which readSizeOfInstance reads back as 2 * 128 + 44.
            var b = (byte)(0x80 | ((len & 0x3F80) >> 7));
            var b2 = (byte)(len & 0x7F);
            writer.Write(b);
            writer.Write(b2);

            writer.Fill(0x00, 2); // ES_ID

            // 0x40 is the URL flag. The dependence and OCR flags stay clear, so neither optional
            // ID is written, and the priority fills the low five bits.
            b = (byte)((string.IsNullOrEmpty(Url) ? 0x00 : 0x40) | (StreamPriority & 0x1F));
            writer.Write(b);

            if (!string.IsNullOrEmpty(Url))
            {
                var url = Encoding.UTF8.GetBytes(Url);
                writer.Write((byte)url.Length);
                writer.Write(url);
            }

            writer.Write((byte)0x4); // DecoderConfigDescrTag
            // The size is 13 bytes of decoder configuration fields plus the 3-byte header of the
            // nested specific-info descriptor, followed by the codec bytes.
            len = 16 + (CodecPrivateData?.Length ?? 0);
            b = (byte)(0x80 | ((len & 0x3F80) >> 7));
            b2 = (byte)(len & 0x7F);
            writer.Write(b);
            writer.Write(b2);

            writer.Write((byte)ObjectType);

            // Stream type takes the upper six bits, the upstream flag takes bit 1, and the
            // reserved bit is set to 1.
            b = (byte)(((byte)StreamType << 2) | (Upstream ? 0x2 : 0x0) | 0x1 /*reserved*/);
            writer.Write(b);

            writer.Write(BufferSizeDb, 3);

            writer.Write(MaxBitrate);
            writer.Write(AvgBitrate);

            writer.Write((byte)0x5); // DecoderSpecificInfoTag
            len = CodecPrivateData?.Length ?? 0;
            b = (byte)(0x80 | ((len & 0x3F80) >> 7));
            b2 = (byte)(len & 0x7F);
            writer.Write(b);
            writer.Write(b2);
            // A null CodecPrivateData is written as an empty descriptor with size 0.
            writer.Write(CodecPrivateData ?? new byte[0]);

            writer.Write((byte)0x6); // SLConfigDescrTag
            writer.Write((byte)0x1); // length
            writer.Write((byte)0x2); // PreDefined = reserved for use in MP4 files

            foreach (var language in Languages)
            {
                writer.Write((byte)0x43); // "LanguageDescrTag"
                writer.Write((byte)0x03); // length
                var paddedLanguage = language;
                // Codes shorter than three characters are padded with spaces and longer ones are
                // cut to three, so each language descriptor is exactly 5 bytes, as EstimatedSize
                // assumes.
                if (paddedLanguage.Length < 3)
                    paddedLanguage += "   ".Substring(0, 3 - paddedLanguage.Length);
                writer.Write(Encoding.ASCII.GetBytes(paddedLanguage.Substring(0, 3)));
            }
        }

        /// <summary>
        /// Reads an MPEG-4 expandable size: the top bit of each byte says whether another byte
        /// follows, and its low seven bits are appended to the value.
        /// </summary>
        private ulong readSizeOfInstance(EndianBinaryReader reader)
        {
            var next = true;
            ulong desSize = 0;

            while (next)
            {
                next = (reader.ReadBits(1) != 0);
                desSize = (desSize << 7) | reader.ReadBits(7);
            }

            return desSize;
        }
    }
}
