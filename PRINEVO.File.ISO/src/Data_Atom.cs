using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    /// <summary>
    /// http://developer.apple.com/library/mac/#documentation/QuickTime/QTFF/Metadata/Metadata.html#//apple_ref/doc/uid/TP40000939-CH1-SW29
    /// aligned(8) class DataAtom() extends Atom(DataAtomType)
    /// {
    ///     unsigned int(8) version = 0;
    ///     unsigned int(24) flags;
    ///     
    ///     unsigned int(32) reserved = 0;
    ///     unsigned int(8)[...]  value = 0;
    /// }
    /// </summary>
    internal class DataAtom : FullBox
    {
        /// <summary>
        /// Type codes stored in the full-box flags, telling readers how to interpret Data.
        /// </summary>
        public const int FlagUtf8 = 1;
        public const int FlagUtf16 = 2;
        public const int FlagJpeg = 13;
        public const int FlagPng = 14;
        public const int FlagBeSInt = 21;
        public const int FlagBeUInt = 22;
        public const int FlagBeFloat32 = 23;
        public const int FlagBeFloat64 = 24;
        public const int FlagSByte = 65;
        public const int FlagBeSInt16 = 66;
        public const int FlagBeSInt32 = 67;
        public const int FlagBeSInt64 = 74;
        public const int FlagByte = 75;
        public const int FlagBeUInt16 = 76;
        public const int FlagBeUInt32 = 77;
        public const int FlagBeUInt64 = 78;
        //FF FF FF Indicates implicit type: The header atoms data has a type of null, and the data atoms items are of the implicit type ('citl', 'cstm', etc.) of the parent header atom.

        public DataAtom()
        {
            BoxType = BoxType.DataAtom;
        }

        public byte[] Data { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // 4 reserved bytes plus the payload. Data must be set before the size is read.
                return base.EstimatedSize + 4 + (uint)Data.Length;
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // Box end is the box start (current position minus the header already read) plus Size.
            // With a 16-byte header, position 116 and Size 40, the end is 140.
            long endPosition = reader.Position - headerSize + (long)Size;

            // If the box is not fully available, return without consuming the payload.
            // headerFinished stays set, so a retry does not reread the header.
            if (endPosition > reader.Length)
            {
                return false;
            }

            // Seek past reserved bytes
            reader.Seek(4, System.IO.SeekOrigin.Current);

            // The payload is everything between the reserved bytes and the box end, and it may be
            // empty.
            long len = endPosition - reader.Position;
            Data = reader.ReadBytes((int)len);

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // Write 4 reserved/null bytes
            writer.Fill(0, 4);

            foreach (byte b in Data)
            {
                writer.Write(b);
            }
        }
    }
}
