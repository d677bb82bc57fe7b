using System.IO;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.7.2.3 Data entry URN Box
    internal class DataEntryUrnBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// A Uniform Resource Name, followed by a null-termination byte. This field shall be present.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// An optional URL, and if present, it provides an explicit location
        /// for the resource. It is null-terminated.
        /// </summary>
        public string Location { get; set; }

        #endregion Public Properties

        public DataEntryUrnBox()
        {
            BoxType = BoxType.DataEntryUrn;
        }

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            get
            {
                // Each non-empty string counts its UTF-8 bytes plus its own terminator. An empty
                // one contributes nothing, matching Encode.
                return base.EstimatedSize
                + (ulong)(string.IsNullOrEmpty(Name) ? 0 : Encoding.UTF8.GetByteCount(Name) + 1)
                + (ulong)(string.IsNullOrEmpty(Location) ? 0 : Encoding.UTF8.GetByteCount(Location) + 1);
            }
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

            // All payload bytes except the last are read here. The last byte is the final
            // terminator and is skipped below.
            byte[] text = reader.ReadBytes((int)(blockEnd - reader.Position - 1));
            // The first zero byte separates Name from Location.
            int pos = System.Array.IndexOf(text, (byte)0);
            // No separator means the payload holds only the name.
            if (pos < 0)
            {
                pos = text.Length; // name only, its terminator is the last byte
            }
            Name = Encoding.UTF8.GetString(text, 0, pos /* without null terminator */);
            // Location exists only if bytes follow the separator. For example, "urn\0loc" has
            // length 7 and pos 3, giving a location at offset 4, length 3.
            if (pos + 1 < text.Length)
            {
                Location = Encoding.UTF8.GetString(text, pos + 1 /* skip null terminator */, text.Length - pos - 1 /* skip null terminator */);
            }
            reader.Seek(1, SeekOrigin.Current); // null-terminated

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            // Each non-empty string is written followed by a zero byte. Null or empty strings are
            // omitted entirely.
            base.Encode(writer);

            if (!string.IsNullOrEmpty(Name))
            {
                writer.Write(Encoding.UTF8.GetBytes(Name)); // Null-terminated
                writer.Write((byte)0);
            }

            if (!string.IsNullOrEmpty(Location))
            {
                writer.Write(Encoding.UTF8.GetBytes(Location)); // Null-terminated
                writer.Write((byte)0);
            }
        }

        #endregion Box Overriden Methods
    }
}
