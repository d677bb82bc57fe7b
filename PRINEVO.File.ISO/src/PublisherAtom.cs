using System;
using System.Linq;
using System.Text;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	/// <summary>
	/// Represents a publisher atom or "©pub" box ([§8.11.6.1](https://developer.apple.com/library/mac/documentation/QuickTime/QTFF/Metadata/Metadata.html#//apple_ref/doc/uid/TP40000939-CH1-SW17)).
	/// </summary>
	class PublisherAtom : ContainerBox
	{
		#region Private fields

		/// <summary>
		/// Set SimpleMode before StringValue: a value assigned while in simple mode creates no
		/// "data" subbox.
		/// </summary>
		private DataAtom data;
		private string stringValue = String.Empty;
		#endregion

		/// <summary>
		/// Creates a new publisher atom.
		/// </summary>
		public PublisherAtom()
		{
			BoxType = BoxType.PublisherAtom;
		}

		/// <summary>
		/// Simple mode directly stores a string of bytes encoded in UTF-8 rather than storing the string in a "data" box.
		/// QTFF only defines the simple mode. The "data" box mode is used by iTunes.
		/// </summary>
		public bool SimpleMode { get; set; }

		/// <summary>
		/// Language code (Apple-defined).
		/// </summary>
		public short LanguageCode { get; set; }

		/// <summary>
		/// String value of the publisher atom.
		/// </summary>
		public string StringValue
		{
			get { return stringValue; }
			set
			{
				stringValue = value;
				if (!SimpleMode)
				{
					if (data == null)
					{
						// Created once and then reused, so repeated sets never add a second data
						// box. Flags 1 marks UTF-8 text.
						data = new DataAtom { Parameters = Parameters, Flags = 1 };
						Subboxes.Add(data);
					}
					data.Data = Encoding.UTF8.GetBytes(stringValue);
				}
			}
		}

		/// <summary>
		/// Gets an estimated size of the container box.
		/// </summary>
		public override ulong EstimatedSize
		{
			get
			{
				if (!SimpleMode)
					return base.EstimatedSize;
				// The simple form adds a 2-byte length and a 2-byte language code. Text counts
				// UTF-8 bytes, so "Ñu" (3 bytes) gives base + 7.
				return base.EstimatedSize + 2 + 2 + (ulong)Encoding.UTF8.GetByteCount(stringValue);
			}
		}

		/// <summary>
		/// Decodes a byte stream into the container box.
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
			// This is the first byte after the box. For example, a box at 100 with an 8-byte
			// header and Size 30 gives 108 - 8 + 30 = 130.
			long nextPosition = reader.Position - headerSize + Size;

			// Check if it is an Apple metadata
			if (Parameters.CurrentHandler != null && Parameters.CurrentHandler.HandlerType == HandlerType.Metadata && Parameters.CurrentHandler.HandlerVendor == HandlerVendor.Apple)
			{
				SimpleMode = false;

				// Read the container box
				if (ReadSubboxes(reader, nextPosition))
				{
					// Read the string stored in nested "data" standard box
					foreach (Box subbox in Subboxes)
						if (subbox is DataAtom)
						{
							// Only the first data subbox supplies the text. Without one, the
							// string keeps its earlier value.
							data = subbox as DataAtom;
							stringValue = Encoding.UTF8.GetString(data.Data);
							break;
						}
				}
				else return false;
			}
			else
			{
				// This is a simple publisher atom, read the string value directly from the stream
				SimpleMode = true;
				// Fields run length, language code, then text, the same order Encode writes.
				int dataSize = reader.ReadInt16();
				LanguageCode = reader.ReadInt16();
				stringValue = Encoding.UTF8.GetString(reader.ReadBytes(dataSize));
			}

			// Seek to the first position after the box
			reader.Seek(nextPosition, System.IO.SeekOrigin.Begin);

			// Set status to complete
			IsComplete = true;
			return true;
		}

		/// <summary>
		/// Encodes the container into a byte stream.
		/// </summary>
		/// <param name="writer">Stream to write to.</param>
		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			if (SimpleMode)
			{
				byte[] value = Encoding.UTF8.GetBytes(stringValue);
				writer.Write((short)value.Length);
				writer.Write(LanguageCode);
				writer.Write(value);
			}
			else
			{
				WriteSubboxes(writer);
			}
		}
	}
}
