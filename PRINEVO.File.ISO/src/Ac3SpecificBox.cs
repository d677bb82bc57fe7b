using System;
using System.IO;

namespace PRINEVO.File.ISO
{
  /// <summary>
  /// AC3 specific box, as specified in the Dolby specification
  /// </summary>
  /// <remarks>
  /// All values for syntax elements are synchronized with the declaration in the ATSC specification DolbyDigital (AC3) (A/52)
  /// (http://www.atsc.org/cms/standards/A52-201212-17.pdf).
  /// 
  /// AC3 header structure (Table 4.1):
  ///   fscod - 2 bits, Sample rate code
  ///   bsid - 5 bits, Bit stream identification
  ///   bsmod - 3 bits, Bit stream mode
  ///   acmod - 3 bits, Audio coding mode
  ///   lfeon - 1 bit, Low frequency effects channel on
  ///   bit_rate_code - 5 bits, Bit rate code
  /// </remarks>
  class Ac3SpecificBox : Box
  {
    public Ac3SpecificBox()
    {
      BoxType = BoxType.Ac3Specific;
    }

    public Int32 Fscod {get; set; }
    public Int32 Bsid {get; set; }
    public Int32 Bsmod {get; set; }
    public Int32 Acmod {get; set; }
    public Int32 Lfeon {get; set; }
    public Int32 Bitrate {get; set; }

    public override UInt64 EstimatedSize
    {
      get
      {
        // The body is 24 bits (2+5+3+3+1+5 fields plus 5 reserved bits), which is 3 bytes.
        return base.EstimatedSize +
          3;
      }
    }

    /// <summary>
    /// Decode the structure from the input stream
    /// </summary>
    /// <param name="reader">Binary reader</param>
    /// <returns>True on success, false if more information is required to decode the structure</returns>
    public override bool Decode(Common.EndianBinaryReader reader)
    {
      //  decode Box header
      if (!headerFinished)
      {
        if (base.Decode(reader))
        {
          headerFinished = true;
        }
        else
        {
          return false;
        }
      }

      //  make sure the whole box is available
      if (reader.Position - headerSize + Size > reader.Length)
      {
        // Nothing is read until the whole box is present, so a false return leaves the body for a
        // later retry.
        return false;
      }

      //  decode everything else here
      Fscod = (Int32)reader.ReadBits(2);
      Bsid = (Int32)reader.ReadBits(5);
      Bsmod = (Int32)reader.ReadBits(3);
      Acmod = (Int32)reader.ReadBits(3);
      Lfeon = (Int32)reader.ReadBits(1);

      Int32 bitRateCodeIdx = (Int32)reader.ReadBits(5);
      // Only codes 0–18 have a table entry; codes 19–31 give a bitrate of 0. Code 8 gives 128
      // kbps, stored as 128000.
      if (bitRateCodeIdx < BitrateCode2BitrateKbps.Length)
      {
        Bitrate = BitrateCode2BitrateKbps[bitRateCodeIdx] * 1000;
      }
      else
      {
        Bitrate = 0;
      }

      // Skip the 5 reserved bits that close the 24-bit body.
      reader.SeekBits(5, SeekOrigin.Current);

      IsComplete = true;
      return true;
    }

    /// <summary>
    /// Encode the structure to the output stream
    /// </summary>
    /// <param name="writer">Binary writer</param>
    public override void Encode(Common.EndianBinaryWriter writer)
    {
      base.Encode(writer);

      //  encode everything here
      writer.WriteBits((Int64)Fscod, 2);
      writer.WriteBits((Int64)Bsid, 5);
      writer.WriteBits((Int64)Bsmod, 3);
      writer.WriteBits((Int64)Acmod, 3);
      writer.WriteBits((Int64)Lfeon, 1);
      Int32 bitrateKb = Bitrate / 1000;
      // Division truncates, so 128500 becomes 128. A rate not in the table, including 0, has
      // IndexOf return -1 and is written as code 0.
      Int32 bitRateCodeIdx = Math.Max(0, Array.IndexOf(BitrateCode2BitrateKbps, bitrateKb));
      writer.WriteBits((Int64)bitRateCodeIdx, 5);
      // The reserved bits are written as zero.
      writer.WriteBits(0, 5);
    }


    /// <summary>
    /// List of bitrates corresponding AC3 header codes
    /// </summary>
    private static readonly Int32[] BitrateCode2BitrateKbps = new Int32[]
    {
      32,40,48,56,64,80,
      96,112,128,160,192,224,
      256,320,384,448,512,576,
      640
    };
  }
}
