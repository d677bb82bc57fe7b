using System;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.2 Media Header Box
    internal class MediaHeaderBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// An integer that declares the creation time of the track
        /// (in seconds since midnight, Jan. 1, 1904, in UTC time).
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// An integer that declares the most recent time the track's media was modified
        /// (in seconds since midnight, Jan. 1, 1904, in UTC time)
        /// </summary>
        public DateTime ModificationTime { get; set; }

        /// <summary>
        /// An integer that specifies the timescale for this track;
        /// that is, the number of time units that pass in one second.
        /// </summary>
        public uint Timescale { get; set; }

        /// <summary>
        /// An integer that declares the duration of this media (in the scale of the
        /// timescale). If the duration cannot be determined then duration is set to all 1s.
        /// </summary>
        public ulong Duration { get; set; }

        /// <summary>
        /// Three-letter language code of the media; null when undetermined.
        /// </summary>
        public string Language { get; set; }

        #endregion Public Properties

        #region Constructor

        public MediaHeaderBox()
        {
            BoxType = BoxType.MediaHeader;
        }

        #endregion Constructor

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // Version 1 has two 64-bit times, a 32-bit timescale and a 64-bit duration, 28 bytes.
            // Version 0 has four 32-bit fields, 16 bytes. The extra 4 are the language bits and
            // pre-defined.
            get { return base.EstimatedSize + (ulong)(Version == 1 ? 28 : 16) + 4; }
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

            if (reader.Position - headerSize + (long)Size > reader.Length)
            {
                return false;
            }

            // Times are seconds counted from the 1904 UTC base and are stored as local time.
            // Encode converts them back with ToUniversalTime.
            DateTime front;
            if (Version == 1)
            {
                // read creation time
                front = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                front = front.AddSeconds(reader.ReadUInt64());
                CreationTime = front.ToLocalTime();

                // read modification time
                front = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                front = front.AddSeconds(reader.ReadUInt64());
                ModificationTime = front.ToLocalTime();

                Timescale = reader.ReadUInt32();
                Duration = reader.ReadUInt64();
            }
            else
            {
                // read creation time
                front = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                front = front.AddSeconds(reader.ReadUInt32());
                CreationTime = front.ToLocalTime();

                // read modification time
                front = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                front = front.AddSeconds(reader.ReadUInt32());
                ModificationTime = front.ToLocalTime();

                Timescale = reader.ReadUInt32();
                Duration = reader.ReadUInt32();
            }
            // One pad bit and three 5-bit letters make 16 bits, so the byte seek below starts on a
            // byte boundary. Adding 0x60 maps 1..26 to 'a'..'z'. For example, "eng" is 5, 14, 7.
            reader.SeekBits(1, SeekOrigin.Current); // reserved
            string lang = string.Empty;
            for (int i = 0; i < 3; ++i)
            {
                char c = (char)(reader.ReadBits(5) + 0x60);
                lang += c;
            }
            // "und" in any case means undetermined, and Language is left null.
            if (string.Compare(lang, "und", true) != 0)
            {
                Language = lang;
            }

            reader.Seek(2, SeekOrigin.Current); // pre-defined

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            DateTime baseTime = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (Version == 1)
            {
                // Math.Floor drops fractional seconds. In version 0 the uint cast keeps only 32
                // bits, so times more than about 136 years after the base do not fit.
                writer.Write((ulong)Math.Floor((CreationTime.ToUniversalTime() - baseTime).TotalSeconds));
                writer.Write((ulong)Math.Floor((ModificationTime.ToUniversalTime() - baseTime).TotalSeconds));
                writer.Write(Timescale);
                writer.Write(Duration);
            }
            else
            {
                writer.Write((uint)Math.Floor((CreationTime.ToUniversalTime() - baseTime).TotalSeconds));
                writer.Write((uint)Math.Floor((ModificationTime.ToUniversalTime() - baseTime).TotalSeconds));
                writer.Write(Timescale);
                // Only the low 32 bits are kept. The 64-bit all-ones "unknown" value becomes
                // 0xFFFFFFFF.
                writer.Write((uint)Duration);
            }
            // Null or empty is written as "und". Only the first three characters are encoded, and
            // each must be a lowercase letter to fit 5 bits.
            string lang = string.IsNullOrEmpty(Language) ? "und" : Language;
            if (lang.Length < 3)
            {
                lang += "   ".Substring(0, 3 - lang.Length);
            }
            writer.WriteBits(0, 1); // pad
            for (int i = 0; i < 3; ++i)
            {
                int code = lang[i] - 0x60;
                writer.WriteBits(code, 5);
            }
            writer.Fill(0, 2); // pre-defined
        }

        #endregion Box Overriden Methods
    }
}
