/*
 * Decodes a visual sample entry by parsing its child boxes with ReadSubboxes, then stores the
 * first AvcConfigurationBox child in AvcConfiguration. Encode writes the header and then every
 * child in list order.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class AvcParameterSampleEntryBox : VisualSampleEntryBox
    {
        public AvcParameterSampleEntryBox()
        {
            BoxType = BoxType.AvcParameterSampleEntry;
        }

		public AvcConfigurationBox AvcConfiguration { get; private set; }
		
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

            // A false result means a child is still incomplete or a seek was requested; the header
            // state is kept, so the call can be repeated.
            if (!ReadSubboxes(reader, nextBoxOffset))
                return false;

            foreach (var childBox in Subboxes)
            {
                if (childBox is AvcConfigurationBox)
                {
                    AvcConfiguration = childBox as AvcConfigurationBox;
                    break;
                }
            }
            // A missing configuration only logs an error; the box is still marked complete and
            // Decode returns true, leaving AvcConfiguration null.
            if (AvcConfiguration == null)
                Common.Log.Error("AVCConfigurationBox not found");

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
