/*
 * Defines a timecode sample entry and a timecode media information full box. The sample entry adds
 * an 18-byte block after the base sample entry fields and then reads child boxes to the box end.
 * That block holds 4 reserved bytes, flags, timescale, frame duration, frame count and 1 reserved
 * byte. The media information box holds text font, face and size, a reserved short, two 48-bit
 * colors and a font name prefixed with a one-byte length.
 */
using System;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	internal class TimecodeSampleDescriptionAtom : SampleEntryBox
	{
		#region Flags
		/// <summary>
		/// Indicates that this is a "Drop Frame" time code
		/// </summary>
		public const int FlagDropFrame = 1;
		/// <summary>
		/// Indicates that the timecode wraps after 24 hours
		/// </summary>
		public const int Flag24HourMax = 2;
		/// <summary>
		/// Indicates that negative timecode values are allowed
		/// </summary>
		public const int FlagNegativeTimesOK = 4;
		/// <summary>
		/// Indicates that timecode data is an actual counter (frames since start of recording)
		/// </summary>
		public const int FlagCounter = 8;
		#endregion

		#region Properties
		public int Flags {
			get;
			set;
		}

		public int Timescale {
			get;
			set;
		}

		public int FrameDuration {
			get;
			set;
		}

		public byte NumberOfFrames {
			get;
			set;
		}
		#endregion

		#region Box Overrides
		/// <summary>
		/// 18 = 4 reserved bytes + three 4-byte ints + 1 byte of frame count + 1 reserved byte.
		/// </summary>
		public override ulong EstimatedSize {
			get {
				return base.EstimatedSize
					+ (ulong)18;
			}
		}
		#endregion

		public TimecodeSampleDescriptionAtom() : base()
		{
			BoxType = BoxType.TimecodeSampleDescription;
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

			// The 18 bytes are checked against the stream length, not against the box end.
			if (reader.Length - reader.Position < 18)
				return false;

			reader.Seek(4, System.IO.SeekOrigin.Current); // reserved

			Flags = reader.ReadInt32();
			Timescale = reader.ReadInt32();
			FrameDuration = reader.ReadInt32();
			NumberOfFrames = reader.ReadByte();
			reader.Seek(1, System.IO.SeekOrigin.Current); // reserved

			// Growing headerSize by the 18 bytes just read keeps Position - headerSize at the box
			// start, so end below still lands on the box end.
			headerSize += 18;

			long end = reader.Position - headerSize + Size;
			if (!ReadSubboxes(reader, end))
				return false;

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Fill(0, 4);
			writer.Write(Flags);
			writer.Write(Timescale);
			writer.Write(FrameDuration);
			writer.Write(NumberOfFrames);
			writer.Fill(0, 1);

			WriteSubboxes(writer);
		}
	}

	internal class TimecodeMediaInformationAtom : FullBox
	{
		#region Properties
		public short TextFont {
			get;
			set;
		}

		public short TextFace {
			get;
			set;
		}

		public short TextSize {
			get;
			set;
		} = 12;

		public long TextColor {
			get;
			set;
		}

		public long BackgroundColor {
			get;
			set;
		} = 0xFFFFFFFFFFFF;

		public string FontName {
			get;
			set;
		} = "System";

		public short ExtraData {
			get;
			set;
		} = 4098;
		#endregion

		#region Box Overrides
		public override ulong EstimatedSize {
			get {
				// The 20 bytes are the three shorts, the reserved short and two 6-byte colors;
				// FontName.Length counts characters, which equals the byte count for ASCII text.
				ulong size = base.EstimatedSize
					+ (ulong)20
					+ 1			// string length
					+ (ulong)FontName.Length;

				// ExtraData is counted, and written by Encode, only when the box flags equal 1.
				if (Flags == 1)
					size += 2;

				return size;
			}
		}
		#endregion

		public TimecodeMediaInformationAtom() : base()
		{
			BoxType = BoxType.TimecodeMediaInformation;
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

			TextFont = reader.ReadInt16();
			TextFace = reader.ReadInt16();
			TextSize = reader.ReadInt16();
			reader.Seek(2, System.IO.SeekOrigin.Current); // reserved
			TextColor = reader.ReadInt64(6);
			BackgroundColor = reader.ReadInt64(6);

			// The name length is a single byte, so at most 255 bytes are read.
			int length = reader.ReadByte();
			byte[] font = reader.ReadBytes(length);
			FontName = Encoding.ASCII.GetString(font);

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			writer.Write(TextFont);
			writer.Write(TextFace);
			writer.Write(TextSize);
			writer.Write((short)0); // reserved
			writer.Write(TextColor, 6);
			writer.Write(BackgroundColor, 6);

			// A null or empty name is written as a lone zero length byte.
			if (String.IsNullOrEmpty(FontName))
				writer.Write((byte)0);
			else
			{
				byte[] font = Encoding.ASCII.GetBytes(FontName);
				writer.Write((byte)font.Length);
				writer.Write(font);
			}
			if(Flags == 1)
				writer.Write(ExtraData);
		}
	}
}
