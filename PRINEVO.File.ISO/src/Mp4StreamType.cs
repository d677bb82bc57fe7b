namespace PRINEVO.File.ISO
{
    /// <summary>
    /// Enumerated Mpeg-4 stream type.
    /// </summary>
    internal enum Mp4StreamType : byte
    {
        #region Enumeration Values

        /// <summary>
        /// ISO reserved
        /// </summary>
        Forbidden = 0,

        /// <summary>
        /// ISO object descriptor stream
        /// </summary>
        ObjectDescriptor = 1,

        /// <summary>
        /// ISO clock reference stream
        /// </summary>
        ClockReference = 2,

        /// <summary>
        /// ISO Scene description stream
        /// </summary>
        SceneDescription = 3,

        /// <summary>
        /// ISO visual stream
        /// </summary>
        Visual = 4,

        /// <summary>
        /// ISO audio stream
        /// </summary>
        Audio = 5,

        /// <summary>
        /// ISO MPEG-7 stream
        /// </summary>
        Mpeg7 = 6,

        /// <summary>
        /// ISO intellectal property managment and protection stream
        /// </summary>
        Ipmp = 7,

        /// <summary>
        /// ISO object content information stream
        /// </summary>
        ObjectContentInfo = 8,

        /// <summary>
        /// ISO MPEG-J stream
        /// </summary>
        MpegJ = 9,

        /// <summary>
        /// ISO interaction stream
        /// </summary>
        Interaction = 10,

        /// <summary>
        /// ISO intellectual property managment and protection tool stream
        /// </summary>
        IpmpTool = 11
        #endregion
    }
}
