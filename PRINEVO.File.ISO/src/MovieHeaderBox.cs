/*
 * Reads and writes a movie-level header holding timestamps, timescale, duration, rate, volume, a
 * nine-entry matrix and the next track ID. Version selects field widths: version 1 uses 64-bit
 * times and duration, and any other version uses 32-bit ones. Times are stored as whole seconds
 * counted from 1904-01-01 UTC and held in memory as local time.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class MovieHeaderBox : FullBox
    {
        private static readonly int [] defaultMatrix = new []
        {
            0x00010000, 0x00000000, 0x00000000,
            0x00000000, 0x00010000, 0x00000000,
            0x00000000, 0x00000000, 0x40000000,
        };

        public int Rate { get; set; } = 0x00010000;
        public short Volume { get; set; } = 0x0100;
        public List<int> Matrix { get; set; } = new List<int> (Box.DefaultMatrix);

        public MovieHeaderBox()
        {
            BoxType = BoxType.MovieHeader;
        }
        public DateTime CreationTime { get; set; }
        public DateTime ModificationTime { get; set; }
        public uint Timescale { get; set; }
        public ulong Duration { get; set; }
        public uint NextTrackID { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // Version 1 fields take 8+8+4+8 = 28 bytes and version 0 fields 4*4 = 16; the
                // fixed tail is rate 4, volume 2, reserved 10, matrix 36, reserved 24 and next
                // track ID 4, giving 80.
                return base.EstimatedSize + (ulong)(Version == 1 ? 28 : 16) + 80;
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

            // Stops before reading any field when the box's declared end lies past the stream
            // length, so a truncated box yields false.
            if (reader.Position - headerSize + Size > reader.Length)
                return false;

            if (Version == 1)
            {
                var baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                baseTime = baseTime.AddSeconds (reader.ReadUInt64 ());
                CreationTime = baseTime.ToLocalTime ();

                baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                baseTime = baseTime.AddSeconds (reader.ReadUInt64 ());
                ModificationTime = baseTime.ToLocalTime ();

                Timescale = reader.ReadUInt32 ();
                Duration = reader.ReadUInt64 ();
            }
            else
            {
                var baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                baseTime = baseTime.AddSeconds (reader.ReadUInt32 ());
                CreationTime = baseTime.ToLocalTime ();

                baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                baseTime = baseTime.AddSeconds (reader.ReadUInt32 ());
                ModificationTime = baseTime.ToLocalTime ();

                Timescale = reader.ReadUInt32 ();
                Duration = reader.ReadUInt32 ();
            }

            Rate = reader.ReadInt32 ();
            Volume = reader.ReadInt16 ();
            // Skips ten reserved bytes, which Encode writes back as zeros.
            reader.Seek (10, System.IO.SeekOrigin.Current);

            for (int i = 0; i < 9; i++)
            {
                // Overwrites the first nine list entries in place, so Matrix must already hold at
                // least nine values.
                Matrix [i] = reader.ReadInt32 ();
            }

            // Skips 24 bytes between the matrix and the next track ID, which Encode writes as
            // zeros.
            reader.Seek (24, System.IO.SeekOrigin.Current);
            NextTrackID = reader.ReadUInt32 ();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            var baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (Version == 1)
            {
                // Math.Floor drops fractional seconds, so a time 90.7 seconds after the base is
                // stored as 90.
                writer.Write ((ulong)Math.Floor ((CreationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write ((ulong)Math.Floor ((ModificationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write (Timescale);
                writer.Write (Duration);
            }
            else
            {
                writer.Write ((uint)Math.Floor ((CreationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write ((uint)Math.Floor ((ModificationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write (Timescale);
                // Version 0 stores Duration in 32 bits, so the value is narrowed to uint here.
                writer.Write ((uint)Duration);
            }

            writer.Write (Rate);
            writer.Write (Volume);
            writer.Fill (0, 10);

            // Every entry is written, so only a nine-entry Matrix matches the 80-byte tail counted
            // in EstimatedSize.
            foreach (var i in Matrix)
            {
                writer.Write (i);
            }

            writer.Fill (0, 24);
            writer.Write (NextTrackID);
        }
    }
}
