/*
 * Full box in which each sample has one byte packing four 2-bit fields, from the top bits down:
 * IsLeading, SampleDependsOn, SampleIsDependedOn and SampleHasRedundancy. Decode unpacks one entry
 * per remaining body byte into four parallel arrays. Encode and EstimatedSize instead take
 * Parameters.CurrentSampleCount as the entry count, so the arrays must hold at least that many
 * entries.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class IndepDispBox : FullBox
	{
		#region Properties
		public byte[] IsLeading {
			get;
			set;
		}

		public byte[] SampleDependsOn {
			get;
			set;
		}

		public byte[] SampleIsDependedOn {
			get;
			set;
		}

		public byte[] SampleHasRedundancy {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ Parameters.CurrentSampleCount;
			}
		}
		#endregion

		public IndepDispBox() : base()
		{
			BoxType = BoxType.IndepDisp;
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
			if (end > reader.Length)
				return false;

			int count = (int)(end - reader.Position);
			IsLeading = new byte[count];
			SampleDependsOn = new byte[count];
			SampleIsDependedOn = new byte[count];
			SampleHasRedundancy = new byte[count];
			for (int i = 0; i < count; i++)
			{
				byte b = reader.ReadByte();
				// Example: byte 0x9B is 10 01 10 11 in bits, giving 2, 1, 2 and 3.
				IsLeading [i] = (byte)((b >> 6) & 3);
				SampleDependsOn [i] = (byte)((b >> 4) & 3);
				SampleIsDependedOn [i] = (byte)((b >> 2) & 3);
				SampleHasRedundancy [i] = (byte)(b & 3);
			}

			reader.Seek(end, System.IO.SeekOrigin.Begin);

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			for (int i = 0; i < Parameters.CurrentSampleCount; i++)
			{
				writer.Write((byte)(IsLeading [i] << 6 | SampleDependsOn [i] << 4 | SampleIsDependedOn [i] << 2 | SampleHasRedundancy [i]));
			}

		}
	}
}
