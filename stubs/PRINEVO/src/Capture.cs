// Stand-in for the media SDK's PRINEVO.Capture: Media Foundation video (webcam, screen) and audio
// capture sources, their device descriptors and modes, the preview window and the WASAPI level
// meter. Enumerations list the devices this machine has through these APIs (none here); sources
// produce no media; the meter reports no level.
using System;
using System.Collections.Generic;
using PRINEVO.Common;
using PRINEVO.Media;

namespace PRINEVO.Capture
{
    public enum MediaFramework { DShow, Wdm, DirectSound }

    // Video/Webcam name a capture device, Screen/Desktop a screen.
    public enum VideoSourceKind { Video, Webcam = Video, Screen, Desktop = Screen }

    public class VideoCaptureMode
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double Framerate { get; set; }
        public Rect Region { get; set; }
    }

    public class AudioCaptureMode { }

    public class VideoCaptureDeviceDescriptor
    {
        public string Name { get; set; }
        public string DeviceId { get; set; }
        public MediaFramework Framework { get; set; }
        public int DefaultCaptureMode { get; set; }
        public List<VideoCaptureMode> CaptureModes { get; set; }
    }

    public class AudioCaptureDeviceDescriptor
    {
        public enum FlowDirection { Capture }

        public string Name { get; set; }
        public string DeviceId { get; set; }
        public MediaFramework Framework { get; set; }
        public FlowDirection Direction { get; set; }
        public int DefaultCaptureMode { get; set; }
        public List<AudioCaptureMode> CaptureModes { get; set; }
    }

    public class VideoSourceAdditionalParameters
    {
        public int ZOrder { get; set; }
        public Rect Location { get; set; }
    }

    public class AudioCaptureAdditionalParameters
    {
        public float Volume { get; set; }
    }

    // Preview rendered into the window of the given handle.
    public class MFPreviewControl
    {
        public MFPreviewControl(IntPtr windowHandle) { }
    }

    public class MFVideoCaptureSource : IMediaSource
    {
        int refCount;

        public static List<VideoCaptureDeviceDescriptor> EnumerateDevices() => new List<VideoCaptureDeviceDescriptor>();

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<NewStreamEventArgs> NewStream;
        public event EventHandler<NewSampleEventArgs> NewSample;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; private set; }
        public int StreamCount => 0;
        public bool IsDisposed { get; private set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Codec Codec { get; set; }
        public int Bitrate { get; set; }
        public int KeyframeInterval { get; set; }
        public H264.ProfilesAndLevels Profile { get; set; }
        public H264.ProfilesAndLevels Level { get; set; }
        public MFPreviewControl PreviewControl { get; set; }

        public void SetSource(VideoSourceKind kind, string deviceId, VideoSourceAdditionalParameters parameters = null) { }
        public void SetCaptureMode(VideoSourceKind kind, string deviceId, VideoCaptureMode mode) { }
        public MediaType GetMediaType(int streamIndex) => throw new ArgumentOutOfRangeException(nameof(streamIndex));
        public void Open() => State = MediaState.Opened;
        public void Start() => State = MediaState.Started;
        public void Stop() => State = MediaState.Stopped;
        public void AddRef() => refCount++;
        public void Release() { if (--refCount <= 0) { Stop(); IsDisposed = true; } }
    }

    public class MFAudioCaptureSource : IMediaSource
    {
        int refCount;

        public static List<AudioCaptureDeviceDescriptor> EnumerateDevices() => new List<AudioCaptureDeviceDescriptor>();

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<NewStreamEventArgs> NewStream;
        public event EventHandler<NewSampleEventArgs> NewSample;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; private set; }
        public int StreamCount => 0;
        public bool IsDisposed { get; private set; }
        public int Bitrate { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }

        public void SetCaptureMode(string deviceId, AudioCaptureMode mode) { }
        public void SetCaptureDevice(string deviceId, AudioCaptureAdditionalParameters parameters) { }
        public MediaType GetMediaType(int streamIndex) => throw new ArgumentOutOfRangeException(nameof(streamIndex));
        public void Open() => State = MediaState.Opened;
        public void Start() => State = MediaState.Started;
        public void Stop() => State = MediaState.Stopped;
        public void AddRef() => refCount++;
        public void Release() { if (--refCount <= 0) { Stop(); IsDisposed = true; } }
    }

    // WASAPI level meter of one audio endpoint.
    public class WasapiMonitor : IDisposable
    {
        public enum DeviceState { }

        public WasapiMonitor(string deviceId, bool capture) { }
        public event EventHandler<float> MeterUpdated;
        public event EventHandler<DeviceState> StateChanged;
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
