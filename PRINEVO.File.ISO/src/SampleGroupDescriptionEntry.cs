using System;

namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Base of all sample group description entries; the static Decode is the entry point for reading
  /// them.
  /// </summary>
  public abstract class SampleGroupDescriptionEntry
  {
    public SampleGroupDescriptionEntry()
    {
    }

    public UInt32 GroupingType { get; set; }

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
      Common.Log.DebugFormat("No sample group description formats are defined, seeking to the end of entry...");

      //  EXCEPTION: no sample group description type is defined, skip it
      reader.Seek(endPosition, System.IO.SeekOrigin.Begin);
      return null;
    }

    /// <summary>
    /// Encode the structure to the output stream
    /// </summary>
    /// <param name="writer">Binary writer</param>
    public virtual void Encode(Common.EndianBinaryWriter writer)
    {
    }
  }
}
