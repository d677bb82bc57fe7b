using System;

namespace PRINEVO.File.ISO
{
  public abstract class SampleGroupDescriptionEntry
  {
    public SampleGroupDescriptionEntry()
    {
    }

    public UInt32 GroupingType { get; set; }

    /// <summary>
    /// Entry bytes kept as read, for a grouping type with no defined format
    /// </summary>
    public Byte[] Data { get; set; }

    /// <summary>
    /// Decode the sample group description entry
    /// </summary>
    /// <param name="groupingType">Sample grouping type</param>
    /// <param name="parameters">Parsing parameters</param>
    /// <param name="reader">Binary reader</param>
    /// <param name="endPosition">End position</param>
    /// <returns>SampleGroupDescriptionEntry object</returns>
    public static SampleGroupDescriptionEntry Decode(UInt32 groupingType, ParsingParameters parameters, Common.EndianBinaryReader reader, Int64 endPosition = Int64.MaxValue)
    {
      Common.Log.DebugFormat("No sample group description formats are defined, keeping the entry's bytes...");

      //  EXCEPTION: no sample group description type is defined, keep its bytes to write back
      return new UnknownEntry { GroupingType = groupingType, Data = reader.ReadBytes((int)(endPosition - reader.Position)) };
    }

    /// <summary>
    /// Encode the structure to the output stream
    /// </summary>
    /// <param name="writer">Binary writer</param>
    public virtual void Encode(Common.EndianBinaryWriter writer)
    {
      if (Data != null)
        writer.Write(Data);
    }

    private class UnknownEntry : SampleGroupDescriptionEntry
    {
    }
  }
}
