/*
 * Writes media packets into ISO-format output through an IsoFormatParser, either to files named by
 * Uri or NextUri or to a caller-supplied Stream. The calls go in order: set properties while Idle,
 * then Open creates the writer, AddStream registers streams, Start assigns output indices and
 * picks an anchor stream, PushMedia encodes packets, and Stop flushes and closes. A single
 * semaphore of count one guards all shared fields. AddStream and PushMedia poll that semaphore
 * instead of blocking, and give up once Stop has set stopping. With NextUri and RotationPeriod
 * set, output moves to a new file at the first anchor key frame after the period has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Media sink for ISO file
  /// </summary>
  public class IsoSink : Media.IMediaSink
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public IsoSink()
    {
      // The license is checked before any field is set, so a failed check throws and leaves no
      // usable instance.
      if (!Common.License.Check("FileISO", new Common.License.Functions[] { Common.License.Functions.FileIso }))
      {
        throw new UnauthorizedAccessException("Invalid license");
      }

      UniqueId = Guid.NewGuid();
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="parsingParameters">Parsing parameters</param>
    public IsoSink(ParsingParameters parsingParameters)
    {
      if (!Common.License.Check("FileISO", new Common.License.Functions[] { Common.License.Functions.FileIso }))
      {
        throw new UnauthorizedAccessException("Invalid license");
      }

      UniqueId = Guid.NewGuid();

      // parsingParameters may stay null. Open passes it to the writer as it is, and Start and
      // PushMedia test it for null before reading UseSegments.
      this.parsingParameters = parsingParameters;
    }


    ~IsoSink()
    {
      // Dispose calls Stop first, and Stop returns at once when the state is already Closing or
      // later, so finalizing an already stopped sink only disposes the writer.
      Dispose();
    }

    /// <summary>
    /// Dispose all resources, streams and buffers allocated by the media sink
    /// </summary>
    public void Dispose()
    {
      // Stop is called before taking the semaphore because Stop takes it itself, and a Semaphore
      // is not reentrant, so calling Stop while holding it would block.
      Stop();

      sem.WaitOne();
      try
      {
        if(writer != null)
        {
          writer.Dispose();
          writer = null;
        }

        // Once disposed is set, PushMedia returns without encoding.
        disposed = true;
      }
      catch
      {
      }
      finally
      {
        sem.Release();
      }
    }

    /// <summary>
    /// Error event
    /// </summary>
    public event EventHandler<Media.ErrorEventArgs> Error;

    /// <summary>
    /// State changed event
    /// </summary>
    public event EventHandler<Media.MediaState> StateChanged;


    /// <summary>
    /// Unique ID of IMediaSink
    /// </summary>
    public Guid UniqueId { get; set; }

    /// <summary>
    /// URI of the target file to be created
    /// </summary>
    public string Uri
    {
      get
      {
        sem.WaitOne();
        string Res = uri;
        sem.Release();

        return Res;
      }

      set
      {
        sem.WaitOne();
        try
        {
          // Setters work only while Idle. After Stop the state is Closing and is never set back to
          // Idle here, so later sets throw.
          if (state != Media.MediaState.Idle)
          {
            throw new Exception("Value can't be changed after the writing started");
          }

          uri = value;
        }
        finally
        {
          sem.Release();
        }
      }
    }

    /// <summary>
    /// Function returning URI of next file
    /// </summary>
    public Func<string> NextUri
    {
      get
      {
        sem.WaitOne();
        Func<string> Res = nextUri;
        sem.Release();

        return Res;
      }

      set
      {
        sem.WaitOne();
        try
        {
          if (state != Media.MediaState.Idle)
          {
            throw new Exception("Value can't be changed after the streaming started");
          }

          nextUri = value;
        }
        finally
        {
          sem.Release();
        }
      }
    }

    /// <summary>
    /// Stream to write media to, if set, then the file URI is ignored
    /// </summary>
    public System.IO.Stream Stream
    {
      get
      {
        sem.WaitOne();
        System.IO.Stream Res = outputStream;
        sem.Release();

        return Res;
      }

      set
      {
        sem.WaitOne();
        try
        {
          if (state != Media.MediaState.Idle)
          {
            throw new Exception("Value can't be changed after the writing started");
          }
          // When a stream is set, Open writes to it and ignores Uri and NextUri. Stop disposes it
          // and clears this field.
          outputStream = value;
        }
        finally
        {
          sem.Release();
        }
      }
    }

    /// <summary>
    /// The current state of media sink
    /// </summary>
    public Media.MediaState State
    {
      get
      {
        sem.WaitOne();
        Media.MediaState Res = state;
        sem.Release();

        return Res;
      }
    }

    /// <summary>
    /// Checks whether the sink is a network one or not
    /// </summary>
    public bool IsNetworkSink { get { return false; } }

    /// <summary>
    /// Rotation period, i.e. number of seconds, after which the new filename is used, if NextUri property is set
    /// </summary>
    public int RotationPeriod
    {
      get
      {
        sem.WaitOne();
        int Res = rotationPeriod;
        sem.Release();

        return Res;
      }

      set
      {
        sem.WaitOne();
        try
        {
          if (state != Media.MediaState.Idle)
          {
            throw new Exception("Value can't be changed after the streaming started");
          }

          // Counted in seconds. Zero or a negative value turns rotation off in PushMedia.
          rotationPeriod = value;
        }
        finally
        {
          sem.Release();
        }
      }
    }
    

    /// <summary>
    /// Open the media sink and get it ready for configuration
    /// </summary>
    public void Open()
    {
      sem.WaitOne();

      try
      {
        // Only an Idle sink can be opened, so a stopped sink cannot be opened again.
        if (state != Media.MediaState.Idle)
        {
          throw new Exception("Already opening");
        }

        activeUri = null;

        // Uri takes precedence over NextUri. For example, with Uri empty and NextUri returning
        // "a.mp4", activeUri becomes "a.mp4", and NextUri is called exactly once here.
        if (outputStream == null)
        {
          if (!String.IsNullOrWhiteSpace(uri))
          {
            activeUri = uri;
          }
          else if(nextUri != null)
          {
            activeUri = nextUri();
          }

          if (String.IsNullOrWhiteSpace(activeUri))
          {
            throw new ArgumentException("URI is not set");
          }

          Common.Log.DebugFormat("Opening file {0}...", activeUri);
        }
        else
        {
          Common.Log.DebugFormat("Opening output stream");
        }

        // Clearing stopping lets AddStream and PushMedia wait for the semaphore again.
        stopping = false;
        
        // Keys are the caller's stream indices and values are StreamDescriptor objects; a fresh
        // table is made on each Open.
        streams = new Hashtable();

        writer = new IsoFormatParser(false);
        writer.Parameters = parsingParameters;

        if (outputStream == null)
        {
          writer.SetOutputStream(activeUri);
        }
        else
        {
          writer.SetOutputStream(outputStream);
        }

        state = Media.MediaState.Opened;
        invokeStateEvent();
      }
      finally
      {
        sem.Release();
      }
    }

    /// <summary>
    /// Start writing to the file
    /// </summary>
    /// <param name="delayedStart">If the flag is set, then the the nextUri function is not called upon stream start</param>
    public void Start(bool delayedStart = false)
    {
      Common.Log.DebugFormat("Starting writing...");

      sem.WaitOne();

      try
      {
        // Start needs both a writer and the Opened state, so a second Start call throws because
        // the state is already Running.
        if (writer == null)
        {
          throw new Exception("File not ready");
        }

        if (state != Media.MediaState.Opened)
        {
          throw new Exception("File not ready");
        }

        if (streams == null || streams.Count == 0)
        {
          throw new ArgumentException("No media streams specified");
        }

        // PushMedia consumes this flag on the first packet it accepts, and Stop reads it to delete
        // a file that never received a packet.
        this.delayedStart = delayedStart;

        // fill the MediaType structure
        List<Common.MediaType> mediaTypes = new List<Common.MediaType>();
        // Output indices follow ascending input index rather than Hashtable order. For example,
        // streams added as 5, 2 and 9 get output indices 0 for 2, 1 for 5 and 2 for 9.
        Int32[] keys = new Int32[streams.Count];
        streams.Keys.CopyTo(keys, 0);
        List<Int32> keyList = new List<Int32>(keys);
        keyList.Sort();

        foreach (Int32 key in keyList)
        {
          Common.MediaType mediaType = ((StreamDescriptor)streams[key]).MediaType;
          ((StreamDescriptor)streams[key]).OutputIndex = mediaTypes.Count;
          mediaTypes.Add(mediaType);
        }
        writer.StreamDescriptor = mediaTypes;

        // set the anchor stream. Typically it is the video stream,
        // unless it is not present, then it is an audio one
        Int32 videoStreamIdx = -1;
        Int32 audioStreamIdx = -1;

        // The loop stops at the first video stream it finds and otherwise keeps the first audio
        // stream seen. Values come in Hashtable enumeration order, not sorted order. If there is
        // no video or audio stream, the anchor index stays -1.
        foreach (StreamDescriptor stream in streams.Values)
        {
          if (stream.MediaType.ContentType == Common.ContentType.Video)
          {
            videoStreamIdx = stream.InputIndex;
            break;
          }
          else if (stream.MediaType.ContentType == Common.ContentType.Audio)
          {
            if (audioStreamIdx < 0)
            {
              audioStreamIdx = stream.InputIndex;
            }
          }
        }

        if (videoStreamIdx >= 0)
        {
          anchorStreamIndex = videoStreamIdx;
        }
        else
        {
          anchorStreamIndex = audioStreamIdx;
        }

        // With segments on, the writer is flushed before the first packet and then again at each
        // segment boundary in PushMedia.
        if (parsingParameters != null && parsingParameters.UseSegments)
        {
          writer.Flush();
        }

        // Starts the rotation clock that PushMedia compares against RotationPeriod.
        lastFileOpened = DateTime.Now;

        state = Media.MediaState.Running;
        invokeStateEvent();

        Common.Log.DebugFormat("Writing started");
      }
      finally
      {
        sem.Release();
      }
    }

    /// <summary>
    /// Stop writing
    /// </summary>
    public void Stop()
    {
      Common.Log.DebugFormat("Stopping writing...");

      sem.WaitOne();
      
      try
      {
        // This relies on MediaState ordering Closing after Running, so a repeated Stop, or Stop
        // called from Dispose, does nothing.
        if (state >= Media.MediaState.Closing)
        {
          return;
        }

        // Set while the semaphore is held so that threads polling in AddStream or PushMedia return
        // instead of waiting for it.
        stopping = true;

        if (writer != null)
        {
          // Flush comes before Dispose so data still held by the writer is written out.
          writer.Flush();
          writer.Dispose();
          writer = null;
        }

        if (outputStream != null)
        {
          outputStream.Dispose();
          outputStream = null;
        }

        // The flag is still set only if PushMedia accepted no packet since Start, so the file
        // opened under activeUri is deleted. When a Stream is used, activeUri is null and nothing
        // is deleted.
        if(delayedStart && !string.IsNullOrEmpty(activeUri))
        {
          System.IO.File.Delete(activeUri);
          Common.Log.DebugFormat("Deleted empty file {0} created by delayed start", activeUri);
        }

        if (state < Media.MediaState.Closing)
        {
          state = Media.MediaState.Closing;
          invokeStateEvent();
        }

        Common.Log.DebugFormat("Writing stopped");
      }
      finally
      {
        sem.Release();
      }
    }


    /// <summary>
    /// Add media stream to the sink before it is started
    /// </summary>
    /// <param name="streamIndex">Stream index</param>
    /// <param name="mediaType">Media type</param>
    public void AddStream(Int32 streamIndex, Common.MediaType mediaType)
    {
      Common.Log.DebugFormat("Adding stream {0} {1}", streamIndex, mediaType.ToString());

      // Polls every 10 ms with a zero timeout, so a Stop in progress makes this return without
      // adding the stream.
      while (!sem.WaitOne(0))
      {
        if (stopping)
        {
          return;
        }

        System.Threading.Tasks.Task.Delay(10).Wait();
      }

      try
      {
        // Before Open there is no writer, and the stream is ignored without an error.
        if (writer == null)
        {
          return;
        }

        StreamDescriptor stream = new StreamDescriptor();
        stream.InputIndex = streamIndex;
        // The descriptor keeps the result of Clone, not the caller's instance.
        stream.MediaType = mediaType.Clone();
        stream.FirstFrame = true;

        // Hashtable.Add throws on a duplicate index. The catch below only logs it, so the first
        // registration stays.
        streams.Add(streamIndex, stream);
      }
      catch (Exception ex)
      {
        Common.Log.DebugFormat("Unexpected exception {0}", ex.ToString());
      }
      finally
      {
        sem.Release();
      }
    }

    /// <summary>
    /// Push media sample to the stream
    /// </summary>
    /// <param name="streamIndex">Stream index</param>
    /// <param name="packet">Media sample packet</param>
    public void PushMedia(Int32 streamIndex, Common.PacketBuffer packet)
    {
      // The same polling as AddStream, with a 1 ms delay, so packets pushed during Stop are
      // dropped.
      while (!sem.WaitOne(0))
      {
        if (stopping)
        {
          return;
        }

        System.Threading.Tasks.Task.Delay(1).Wait();
      }

      try
      {
        if (disposed || state >= Media.MediaState.Closing || writer == null)
        {
          return;
        }

        // Packets for stream indices never passed to AddStream are dropped.
        if (!streams.ContainsKey(streamIndex))
        {
          return;
        }

        // On the first accepted packet of a delayed start with file output via NextUri, the file
        // made by Open is replaced by one named by NextUri and then deleted. recreateWriter resets
        // FirstFrame, so every stream starts again in the new file.
        if (delayedStart)
        {
          delayedStart = false;

          if (outputStream == null && nextUri != null)
          {
            string oldUri = activeUri;
            recreateWriter();
            System.IO.File.Delete(oldUri);
            Common.Log.DebugFormat("Deleted empty file {0} created by delayed start", oldUri);

            if (state == Media.MediaState.Error)
            {
              return;
            }
          }
        }
        else if (outputStream == null && rotationPeriod > 0 && nextUri != null)
        {
          //  if the key frame is received from the main stream, and the rotation period is exceeded - switch to the next file
          if ((DateTime.Now - lastFileOpened).TotalSeconds >= rotationPeriod && streamIndex == anchorStreamIndex && packet.KeyFrame)
          {
            // For example, with RotationPeriod 60, packets keep going to the current file after 60
            // s until an anchor-stream key frame arrives, and then the switch happens.
            recreateWriter();

            if (state == Media.MediaState.Error)
            {
              return;
            }
          }
        }

        StreamDescriptor stream = streams[streamIndex] as StreamDescriptor;
        // Taken before FirstFrame is updated, so the packet that starts a stream never causes a
        // segment flush.
        bool firstFrame = stream.FirstFrame;

        if (stream.MediaType.ContentType == Common.ContentType.Video)
        {
          // Video packets are dropped until the first key frame. Because recreateWriter resets
          // FirstFrame, each new file also starts at a key frame.
          if (stream.FirstFrame)
          {
            if (!packet.KeyFrame)
            {
              return;
            }
            else
            {
              stream.FirstFrame = false;
            }
          }
        }
        else
        {
          // A non-video stream counts as started from its first packet. The segment timer is
          // seeded only once, from the first non-video DTS, and recreateWriter does not reset it.
          stream.FirstFrame = false;

          if (lastSegmentStartTimestamp == Int64.MinValue)
          {
            lastSegmentStartTimestamp = packet.Dts;
          }
        }

        //  if segments are enabled - flush the segment and store to the MDAT box
        if (parsingParameters != null && parsingParameters.UseSegments && !firstFrame && streamIndex == anchorStreamIndex && packet.KeyFrame)
        {
          // A video anchor flushes at every key frame after its first. An audio anchor flushes
          // once DTS has advanced at least 10000000 since the last boundary. For example, with a
          // boundary at 0, a packet at 9990000 does not flush, while one at 10010000 flushes and
          // moves the boundary there.
          if (stream.MediaType.ContentType == Common.ContentType.Video)
          {
            writer.Flush();
          }
          else if ((packet.Dts - lastSegmentStartTimestamp) >= 10000000)
          {
            writer.Flush();
            lastSegmentStartTimestamp = packet.Dts;
          }
        }

        // Non-metadata packets are dropped until the anchor stream has started, so audio that
        // comes before the first video key frame is not written. Metadata packets pass regardless.
        if (stream.MediaType.CodecId != Common.Codec.Metadata)
        {
          if (((StreamDescriptor)streams[anchorStreamIndex]).FirstFrame)
          {
            return;
          }
        }

        // OutputIndex is the packet's position in the list given to writer.StreamDescriptor.
        writer.Encode(packet, stream.OutputIndex);
      }
      finally
      {
        sem.Release();
      }
    }
    

    /// <summary>
    /// Invoke asynchronous state change event 
    /// </summary>
    private void invokeStateEvent()
    {
      if (StateChanged != null)
      {
        // Handlers run on a pool task, not while the semaphore is held. The lambda reads state
        // when it runs, so a handler can see a later state than the one that raised it.
        System.Threading.Tasks.Task.Run(() => StateChanged?.Invoke(this, state));
      }
    }

    /// <summary>
    /// Raise asynchronous error event
    /// </summary>
    /// <param name="errorDescription">Error description</param>
    /// <param name="isCritical">Flag indicating whether error is critical or not</param>
    private void raiseError(string errorDescription, bool isCritical)
    {
      if (Error != null)
      {
        // Raised on a pool task, so recreateWriter, which runs under the semaphore, returns
        // without waiting for handlers.
        System.Threading.Tasks.Task.Run(() => Error?.Invoke(this, new Media.ErrorEventArgs { ErrorDescription = errorDescription, IsCritical = isCritical }));
      }
    }

    /// <summary>
    /// Destroy and re-create file writer
    /// </summary>
    private void recreateWriter()
    {
      try
      {
        // The next name is fetched before the old writer is closed. Any exception in this block
        // sets the Error state and raises a critical error event instead of propagating into
        // PushMedia.
        activeUri = nextUri();
        writer.Flush();
        writer.Dispose();
        writer = null;

        lastFileOpened = DateTime.Now;

        writer = new IsoFormatParser(false);
        writer.Parameters = parsingParameters;

        writer.SetOutputStream(activeUri);

        // fill the MediaType structure
        List<Common.MediaType> mediaTypes = new List<Common.MediaType>();
        // Unlike Start, output indices here follow Hashtable enumeration order. FirstFrame is
        // reset so video streams wait for a key frame in the new file.
        foreach (StreamDescriptor desc in streams.Values)
        {
          desc.OutputIndex = mediaTypes.Count;
          desc.FirstFrame = true;
          mediaTypes.Add(desc.MediaType);
        }
        writer.StreamDescriptor = mediaTypes;

        Common.Log.DebugFormat("Start writing to the new file {0}", activeUri);
      }
      catch (Exception ex)
      {
        Common.Log.DebugFormat("Unexpected exception {0}", ex.ToString());
        state = Media.MediaState.Error;

        raiseError("Failed to re-start file writer", true);
      }
    }


    /// <summary>
    /// Descriptor of media stream, being written/processed by the media source
    /// </summary>
    private class StreamDescriptor
    {
      public Common.MediaType MediaType { get; set; }
      /// <summary>
      /// The caller's stream index, which is also the key in streams.
      /// </summary>
      public Int32 InputIndex { get; set; }
      /// <summary>
      /// The track position in the writer's StreamDescriptor list.
      /// </summary>
      public Int32 OutputIndex { get; set; }
      /// <summary>
      /// True until the stream's first accepted packet; video streams stay true until their first
      /// key frame.
      /// </summary>
      public bool FirstFrame { get; set; }
    }

    private string uri;
    private Func<string> nextUri;
    private System.IO.Stream outputStream;
    private Hashtable streams;
    /// <summary>
    /// Volatile because the polling loops in AddStream and PushMedia read stopping, and properties
    /// read state, around the semaphore.
    /// </summary>
    private volatile Media.MediaState state;
    private volatile bool stopping;
    /// <summary>
    /// Count one, so it acts as a mutex for every member; Start, Stop and the property accessors
    /// block on it.
    /// </summary>
    private Semaphore sem = new Semaphore(1, 1);
    private bool disposed;
    private System.DateTime started = DateTime.Now;
    private IsoFormatParser writer;

    private int rotationPeriod;
    private DateTime lastFileOpened = DateTime.MinValue;
    /// <summary>
    /// Int64.MinValue means no non-video packet has been seen yet.
    /// </summary>
    private Int64 lastSegmentStartTimestamp = Int64.MinValue;

    /// <summary>
    /// Input index whose key frames trigger rotation and segment flushes, and whose start gates
    /// every non-metadata packet.
    /// </summary>
    private Int32 anchorStreamIndex;
    private bool delayedStart;
    /// <summary>
    /// Name of the file being written, or null when writing to a Stream.
    /// </summary>
    private string activeUri;

    // parsing parameters
    private ParsingParameters parsingParameters;
  }
}
