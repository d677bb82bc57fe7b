/*
 * Full box holding a single fragment duration whose width depends on the box version: 64 bits when
 * Version is 1 and 32 bits otherwise, in EstimatedSize, Decode and Encode alike.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class MovieExtendsHeaderBox : FullBox
	{
		#region Properties
		public ulong FragmentDuration {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (Version == 1 ? (ulong)sizeof(UInt64) : (ulong)sizeof(UInt32));
			}
		}
		#endregion
		public MovieExtendsHeaderBox() : base()
		{
			BoxType = BoxType.MovieExtendsHeader;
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

			if (Version == 1)
				FragmentDuration = reader.ReadUInt64();
			else
				FragmentDuration = reader.ReadUInt32();

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			// With any version other than 1 only the low 32 bits of FragmentDuration are written,
			// so a larger value does not round-trip.
			if (Version == 1)
				writer.Write(FragmentDuration);
			else
				writer.Write((uint)FragmentDuration);
		}
	}
}
