using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PRINEVO.Common;
using PRINEVO.Media;

namespace PRINEVO.File.ISO
{
  /// <summary>
  /// Media source for ISO file
  /// </summary>
  public class IsoSource : IInteractiveMediaSource
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public IsoSource()
    {
      if (!Common.License.Check("FileISO", new Common.License.Functions[] { Common.License.Functions.FileIso }))
      {
        throw new UnauthorizedAccessException("Invalid license");
      }
    }
    
    ~IsoSource()
    {
      refCount = 0;
      Dispose();
    }

    /// <summary>
    /// Dispose all resources, streams and buffers allocated by the media source
    /// </summary>
    public void Dispose()
    {
      lock (this)
      {
        if (!disposed)
        {
          if (refCount > 0)
          {
            throw new InvalidOperationException("Object can't be disposed if reference count is not zero");
          }

          Stop();

          if (parser != null)
          {
            parser.Dispose();
            parser = null;
          }

          if (file != null)
          {
            file.Close();
            file = null;
          }

          disposed = true;
        }
      }
    }

    /// <summary>
    /// Error event
    /// </summary>
    public event EventHandler<Media.ErrorEventArgs> Error;

    /// <summary>
    /// New stream event
    /// </summary>
    public event EventHandler<NewStreamEventArgs> NewStream;

    /// <summary>
    /// New sample event
    /// </summary>
    public event EventHandler<NewSampleEventArgs> NewSample;

    /// <summary>
    /// State changed event
    /// </summary>
    public event EventHandler<MediaState> StateChanged;


    /// <summary>
    /// Unique ID of IMediaSource
    /// </summary>
    public Guid UniqueId { get; set; } = Guid.NewGuid();


    /// <summary>
    /// Location on the disk used for caching bitrate/frame rate estimation, etc.
    /// </summary>
    public string CachePath
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Checks whether the source supports seek or not
    /// </summary>
    public bool CanSeek { get { return !Loop; } }

    /// <summary>
    /// Checks whether the source supports pause or not
    /// </summary>
    public bool CanPause { get { return false; } }

    /// <summary>
    /// Duration of the media, e.g. file length
    /// </summary>
    public TimeSpan Duration
    {
      get
      {
        return new TimeSpan();
      }
    }

    /// <summary>
    /// Flag indicating that object has been disposed
    /// </summary>
    public bool IsDisposed { get { return disposed; } }

    /// <summary>
    /// Flag indicating that media source is End Of Stream
    /// </summary>
    public bool IsEos { get { return false; } }

    /// <summary>
    /// Checks whether the source is a network one or not
    /// </summary>
    public bool IsNetworkSource { get { return false; } }

    /// <summary>
    /// Indicates whether looping the file is enabled
    /// </summary>
    /// <remarks>Seek and Pause functions will not work if looping is enabled</remarks>
    public bool Loop { get; set; }

