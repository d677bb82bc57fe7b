/*
 * Container box with no fields of its own: Decode reads the header and then all child boxes up to
 * the box end, and Encode writes the header followed by the children.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class BaseMediaInformationHeaderAtom : ContainerBox
	{
		public BaseMediaInformationHeaderAtom() : base()
		{
			BoxType = BoxType.BaseMediaInformationHeader;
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

			 return ReadSubboxes(reader, end);
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			WriteSubboxes(writer);
		}
	}
}
