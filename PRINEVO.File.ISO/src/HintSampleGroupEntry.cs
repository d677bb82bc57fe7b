namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Hint sample group description
  /// </summary>
  public abstract class HintSampleGroupEntry : SampleGroupDescriptionEntry
  {
    /// <summary>
    /// Protected, so only derived hint entry types can be created.
    /// </summary>
    protected HintSampleGroupEntry()
    {
    }
  }
}