    /// <summary>
    /// Setting/getting the playback rate
    /// </summary>
    public double PlaybackRate
    {
      get { throw new NotSupportedException(); }

      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Getting current position of the file
    /// </summary>
    public TimeSpan Position
    {
      get
      {
        lock (this)
        {
          TimeSpan span = new TimeSpan(newPosition != Int64.MinValue ? newPosition : currentPosition);
          return span;
        }
      }

      set
      {
        lock (this)
        {
          newPosition = value.Ticks;
        }
      }
    }

    /// <summary>
    /// The current state of media source
    /// </summary>
    public MediaState State
    {
      get 
      {
        return state;
      }

      private set
      {
        if (state != value)
        {
          state = value;

          if (StateChanged != null)
          {
            MediaState state = value;
            StateChanged?.Invoke(this, state);
          }
        }
      }
    }

    /// <summary>
    /// Total number of streams in the file
    /// </summary>
    public Int32 StreamCount
    {
      get
      {
        lock (this)
        {
          Int32 count = streams.Count;
          return count;
        }
      }
    }

    /// <summary>
    /// URI of the source file to be read
    /// </summary>
    public string Uri
    {
      get
      {
        return uri;
      }

      set
      {
        lock (this)
        {
          if (State != MediaState.Idle)
          {
            throw new Exception("Value can't be changed after the start");
          }

          uri = value;
        }
      }
    }


    /// <summary>
    /// Increase reference counter of the object
    /// </summary>
    public void AddRef()
    {
      lock (this)
      {
        refCount++;
      }
    }

    /// <summary>
    /// Decrease reference counter of the object
    /// </summary>
    public void Release()
    {
      lock (this)
      {
        if (--refCount == 0)
        {
          Dispose();
        }
      }
    }
    

    /// <summary>
    /// Open the media source and get it ready for configuration
    /// </summary>
    public void Open()
    {
      lock (this)
      {
        if (State != MediaState.Idle)
        {
          return;
        }
        if (String.IsNullOrWhiteSpace(uri))
        {
          throw new ArgumentException("URI is not set");
        }

        Log.DebugFormat("Opening file source {0}...", uri);

        createParser();

        State = MediaState.Opened;
      }
    }

    /// <summary>
    /// Start reading the file
    /// </summary>
    public void Start()
    {
      lock (this)
      {
        if (State >= MediaState.Running)
        {
          return;
        }

        Log.DebugFormat("Starting reading...");

        if (parser == null)
        {
          throw new Exception("File not ready");
        }

        if (streams == null || streams.Count == 0)
        {
          throw new ArgumentException("No media streams specified");
        }

        running = true;
        finished = false;

        thread = Task.Run(() => pushThread());

        State = MediaState.Running;

        Log.DebugFormat("Reading started");
      }
    }

    /// <summary>
    /// Stop reading the file
    /// </summary>
    public void Stop()
    {
      lock (this)
      {
        if (refCount > 1)
        {
          return;
        }

        Log.DebugFormat("Stopping reading...");

        running = false;

        if (thread != null)
        {
          while (!finished)
          {
            Task.Delay(1).Wait();
          }

          thread = null;
        }

        if (parser != null)
        {
          parser.Dispose();
          parser = null;
        }

        if (file != null)
        {
          file.Close();
          file = null;
        }

        State = MediaState.Closing;

        Log.DebugFormat("Reading stopped");
      }
    }

    /// <summary>
    /// Pause file streaming
    /// </summary>
    public void Pause()
    {
      throw new NotSupportedException();
    }


    /// <summary>
    /// Get media type of specified by its index stream
    /// </summary>
    /// <param name="streamIndex">Stream index</param>
    /// <returns>Media type</returns>
    public MediaType GetMediaType(Int32 streamIndex)
    {
      if (streamIndex >= streams.Count)
      {
        return null;
      }

      MediaType res = streams[streamIndex].Clone();
      return res;
    }

    /// <summary>
    /// Control which streams should be discarded (i.e. not decoded and sent in events)
    /// </summary>
    /// <param name="values">Dictionary of [KEY=stream index, VALUE=discard flag]</param>
    /// <remarks>
    /// It is possible to exclude some stream
    /// </remarks>
    public void Discard(Dictionary<int, bool> values)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Set desired output media type for given stream
    /// </summary>
    /// <param name="streamIndex">Stream index</param>
    /// <param name="mediaType">Media type</param>
    /// <remarks>
    /// Different video codecs encoders/decoders differently handling video geometry (width/height)
    /// and pixel aspect ratio. For example, MPEG2 always use 720x576, 720x480, etc. frame sizes with
    /// different (non-square) PARs. However, they are not applicable for MP4 format, which uses non-scaled
    /// frame dimentions with square pixels. Due to this the parser always outputs adjusted geometry: frame
    /// dimentions accepted for a given stream in a given media format with square pixels.
    /// 
    /// However, in some cases, it is required the output to be in a predefined geometry. If this parameter
    /// is set, then the stream source will use the provided values for dimentions and PAR and adjust the
    /// frame data, e.g. perform scaling/padding and interpolation (e.g. when frame is enlarged).
    /// 
    /// Second important use for this function is to forse some output tpe for a given stream. For example,
    /// by default RAW audio file is detected as DTS format and is hard coded in the parser. It is possible
    /// to set PCM output type.
    /// 
    /// Note: this function is not supported and will throw an exception if called.
    /// </remarks>
    public void SetDesiredOutputType(int streamIndex, MediaType mediaType)
    {
      throw new NotSupportedException();
    }
    

    /// <summary>
    /// Main pushing thread, which is reading the file and deliver data
    /// </summary>
    private void pushThread()
    {
      Log.DebugFormat("Push thread started");

      while (!Monitor.TryEnter(this))
      {
        if (!running)
        {
          Log.DebugFormat("Push thread finished");
          finished = true;
          return;
        }

        System.Threading.Thread.Sleep(1);
      }

      //  update the position in case if it was sought in other thread
      long pos = 0;

      try
      {
        if (newPosition != Int64.MinValue)
        {
          pos = currentPosition = newPosition;
          newPosition = Int64.MinValue;
        }
      }
      finally
      {
        Monitor.Exit(this);
      }

      parser.Parameters.ReadMediaData = true;

      //  seek to the required position
      parser.Seek(pos);

      //  sync the file position
      if (parser.DesiredFilePosition != Int64.MinValue)
      {
        file.Seek(parser.DesiredFilePosition, SeekOrigin.Begin);
      }

      PacketBuffer buffer = null;
      List<PacketBuffer> packets = null;

      try
      {
        //  main pushing loop
        int eofCount = 0;

        while (running && parser.CurrentState < IsoFormatParser.State.EndOfContainer)
        {
          if (file.Position == file.Length)
          {
            if (++eofCount == 2)
            {
              Log.DebugFormat("EOF 2 times in a row, quit parsing");
              break;
            }

            packets = parser.Decode(null, 0, 0, Int64.MinValue);
          }
          else
          {
            eofCount = 0;

            //  dequeue audio and video buffers from the pool
            buffer = MediaGlobal.BigAllocator.LockBuffer();

            long pktOfs = file.Position;
            buffer.ActualSize = file.Read(buffer.Buffer, 0, buffer.Size);

            packets = parser.Decode(buffer, pktOfs);

            buffer.Release();
            buffer = null;
          }

          if (packets != null)
          {
            //  take the packet from the decoder queue
            if (NewSample != null)
            {
              foreach (var packet in packets)
              {
                PacketBuffer outPacket = null;

                MediaType mediaType = streams[packet.StreamIndex];
                Common.Codec codec = mediaType.CodecId;

                switch (codec)
                {
                  //  H.264: convert the AVCC layout to AnnexB
                  case Common.Codec.H264:
                    outPacket = MediaGlobal.LockBuffer(packet.ActualSize + 100);
                    packet.CopyAttributes(outPacket);

                    Int32 nalUnitSize = (mediaType.CodecPrivateData[4] & 0x03) + 1;
                    Codecs.H264.ConfigurationParser.ConvertToAnnexBBitstream(packet, outPacket, nalUnitSize);
                    break;

                  //  AAC: we need to check the first bytes of the packet to detect and remove ADTS header
                  case Common.Codec.AAC:
                    Codecs.AAC.ConfigurationParser.AdtsRemoveHeader(packet, ref outPacket);
                    break;

                  //  all other codecs: just output the packet as is
                  default:
                    outPacket = packet;
                    outPacket.AddRef();
                    break;
                }

                if (outPacket.ActualSize > 0)
                {
                  NewSample(this, new NewSampleEventArgs { Sample = outPacket });
                }

                outPacket.Release();
              }
            }


            //  release media packets and find maximum timestamp
            Int64 maxPts = Int64.MinValue;

            foreach (var pkt in packets)
            {
              if (pkt.Pts > maxPts)
              {
                maxPts = pkt.Pts;
              }

              pkt.Release();
            }

            packets = null;


            bool pos_ok = true;

            while (!Monitor.TryEnter(this))
            {
              if (!running)
              {
                pos_ok = false;
                break;
              }

              System.Threading.Thread.Sleep(1);
            }

            if (!pos_ok)
            {
              break;
            }

            //  update the position if it was sought in other thread
            Int64 newPos = Int64.MinValue;

            try
            {
              if (newPosition != Int64.MinValue)
              {
                newPos = currentPosition = newPosition;
                newPosition = Int64.MinValue;
              }
              //  update the current position and reset the seek position
              else if (maxPts > currentPosition)
              {
                currentPosition = maxPts;
              }
            }
            finally
            {
              Monitor.Exit(this);
            }

            if (newPos != Int64.MinValue)
            {
              parser.Seek(newPos);
            }
          }

          //  sync the file position
          if (parser.DesiredFilePosition != Int64.MinValue)
          {
            file.Seek(parser.DesiredFilePosition, SeekOrigin.Begin);
          }
        }

        State = MediaState.Closing;
      }
      catch (Exception ex)
      {
        Log.DebugFormat("Unexpected exception {0}", ex.ToString());
        State = MediaState.Error;

        raiseError("Media reading failed: " + ex.Message, true);
      }
      finally
      {
        if(buffer != null)
        {
          buffer.Release();
          buffer = null;
        }

        if(packets != null && packets.Count > 0)
        {
          foreach(var packet in packets)
          {
            packet.Release();
          }

          packets = null;
        }
      }

      //  exit the thread
      Log.DebugFormat("Push thread finished");
      finished = true;
    }

    /// <summary>
    /// Create file and media parser instances
    /// </summary>
    private void createParser()
    {
      //  create and open the file
      file = System.IO.File.Open(uri, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

      //  create the media parser
      parser = new IsoFormatParser(true);
      parser.FileSize = file.Length;
      parser.Parameters.ReadMediaData = false;

      //  parse the media format header and all {moov} boxes
      PacketBuffer buffer = null;

      try
      {
        //  EXCEPTION: first read the file until the metadata is parsed (partial decode)
        //  or we reach the end of the file
        while (parser.CurrentState == IsoFormatParser.State.Scanning && file.Position < file.Length)
        {
          //  dequeue audio and video buffers from the pool
          buffer = MediaGlobal.BigAllocator.LockBuffer();

          long pktOfs = file.Position;
          buffer.ActualSize = file.Read(buffer.Buffer, 0, buffer.Size);

          if (buffer.ActualSize > 0)
          {
            parser.Decode(buffer, pktOfs);

            //  sync the file position
            if (parser.DesiredFilePosition != Int64.MinValue)
            {
              file.Seek(parser.DesiredFilePosition, SeekOrigin.Begin);
            }
          }
          buffer.Release();
          buffer = null;
        }

        if (parser.StreamDescriptor != null)
        {
          streams.AddRange(parser.StreamDescriptor);


          foreach (var mediaType in streams)
          {
            if (mediaType.CodecId == Common.Codec.H264)
            {
              //  EXCEPTION: H264 always need to be in AnnexB format for the video player
              //  delete the AVCC Metadata
              mediaType.Metadata["IsAvc"] = "0";
              if (mediaType.Metadata.ContainsKey("NalUnitSize"))
              {
                mediaType.Metadata.Remove("NalUnitSize");
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.DebugFormat("Unexpected exception {0}", ex.ToString());
        State = MediaState.Error;

        throw new Exception("Failed to parse the source file");
      }
      finally
      {
        if(buffer != null)
        {
          buffer.Release();
          buffer = null;
        }
      }

      //  check for successful file header and first chunk of data parsing
      if (parser.CurrentState == IsoFormatParser.State.Error)
      {
        throw new Exception("Failed to parse the source file");
      }

      //  EXCEPTION: no compatible streams found in the file
      if (streams.Count == 0)
      {
        throw new Exception("No compatible streams found");
      }


      if (NewStream != null)
      {
        int i = 0;
        foreach (var stream in streams)
        {
          NewStream(this, new NewStreamEventArgs { MediaType = stream, StreamIndex = i++, StreamCount = streams.Count });
        }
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
        Task.Run(() => Error?.Invoke(this, new Media.ErrorEventArgs { ErrorDescription = errorDescription, IsCritical = isCritical }));
      }
    }


    // reference counter
    volatile int refCount;

    // source file URI
    string uri;
    // source file stream
    System.IO.FileStream file;
    // media file parser
    IsoFormatParser parser;

    // true if pushing thread should be stopped
    volatile bool running;
    // true if pushing thread has finished
    volatile bool finished;
    // pushing thread
    Task thread;

    volatile bool disposed;
    // state of the object
    volatile MediaState state;
    // start date/time
    System.DateTime started = DateTime.Now;

    List<MediaType> streams = new List<MediaType>();
    
    // current position
    long currentPosition;
    // new position: only used if not Int64.MinValue
    long newPosition = Int64.MinValue;
  }
}
