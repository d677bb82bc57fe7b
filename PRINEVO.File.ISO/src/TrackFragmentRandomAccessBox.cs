/*
 * Reads and writes a random-access table for one track. Each entry gives a time and a fragment
 * offset, plus three counters whose byte widths are set once per box. The entries live in five
 * parallel lists that must stay the same length, and Encode takes Time.Count as the entry count.
 * Decode appends to the lists without clearing them.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class TrackFragmentRandomAccessBox : FullBox
    {
        public TrackFragmentRandomAccessBox()
        {
            BoxType = BoxType.TrackFragmentRandomAccess;
        }

        public uint TrackID { get; set; }

        /// <summary>
        /// Each length-size code is 0 to 3 and means a field of code + 1 bytes. For example, 3
        /// gives 4-byte numbers.
        /// </summary>
        public byte LengthSizeOfTrafNum { get; set; }

        public byte LengthSizeOfTrunNum { get; set; }

        public byte LengthSizeOfSampleNum { get; set; }

        public List<ulong> Time = new List<ulong>();

        public List<ulong> MoofOffset = new List<ulong>();

        public List<ulong> TrafNumber = new List<ulong>();

        public List<ulong> TrunNumber = new List<ulong>();

        public List<ulong> SampleNumber = new List<ulong>();

        public override ulong EstimatedSize
        {
            get
            {
                // There are 12 fixed bytes for the track ID, the packed length codes and the entry
                // count. Each entry then adds 16 or 8 bytes of time and offset, plus the three
                // counters. Version 0 with all codes 0 gives 8 + 3 = 11 bytes per entry.
                return base.EstimatedSize + (4 + 1 + 1 + 1 + 4 + 1) + (ulong)(Time.Count * ((Version == 1 ? 8 + 8 : 4 + 4) + ((LengthSizeOfTrafNum + LengthSizeOfTrunNum + LengthSizeOfSampleNum) + 3)));
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // In some cases, TrackFragmentRandomAccessBox is written with wrong box size
            // Skip reading if there's not enough data available
            long endPosition = reader.Position - headerSize + (long)Size;
            if (endPosition > reader.Length) return false;

            long startPosition = reader.Position;

            TrackID = reader.ReadUInt32();

            // The 26 reserved bits and three 2-bit codes fill exactly 32 bits, so the reader is
            // byte-aligned again for the entry count.
            reader.SeekBits(26, System.IO.SeekOrigin.Current);

            LengthSizeOfTrafNum = (byte)reader.ReadBits(2);
            LengthSizeOfTrunNum = (byte)reader.ReadBits(2);
            LengthSizeOfSampleNum = (byte)reader.ReadBits(2);

            uint number_of_entries = reader.ReadUInt32();

            long entrySize = (Version == 1 ? 16 : 8) + LengthSizeOfTrafNum + LengthSizeOfTrunNum + LengthSizeOfSampleNum + 3;
            // A count too large for the bytes left rewinds to just after the header and fails
            // before any entry is added.
            if ((long)number_of_entries * entrySize > endPosition - reader.Position)
            {
                reader.Seek(startPosition, System.IO.SeekOrigin.Begin);
                return false;
            }

            for (int i = 0; i < number_of_entries; ++i)
            {
                if (Version == 1)
                {
                    Time.Add(reader.ReadUInt64());
                    MoofOffset.Add(reader.ReadUInt64());
                }
                else
                {
                    Time.Add((ulong)reader.ReadUInt32());
                    MoofOffset.Add((ulong)reader.ReadUInt32());
                }

                // Widths are in bits, so code 1 reads a 16-bit counter.
                TrafNumber.Add(reader.ReadBits((LengthSizeOfTrafNum + 1) * 8));
                TrunNumber.Add(reader.ReadBits((LengthSizeOfTrunNum + 1) * 8));
                SampleNumber.Add(reader.ReadBits((LengthSizeOfSampleNum + 1) * 8));
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(TrackID);
            writer.WriteBits(0, 26);
            writer.WriteBits(LengthSizeOfTrafNum, 2);
            writer.WriteBits(LengthSizeOfTrunNum, 2);
            writer.WriteBits(LengthSizeOfSampleNum, 2);
            // The other lists are indexed by position, so each must hold at least Time.Count
            // items.
            uint number_of_entries = (uint)Time.Count;
            writer.Write(number_of_entries);

            for (int i = 0; i < number_of_entries; ++i)
            {
                if (Version == 1)
                {
                    writer.Write(Time[i]);
                    writer.Write(MoofOffset[i]);
                }
                else
                {
                    writer.Write((uint)Time[i]);
                    writer.Write((uint)MoofOffset[i]);
                }

                writer.WriteBits(TrafNumber[i], (LengthSizeOfTrafNum + 1) * 8);
                writer.WriteBits(TrunNumber[i], (LengthSizeOfTrunNum + 1) * 8);
                writer.WriteBits(SampleNumber[i], (LengthSizeOfSampleNum + 1) * 8);
            }
        }
    }
}
