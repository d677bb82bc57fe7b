/*
 * Parses the child boxes of a visual sample entry and stores the first Mp4EsDescriptorBox among
 * them in EsDescriptor. Encode writes the entry header and then the stored children.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class Mp4VisualSampleEntryBox : VisualSampleEntryBox
    {
        public Mp4VisualSampleEntryBox()
        {
            BoxType = BoxType.Mp4VisualSampleEntry;
        }

        public Mp4EsDescriptorBox EsDescriptor { get; set; }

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
            // A false result stops before the search, so EsDescriptor stays unset until a later
            // call finishes the children.
            if (!ReadSubboxes(reader, nextBoxOffset))
                return false;

            foreach (var childBox in Subboxes)
            {
                if (childBox is Mp4EsDescriptorBox)
                {
                    EsDescriptor = childBox as Mp4EsDescriptorBox;
                    break;
                }
            }
            // Not finding the descriptor is only logged; Decode still succeeds and EsDescriptor
            // remains null.
            if (EsDescriptor == null)
                Common.Log.Error("ESDBox not found");

            IsComplete = true;
            return true;
        }
		
		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			
			WriteSubboxes(writer);
		}
    }
}
