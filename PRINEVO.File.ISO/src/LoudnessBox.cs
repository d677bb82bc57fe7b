/*
 * Models a loudness container box that holds up to two child boxes, track loudness first and album
 * loudness second. Decode reads the header through the base class, then reads both children within
 * the box's declared extent. Encode writes the header followed by whichever children are set, and
 * EstimatedSize adds the children's sizes to the base estimate.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class LoudnessBox : Box
    {
        public LoudnessBox()
        {
            BoxType = BoxType.Loudness;
        }

        /// <summary>
        /// The children are disposed and cleared before the base, so a second Dispose skips them.
        /// </summary>
        public override void Dispose()
        {
            if (TrackLoudness != null)
            {
                TrackLoudness.Dispose();
                TrackLoudness = null;
            }

            if (AlbumLoudness != null)
            {
                AlbumLoudness.Dispose();
                AlbumLoudness = null;
            }

            base.Dispose();
        }

        public Box TrackLoudness { get; set; }
        public Box AlbumLoudness { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize
                       + (ulong) (TrackLoudness == null ? 0 : TrackLoudness.Size)
                       + (ulong) (AlbumLoudness == null ? 0 : AlbumLoudness.Size);
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            // The flag lets a retry after a short read skip the header it already consumed.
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

            // The box end is its start plus Size. For example, position 108 after an 8-byte header
            // with Size 40 gives 140.
            var boxEnd = reader.Position - headerSize + Size;
            if (boxEnd > reader.Length)
            {
                return false;
            }

            TrackLoudness = Decode(Parameters, reader, boxEnd);
            AlbumLoudness = Decode(Parameters, reader, boxEnd);

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            TrackLoudness?.Encode(writer);
            AlbumLoudness?.Encode(writer);
        }
    }
}
