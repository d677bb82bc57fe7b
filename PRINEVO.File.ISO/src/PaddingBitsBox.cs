/*
 * Full box holding a sample count followed by one 4-bit pad value per sample, packed two per byte
 * with the first sample in the high nibble; Decode unpacks them into Pads and Encode repacks them.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class PaddingBitsBox : FullBox
	{
		#region Properties
		public uint SampleCount {
			get;
			set;
		}

		public byte[] Pads {
			get;
			set;
		}

		#endregion
		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)sizeof(UInt32)
					+ ((ulong)SampleCount + 1) / 2;
			}
		}
		#endregion

		public PaddingBitsBox() : base()
		{
			BoxType = BoxType.PaddingBits;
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

			SampleCount = reader.ReadUInt32();

			// Rejects a table longer than the bytes left in the box; for example, 5 samples need
			// (5 + 1) / 2 = 3 bytes.
			if (end < reader.Position || ((ulong)SampleCount + 1) / 2 > (ulong)(end - reader.Position))
				return false;

			// With an odd count the loop fills one index past the last sample, e.g. indexes 0 to 5
			// for 5 samples, so Pads is longer than SampleCount.
			Pads = new byte[SampleCount + 2];
			for (uint i = 0; i < (SampleCount + 1) / 2; i++)
			{
				uint s = reader.ReadByte();
				Pads [2 * i] = (byte)(s >> 4);
				Pads [2 * i + 1] = (byte)(s & 15);
			}

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(SampleCount);

			for (int i = 0; i < ((SampleCount + 1) / 2); i++)
			{
				writer.Write ((byte)(Pads [2 * i] << 4 | Pads [2 * i + 1]));
			}
		}
	}
}
