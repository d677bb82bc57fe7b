/*
 * Reads and writes a per-track header holding timestamps, track ID, duration, layer, alternate
 * group, volume, a nine-entry matrix, width and height. Version 1 uses 64-bit times and duration,
 * and other versions use 32-bit ones. Reserved gaps are skipped on read and filled with zeros on
 * write, so Decode and Encode must keep the same field order.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class TrackHeaderBox : FullBox
    {
        // constants
        public const int FlagTrackEnabled = 0x000001;
        /// <summary>
        /// Each flag constant is a separate bit, so they combine with OR; enabled and in-movie
        /// together give 0x000003.
        /// </summary>
        public const int FlagTrackInMovie = 0x000002;
        public const int FlagTrackInPreview = 0x000004;
        public const int FlagTrackSizeIsAspectRatio = 0x000008;

        public List<int> Matrix { get; set; } = new List<int> (Box.DefaultMatrix);

        public TrackHeaderBox()
        {
            BoxType = BoxType.TrackHeader;
        }

        public DateTime CreationTime { get; set; }
        public DateTime ModificationTime { get; set; }
        public uint TrackID { get; set; }
        public ulong Duration { get; set; }
        public short Layer { get; set; }
        public short AlternateGroup { get; set; }
        public short Volume { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                // Version 1 fields take 8+8+4+4+8 = 32 bytes and version 0 fields 5*4 = 20,
                // counting the 4 reserved bytes after TrackID; the tail is reserved 8, then layer,
                // group, volume and reserved at 2 each, matrix 36, width 4 and height 4, giving
                // 60.
                return base.EstimatedSize + (ulong)(Version == 1 ? 32 : 20) + 60;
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

            // Rejects a box whose declared end lies beyond the stream before reading any field.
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

                TrackID = reader.ReadUInt32 ();
                // Skips four reserved bytes between TrackID and Duration.
                reader.Seek (4, System.IO.SeekOrigin.Current);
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

                TrackID = reader.ReadUInt32 ();
                reader.Seek (4, System.IO.SeekOrigin.Current);
                Duration = reader.ReadUInt32 ();
            }

            // Eight reserved bytes precede Layer in both versions.
            reader.Seek (8, System.IO.SeekOrigin.Current);
            Layer = reader.ReadInt16 ();
            AlternateGroup = reader.ReadInt16 ();
            Volume = reader.ReadInt16 ();
            // Skips two reserved bytes after Volume, before the matrix.
            reader.Seek (2, System.IO.SeekOrigin.Current);

            for (int i = 0; i < 9; i++)
            {
                // Overwrites entries in place, so Matrix must already hold nine values.
                Matrix [i] = reader.ReadInt32 ();
            }

            // Width and Height are read as raw 32-bit values with no scaling.
            Width = reader.ReadUInt32 ();
            Height = reader.ReadUInt32 ();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            var baseTime = new DateTime (1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (Version == 1)
            {
                // Seconds since the 1904 base are floored, and the local time is converted to UTC
                // first so the count matches what Decode reads.
                writer.Write ((ulong)Math.Floor ((CreationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write ((ulong)Math.Floor ((ModificationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write (TrackID);
                writer.Fill (0, 4);
                writer.Write (Duration);
            }
            else
            {
                writer.Write ((uint)Math.Floor ((CreationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write ((uint)Math.Floor ((ModificationTime.ToUniversalTime () - baseTime).TotalSeconds));
                writer.Write (TrackID);
                writer.Fill (0, 4);
                // The 32-bit layout narrows Duration to uint.
                writer.Write ((uint)Duration);
            }

            writer.Fill (0, 8);
            writer.Write (Layer);
            writer.Write (AlternateGroup);
            writer.Write (Volume);
            writer.Fill (0, 2);

            // Writes every Matrix entry, so a list of other than nine entries breaks the 60-byte
            // tail counted in EstimatedSize.
            foreach (var i in Matrix)
            {
                writer.Write (i);
            }

            writer.Write (Width);
            writer.Write (Height);
        }
    }
}
