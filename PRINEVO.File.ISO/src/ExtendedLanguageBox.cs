/*
 * Reads and writes a full box whose payload is one null-terminated UTF-8 language tag filling the
 * rest of the box. Decoding returns false until the whole box is in the reader, then reads the tag
 * in a single step.
 */
using System.IO;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.6 Extended Language Tag
    internal class ExtendedLanguageBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// Contains an extended language tag formated in accordance
        /// with Best Current Practice 47, RFC 4646.
        /// </summary>
        public string ExtendedLanguage { get; set; }

        #endregion Public Properties

        public ExtendedLanguageBox()
        {
            BoxType = BoxType.ExtendedLanguage;
        }

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // The estimate adds the UTF-8 byte count plus one terminator byte, or nothing when the
            // tag is empty, matching Encode; for example, "en-US" adds 6.
            get { return base.EstimatedSize + (ulong)(string.IsNullOrEmpty(ExtendedLanguage) ? 0 : Encoding.UTF8.GetByteCount(ExtendedLanguage) + 1); }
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

            // The tag takes every remaining byte except the last, which is skipped as the
            // terminator without being checked; 6 remaining bytes give 5 characters, and a payload
            // of zero bytes yields an empty string.
            if (blockEnd > reader.Position)
            {
                ExtendedLanguage = Encoding.UTF8.GetString(reader.ReadBytes((int)(blockEnd - reader.Position - 1)));
                reader.Seek(1, SeekOrigin.Current); // null-terminated
            }
            else
            {
                ExtendedLanguage = string.Empty;
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            // An empty or null tag writes nothing, not even a terminator, so it round-trips to an
            // empty payload and back to an empty string.
            if (!string.IsNullOrEmpty(ExtendedLanguage))
            {
                writer.Write(Encoding.UTF8.GetBytes(ExtendedLanguage));
                writer.Write((byte)0); // null-terminated
            }
        }

        #endregion Box Overriden Methods
    }
}
