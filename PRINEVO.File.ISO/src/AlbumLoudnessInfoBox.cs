/*
 * Reads and writes an album loudness box: a 48-bit packed header of downmix, DRC set, peak levels
 * and their measurement data, then a one-byte count and that many four-byte method records. Decode
 * first reads the full-box header through the base class, then checks the whole box fits in the
 * stream before reading the payload. The four method lists are filled in step, one entry each per
 * record, and Encode writes them back in that order.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class  AlbumLoudnessInfoBox : FullBox
    {
        /// <summary>
        /// The four method lists are parallel: entry i of each belongs to method record i, and
        /// Encode walks all four by the MethodDefinition count, so they must stay the same length.
        /// </summary>
        public List<byte> MethodDefinition { get; set; } = new List<byte>();
        public List<byte> MethodValue { get; set; } = new List<byte>();
        public List<byte> MeasurementSystem { get; set; } = new List<byte>();
        public List<byte> Reliability { get; set; } = new List<byte>();

        public AlbumLoudnessInfoBox()
        {
            BoxType = BoxType.AlbumLoudnessInfo;
        }

        public byte DownmixID { get; set; }
        public byte DRCSetID { get; set; }
        public short BsSamplePeakLevel { get; set; }
        public short BsTruePeakLevel { get; set; }
        public byte MeasurementSystemForTP { get; set; }
        public byte ReliabilityForTP { get; set; }

        public override ulong EstimatedSize
        {
            // 7 is the 6-byte packed header (3+7+6+12+12+4+4 = 48 bits) plus the one-byte method
            // count; each method adds 4 bytes, so two methods give base + 15.
            get { return base.EstimatedSize + 7 + (ulong) (MethodDefinition.Count * 4); }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            // headerFinished lets a repeat call after a false return skip the header instead of
            // reading it again.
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

            // Position minus headerSize is the box start, so adding Size gives the box end; for a
            // box at 100 with a 12-byte header and Size 40, Position is 112 and the end is 140. If
            // that lies past the stream length, the payload is not read yet.
            if (reader.Position - headerSize + Size > reader.Length)
            {
                return false;
            }

            reader.SeekBits(3); //bit(3) reserved = 0 
            DownmixID = (byte) reader.ReadBits(7);
            DRCSetID = (byte) reader.ReadBits(6);
            BsSamplePeakLevel = (short) reader.ReadBits(12);
            BsTruePeakLevel = (short) reader.ReadBits(12);
            MeasurementSystemForTP = (byte) reader.ReadBits(4);
            ReliabilityForTP = (byte) reader.ReadBits(4);

            // The count is one byte, so at most 255 method records follow, each exactly four whole
            // bytes.
            var numberOfMethods = (int) reader.ReadByte();

            for (var i = 0; i < numberOfMethods; i++)
            {
                MethodDefinition.Add(reader.ReadByte());
                MethodValue.Add(reader.ReadByte());
                MeasurementSystem.Add(reader.ReadByte());
                Reliability.Add(reader.ReadByte());
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.WriteBits(0, 3);
            writer.WriteBits(DownmixID, 7);
            writer.WriteBits(DRCSetID, 6);
            writer.WriteBits(BsSamplePeakLevel, 12);
            writer.WriteBits(BsTruePeakLevel, 12);
            writer.WriteBits(MeasurementSystemForTP, 4);
            writer.WriteBits(ReliabilityForTP, 4);

            var numberOfMethods = MethodDefinition.Count;
            // The count is written as one byte, so only lists of up to 255 entries round-trip.
            writer.Write((byte) numberOfMethods);

            for (var i = 0; i < numberOfMethods; i++)
            {
                writer.Write(MethodDefinition[i]);
                writer.Write(MethodValue[i]);
                writer.Write(MeasurementSystem[i]);
                writer.Write(Reliability[i]);
            }
        }
    }
}
