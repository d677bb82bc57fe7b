/*
 * Full box holding a 32-bit entry count followed by pairs of 32-bit sample numbers, each shadowed
 * sample number followed by its sync sample number; Decode and Encode keep the two arrays parallel
 * and interleave them in the stream.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class ShadowSyncSampleTableBox : FullBox
	{
		#region Properties
		public uint EntryCount {
			get;
			set;
		}

		public uint[ ] ShadowedSampleNumber {
			get;
			set;
		}

		public uint[ ] SyncSampleNumber {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)sizeof(UInt32)
					+ (ulong)EntryCount * (ulong)sizeof(UInt32)
					+ (ulong)EntryCount * (ulong)sizeof(UInt32);
			}
		}
		#endregion

		public ShadowSyncSampleTableBox() : base()
		{
			BoxType = BoxType.ShadowSyncSampleTable;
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

			EntryCount = reader.ReadUInt32();

			// Each entry takes 8 bytes, so 3 entries need 24 bytes left in the box; the check runs
			// before the arrays are allocated, and the product is taken in ulong so it cannot
			// overflow.
			if (end < reader.Position || (ulong)EntryCount * 2 * sizeof(UInt32) > (ulong)(end - reader.Position))
				return false;

			ShadowedSampleNumber = new uint[EntryCount];
			SyncSampleNumber = new uint[EntryCount];
			for(int i = 0; i < EntryCount; i++)
			{
				ShadowedSampleNumber[i] = reader.ReadUInt32();
				SyncSampleNumber[i] = reader.ReadUInt32();
			}

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(EntryCount);
			for (int i = 0; i < EntryCount; i++)
			{
				writer.Write(ShadowedSampleNumber[i]);
				writer.Write(SyncSampleNumber[i]);
			}
		}
	}
}
