namespace PRINEVO.File.ISO
{
    /// <summary>
    /// Enumerated Mpeg-4 object type.
    /// </summary>
    internal enum Mp4ObjectType : byte
    {
        #region Enumeration Values

        /// <summary>
        /// ISO forbidden
        /// </summary>
        Forbidden = 0,

        /// <summary>
        /// ISO reserved for systems (v1)
        /// </summary>
        Systems01 = 1,

        /// <summary>
        /// ISO reserved for system (v2)
        /// </summary>
        Systems02 = 2,

        /// <summary>
        /// ISO interaction stream. Each value here is a fixed code from the MPEG-4 object type
        /// table, so renumbering a member breaks that mapping. No member is defined for 9 to 31, so
        /// a byte cast from that range is not a named value.
        /// </summary>
        InteractionStream = 3,

        /// <summary>
        /// ISO systems extended BIFS configuration
        /// </summary>
        SystemsExtendedBifsConfiguration = 4,

        /// <summary>
        /// ISO systems AFX stream
        /// </summary>
        SystemsAfx = 5,

        /// <summary>
        /// ISO font data stream
        /// </summary>
        FontDataStream = 6,

        /// <summary>
        /// ISO synthesized texture stream
        /// </summary>
        SynthesizedTextureStream = 7,

        /// <summary>
        /// ISO streaming text stream
        /// </summary>
        StreamingTextStream = 8,

        /// <summary>
        /// ISO/IEC 14496-2 Visual
        /// </summary>
        Visual = 32,

        /// <summary>
        /// ISO/IEC 14496-10 H.264
        /// </summary>
        VisualH264 = 33,

        /// <summary>
        /// ISO/IEC 14496-10 H.264 parameter set
        /// </summary>
        VisualH264ParameterSet = 34,

        /// <summary>
        /// ISO/IEC 13818-7 AAC (compressed audio)
        /// </summary>
        Audio = 64,

        /// <summary>
        /// ISO/IEC 13818-2 Visual simple profile
        /// </summary>
        Visual13818_2SimpleProfile = 96,

        /// <summary>
        /// ISO/IEC 13818-2 Visual main profile
        /// </summary>
        Visual13818_2MainProfile = 97,

        /// <summary>
        /// ISO/IEC 13818-2 Visual SNR profile
        /// </summary>
        Visual13818_2SnrProfile = 98,

        /// <summary>
        /// 13818-2 Visual spatial profile
        /// </summary>
        Visual13818_2SpacialProfile = 99,

        /// <summary>
        /// ISO/IEC 13818-2 Visual high profile
        /// </summary>
        Visual13818_2HighProfile = 100,

        /// <summary>
        /// ISO/IEC 13818-2 Visual 4:2:2 profile
        /// </summary>
        Visual13818_2_422Profile = 101,

        /// <summary>
        /// ISO/IEC 13818-7 Audio main profile
        /// </summary>
        Audio13818_7MainProfile = 102,

        /// <summary>
        /// ISO/IEC 13818-7 Audio low complexity profile
        /// </summary>
        Audio13818_7LowComplexityProfile = 103,

        /// <summary>
        /// ISO/IEC 13818-7 Audio scaleable sampling rate
        /// </summary>
        Audio13818_7ScaleableSamplingRateProfile = 104,

        /// <summary>
        /// ISO/IEC 13818-3 Audio
        /// </summary>
        Audio13818_3MainProfile = 105,

        /// <summary>
        /// ISO/IEC 11172-2 Visual
        /// </summary>
        Visual11172_2 = 106,

        /// <summary>
        /// ISO/IEC 11172-3 Audio
        /// </summary>
        Audio11172_3 = 107,

        /// <summary>
        /// ISO/IEC 10918-1 Visual
        /// </summary>
        Visual10918_1 = 108,

        /// <summary>
        /// No object type specified
        /// </summary>
        NoType = 255,
        #endregion
    }
}
