/*
 * Container for a movie fragment. After decoding its children it picks out the fragment header and
 * gathers each TrackFragmentBox into Tracks, in the order they appear.
 */
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class MovieFragmentBox : ContainerBox
    {
        /// <summary>
        /// Filled only by Decode, which appends without clearing. Encode ignores this list and
        /// writes Subboxes.
        /// </summary>
        public List<TrackFragmentBox> Tracks { get; set; } = new List<TrackFragmentBox>();

        public MovieFragmentBox()
        {
            BoxType = BoxType.MovieFragment;
        }

        public MovieFragmentHeaderBox Header { get; set; }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            long endPosition = reader.Position - headerSize + (long)Size;

            bool retVal = ReadSubboxes(reader, endPosition);

            if (retVal)
            {
                // The scan runs only after every child read succeeds. If several fragment headers
                // appear, Header ends up as the last one.
                foreach (Box b in Subboxes)
                {
                    if (b is MovieFragmentHeaderBox)
                    {
                        Header = (b as MovieFragmentHeaderBox);
                    }
                    else if (b is TrackFragmentBox)
                    {
                        Tracks.Add(b as TrackFragmentBox);
                    }
                }
            }

            return retVal;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }
    }
}
