/*
 * Container box that decodes its child boxes and exposes the ES descriptor box among them through
 * EsDescriptor; Encode writes the header and all children unchanged.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class SiDecompressionParamAtom : ContainerBox
	{
		#region Properties
		public Mp4EsDescriptorBox EsDescriptor {
			get;
			set;
		}
		#endregion

		public SiDecompressionParamAtom() : base()
		{
			BoxType = BoxType.SiDecompressionParam;
		}

		public override bool Decode(EndianBinaryReader reader)
		{
			if (!headerFinished)
			{
				if (base.Decode(reader))
					 headerFinished = true;
				else
					return false;
			}

			long end = reader.Position - headerSize + Size;
			bool success = ReadSubboxes(reader, end);

      if(success)
      {
        // There is no break, so with several descriptor boxes the last one is kept; when reading
        // fails, EsDescriptor is not set.
        foreach (Box b in Subboxes)
        {
          if(b is Mp4EsDescriptorBox)
          {
            EsDescriptor = b as Mp4EsDescriptorBox;
          }
        }
      }

      return success;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			WriteSubboxes(writer);
		}
	}
}
