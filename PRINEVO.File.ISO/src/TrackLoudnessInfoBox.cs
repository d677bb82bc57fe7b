/*
 * Decodes a track loudness box: a 48-bit packed header with downmix ID, DRC set ID, sample and
 * true peak levels and their measurement system and reliability, then a one-byte method count and
 * that many method records. The records fill four parallel lists, one entry each per method.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackLoudnessInfoBox : FullBox
    {
        public List<byte> MethodDefinition { get; set; } = new List<byte>();
        public List<byte> MethodValue { get; set; } = new List<byte>();
        public List<byte> MeasurementSystem { get; set; } = new List<byte>();
        public List<byte> Reliability { get; set; } = new List<byte>();

        public TrackLoudnessInfoBox()
        {
            BoxType = BoxType.TrackLoudnessInfo;
        }

        public byte DownmixID { get; set; }
        public byte DRCSetID { get; set; }
        public short BsSamplePeakLevel { get; set; }
        public short BsTruePeakLevel { get; set; }
        public byte MeasurementSystemForTP { get; set; }
        public byte ReliabilityForTP { get; set; }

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

            // Position minus headerSize plus Size is the box end; the payload is read only once
            // the stream holds all of it.
            if (reader.Position - headerSize + Size > reader.Length)
            {
                return false;
            }

            // 3 + 7 + 6 + 12 + 12 + 4 + 4 = 48 bits, so the packed header takes exactly 6 bytes.
            reader.SeekBits(3); //bit(3) reserved = 0 
            DownmixID = (byte) reader.ReadBits(7);
            DRCSetID = (byte) reader.ReadBits(6);
            BsSamplePeakLevel = (short) reader.ReadBits(12);
            BsTruePeakLevel = (short) reader.ReadBits(12);
            MeasurementSystemForTP = (byte) reader.ReadBits(4);
            ReliabilityForTP = (byte) reader.ReadBits(4);

            var numberOfMethods = (int) reader.ReadByte();

            for (var i = 0; i < numberOfMethods; i++)
            {
                MethodDefinition.Add(reader.ReadByte());
                MethodValue.Add(reader.ReadByte());
                // Measurement system and reliability share one byte, four bits each, so each
                // method record is 3 bytes here.
                MeasurementSystem.Add((byte) reader.ReadBits(4));
                Reliability.Add((byte) reader.ReadBits(4));
            }

            IsComplete = true;
            return true;
        }
    }
}
