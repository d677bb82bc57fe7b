namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Subtitle sample group description
  /// </summary>
  public abstract class SubtitleSampleGroupEntry : SampleGroupDescriptionEntry
  {
    /// <summary>
    /// Protected, so only derived subtitle entry types can be created.
    /// </summary>
    protected SubtitleSampleGroupEntry()
    {
    }
  }
}
