/*
 * Decodes a container full box by reading its header and then every child up to the end of the
 * box. It returns ReadSubboxes' result, so a partial read can be resumed; Encode writes the header
 * and then every child.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	internal class MetadataBox : ContainerFullBox
	{
		public MetadataBox()
		{
			BoxType = BoxType.Metadata;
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

			var nextBoxOffset = reader.Position - headerSize + (long)Size;

			return ReadSubboxes(reader, nextBoxOffset);
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			WriteSubboxes(writer);
		}
	}
}
