namespace PRINEVO.DASH
{
    /// <summary>
    /// Descriptive program metadata. Each field stays null when not given.
    /// </summary>
    internal class DashProgramInformation
    {
        public string Language { get; set; }
        public string MoreInformationUrl { get; set; }
        public string Title { get; set; }
        public string Source { get; set; }
        public string Copyright { get; set; }

        public DashProgramInformation() { }
    }
}
