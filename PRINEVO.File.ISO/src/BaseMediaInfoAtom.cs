/*
 * Fixed-layout full box of five 16-bit fields followed by two reserved bytes; Decode reads them in
 * order after the header, and Encode writes them in the same order, ending with a zero reserved
 * short.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class BaseMediaInfoAtom : FullBox
	{
		#region Properties
		public short GraphicsMode {
			get;
			set;
		}

		public short OpcolorR {
			get;
			set;
		}

		public short OpcolorG {
			get;
			set;
		}

		public short OpcolorB {
			get;
			set;
		}

		public short Balance {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		/// <summary>
		/// Six shorts are counted as 12 bytes: the five fields plus the reserved short.
		/// </summary>
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)(3 * sizeof(short))
					+ (ulong)(3 * sizeof(short));
			}
		}
		#endregion

		public BaseMediaInfoAtom() : base()
		{
			BoxType = BoxType.BaseMediaInfo;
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
			// Rejects a box whose declared end lies past the stream length before the 12 body
			// bytes are read.
			if (reader.Position - headerSize + Size > reader.Length)
				return false;

			GraphicsMode = reader.ReadInt16();
			OpcolorR = reader.ReadInt16();
			OpcolorG = reader.ReadInt16();
			OpcolorB = reader.ReadInt16();
			Balance = reader.ReadInt16();
			reader.Seek(2, System.IO.SeekOrigin.Current); // reserved

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(GraphicsMode);
			writer.Write(OpcolorR);
			writer.Write(OpcolorG);
			writer.Write(OpcolorB);
			writer.Write(Balance);
			writer.Write((short)0); // reserved
		}
	}
}
