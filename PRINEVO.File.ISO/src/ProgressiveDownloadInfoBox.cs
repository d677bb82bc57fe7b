/*
 * Reads and writes a full box whose body is a run of pairs of 32-bit values, kept as two parallel
 * lists, Rate and InitialDelay. Decode fills both lists pair by pair until the box end, and Encode
 * writes them back interleaved in the same order.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class ProgressiveDownloadInfoBox : FullBox
    {
        public ProgressiveDownloadInfoBox()
        {
            BoxType = BoxType.ProgressiveDownloadInfo;
        }

        public List<uint> Rate { get; set; } = new List<uint> ();
        public List<uint> InitialDelay { get; set; } = new List<uint> ();

        public override ulong EstimatedSize
        {
            get
            {
                // Each entry takes 4 bytes, so three pairs add 24 bytes to the base size.
                return base.EstimatedSize + (ulong)Rate.Count * 4 + (ulong)InitialDelay.Count * 4;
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

            var headerEndPosition = reader.Position - headerSize + Size;
            if (headerEndPosition > reader.Length)
            {
                return false;
            }

            // Each pass reads one Rate value and then one InitialDelay value, keeping the two
            // lists the same length.
            while (reader.Position < headerEndPosition)
            {
                Rate.Add (reader.ReadUInt32 ());
                InitialDelay.Add (reader.ReadUInt32 ());
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            // Indexes InitialDelay by Rate's count, so InitialDelay needs at least as many entries
            // as Rate.
            for (int i = 0; i < Rate.Count; i++)
            {
                writer.Write (Rate [i]);
                writer.Write (InitialDelay [i]);
            }
        }
    }
}
