/*
 * Decodes a downmix payload built from whole bytes and bit fields: a target layout byte, one
 * skipped bit, a 7-bit target channel count, an in-stream flag and a 7-bit ID. When the flag is
 * clear, a 4-bit coefficient follows for every pair of target channel and source channel. The
 * source channel count comes from the shared Parameters.
 */
using PRINEVO.Common;
using System.Collections.Generic;
using System.IO;

namespace PRINEVO.File.ISO
{
    internal class DownMixInstructionsBox : FullBox
    {
        public DownMixInstructionsBox()
        {
            BoxType = BoxType.DownMixInstructions;
        }

        public byte TargetLayout { get; set; }

        public byte TargetChannelCount { get; set; }

        public bool InStream { get; set; }

        public byte DownmixID { get; set; }

        public List<byte> BsDownmixCoefficient { get; set; } = new List<byte>();

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }

            var nextBoxOffset = reader.Position - headerSize + (long)Size;
            if (nextBoxOffset > reader.Length) // the subtype header has not been added to payload size
                return false;

            TargetLayout = reader.ReadByte();
            reader.SeekBits(1, SeekOrigin.Current); // bs_one_bit
            TargetChannelCount = (byte)reader.ReadBits(7);
            InStream = reader.ReadBits(1) != 0;
            DownmixID = (byte)reader.ReadBits(7);

            if (!InStream)
            {
                // Example: 2 target channels and 6 source channels read 12 coefficients, 48 bits
                // in total, stored in target-major order.
                for (var j = 0; j < TargetChannelCount; j++)
                    for (var i = 0; i < Parameters.CurrentChannelCount; i++)
                        BsDownmixCoefficient.Add((byte)reader.ReadBits(4));
            }

            // A wrong source channel count leaves the reader off the end of the box, so the reader
            // is moved there to keep the next box aligned.
            if (nextBoxOffset != reader.Position)
            {
                Common.Log.DebugFormat($"DownMixInstructionsBox recieved wrong parsing parameter ChannelCount of value {Parameters.CurrentChannelCount}");
                reader.Seek(nextBoxOffset, SeekOrigin.Begin);
            }

            IsComplete = true;
            return true;
        }
    }
}
