// Stand-in for the media SDK's PRINEVO.Media contracts: source/sink interfaces, the life-cycle
// state, event arguments, decoders, and the session that runs sources into sinks.
using System;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.Media
{
    // Names that the components use for one state share a value; the order serves their < / >= tests.
    public enum MediaState
    {
        Undefined = 0, Idle = 0,
        Opening = 1,
        Opened = 2, Open = 2, Connected = 2, SourceConnected = 2,
        Started = 3, Running = 3, Playing = 3,
        PendingClose = 4,
        Disconnecting = 5,
        Closed = 6, Closing = 6, Stopping = 6, Stopped = 6, Disconnected = 6, Terminated = 6, Failed = 6, Error = 6
    }

    public class ErrorEventArgs : EventArgs
    {
        public string ErrorDescription { get; set; }
        public bool IsCritical { get; set; }
    }

    public class NewStreamEventArgs : EventArgs
    {
        public MediaType MediaType { get; set; }
        public int StreamIndex { get; set; }
        public int StreamCount { get; set; }
    }

    public class NewSampleEventArgs : EventArgs
    {
        public PacketBuffer Sample { get; set; }
    }

    public class UriRotatedEventArgs : EventArgs { }

    public interface IMediaSink : IDisposable
    {
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<MediaState> StateChanged;
        Guid UniqueId { get; set; }
        string Uri { get; set; }
        MediaState State { get; }
        void Open();
        void Start(bool delayedStart = false);
        void Stop();
        void AddStream(int streamIndex, MediaType mediaType);
        void PushMedia(int streamIndex, PacketBuffer packet);
    }

    public interface IMediaSource
    {
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<NewStreamEventArgs> NewStream;
        event EventHandler<NewSampleEventArgs> NewSample;
        event EventHandler<MediaState> StateChanged;
        Guid UniqueId { get; set; }
        string Uri { get; set; }
        MediaState State { get; }
        int StreamCount { get; }
        MediaType GetMediaType(int streamIndex);
        void Open();
        void Start();
        void Stop();
    }

    public interface IInteractiveMediaSource : IMediaSource { }

    public interface IDecoder : IDisposable
    {
        bool IsUsable { get; }
        MediaType OutputMediaType { get; }
        void Write(PacketBuffer packet);
        object Read();
    }

    // No decoder is here: nothing can be transcoded, so streams pass through as they are.
    public static class DecoderFactory
    {
        public static IDecoder Create(MediaType input, MediaType output, object extra) => null;
    }

    // Runs its sources into its sinks: Start starts them all, Stop stops them all.
    public class MediaSession
    {
        readonly List<IMediaSource> sources = new List<IMediaSource>();
        readonly List<IMediaSink> sinks = new List<IMediaSink>();

        public event EventHandler<ErrorEventArgs> Error;

        public void AddSource(IMediaSource source) => sources.Add(source);
        public void AddSink(IMediaSink sink) => sinks.Add(sink);

        public void Start()
        {
            sinks.ForEach(s => s.Start());
            sources.ForEach(s => s.Start());
        }

        public void Stop()
        {
            sources.ForEach(s => s.Stop());
            sinks.ForEach(s => s.Stop());
        }
    }
}
