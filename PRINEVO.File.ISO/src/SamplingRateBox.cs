/*
 * Reads and writes one 32-bit sampling rate after the full-box header, adding exactly 4 bytes to
 * the size estimate.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class SamplingRateBox : FullBox
    {
        public SamplingRateBox()
        {
            BoxType = BoxType.SamplingRate;
        }

        public uint SamplingRate { get; set; }

        public override ulong EstimatedSize
        {
            get { return base.EstimatedSize + 4u; }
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

            // When the end of the box lies past the available data, nothing is read and false is
            // returned. headerFinished stays set, so a retry goes straight to the rate.
            if (reader.Position - headerSize + (long)Size > reader.Length) // the subtype header has not been added to payload size
                return false;

            SamplingRate = reader.ReadUInt32();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(SamplingRate);
        }
    }
}
