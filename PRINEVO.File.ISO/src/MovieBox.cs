/*
 * Models a container box that reads its children as subboxes and then picks out one header box and
 * the track boxes. Decode reads the box header, then the children up to the box end; Encode writes
 * the header and then the children.
 */
using System.IO;
using PRINEVO.Common;
using System.Collections.Generic;

namespace PRINEVO.File.ISO
{
    class MovieBox : ContainerBox
    {
        public MovieBox()
        {
            BoxType = BoxType.Movie;
        }

        public MovieHeaderBox Header { get; set; }
        public List<TrackBox> Tracks { get; set; } = new List<TrackBox> ();

        public override bool Decode(EndianBinaryReader reader)
        {
            // Set once, so a repeated Decode call skips the header it has already read.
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
            
            // Absolute end of this box is the position after the header, minus the header size,
            // plus the total size; at 108 with an 8-byte header and Size 100, the end is 200.
            var msg = reader.Position - headerSize + Size;

            var result = ReadSubboxes (reader, msg);
            if (result)
            {
                foreach (var b in Subboxes)
                {
                    if (b is MovieHeaderBox)
                    {
                        Header = b as MovieHeaderBox;
                    }
                    else if (b is TrackBox)
                    {
                        Tracks.Add (b as TrackBox);
                    }
                }
            }
            
            return result;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            WriteSubboxes (writer);
        }
    }
}
