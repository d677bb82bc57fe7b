namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Visual sample group description
  /// </summary>
  public abstract class VisualSampleGroupEntry : SampleGroupDescriptionEntry
  {
    /// <summary>
    /// Protected, so only derived visual entry types can be created.
    /// </summary>
    protected VisualSampleGroupEntry()
    {
    }
  }
}
