using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
  /// <summary>
  /// AC3 sample entry box, as specified in the Dolby specification
  /// </summary>
  /// <remarks>
  /// AC3 sample entry is based on AudioSampleEntry. It contains the following boxes: 1) AC3SpecificBox.
  /// </remarks>
  class Ac3SampleEntryBox : AudioSampleEntryBox
  {
    public Ac3SampleEntryBox()
    {
      BoxType = BoxType.Ac3SampleEntry;
    }

    public Ac3SpecificBox Ac3Specific { get; set; }


    /// <summary>
    /// Decode the structure from the input stream
    /// </summary>
    /// <param name="reader">Binary reader</param>
    /// <returns>True on success, false if more information is required to decode the structure</returns>
    public override bool Decode(EndianBinaryReader reader)
    {
      //  decode Box header
      if (!headerFinished)
      {
        // Once the header is decoded, a retried call after a false return resumes at the subboxes
        // without reading the header again.
        if (base.Decode(reader))
        {
          headerFinished = true;
        }
        else
        {
          return false;
        }
      }

      //  decode subboxes
      long endPosition = reader.Position - headerSize + Size;
      // The box ends Size bytes after its start, and the start lies headerSize bytes before the
      // current position.
      if (!ReadSubboxes(reader, endPosition))
      {
        return false;
      }

      //  find the AC3 box
      foreach (var box in Subboxes)
      {
        if (box is Ac3SpecificBox)
        {
          Ac3Specific = (box as Ac3SpecificBox);
          break;
        }
      }

      // A missing AC3 specific box is only logged; decoding still completes with Ac3Specific left
      // null.
      if (Ac3Specific == null)
      {
        Log.Error("AC3 specific box not found");
      }

      IsComplete = true;
      return true;
    }

    /// <summary>
    /// Encode the structure to the output stream
    /// </summary>
    /// <param name="writer">Binary writer</param>
    public override void Encode(EndianBinaryWriter writer)
    {
      base.Encode(writer);
      // The subboxes are written as decoded; assigning Ac3Specific alone does not change what is
      // encoded.
      WriteSubboxes(writer);
    }
  }
}
