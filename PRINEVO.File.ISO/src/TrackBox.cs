/*
 * Models a container box for one track: after the box header, Decode reads child boxes up to the
 * box end and keeps references to the track header and media boxes among them. Encode writes the
 * header and then the children.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    class TrackBox : ContainerBox
    {
        public TrackBox()
        {
            BoxType = BoxType.Track;
        }

        public TrackHeaderBox Header { get; set; }
        public MediaBox Media { get; set; }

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

            var msg = reader.Position - headerSize + Size;

            var result = ReadSubboxes (reader, msg);
            if (result)
            {
                // If a child type repeats, the later box replaces the earlier reference; children
                // of other types stay only in Subboxes.
                foreach (var b in Subboxes)
                {
                    if (b is TrackHeaderBox)
                    {
                        Header = b as TrackHeaderBox;
                    }
                    else if (b is MediaBox)
                    {
                        Media = b as MediaBox;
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
