/*
 * Full box whose body is kept as an uninterpreted byte array: Decode copies every byte after the
 * header up to the box end into Data, and Encode writes the header followed by those bytes
 * unchanged.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class AudioChannelLayoutAtom : FullBox
	{
		#region Properties
		public byte[] Data {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize + (ulong)(Data == null ? 0 : Data.Length);
			}
		}
		#endregion

		public AudioChannelLayoutAtom() : base()
		{
			BoxType = BoxType.AudioChannelLayout;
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

			// Position minus headerSize is the box start, so adding Size gives the offset just
			// past the box.
			long end = reader.Position - headerSize + Size;
				if (end > reader.Length)
				return false;

			Data = new byte[end - reader.Position];
			reader.Read(Data, 0, (int)(end - reader.Position));

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			if (Data != null)
				writer.Write(Data);
		}
	}
}
