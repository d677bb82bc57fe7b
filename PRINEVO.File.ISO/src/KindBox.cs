/*
 * Reads and writes a kind box made of two null-terminated UTF-8 strings, a scheme URI and a value.
 * Decode reads the whole payload except its last byte, splits it at the first zero, and then skips
 * the final terminator; Encode writes each string followed by a zero, using an empty string when a
 * value is null.
 */
using System;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class KindBox : FullBox
    {
        public KindBox()
        {
            BoxType = BoxType.Kind;
        }

        public string SchemeURI { get; set; }
        public string Value { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // The 2 counts the two zero terminators, which Encode writes even for empty
                // strings.
                return base.EstimatedSize + 2
                       + (ulong) (string.IsNullOrEmpty(SchemeURI) // schemeURI is UTF-8
                           ? 0
                           : Encoding.UTF8.GetByteCount(SchemeURI))
                       + (ulong) (string.IsNullOrEmpty(Value) // value is UTF-8
                           ? 0
                           : Encoding.UTF8.GetByteCount(Value));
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

            // Leaves the final terminator unread; for a payload of "ab\0cd\0" temp is the 5 bytes
            // "ab\0cd".
            var temp = reader.ReadBytes((int) (boxEnd - reader.Position - 1));
            // In that example the first zero is at index 2, so SchemeURI is "ab".
            var strBorderIndex = Array.IndexOf(temp, (byte) 0);
            SchemeURI = Encoding.UTF8.GetString(temp, 0, strBorderIndex);

            // When the first zero is the last byte of temp there is no value text and Value stays
            // unset; in the example 3 != 5, so Value becomes the 2 bytes "cd".
            if (strBorderIndex + 1 != temp.Length)
            {
                Value = Encoding.UTF8.GetString(temp, strBorderIndex + 1, temp.Length - strBorderIndex - 1);
            }
            // Steps over the final terminator so the reader ends exactly at the box end.
            reader.Seek(1, System.IO.SeekOrigin.Current);

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            if (!string.IsNullOrEmpty(SchemeURI))
            {
                writer.Write(Encoding.UTF8.GetBytes(SchemeURI));
            }
            writer.Write((byte) 0);

            if (!string.IsNullOrEmpty(Value))
            {
                writer.Write(Encoding.UTF8.GetBytes(Value));
            }
            writer.Write((byte) 0);
        }
    }

}
