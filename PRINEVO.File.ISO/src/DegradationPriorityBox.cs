/*
 * Full box holding one 16-bit priority per sample; the count is not stored in the box but taken
 * from Parameters.CurrentSampleCount, so that value must match the current track before Decode or
 * Encode runs.
 */
using PRINEVO.Common;
using System;

namespace PRINEVO.File.ISO
{
	class DegradationPriorityBox : FullBox
	{
		#region Properties
		public UInt16[ ] Priority {
			get;
			set;
		}
		#endregion
		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				// Example: 100 samples add 100 * 2 = 200 bytes to the base size.
				return base.EstimatedSize
					+ Parameters.CurrentSampleCount * (ushort)sizeof(UInt16);		// 16 bits
			}
		}
		#endregion

		public DegradationPriorityBox() : base()
		{
			BoxType = BoxType.DegradationPriority;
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

			Priority = new ushort[Parameters.CurrentSampleCount];
			for (int i = 0; i < Parameters.CurrentSampleCount; i++)
				Priority [i] = reader.ReadUInt16();

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			for (int i = 0; i < Parameters.CurrentSampleCount; i++)
				writer.Write(Priority [i]);
		}
	}
}
