using System;
using System.Linq;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	/// <summary>
	/// Represents a sample auxiliary information sizes or "saiz" box ([§8.7.8](http://standards.iso.org/ittf/PubliclyAvailableStandards/c068960_ISO_IEC_14496-12_2015.zip) page 96).
	/// </summary>
	class SampleAuxiliaryInfoSizesBox : FullBox
	{
		/// <summary>
		/// Creates a new sample auxiliary information sizes box.
		/// </summary>
		public SampleAuxiliaryInfoSizesBox()
		{
			BoxType = BoxType.SampleAuxiliaryInfoSizes;
		}

		/// <summary>
		/// Indicates the stream type of the auxiliary samples' version for which these auxiliary sizes apply (_unsigned int(32)_). Ignore if flags bit 0 is not set.
		/// </summary>
		public uint AuxInfoType { get; set; }

		/// <summary>
		/// Metadata corresponding to the given auxiliary sample stream type (_unsigned int(32)_). Ignore if flags bit 0 is not set.
		/// </summary>
		public uint AuxInfoTypeParameter { get; set; }

		/// <summary>
		/// Indicates the default sample info size (_unsigned int(8)_).
		/// </summary>
		public byte DefaultSampleInfoSize { get; set; }

		/// <summary>
		/// Indicates the number of sample count in the table that follows (_unsigned int(32)_).
		/// </summary>
		public uint SampleCount { get; set; }

		/// <summary>
		/// Indicates the byte size of the auxiliary information for each sample (_unsigned int(8)_).
		/// </summary>
		public byte[] SampleInfoSize { get; set; }

		/// <summary>
		/// Gets an estimated size of the sample auxiliary information box.
		/// </summary>
		public override ulong EstimatedSize
		{
			get
			{
				// Flag bit 0 adds 8 bytes, then 1 for the default size and 4 for the count, plus 1
				// per sample only when the default is 0. Flags 0 with default 0 gives base + 5 + count.
				return base.EstimatedSize + (ulong)((Flags & 1u) != 0 ? (4 + 4) : 0) + 1 + 4 + (ulong)(DefaultSampleInfoSize == 0 ? SampleCount : 0);
			}
		}

		/// <summary>
		/// Decodes a byte stream into the sample auxiliary information box.
		/// </summary>
		/// <param name="reader">Stream to read from.</param>
		/// <returns>True if the box has been decoded successfully.</returns>
		public override bool Decode(EndianBinaryReader reader)
		{
			// Read the header if it has not been read yet
			if (!headerFinished)
			{
				if (base.Decode(reader))
					headerFinished = true;
				else
					return false;
			}
			// Stop when the box would run past the end of the stream. The header stays marked as
			// read, so a later call resumes here.
			if (reader.Position - headerSize + Size > reader.Length)
				return false;

			// Sample auxiliary information type and parameter
			if ((Flags & 1u) != 0)
			{
				// Read only when flag bit 0 is set; otherwise both properties keep their earlier
				// values.
				AuxInfoType = reader.ReadUInt32();
				AuxInfoTypeParameter = reader.ReadUInt32();
			}

			// Default sample info size
			DefaultSampleInfoSize = reader.ReadByte();

			// Sample count
			SampleCount = reader.ReadUInt32();

			// Sample info sizes (followed in the stream if the default sample info size is 0)
			if (DefaultSampleInfoSize == 0)
				SampleInfoSize = reader.ReadBytes((int)SampleCount);

			// A non-zero default leaves SampleInfoSize at its earlier value, since no per-sample
			// size is read.
			IsComplete = true;
			return true;
		}

		/// <summary>
		/// Encodes the sample auxiliary information box into a byte stream.
		/// </summary>
		/// <param name="writer">Stream to write to.</param>
		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			if ((Flags & 1u) != 0)
			{
				writer.Write(AuxInfoType);
				writer.Write(AuxInfoTypeParameter);
			}
			// The default size precedes the count. A zero default is what makes the trailing
			// per-sample sizes appear, here and in Decode.
			writer.Write(DefaultSampleInfoSize);
			writer.Write(SampleCount);
			if (DefaultSampleInfoSize == 0)
				writer.Write(SampleInfoSize);
		}
	}
}
