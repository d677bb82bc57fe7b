/*
 * Decodes a track fragment container by parsing all its children with ReadSubboxes and then
 * sorting them into typed properties: the header, the decode time and the list of runs. Encode
 * writes the header followed by every child from Subboxes, so changes to the output must be made
 * in Subboxes rather than in these properties.
 */
using PRINEVO.Common;
using System.Collections.Generic;

namespace PRINEVO.File.ISO
{
    // 8.8.6 Track Fragment (TrackFragmentBox, 'traf')
    internal class TrackFragmentBox : ContainerBox
    {
        public TrackFragmentBox()
        {
            BoxType = BoxType.TrackFragment;
        }

        public TrackFragmentHeaderBox Header { get; set; }

        public TrackFragmentDecodeTimeBox DecodeTime { get; set; }

        public List<TrackFragmentRunBox> Runs { get; set; } = new List<TrackFragmentRunBox>();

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
            var parsed = ReadSubboxes(reader, nextBoxOffset);

            // The typed properties are filled only after a complete parse. If several header or
            // decode-time boxes appear, the last one wins, while runs keep their stream order.
            if (parsed)
            {
                foreach (var subbox in Subboxes)
                {
                    if (subbox is TrackFragmentHeaderBox)
                        Header = subbox as TrackFragmentHeaderBox;
                    else if (subbox is TrackFragmentDecodeTimeBox)
                        DecodeTime = subbox as TrackFragmentDecodeTimeBox;
                    else if (subbox is TrackFragmentRunBox)
                        Runs.Add(subbox as TrackFragmentRunBox);
                }
            }

            return parsed;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            WriteSubboxes(writer);
        }
    }
}
