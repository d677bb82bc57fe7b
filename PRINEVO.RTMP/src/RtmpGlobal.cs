using System.Security.Cryptography;
using PRINEVO.Common;
using PRINEVO.Platform;

namespace PRINEVO.RTMP
{
  /// <summary>
  /// Contains global settings and functions for RTMP streaming library.
  /// </summary>
  public static class RtmpGlobal
  {
    /// <summary>
    /// Initializes static members of the <see cref="RtmpGlobal"/> class.
    /// </summary>
    static RtmpGlobal()
    {
      // Only the first three elements of the returned version array are read, so it must hold at
      // least three.
      int[] version = Resolver.Current.GetAssemblyVersion(typeof(RtmpGlobal));
      // The name is set once in the static constructor. The client control loop writes it to the
      // log when it starts.
      LibraryName = string.Format("VASTreaming RTMP Library {0}.{1}.{2}", version[0], version[1], version[2]);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the publisher must use absolute times to send data.
    /// </summary>
    public static bool AcceptOnlyAbsoluteTimePublisher { get; set; } = false;

    /// <summary>
    /// RTMP protocol version used. Always 3.
    /// </summary>
    internal const byte RtmpVersion = 3;

    /// <summary>
    /// RTMP handshake size.
    /// </summary>
    internal const int RtmpHandshakeSize = 1536;

    /// <summary>
    /// Generatic random data size within RTMP handshake.
    /// </summary>
    internal const int RtmpHandshakeRandomBytesSize = RtmpHandshakeSize - sizeof(uint) - sizeof(uint);

    /// <summary>
    /// Media streaming window size.
    /// </summary>
    public static int RtmpDefaultAckWindowSize = 2500000;

    /// <summary>
    /// Maximum number of concurrent incoming connections.
    /// </summary>
    public static int RtmpMaxConnections = 20;

    /// <summary>
    /// Chunk size for packets sent by our side.
    /// </summary>
    public static int RtmpDefaultOurChunkSize = 1024;

    /// <summary>
    /// Default chunk size negotiated on session beginning.
    /// </summary>
    internal const int RtmpDefaultChunkSize = 128;

    /// <summary>
    /// Timeout of RTMP session inactivity in milliseconds.
    /// </summary>
    public static int RtmpSessionInactivityTimeoutMs = 30000;

    /// <summary>
    /// Interval between RTMP network ping requests in milliseconds.
    /// </summary>
    internal const int RtmpPingRequestIntervalMs = 10000;

    /// <summary>
    /// Defines which RTMP applications could be served. No default application if null (not set).
    /// </summary>
    public static string RtmpApplication = "live";

    /// <summary>
    /// TimeScale used in RTMP library is 1 / 1000. Time can be converted to RTMP time with TimeScale.ConvertTimeTo(RtmpTimescale) etc.
    /// </summary>
    public static readonly Rational RtmpTimescale = new Rational(1, 1000);

    /// <summary>
    /// Timestamp wrap around adjustment in milliseconds.
    /// </summary>
    internal const int RtmpTimestampWrapAround = 1 << 24;

    /// <summary>
    /// Default buffer size used for socket communication.
    /// </summary>
    public const int TransportBufferSize = 8192;

    /// <summary>
    /// If set to true adts format is forcibly set for each AAC stream.
    /// </summary>
    public static bool ForceAacAdts = false;

    /// <summary>
    /// If set to true the library performs check of RTMP object handshake.
    /// </summary>
    public static bool VerifyHandshake = true;

    /// <summary>
    /// Determines whether to use separate chunk stream ids for audio and video timestamps.
    /// </summary>
    internal static bool UseSeparateAudioVideoChunkStreams = false;

    /// <summary>
    /// RTMP library name string.
    /// </summary>
    internal static string LibraryName { get; private set; }
  }
}
