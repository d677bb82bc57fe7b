namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Text sample group description
  /// </summary>
  public abstract class TextSampleGroupEntry : SampleGroupDescriptionEntry
  {
    /// <summary>
    /// Protected, so only derived text entry types can be created.
    /// </summary>
    protected TextSampleGroupEntry()
    {
    }
  }
}
