using System.Linq;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	/// <summary>
	/// Represents a movie fragment random access offset or "mfro" box ([§8.8.11](http://standards.iso.org/ittf/PubliclyAvailableStandards/c068960_ISO_IEC_14496-12_2015.zip) page 155).
	/// </summary>
	class MovieFragmentRandomAccessOffsetBox : FullBox
	{
		/// <summary>
		/// Creates a new movie fragment random access offset box.
		/// </summary>
		public MovieFragmentRandomAccessOffsetBox()
		{
			BoxType = BoxType.MovieFragmentRandomAccessOffset;
		}

		/// <summary>
		/// Size of the enclosing ‘mfra’ box (_unsigned int(32)_).
		/// </summary>
		public int OffsetSize { get; set; }

		/// <summary>
		/// Gets an estimated size of the movie fragment random access offset box.
		/// </summary>
		public override ulong EstimatedSize
		{
			get
			{
				// Only the single 4-byte size field follows the full box header.
				return base.EstimatedSize + 4;
			}
		}

		/// <summary>
		/// Decodes a byte stream into the movie fragment random access offset box.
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

			OffsetSize = reader.ReadInt32();
			IsComplete = true;

			return true;
		}

		/// <summary>
		/// Encodes the movie fragment random access offset box into a byte stream.
		/// </summary>
		/// <param name="writer">Stream to write to.</param>
		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			// This is the only payload field, matching Decode and the 4 bytes counted in
			// EstimatedSize.
			writer.Write(OffsetSize);
		}
	}
}
