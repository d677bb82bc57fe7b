// Stand-in for the media SDK's PRINEVO.H264 encoder settings.
namespace PRINEVO.H264
{
    public enum ProfilesAndLevels { Undefined }
}
