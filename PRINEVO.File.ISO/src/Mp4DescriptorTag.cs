namespace PRINEVO.File.ISO
{
    /// <summary>
    /// Tags are single bytes. A C# enum accepts any byte when cast, so a parsed tag may match no
    /// named member and must be checked.
    /// </summary>
    internal enum Mp4DescriptorTag : byte
    {
        /// <summary>
        /// 0x00 and 0xFF are forbidden, so a byte equal to either is never a valid descriptor tag.
        /// </summary>
        Forbidden00 = 0x00,   // 0x00 Forbidden
        Object = 0x01,   // 0x01 ObjectDescrTag
        InitialObject = 0x02,   // 0x02 InitialObjectDescrTag
        ElementaryStream = 0x03,   // 0x03 ES_DescrTag
        DecoderConfig = 0x04,   // 0x04 DecoderConfigDescrTag
        DecSpecificInfo = 0x05,   // 0x05 DecSpecificInfoTag
        SlConfig = 0x06,   // 0x06 SLConfigDescrTag
        ContentIdent = 0x07,   // 0x07 ContentIdentDescrTag
        SupplContentIdent = 0x08,   // 0x08 SupplContentIdentDescrTag
        IpiDescrPointer = 0x09,   // 0x09 IPI_DescrPointerTag
        IpmpDescrPointer = 0x0A,   // 0x0A IPMP_DescrPointerTag
        Ipmp = 0x0B,   // 0x0B IPMP_DescrTag
        Qos = 0x0C,   // 0x0C QoS_DescrTag
        Registration = 0x0D,   // 0x0D RegistrationDescrTag
        EsIdInc = 0x0E,   // 0x0E ES_ID_IncTag
        EsIdRef = 0x0F,   // 0x0F ES_ID_RefTag
        Mp4Iod = 0x10,   // 0x10 MP4_IOD_Tag
        Mp4Od = 0x11,   // 0x11 MP4_OD_Tag
        IplDescrPointerRef = 0x12,   // 0x12 IPL_DescrPointerRefTag
        ExtensionProfileLevel = 0x13,   // 0x13 ExtensionProfileLevelDescrTag
        ProfileLevelIndicationIndex = 0x14, // 0x14 profileLevelIndicationIndexDescrTag
                                            //0x15-0x3F ISO Reserved
        ContentClassification = 0x40,   // 0x40 ContentClassificationDescrTag
        KeyWord = 0x41,   // 0x41 KeyWordDescrTag
        Rating = 0x42,   // 0x42 RatingDescrTag
        Language = 0x43,   // 0x43 LanguageDescrTag
        ShortTextual = 0x44,   // 0x44 ShortTextualDescrTag
        ExpandedTextual = 0x45,   // 0x45 ExpandedTextualDescrTag
        ContentCreatorName = 0x46,   // 0x46 ContentCreatorNameDescrTag
        ContentCreationDate = 0x47,   // 0x47 ContentCreationDateDescrTag
        OciCreatorName = 0x48,   // 0x48 OCI_CreatorNameDescrTag
        OciCreatorDate = 0x49,   // 0x49 OCI_CreationDateDescrTag
        SmpteCameraPosition = 0x4A,   // 0x4A SMPTE_CameraPositionDescrTag
        Segment = 0x4B,   // 0x4B SegmentDescrTag
        MediaTime = 0x4C,   // 0x4C MediaTimeDescrTag
                            // 0x4D - 0x5F (ISO reserved)
        IpmpToolsList = 0x60,   // 0x60 IPMP_ToolListDescrTag
        IpmpTool = 0x61,   // 0x61 IPMP_ToolTag
        M4MuxTiming = 0x62,   // 0x62 M4MuxTimingDescrTag
        M4MuxCodeTable = 0x63,   // 0x63 M4MuxCodeTableDescrTag
        ExtSLConfig = 0x64,   // 0x64 ExtSLConfigDescrTag
        M4MuxBufferSize = 0x65,   // 0x65 M4MuxBufferSizeDescrTag
        M4MuxIdent = 0x66,   // 0x66 M4MuxIdentDescrTag
        DependencyPointer = 0x67,   // 0x67 DependencyPointerTag
        DependencyMarker = 0x68,   // 0x68 DependencyMarkerTag
        M4MuxChannel = 0x69,   // 0x69 M4MuxChannelDescrTag
                               // 0x6A - 0xBF ISO reserved
        ForbiddenFF = 0xFF    // 0xFF Forbidden
    }
}
