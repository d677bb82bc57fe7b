/*
 * Enumerates kinds of media client, with Unspecified as the zero default.
 */
namespace PRINEVO.Network
{
    public enum ClientType
    {
        Unspecified = 0,
        RtmpClient,
        WebRtcClient,
        RtmpPublisher,
        FileWriter,
        RtspPlayer,
    }
}
