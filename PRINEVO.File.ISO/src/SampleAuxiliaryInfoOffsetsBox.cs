using System;
using System.Linq;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	/// <summary>
	/// Represents a sample auxiliary information offsets or "saio" box ([§8.7.9](http://standards.iso.org/ittf/PubliclyAvailableStandards/c068960_ISO_IEC_14496-12_2015.zip) page 98).
	/// </summary>
	class SampleAuxiliaryInfoOffsetsBox : FullBox
	{
		/// <summary>
		/// Creates a new sample auxiliary information offsets box.
		/// </summary>
		public SampleAuxiliaryInfoOffsetsBox()
		{
			BoxType = BoxType.SampleAuxiliaryInfoOffsets;
		}

		/// <summary>
		/// Indicates the stream type of the auxiliary samples' version for which these auxiliary offsets apply (_unsigned int(32)_). Ignore if flags bit 0 is not set.
		/// </summary>
		public uint AuxInfoType { get; set; }

		/// <summary>
		/// Metadata corresponding to the given auxiliary sample stream type (_unsigned int(32)_). Ignore if flags bit 0 is not set.
		/// </summary>
		public uint AuxInfoTypeParameter { get; set; }

		/// <summary>
		/// Indicates the number of offsets in the table that follows (_unsigned int(32)_).
		/// </summary>
		public uint EntryCount { get; set; }

		/// <summary>
		/// Specifies the file offset to the group of the auxiliary information for this stream of samples (_unsigned int(32)_, or _unsigned int(64)_ depending on the _version_ of the box).
		/// If version = 0, this is a 32-bit integer; otherwise, this is a 64-bit integer.
		/// </summary>
		public ulong Offset { get; set; }

		// Offsets of the entries after the first one, kept so the table is re-encoded whole
		private ulong[] extraOffsets = new ulong[0];

		/// <summary>
		/// Gets an estimated size of the sample auxiliary information box.
		/// </summary>
		public override ulong EstimatedSize
		{
			get
			{
				// Flag bit 0 adds 8 bytes for type and parameter, then 4 for the count, then an
				// offset of 4 bytes at version 0 or 8 otherwise per entry. Flags 1 at version 1 with
				// one entry gives base + 20.
				return base.EstimatedSize + (ulong)(((Flags & 1u) != 0 ? (4 + 4) : 0) + 4) + (ulong)(Version == 0 ? 4 : 8) * (ulong)(1 + extraOffsets.Length);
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

			// Sample entry count
			EntryCount = reader.ReadUInt32();

			// Offset of the sample auxiliary information
			if (Version == 0)
				Offset = reader.ReadUInt32();
			else
				Offset = reader.ReadUInt64();
			extraOffsets = new ulong[EntryCount > 1 ? EntryCount - 1 : 0];
			for (int i = 0; i < extraOffsets.Length; i++)
				extraOffsets[i] = Version == 0 ? reader.ReadUInt32() : reader.ReadUInt64();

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

			// Flags and Version, not the property values, decide which fields are written, so they
			// must agree with the header.
			if ((Flags & 1u) != 0)
			{
				writer.Write(AuxInfoType);
				writer.Write(AuxInfoTypeParameter);
			}
			writer.Write(EntryCount);
			// Version 0 keeps only the low 32 bits of Offset, so offsets of 4 GiB or more need a
			// non-zero version.
			if (Version == 0)
				writer.Write((uint)Offset);
			else
				writer.Write(Offset);
			foreach (ulong extraOffset in extraOffsets)
			{
				if (Version == 0)
					writer.Write((uint)extraOffset);
				else
					writer.Write(extraOffset);
			}
		}
	}
}
