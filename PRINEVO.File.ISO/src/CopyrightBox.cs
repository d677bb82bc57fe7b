using System.Collections.Generic;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class CopyrightBox : FullBox
    {
        /// <summary>
        /// Holds three 5-bit language values; Encode indexes all three, so it needs at least three
        /// entries.
        /// </summary>
        public List<byte> Language { get; set; } = new List<byte>();

        public CopyrightBox()
        {
            BoxType = BoxType.Copyright;
        }

        public string Notice { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // The 3 counts the 2 bytes of pad bit plus language and the 1-byte terminator; the
                // notice bytes are its UTF-8 length.
                return base.EstimatedSize                                       //base
                       + 3                                                      //uint(5)[3] language;
                       + (ulong) (string.IsNullOrEmpty(Notice) ? 0 : Encoding.UTF8.GetByteCount(Notice));    //string notice;
            }
        }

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

            var boxEnd = reader.Position - headerSize + Size;
            if (boxEnd > reader.Length)
            {
                return false;
            }

            reader.SeekBits(1); //bit(1) pad = 0
                                //uint(5) language[3]; //ISO-639-2/T language code
            for (var i = 0; i < 3; i++)
            {
                Language.Add((byte) reader.ReadBits(5));
            }

            // Anything left after the two language bytes is the notice with its terminator; when
            // nothing is left the notice stays unset.
            var noticeLen = boxEnd - reader.Position;
            if (noticeLen != 0)
            {
                //string notice; // human-readable notice

                // Check Unicode BOM front 0xFE 0xFF
                var bom = reader.ReadBytes(2);
                if (bom[0] == 0xFE && bom[1] == 0xFF)
                {
                    // Unicode BE BOM (0xFEFF) + string end (0x00 0x00)
                    if (reader.Position != boxEnd)
                    {
                        // Reads from after the mark up to two bytes before the box end, taking
                        // those last two bytes as the 0x00 0x00 terminator that the following seek
                        // skips.
                        Notice = Encoding.BigEndianUnicode.GetString(reader.ReadBytes((int) (boxEnd - reader.Position - 2)));
                        // assume there is only 0x0000 before boxEnd
                        reader.Seek(2, System.IO.SeekOrigin.Current);
                    }
                }
                else
                {
                    // UTF-8 + string end (0x00)
                    reader.Seek(-2, System.IO.SeekOrigin.Current); // go back to the beginning
                    // Having rewound over the two peeked bytes, reads every byte but the last as
                    // UTF-8 and then steps over the one-byte terminator, so the reader ends at the
                    // box end.
                    Notice = Encoding.UTF8.GetString(reader.ReadBytes((int) (boxEnd - reader.Position - 1)));
                    reader.Seek(1, System.IO.SeekOrigin.Current);
                }
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.WriteBits(0, 1);
            for (var i = 0; i < 3; i++)
            {
                writer.WriteBits(Language[i], 5);
            }

            if (!string.IsNullOrEmpty(Notice))
            {
                writer.Write(Encoding.UTF8.GetBytes(Notice));
            }
            // The terminator is written even for a null or empty notice, so the box always has at
            // least one notice byte.
            writer.Write((byte) 0);
        }
    }
}
