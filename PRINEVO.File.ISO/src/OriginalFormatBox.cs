/*
 * Plain box, with no version or flags, whose body is one 32-bit data format value; Decode checks
 * that the declared box fits in the stream and then reads that value, and Encode writes it back
 * after the header.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class OriginalFormatBox : Box
	{
		#region Properties
		public uint DataFormat {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)(sizeof(UInt32));
			}
		}
		#endregion

		public OriginalFormatBox() : base()
		{
			BoxType = BoxType.OriginalFormat;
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
			if (reader.Position - headerSize + Size > reader.Length)
				return false;

			DataFormat = reader.ReadUInt32();

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			writer.Write(DataFormat);
		}
	}
}
