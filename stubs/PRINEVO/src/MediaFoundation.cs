// Stand-in for the media SDK's PRINEVO.MediaFoundation: the Media Foundation file writer (FileSink)
// and audio decoder. No encoding or decoding: FileSink creates its file on start and closes it on
// stop; the decoder is never usable.
using System;
using PRINEVO.Common;
using PRINEVO.Media;

namespace PRINEVO.MediaFoundation
{
    public class FileSink : IMediaSink
    {
        System.IO.FileStream file;

        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<MediaState> StateChanged;
        public Guid UniqueId { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public MediaState State { get; private set; }

        public void Open() => State = MediaState.Opened;
        public void Start(bool delayedStart = false) { file = System.IO.File.Create(Uri); State = MediaState.Started; }
        public void Stop() { file?.Dispose(); file = null; State = MediaState.Stopped; }
        public void AddStream(int streamIndex, MediaType mediaType) { }
        public void PushMedia(int streamIndex, PacketBuffer packet) { }
        public void Dispose() => Stop();
    }

    // Media Foundation audio decoder; never usable here.
    public class Decoder : IDisposable
    {
        public Decoder(MediaType input, object extra) { }
        public bool IsUsable => false;
        public MediaType OutputMediaType => null;
        public void Write(PacketBuffer packet) { }
        public PacketBuffer Read() => null;
        public void Dispose() { }
    }
}
