/*
 * Reads and writes a sample size table whose entries are packed at 4, 8 or 16 bits each. Decode
 * reads three reserved bytes, the field size and the sample count. It then checks that the packed
 * table fits before the box end and unpacks every entry into a ushort array. Encode repacks
 * EntrySize with the same layout. For 4-bit fields two entries share one byte, high nibble first.
 */
using PRINEVO.Common;
using System;

namespace PRINEVO.File.ISO
{
	/// <summary>
	/// Table in which you can specify the field size: 4-bit, 8-bit or 16-bit.
	/// </summary>
	class CompactSampleSizesBox : FullBox
	{
		#region Properties
		/// <summary>
		/// Inside a FieldSize you must declare the amount of bits the individual entries have.
		/// </summary>
		public byte FieldSize {
			get;
			set;
		}

		/// <summary>
		/// Number of samples in the table.
		/// </summary>
		public uint SampleCount {
			get;
			set;
		}

		/// <summary>
		/// Size of each sample, SampleCount entries.
		/// </summary>
		public UInt16[ ] EntrySize {
			get;
			set;
		}
		#endregion

		public CompactSampleSizesBox() : base()
		{
			BoxType = BoxType.CompactSampleSizes;
		}

		/// <summary>
		/// 8 covers the three reserved bytes, FieldSize and the 32-bit SampleCount; for 4-bit
		/// fields 5 samples take (5 + 1) / 2 = 3 bytes, otherwise 5 samples of 16 bits take 5 * 16
		/// / 8 = 10 bytes.
		/// </summary>
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ 8
					+ (FieldSize == 4 ? (SampleCount + 1) / 2 : (SampleCount * FieldSize / 8));
			}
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

			reader.Seek(3, System.IO.SeekOrigin.Current);

			FieldSize = reader.ReadByte();

			SampleCount = reader.ReadUInt32();

			// Guards against a Size smaller than the eight bytes just read, which would make the
			// remaining length negative.
			if (end < reader.Position)
				return false;
			// The table length is computed in ulong so a large SampleCount cannot overflow before
			// it is compared with what remains; any field size other than 16 or 8 is sized as
			// 4-bit.
			ulong available = (ulong)(end - reader.Position);
			ulong needed;
			switch (FieldSize)
			{
				case 16:
					needed = (ulong)SampleCount * 2;
					break;
				case 8:
					needed = SampleCount;
					break;
				default:
					needed = ((ulong)SampleCount + 1) / 2;
					break;
			}
			if (needed > available)
				return false;

			EntrySize = new ushort[SampleCount];

			switch (FieldSize)
			{
				case 8:
					for (int i = 0; i < SampleCount; i++)
						EntrySize [ i ] = (ushort)reader.ReadByte ();
					break;

				case 4:
					uint evenNumbers = SampleCount / 2;
					uint s;
					for (int i = 0; i < evenNumbers; i++)
                    {
						s = reader.ReadByte();
						EntrySize[2 * i]       = (ushort)(s >> 4); 			// First 4 bits
						EntrySize[2 * i + 1]   = (ushort)(s & 15);		 	// Last 4 bits
					}
					// An odd count leaves one entry in the high nibble of a final byte, whose low
					// nibble is ignored.
					if (SampleCount % 2 == 1)
                    {
						s = reader.ReadByte();
						EntrySize[(int)SampleCount - 1]     = (ushort)(s>>4);
					}
					break;

				case 16:
					for (int i = 0; i < SampleCount; i++)
						EntrySize [i] = reader.ReadUInt16();
					break;

				default:
					Log.DebugFormat("Incorrect Field Size in Compact Sample Sizes Box while reading");
					break;
			}

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(0, 3); // Reserved
			writer.Write(FieldSize);
			writer.Write(SampleCount);

			switch (FieldSize)
			{
				case 8:
					for (int i = 0; i < SampleCount; i++)
						writer.Write((byte)EntrySize [i]);
					break;

				case 4:
					uint evenNumbers = SampleCount / 2;
					for (int i = 0; i < evenNumbers; i++)
                    {
						writer.Write((byte)(EntrySize[2 * i] << 4 | EntrySize[2 * i + 1])); 			// First 4 bits
                    }
					if (SampleCount % 2 == 1)
                    {
						writer.Write ((byte)(EntrySize [(int)SampleCount - 1] << 4));
					}
					break;

				case 16:
					for (int i = 0; i < SampleCount; i++)
						writer.Write (EntrySize [i]);
					break;

				default:
					Log.DebugFormat("Incorrect Field Size in Compact Sample Sizes Box while writing");
					break;
			}
		}
	}
}
