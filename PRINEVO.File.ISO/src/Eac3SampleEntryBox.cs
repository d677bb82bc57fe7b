/*
 * Handles an audio sample entry for E-AC-3 and the specific box nested in it. The sample entry
 * decodes its audio fields through the base class, then its child boxes, and keeps the first
 * Eac3SpecificBox it finds. The specific box is a bit-packed record: a 13-bit bitrate in thousands
 * and a 3-bit substream count stored minus one. These are followed by one record per independent
 * substream, 24 bits long, or 32 when it has dependent substreams.
 */
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
	class Eac3SampleEntryBox : AudioSampleEntryBox
	{
		#region Properties
		public Eac3SpecificBox Eac3Specific {
			get;
			set;
		}
		#endregion

		public Eac3SampleEntryBox() : base()
		{
			BoxType = BoxType.Eac3SampleEntry;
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

			if (!ReadSubboxes(reader, end))
				return false;

			foreach (Box b in Subboxes)
			{
				if (b is Eac3SpecificBox)
				{
					Eac3Specific = b as Eac3SpecificBox;
					break;
				}
			}
			// A missing specific box is only logged; Decode still reports success, with
			// Eac3Specific left null.
			if (Eac3Specific == null)
				Log.Error("EAC3 specific box not found");

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);
			WriteSubboxes(writer);
		}
	}

	#region EAC3 Specific Box
	class Eac3SpecificBox : Box
	{
		#region Properties
		public List<Substream> Substreams {
			get;
			set;
		} = new List<Substream>();

		public int Bitrate {
			get;
			set;
		}
		#endregion

		#region Box overrides
		public override ulong EstimatedSize {
			get {
				// The first 2 bytes hold the 13-bit bitrate and the 3-bit count; each substream
				// adds 23 bits of fields plus either a reserved bit (24 bits, 3 bytes) or a 9-bit
				// ChanLoc (32 bits, 4 bytes).
				ulong size = base.EstimatedSize
				       + 2; // bitrate + number of substreams

				foreach (Substream ss in Substreams)
				{
					size += (ulong)(ss.NumDepSub > 0 ? 4 : 3);
				}

				return size;
			}
		}
		#endregion

		public Eac3SpecificBox() : base()
		{
			BoxType = BoxType.Eac3Specific;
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

			Bitrate = (int)reader.ReadBits(13) * 1000;
			// The 3-bit field stores the count minus one, so 1 to 8 substreams are possible.
			int numIndepSubstreams = (int)reader.ReadBits(3) + 1;

			for (int i = 0; i < numIndepSubstreams; i++)
			{
				Substream substream = new Substream();
				substream.Fscod = (int)reader.ReadBits(2);
				substream.Bsid = (int)reader.ReadBits(5);
				reader.SeekBits(1, System.IO.SeekOrigin.Current); // reserved
				substream.Asvc = (int)reader.ReadBits(1);
				substream.Bsmod = (int)reader.ReadBits(3);
				substream.Acmod = (int)reader.ReadBits(3);
				substream.Lfeon = (int)reader.ReadBits(1);
				reader.SeekBits(3, (System.IO.SeekOrigin.Current)); // reserved
				substream.NumDepSub = (int)reader.ReadBits(4);
				if (substream.NumDepSub > 0)
				{
					substream.ChanLoc = (int)reader.ReadBits(9);
				}
				else
				{
					reader.SeekBits(1, (System.IO.SeekOrigin.Current)); // reserved
				}
				Substreams.Add(substream);
			}

			// Seeks to the box end so that any bytes beyond the substream records are skipped and
			// the next box starts at the right offset.
			reader.Seek(end, System.IO.SeekOrigin.Begin);

			IsComplete = true;
			return true;
		}

		public override void Encode(EndianBinaryWriter writer)
		{
			base.Encode(writer);

			// Bitrate is stored in units of 1000 with integer division, so 640500 is written as
			// 640 and decodes back as 640000.
			writer.WriteBits(Bitrate/1000, 13);
			writer.WriteBits(Substreams.Count - 1, 3);

			foreach (Substream ss in Substreams)
			{
				writer.WriteBits(ss.Fscod, 2);
				writer.WriteBits(ss.Bsid, 5);
				writer.WriteBits(0, 1);
				writer.WriteBits(ss.Asvc, 1);
				writer.WriteBits(ss.Bsmod, 3);
				writer.WriteBits(ss.Acmod, 3);
				writer.WriteBits(ss.Lfeon, 1);
				writer.WriteBits(0, 3);
				writer.WriteBits(ss.NumDepSub, 4);
				if (ss.NumDepSub > 0)
				{
					writer.WriteBits(ss.ChanLoc, 9);
				} else {
					writer.WriteBits(0, 1);
				}
			}
		}

		public class Substream
		{
			public int Fscod { get; set; }
			public int Bsid { get; set; }
			public int Asvc { get; set; }
			public int Bsmod { get; set; }
			public int Acmod { get; set; }
			public int Lfeon { get; set; }
			public int NumDepSub { get; set; }
			public int ChanLoc { get; set; }
		}
	}
	#endregion
}
