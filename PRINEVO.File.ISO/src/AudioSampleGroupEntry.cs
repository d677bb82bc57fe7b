namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Audio sample group description
  /// </summary>
  public abstract class AudioSampleGroupEntry : SampleGroupDescriptionEntry
  {
    /// <summary>
    /// Protected, so only derived audio entry types can be created.
    /// </summary>
    protected AudioSampleGroupEntry()
    {
    }
  }
}
