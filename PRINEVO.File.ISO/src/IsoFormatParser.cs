/*
 * Reads ISO base media (MP4) files incrementally from buffered packets, and writes them in one of
 * three layouts, depending on the flags passed to the constructor and set on Parameters. When
 * reading, each Decode call appends bytes to inputStream and runs decode(). decode() parses
 * top-level boxes until none remain, builds StreamInformation entries from the movie box in
 * checkDescriptorReady, then uses findNextMediaDataBox to choose which mdat to read next; samples
 * collect in Parameters.Samples and are handed out in DTS order. When the parser needs bytes from
 * elsewhere in the file it sets reader.DesiredFilePosition and returns, and the caller must then
 * feed data starting at that offset. When writing, the StreamDescriptor setter builds the box
 * layout, SetOutputStream must come before Encode, and flushBoxes rewrites moov or emits
 * moof+mdat. In segment mode the first Flush writes the initialization header and opens the
 * fragment that Encode writes into.
 */
using System;
using PRINEVO.Collections;
using PRINEVO.Common;
using PRINEVO.Media;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRINEVO.Codecs;
using PRINEVO.Codecs.Mpeg4;

namespace PRINEVO.File.ISO
{
    /// <summary>
    /// The mode flag given to the constructor decides which fields are live. Reading uses
    /// inputStream, reader and the sample queue. Writing uses writer, tempStream/tempWriter and a
    /// prebuilt list of boxes. Both modes share parameters, boxes and streamIndex2IsoStreamId, and
    /// Dispose releases whatever the chosen mode allocated.
    /// </summary>
    internal class IsoFormatParser: IDisposable
    {
        /// <summary>
        /// Scanning and EndOfContainer are aliases with the same values as Uninitialized and Eof,
        /// so they compare equal. decode moves from Uninitialized to ParsingMedia once
        /// checkDescriptorReady registers a supported track, and to Eof when no mdat is left to
        /// read. It moves to Error when every box is parsed but no track is supported, and after
        /// that decode returns null at once.
        /// </summary>
        public enum State
        {
            Uninitialized,
            ParsingMedia,
            Eof,
            Error, Scanning = Uninitialized, EndOfContainer = Eof
        }
        /// <summary>
        /// 2097152 bytes is reserved for each expected hour of output when WriteMediaDataLast is
        /// set. For example, a 1.5 hour expected duration gives 3145728 bytes for moov plus its
        /// trailing free box.
        /// </summary>
        private const ulong MovieBoxPreserveSizePerHour = 2097152UL; // 2MB per hour

        /// <summary>
        /// Top-level boxes in file order. When reading they are appended as they are parsed, and
        /// the last one may be incomplete and is resumed by the next decode call. When writing,
        /// initializeWriter and initializeSegment fill it, and flushBoxes and Encode emit the
        /// entries that come before the movie box or the media data box.
        /// </summary>
        private List<Box> boxes = new List<Box>();
        /// <summary>
        /// Post-incremented for each moof header, so the first fragment gets sequence number 1.
        /// </summary>
        private uint segmentSequenceNo = 1;

        /// <summary>
        /// Selects the branch Flush takes: dropping buffered input when reading, or finishing
        /// output when writing.
        /// </summary>
        private bool reading;

        //common
        private PacketBufferStream inputStream = null;
        /// <summary>
        /// Wraps inputStream. Its FilePosition is the file offset of the first buffered byte. Its
        /// DesiredFilePosition is long.MinValue when no reposition is pending.
        /// </summary>
        private EndianBinaryReader reader;
        private EndianBinaryWriter writer;

        /// <summary>
        /// Scratch buffer where moov or moof is encoded before the bytes are copied to the output.
        /// flushBoxes grows it by appending allocator-sized buffers until it is at least as long as
        /// the box.
        /// </summary>
        private PacketBufferStream tempStream;
        private EndianBinaryWriter tempWriter;

        /// <summary>
        /// When reading, this is the mdat currently being consumed, and null means
        /// findNextMediaDataBox must choose one. When writing, it is the mdat that receives
        /// samples; in segment mode it stays null until initializeSegment creates one.
        /// </summary>
        private MediaDataBox activeMediaDataBox = null;

        /// <summary>
        /// Only initializeWriter assigns this field; checkDescriptorReady uses a local variable
        /// with the same name.
        /// </summary>
        private MovieBox movieBox = null;
        /// <summary>
        /// The current fragment in segment mode. flushBoxes appends one trun per chunk to its traf
        /// boxes.
        /// </summary>
        private MovieFragmentBox movieFragmentBox = null;
        
        /// <summary>
        /// Free box placed right after moov in the WriteMediaDataLast layout. Its size is the
        /// reservation minus the moov size, so the moov plus free span stays fixed and the mdat
        /// start does not move.
        /// </summary>
        private FreeSpaceBox spaceMoovPreserve = null;
        /// <summary>
        /// A single instance shared by every box and StreamInformation created here. The Parameters
        /// setter copies values into it instead of replacing it, so those references stay valid.
        /// </summary>
        private ParsingParameters parameters = null;
        /// <summary>
        /// The list position is the external stream index and the value is the track id key into
        /// parameters.Streams. When reading, video tracks come first and then audio. When writing,
        /// the order follows the input descriptor with unsupported entries left out.
        /// </summary>
        private List<uint> streamIndex2IsoStreamId = new List<uint>();
        /// <summary>
        /// Once true, decode skips the box-parsing pass and goes straight to media reading.
        /// </summary>
        private bool allBoxesParsed = false;
        
        /// <summary>
        /// -1 means no pending seek. Seek stores a timestamp here, and findNextMediaDataBox applies
        /// it to every stream once and then resets it.
        /// </summary>
        private long seekTimestamp = -1;

        /// <summary>
        /// Stops Encode from writing the leading boxes again in non-segment mode.
        /// </summary>
        private bool headersWritten = false;
        /// <summary>
        /// Set the first time the end of the media data passes 0xFFFFFFFF. After that, the mdat
        /// header carries a 64-bit size and the sample table uses co64 instead of stco.
        /// </summary>
        private bool largeFile = false;

        /// <summary>
        /// Samples encoded since the last periodic header flush; reset to 0 when it reaches
        /// HeadersUpdateIntervalInFrames.
        /// </summary>
        private long framesWritten = 0;
        
        private string filePath; //just for reporting

        // state machine state
        public State CurrentState { get; private set; }

        /// <summary>
        /// Total bytes reserved for moov plus spaceMoovPreserve; set only in the WriteMediaDataLast
        /// layout.
        /// </summary>
        private ulong movieBoxPreserveSize;

        /// <summary>
        /// Reading mode creates an empty input stream, a reader over it, and a sample queue sorted
        /// by DTS, so Keys[0] is always the earliest queued sample. Writing mode leaves reader
        /// null, so FileSize and DesiredFilePosition are only usable when reading. The writer
        /// itself is created later by SetOutputStream.
        /// </summary>
        public IsoFormatParser(bool forReading)
        {
            reading = forReading;
            if (forReading)
            {
                inputStream = new PacketBufferStream();
                reader = new EndianBinaryReader(inputStream);                
                parameters = new ParsingParameters
                {
                    Streams = new SortedList<uint, StreamInformation>(),
                    Samples = new SortedList<long, PacketBuffer>(new DuplicateKeyComparer<long>())
                };
            }
            else //writing
            {
                parameters = new ParsingParameters
                {
                    Streams = new SortedList<uint, StreamInformation>()
                };

                // ActualSize is set to the full capacity so the scratch stream starts with the
                // whole buffer writable. The lock is released as soon as the buffer has been
                // handed to the stream; flushBoxes uses the same pattern when it extends the
                // stream.
                PacketBuffer tempBuffer = MediaGlobal.BigAllocator.LockBuffer();
                tempBuffer.ActualSize = tempBuffer.Size;
                tempStream = new PacketBufferStream(tempBuffer);
                tempBuffer.Release();

                tempWriter = new EndianBinaryWriter(tempStream);
            }
        }

        /// <summary>
        /// Dispose nulls each member it frees, so when the finalizer runs after an explicit
        /// Dispose, those blocks are skipped.
        /// </summary>
        ~IsoFormatParser ()
        {
            Dispose();
        }
        /// <summary>
        /// The blocks run in order: reader and input, writer, scratch writer, the box list with the
        /// references into it, the movie box, stream entries, and the queued sample buffers. Sample
        /// buffers are released rather than disposed, matching the reference counting used in Flush
        /// and decode.
        /// </summary>
        public void Dispose()
        {
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
                inputStream = null;
            }
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
            if (tempWriter != null)
            {
                tempWriter.Dispose();
                tempWriter = null;

                tempStream = null;                
            }
            if (boxes != null)
            {
                foreach (var box in boxes)
                {
                    box.Dispose();
                }
                boxes = null;
                activeMediaDataBox = null;
                movieFragmentBox = null;
                spaceMoovPreserve = null;
            }
            if (movieBox != null)
            {
                movieBox.Dispose();
                movieBox = null;
            }
            // Each StreamInformation is disposed, and the Streams map is then nulled so a second
            // Dispose skips this block.
            if (Parameters.Streams != null)
            {
                foreach (var stream in Parameters.Streams.Values)
                {
                    stream.Dispose();
                }
                Parameters.Streams = null;
            }
            if (Parameters.Samples != null)
            {
                foreach (var samples in Parameters.Samples.Values)
                {
                    samples.Release();
                }
                Parameters.Samples = null;
            }
        }

        /// <summary>
        /// The setter copies the caller's initial settings into the existing object rather than
        /// replacing it, because boxes and streams already hold this instance.
        /// </summary>
        public ParsingParameters Parameters
        {
            get { return parameters; }
            set
            {
                parameters.CopyInitialParamerersFrom(value);
            }
        }

        /// <summary>
        /// Delegates to reader, so it only works in reading mode. decode compares buffer ends
        /// against it to detect end of file and trailing garbage.
        /// </summary>
        public long FileSize
        {
            get { return reader.FileSize; }
            set { reader.FileSize = value; }
        }
        /// <summary>
        /// long.MinValue means no reposition is needed. Any other value is the file offset the
        /// caller should feed next, through the filePosition argument of Decode.
        /// </summary>
        public long DesiredFilePosition
        {
            get { return reader.DesiredFilePosition; }
        }
        /// <summary>
        /// The getter returns null until state reaches ParsingMedia or Eof. It returns clones
        /// ordered by streamIndex2IsoStreamId, each with its timescale reset to InternalTimescale.
        /// The setter builds the whole writer box layout, so it must be called before Encode.
        /// </summary>
        public List<MediaType> StreamDescriptor
        {
            get
            {
                List<MediaType> descriptor = null;
                if (CurrentState == State.ParsingMedia || CurrentState == State.Eof) //this is done to enable processing list even on EOS
                {
                    descriptor = new List<MediaType>();
                    foreach (uint isoStreamId in streamIndex2IsoStreamId)
                    {
                        var mediaType = parameters.Streams[isoStreamId].MediaType.Clone();
                        mediaType.Timescale = MediaType.InternalTimescale;
                        descriptor.Add(mediaType);
                    }
                }
                return descriptor;
            }

            set { initializeWriter(value);}
        }
        /// <summary>
        /// Set in checkDescriptorReady from the mvhd duration converted to InternalTimescale. Seek
        /// ignores any timestamp above it.
        /// </summary>
        public long Duration
        {
            get;
            private set;
        }

        /// <summary>
        /// A null packet adds zero bytes, so decode simply continues with the data already
        /// buffered.
        /// </summary>
        public List<PacketBuffer> Decode(PacketBuffer dataPacket, long filePosition = long.MinValue)
        {
            return Decode(dataPacket, 0, dataPacket != null ? dataPacket.ActualSize : 0, filePosition);
        }

        /// <summary>
        /// filePosition equals reader.FilePosition + reader.Length when the new bytes follow the
        /// buffered ones. For example, with 500 bytes buffered from offset 1000, passing 1500
        /// appends; passing 8000 first calls Flush, which drops the buffer and every queued sample,
        /// then sets FilePosition to 8000.
        /// </summary>
        public List<PacketBuffer> Decode(PacketBuffer dataPacket, int position, int bytesToRead, long filePosition = long.MinValue)
        {
            if (filePosition != long.MinValue && filePosition != reader.FilePosition + reader.Length) //new data is not adjacent to curent buffer remaining content
            {
                Flush();

                reader.FilePosition = filePosition;
            }

            if (dataPacket != null)
            {
                inputStream.Append(dataPacket, position, bytesToRead);
            }
            return decode();
        }

        /// <summary>
        /// Same adjacency rule as the packet overload. The whole source stream is copied into
        /// inputStream before parsing.
        /// </summary>
        public List<PacketBuffer> Decode(PacketBufferStream stream, long filePosition = long.MinValue) 
        {
            if (filePosition != long.MinValue && filePosition != reader.FilePosition + reader.Length) //new data is not adjacent to curent buffer remaining content
            {                
                Flush();

                reader.FilePosition = filePosition;
            }

            if (stream != null)
            {
                stream.CopyAllTo(inputStream);
            }
            return decode();
        }

        /// <summary>
        /// When reading, Flush discards every buffered input byte and every queued sample without
        /// changing state. When writing, it finalizes the headers, and in segment mode it also
        /// closes the current fragment and opens the next one.
        /// </summary>
        public void Flush()
        {
            // Moving Position to the end marks all buffered bytes as consumed, so TrimBegin can
            // release every buffer.
            if (reading)
            {
                // deallocate samples/buffers in queue
                if (inputStream.Length > 0)
                {
                     // move buffer directly to read end, which will release the whole thing
                    inputStream.Position = inputStream.Length;

                    // and release all buffers remaining in stream
                    inputStream.TrimBegin();
                }
                // release sample queue
                while (Parameters.Samples.Count > 0)
                {
                    // Each buffer is released before its entry is removed, so no reference is left
                    // behind.
                    Parameters.Samples.Values[0].Release();
                    Parameters.Samples.RemoveAt(0);
                }
            }
            else
            {
                // A final flush always rewrites the headers, even if no stream is marked Dirty.
                flushBoxes(true);
                if (parameters.UseSegments)
                {
                    foreach (var box in boxes)
                    {
                        if (!(box is MovieBox))
                        {
                            box.Dispose();
                        }
                    }
                    // After Clear the movie box is no longer in boxes, so boxes.Contains(movieBox)
                    // in flushBoxes becomes false. Every later flush then writes moof plus mdat
                    // instead of rewriting moov, which means the moov and ftyp go out only on the
                    // first Flush.
                    boxes.Clear();
                    movieFragmentBox = null;
                    activeMediaDataBox = null;
                    // Opens the next fragment, which gives Encode a fresh activeMediaDataBox.
                    initializeSegment();
                }
            }
        }

        /// <summary>
        /// Out-of-range timestamps are ignored silently. Otherwise the queued samples are dropped,
        /// the counters used to rotate reads between streams are reset, and the target time is
        /// stored. The actual per-stream repositioning happens inside findNextMediaDataBox.
        /// </summary>
        public void Seek(long timestamp) //milliseconds timestamp with full precision
        {
            if (timestamp < 0 || timestamp > Duration)
                return;

            // release sample queue
            while (Parameters.Samples.Count > 0)
            {
                Parameters.Samples.Values[0].Release();
                Parameters.Samples.RemoveAt(0);
            }

            // Clearing the active mdat makes findNextMediaDataBox choose a new one based on the
            // positions the streams have after seeking.
            activeMediaDataBox = null;
            parameters.LastReadStream = 0;
            parameters.ConsecutiveReads = 0;
            seekTimestamp = timestamp;
            findNextMediaDataBox(); //does switch to IDLE if cannot find suitable mdat, doesn't override the state ParsingMedia to prevent further block reads

            // A requested file position means the target chunk is outside the buffered data. All
            // buffered bytes are marked consumed, FilePosition moves past them, and TrimBegin
            // releases them, leaving the caller to read from DesiredFilePosition.
            if (reader.DesiredFilePosition != long.MinValue) // need to align stream positions
            {
                // flush read buffer
                reader.Seek(0, SeekOrigin.End);

                // adjust main file position to current stream position
                reader.FilePosition += reader.Position;
                
                // and release all buffers remaining in stream
                inputStream.TrimBegin();
            }
        }

        // writing
        public void SetOutputStream(string filePath)
        {
            // The file is created or truncated with read-write access because flushBoxes seeks
            // back to patch the mdat size and the headers. FileShare.Read still lets other readers
            // open the file while it is being written.
            this.filePath = filePath;
            Stream fileStream = System.IO.File.Open(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            writer = new EndianBinaryWriter(fileStream);
        }

        public void SetOutputStream(Stream stream)
        {
            // flushBoxes seeks on this stream, so a caller-supplied stream must support seeking.
            writer = new EndianBinaryWriter(stream, true);
        }

        /// <summary>
        /// In non-segment mode the first call emits every box before the first MediaDataBox plus
        /// the mdat header, and then every sample is appended through activeMediaDataBox. H.264
        /// samples in Annex B form are rewritten into a new length-prefixed buffer. Other samples
        /// are passed through with an extra reference that is released after encoding, so the
        /// caller's reference count is unchanged. In segment mode activeMediaDataBox exists only
        /// after the first Flush.
        /// </summary>
        public void Encode(PacketBuffer sample, int streamIndex)
        {
            // In the WriteMediaDataLast layout the leading boxes are ftyp, moov and both free
            // boxes. In the default layout they are ftyp and the 8-byte free box, because moov
            // comes after mdat.
            if (!headersWritten && !parameters.UseSegments) //output not ready then and don't honor timestamps
            {
                foreach (var box in boxes)
                {
                    if (box is MediaDataBox) //reached the final header
                        break;
                    box.Encode(writer);
                }
                // The mdat header offset is recorded so flushBoxes can later seek back and patch
                // the size field there.
                activeMediaDataBox.FilePosition = writer.Position;
                activeMediaDataBox.Encode(writer);

                headersWritten = true;
            }

            // This check comes after the header write, so even a first call with an invalid index
            // still emits the headers.
            if (streamIndex < 0 || streamIndex >= streamIndex2IsoStreamId.Count)
                return;

            PacketBuffer convertedSample = null;

            uint iterator = streamIndex2IsoStreamId[streamIndex];
            var stream = parameters.Streams[iterator];

            // H.264 bitstream detection runs once per stream. Later samples take the
            // already-detected branch below and reuse IsH264AnnexB.
            if (stream.MediaType.CodecId == Codec.H264)
            {
                if (stream.IsH264BitstreamFormatDetected)
                {
                    if (stream.IsH264AnnexB)
                    {
                        // The converted sample gets its own buffer, slightly larger than the
                        // input, and the input's attributes are copied onto it afterwards.
                        convertedSample = MediaGlobal.LockBuffer(sample.ActualSize + 100);

                        int nalBegin = 0;
                        // Unless PreserveH264Nals is set, bytes before the position returned by
                        // FindVideoStart are left out of the conversion. nalValue is required by
                        // the call but not used here.
                        if (!parameters.PreserveH264Nals)
                        {
                            int nalValue = 0;
                            nalBegin = Codecs.H264.ConfigurationParser.FindVideoStart(sample.Buffer, 0, sample.ActualSize, ref nalValue);
                        }

                        // convert into AVC bitstream
                        Codecs.H264.ConfigurationParser.ConvertToAvcBitstream(sample.Buffer, nalBegin, sample.ActualSize - nalBegin, convertedSample);
                        sample.CopyAttributes(convertedSample);
                    }
                    else
                    {
                        convertedSample = sample;
                        convertedSample.AddRef();
                    }
                }
                else
                {
                    // Detection order: first the IsAvc metadata, which checkDescriptorReady sets
                    // when the source was an MP4, together with NalUnitSize. Otherwise a start
                    // code found at offset 0 of the first sample marks the stream as Annex B. If
                    // the start code is found anywhere else, IsH264AnnexB is not changed here.
                    if (stream.MediaType.Metadata.ContainsKey("IsAvc"))
                    {
                        // detected by container
                        if (stream.MediaType.Metadata["IsAvc"] == "1")
                        {
                            stream.IsH264AnnexB = false;

                            if (stream.MediaType.Metadata.ContainsKey("NalUnitSize"))
                            {
                                stream.H264NalUnitSize = int.Parse(stream.MediaType.Metadata["NalUnitSize"]);
                            }
                        }
                        else
                        {
                            stream.IsH264AnnexB = true;
                        }
                    }
                    else
                    {
                        // try to detect independently
                        int dummy = 0;
                        // Only a start code at offset 0 counts; the found position is compared to
                        // 0 and the value returned through dummy is ignored.
                        if (Codecs.H264.ConfigurationParser.FindNextStartCode(sample.Buffer, 0, sample.ActualSize, ref dummy) == 0)
                        {
                            stream.IsH264AnnexB = true;
                        }
                    }
                    // Marking the format as detected makes later samples skip this block and go to
                    // the branch at 340.
                    stream.IsH264BitstreamFormatDetected = true;

                    if (stream.IsH264AnnexB)
                    {
                        convertedSample = MediaGlobal.LockBuffer(sample.ActualSize + 100);

                        int nalBegin = 0;
                        if (!parameters.PreserveH264Nals)
                        {
                            int nalValue = 0;
                            nalBegin = Codecs.H264.ConfigurationParser.FindVideoStart(sample.Buffer, 0, sample.ActualSize, ref nalValue);
                        }

                        // convert into AVC bitstream
                        Codecs.H264.ConfigurationParser.ConvertToAvcBitstream(sample.Buffer, nalBegin, sample.ActualSize - nalBegin, convertedSample);
                        sample.CopyAttributes(convertedSample);
                    }
                    else
                    {
                        convertedSample = sample;
                        convertedSample.AddRef();
                    }
                }
            }
            else
            {
                convertedSample = sample;
                convertedSample.AddRef();
            }

            // The track id, not the external index, identifies the stream to the mdat writer. The
            // Release afterwards balances either the LockBuffer or the AddRef above.
            activeMediaDataBox.EncodeMedia(writer, convertedSample, iterator);
            convertedSample.Release();
            framesWritten++;
            // Periodic header refreshes happen only in the WriteMediaDataLast layout.
            // flushBoxes(false) still returns early when no stream is Dirty.
            if (parameters.WriteMediaDataLast && framesWritten >= parameters.HeadersUpdateIntervalInFrames) 
            {
                flushBoxes(false);
                framesWritten = 0;
            }
        }

        /// <summary>
        /// Writes headers for the media encoded so far. When the movie box is still in boxes, it
        /// patches the mdat size, rebuilds each track's sample table and re-encodes moov. Otherwise
        /// it adds a trun for each chunk to the current moof and writes moof, the mdat header and
        /// the cached media. With WriteMediaDataLast it writes moov into the reserved space and
        /// then returns the writer to the end of the media; otherwise the headers go at the current
        /// end.
        /// </summary>
        public void flushBoxes(bool final)
        {
            if (writer == null)
                return; // writer was not yet initialized - nothing to flush

            if (boxes.Count == 0)
                return; // no headers yet

            // A non-final call returns early unless at least one stream has been marked Dirty
            // since the last flush.
            if (!final) //do not update headers if nothing was changed
            {
                bool anyDirty = false;
                foreach (var stream in Parameters.Streams.Values)
                {
                    if (stream.Dirty)
                    {
                        anyDirty = true;
                        break;
                    }
                }
                if (!anyDirty)
                    return;
            }

            // True for a moov update, false once Flush has removed the movie box in segment mode.
            bool updateHeaders = boxes.Contains(movieBox);

            // Starting point for the headers; replaced below by the end of the media in the moov
            // case.
            long headersPosition = writer.Position;

            long mdatSize = 0;
            if (activeMediaDataBox != null)
            {
                // Writes out media still held by the mdat box. The writer's position afterwards is
                // the end of the media data, which becomes both the header position and the basis
                // of the mdat size.
                activeMediaDataBox.FlushMedia(writer, final);

                if (updateHeaders)
                {
                    // update mp4v box size
                    long falseMdatSize = writer.Position;
                    headersPosition = falseMdatSize;
                    // Example: with the mdat header at offset 40 and media ending at 1,000,040,
                    // the 32-bit value 1,000,000 is written at offset 40. The size includes the
                    // 8-byte header.
                    if (falseMdatSize <= 0xFFFFFFFF)
                    {
                        writer.Seek(activeMediaDataBox.FilePosition, SeekOrigin.Begin);
                        mdatSize = falseMdatSize - activeMediaDataBox.FilePosition;
                        writer.Write((uint)(falseMdatSize - activeMediaDataBox.FilePosition));
                    }
                    else
                    {
                        // The first time the end passes 4 GiB, the mdat start moves back 8 bytes.
                        // In both non-segment layouts those 8 bytes hold the 8-byte free box, so
                        // no payload is overwritten. The header becomes size 1 followed by the box
                        // type, and the 64-bit size is written after it.
                        if (!largeFile)
                        {
                            activeMediaDataBox.FilePosition -= 8;
                            writer.Seek(activeMediaDataBox.FilePosition, SeekOrigin.Begin);
                            writer.Write((uint)1);
                            writer.Write((uint)activeMediaDataBox.BoxType);
                            largeFile = true;
                        }

                        // Example: with the header now at 32 and media ending at 5,000,000,032,
                        // the 64-bit value 5,000,000,000 is written at offset 40. It covers the
                        // 16-byte header.
                        writer.Seek(activeMediaDataBox.FilePosition + 8, SeekOrigin.Begin);
                        mdatSize = falseMdatSize - activeMediaDataBox.FilePosition;
                        writer.Write((ulong)(falseMdatSize - activeMediaDataBox.FilePosition));
                    }
                }
                else
                {
                    // In fragment mode the media sits in CacheStream, so its length is the number
                    // of payload bytes.
                    mdatSize = activeMediaDataBox.CacheStream.Position;
                }
            }

            ulong durationMsec = 0;
            // A duration is written ahead of time only when an expected duration is given and
            // PrefillHeaders is set. Otherwise durationMsec becomes the longest measured track
            // duration in the loop below.
            if (parameters.ExpectedFileDuration.Ticks > 0)
            {
                if (parameters.PrefillHeaders)
                {
                    durationMsec = (ulong)parameters.ExpectedFileDuration.TotalMilliseconds;
                }
            }

            DateTime now = DateTime.Now;

            foreach (var stream in Parameters.Streams.Values)
            {
                if (updateHeaders)
                {
                    ulong trackDuration = 0, trackDurationMsec = 0;
                    if (parameters.ExpectedFileDuration.Ticks > 0 && parameters.PrefillHeaders)
                    {
                        trackDurationMsec = durationMsec;
                        // Converts milliseconds to track ticks. For example, 10,000 ms with
                        // timescale 1/90000 gives 10000*90000/1/1000 = 900,000.
                        trackDuration = trackDurationMsec * (ulong)stream.MediaType.Timescale.Den / (ulong)stream.MediaType.Timescale.Num / 1000;
                    } else
                    {
                        // The measured duration is the DTS just after the last sample: the last
                        // DTS plus its delta. For example, LastDts 87,000 plus delta 3,000 at
                        // 1/90000 gives 90,000 ticks, and 90000*1000*1/90000 = 1000 ms.
                        trackDuration = (ulong)((stream.LastDtsIndex >= 0) ? stream.LastDts + stream.SampleDtsDelta[stream.LastDtsIndex] : 0);
                        trackDurationMsec = trackDuration * 1000 * (ulong)stream.MediaType.Timescale.Num / (ulong)stream.MediaType.Timescale.Den;
                        if (trackDurationMsec > durationMsec)
                        {
                            durationMsec = trackDurationMsec;
                        }
                    }

                    // First throws if no trak has this id. initializeWriter creates exactly one
                    // trak per registered stream with a matching id.
                    var trackBox = (TrackBox)movieBox.Subboxes.First((box) => (box is TrackBox && ((TrackBox)box).Header.TrackID == stream.TrackId));
                    
                    trackBox.Header.Duration = trackDurationMsec;
                    trackBox.Header.ModificationTime = now;

                    trackBox.Media.Header.Duration = trackDuration;
                    trackBox.Media.Header.ModificationTime = now;

                    var table = trackBox.Media.Info.SampleTable;

                    // initializeWriter adds stsd first, and the reset below keeps only it, so
                    // index 0 is always the sample description.
                    SampleDescriptionBox sampleDescriptionBox = (SampleDescriptionBox)table.Subboxes[0];

                    // The largest encoded sample size goes into the ES descriptor's decoder buffer
                    // size for MPEG-4 visual and AAC/BSAC. Other codecs keep their sample entry
                    // unchanged.
                    switch (stream.MediaType.CodecId)
                    {
                        case Codec.MPEG_4_VISUAL:
                            ((Mp4VisualSampleEntryBox) sampleDescriptionBox.SampleEntries[0]).EsDescriptor.BufferSizeDb = (uint)stream.MaxSampleSize;
                            break;

                        case Codec.AAC:
                        case Codec.MPEG_4_AUDIO_BSAC:
                            ((Mp4AudioSampleEntryBox) sampleDescriptionBox.SampleEntries[0]).EsDescriptor.BufferSizeDb = (uint)stream.MaxSampleSize;
                            break;
                        default:
                            // no update needed or not supported
                            break;
                    }
                    
                    // reset subboxes
                    if (table.Subboxes.Count > 1)
                    {
                        // Keeping only stsd before re-adding the tables means repeated flushes
                        // replace the previous tables instead of stacking duplicates.
                        table.Subboxes = new List<Box>();
                        table.Subboxes.Add(sampleDescriptionBox);
                    }
                    
                    // The stts tables are run-length, so LastDtsIndex + 1 is the number of entries
                    // in use, and the rest of each preallocated array is left out.
                    table.Subboxes.Add(new DecodingTimeToSampleBox
                    {
                        Parameters = parameters, 
                        EntryCount = (uint)stream.LastDtsIndex + 1, 
                        SampleCount = stream.SampleDtsCount, 
                        SampleDelta = stream.SampleDtsDelta
                    });

                    // A ctts box is added only when composition offsets were collected for this
                    // stream.
                    if (stream.SamplePtsCount != null)
                    {
                        table.Subboxes.Add(new CompositionTimeToSampleBox
                        {
                            Parameters = parameters, 
                            EntryCount = (uint)stream.LastPtsIndex + 1, 
                            SampleCount = stream.SamplePtsCount, 
                            SampleOffset = stream.SamplePtsOffset
                        });
                    }

                    table.Subboxes.Add(new SampleToChunkBox
                    {
                        Parameters = parameters, 
                        EntryCount = (uint)stream.LastFirstChunkIndex + 1, 
                        FirstChunk = stream.FirstChunk, 
                        SamplesPerChunk = stream.SamplesPerChunk, 
                        SampleDescriptionIndex = stream.SampleDescriptionIndex
                    });

                    table.Subboxes.Add(new SampleSizeBox
                    {
                        Parameters = parameters, 
                        SampleCount = (uint)stream.LastSampleIndex + 1, 
                        EntrySize = stream.SampleSize
                    });

                    // Once largeFile is set, chunk offsets are written as 64-bit co64; before that
                    // they use 32-bit stco.
                    if (largeFile)
                    {
                        table.Subboxes.Add(new ChunkOffset64Box
                        {
                            Parameters = parameters, 
                            EntryCount = (uint)stream.LastChunkIndex + 1, 
                            ChunkOffset = stream.ChunkOffset
                        });
                    }
                    else
                    {
                        table.Subboxes.Add(new ChunkOffsetBox
                        {
                            Parameters = parameters, 
                            EntryCount = (uint)stream.LastChunkIndex + 1, 
                            ChunkOffset = stream.ChunkOffset
                        });
                    }

                    // An stss box is added only when CleanPoints is set, and its entries come from
                    // ExtendedCleanPoints.
                    if (stream.CleanPoints != null)
                    {
                        table.Subboxes.Add(new SyncSampleBox
                        {
                            Parameters = parameters, 
                            ExtendedSampleNumber = stream.ExtendedCleanPoints
                        });
                    }
                }
                else
                {
                    // Fragment mode: every chunk from 0 to LastChunkIndex becomes one trun. pos
                    // walks through the per-sample arrays, so each run copies its own slice of
                    // deltas, sizes and offsets.
                    long pos = 0;
                    for (long chunk = 0; chunk <= stream.LastChunkIndex; chunk++)
                    {
                        // The traf for this track is looked up again for every chunk.
                        var trafBox = movieFragmentBox.Tracks.First((box) => (box != null && box.Header.TrackID == stream.TrackId));

                        // The 8 added here is the mdat header that follows moof. The moof size is
                        // added later, after UpdateSize, so that chunk offsets measured inside the
                        // mdat payload point from the start of moof. For example, chunk offset 0
                        // with a 600-byte moof ends as 608.
                        var trunBox = new TrackFragmentRunBox
                        {
                            SampleCount = stream.SamplesPerChunk[chunk],
                            DataOffset = (int) stream.ChunkOffset[chunk] + 8
                        };

                        if (stream.MediaType.ContentType == ContentType.VIDEO)
                        {
                            // Explicit first-sample flags of 0 clear, for the first sample of each
                            // video run, the non-sync default that initializeWriter puts in the
                            // trex box for video.
                            trunBox.FirstSampleFlags = 0;
                        }

                        // Each array is sized to this run's sample count, and the copy starts at
                        // pos, the first sample of the chunk.
                        trunBox.SampleDtsDelta = new uint[(int)trunBox.SampleCount];
                        Array.Copy(stream.SampleDtsDelta, pos, trunBox.SampleDtsDelta, 0, trunBox.SampleCount);
                        
                        trunBox.SampleSize = new uint[(int)trunBox.SampleCount];
                        Array.Copy(stream.SampleSize, pos, trunBox.SampleSize, 0, trunBox.SampleCount);

                        if (stream.SamplePtsOffset != null)
                        {
                            trunBox.SamplePtsOffset = new long[(int)trunBox.SampleCount];
                            Array.Copy(stream.SamplePtsOffset, pos, trunBox.SamplePtsOffset, 0, trunBox.SampleCount);
                        }

                        ((TrackFragmentBox)trafBox).Runs.Add(trunBox);
                        ((TrackFragmentBox)trafBox).Subboxes.Add(trunBox);
                        
                        // Advancing pos by the run length moves to the next chunk's first sample.
                        pos += trunBox.SampleCount;

                    }
                }
                // Clearing Dirty lets the next non-final call skip the rewrite if no new samples
                // arrive.
                stream.Dirty = false;
            }

            // After making changes in headers update their size and so on
            if (updateHeaders)
            {
                // UpdateSize recomputes the moov size, which is used below for the reserved-space
                // check and for growing the scratch stream.
                movieBox.Header.Duration = durationMsec;
                movieBox.Header.ModificationTime = now;
                movieBox.UpdateSize();
            }
            else
            {
                // The moof size is only known after every trun is present, so the data offsets are
                // corrected afterwards by adding it to each run.
                movieFragmentBox.UpdateSize();

                // update all trun.data_offset by adding new moof.size to each trun.data_offset
                foreach(TrackFragmentBox traf in movieFragmentBox.Tracks)
                {
                    foreach (TrackFragmentRunBox trun in traf.Runs)
                    {
                        trun.DataOffset = trun.DataOffset + (int?)movieFragmentBox.Size;
                    }
                }
            }

            // rewind to movie or movie fragment position in the file
            if (parameters.WriteMediaDataLast)
            {
                // In the WriteMediaDataLast layout moov is written again at its original position
                // near the start of the file.
                writer.Seek(movieBox.FilePosition, SeekOrigin.Begin);

                // check if we can write movie box without overwriting beginning of 'mdat' box
                // (currently tested separately for each segment if 'mdat' is located at different positions in segments)
                if (movieBox.FilePosition + (long)movieBox.Size > activeMediaDataBox.FilePosition - 16)
                {
                    // The moov must end at least 16 bytes before the mdat start. If it does not
                    // fit, the free box header is written at the moov position with the full
                    // reservation size, so the whole reserved area becomes free space, and moov
                    // moves to the end of the media from then on.
                    Log.Debug("Pre-allocated movie box space is not enough, switch to normal writing");

                    // preserved header space is insufficient
                    spaceMoovPreserve.Size = (long)movieBoxPreserveSize;
                    spaceMoovPreserve.EncodeHeader(writer);
                    parameters.WriteMediaDataLast = false;

                    // A final flush carries on and writes moov at the end of the media. A
                    // non-final one seeks back to the end of the media and returns, leaving moov
                    // for the final flush.
                    if (final)
                    {
                        writer.Seek(headersPosition, SeekOrigin.Begin);
                    }
                    else
                    {
                        writer.Flush();
                        // rewind to the old position to save values of all new encoded samples
                        writer.Seek(headersPosition, SeekOrigin.Begin);
                        return;
                    }
                }
            }
            else
            {
                // Without a reservation, headers go at headersPosition: the end of the media in
                // moov mode, or the writer's current position in fragment mode.
                writer.Seek(headersPosition, SeekOrigin.Begin);
            }

            // Encode never writes headers in segment mode, so for segments the ftyp is emitted
            // here, before moov. This happens only on the first flush, since Flush then removes
            // the movie box from boxes.
            if (updateHeaders)
            {
                // write the boxes preceding the movie box
                if (parameters.UseSegments)
                {
                    foreach (var box in boxes)
                    {
                        if (box is MovieBox)
                            break;
                        box.Encode(writer);
                    }
                }

                // Each appended allocator buffer is counted as full data, so the loop ends once
                // the scratch length reaches the moov size.
                while (tempWriter.Length < (long)movieBox.Size)
                {
                    Log.Debug("Increasing temp stream current length " + tempWriter.Length + " required " + movieBox.Size);
                    PacketBuffer extendBuffer = MediaGlobal.BigAllocator.LockBuffer();
                    extendBuffer.ActualSize = extendBuffer.Size;
                    tempStream.Append(extendBuffer, 0, extendBuffer.Size);
                    extendBuffer.Release();
                }

                // use temporary stream for header writing
                tempWriter.FilePosition = writer.Position;
                // The scratch writer is told the file offset where its bytes will land, then
                // rewound, so the moov is encoded from its start.
                tempWriter.Seek(0, SeekOrigin.Begin);
                movieBox.Encode(tempWriter);

                // The number of bytes encoded is taken from the scratch position and copied
                // straight into the writer's base stream.
                int temp = (int)tempWriter.Position;
                tempWriter.Seek(0, SeekOrigin.Begin);

                tempStream.CopyTo(writer.BaseStream, temp);
            }
            else
            {
                // Same growth rule as for moov, but sized to the fragment box.
                while (tempWriter.Length < (long)movieFragmentBox.Size)
                {
                    Log.Debug("Increasing temp stream current length " + tempWriter.Length + " required " + movieFragmentBox.Size);
                    PacketBuffer extendBuffer = MediaGlobal.BigAllocator.LockBuffer();
                    extendBuffer.ActualSize = extendBuffer.Size;
                    tempStream.Append(extendBuffer, 0, extendBuffer.Size);
                    extendBuffer.Release();
                }

                tempWriter.FilePosition = writer.Position;
                tempWriter.Seek(0, SeekOrigin.Begin);
                movieFragmentBox.Encode(tempWriter);

                int temp = (int)tempWriter.Position;
                tempWriter.Seek(0, SeekOrigin.Begin);

                tempStream.CopyTo(writer.BaseStream, temp);

                // write mdat box
                activeMediaDataBox.Size = (long)(mdatSize + 8);
                activeMediaDataBox.Encode(writer);

                temp = (int)activeMediaDataBox.CacheStream.Position;
                activeMediaDataBox.CacheStream.Seek(0, SeekOrigin.Begin);
                activeMediaDataBox.CacheStream.CopyTo(writer.BaseStream, temp);
            }

            // write moov/moof preserve space
            if (parameters.WriteMediaDataLast)
            {
                // The free box shrinks by whatever the moov now takes, so moov plus free still
                // equals the reservation. For example, a 2,097,152-byte reservation with a
                // 50,000-byte moov leaves a 2,047,152-byte free box.
                spaceMoovPreserve.Size = (long)movieBoxPreserveSize - movieBox.Size;
                spaceMoovPreserve.EncodeHeader(writer);
                // Before a non-final return, the writer goes back to the end of the media so the
                // next samples continue the mdat.
                if (!final)
                {
                    writer.Flush();
                    writer.Seek(headersPosition, SeekOrigin.Begin);
                }
            }

            // In segment mode each fragment is pushed to the output when it is finished.
            if (parameters.UseSegments)
            {
                writer.Flush();
            }
        }

        /// <summary>
        /// Each call first honors any pending reposition, then parses boxes until all top-level
        /// boxes are known, then reads mdat payloads and emits samples once every active stream has
        /// caught up. After each phase, FilePosition is advanced by the bytes consumed and those
        /// buffers are trimmed, so FilePosition always stays equal to the offset of the first
        /// buffered byte. It returns null when there is nothing to emit yet.
        /// </summary>
        List<PacketBuffer> decode()
        {
            if (CurrentState == State.Error)
                return null;

            // even if we don't have any payload to parse we must continue inputStream processing
            // e.g. track stalled can be released while last item was still in output
            // this situation is checked by Flush call in Track.ProcessTrackReleased

            #region MP4 parser memory/seek model

            //// We use two file positions in each parser: 
            // - "Main file position" fp - position of the current stream read position in the file; maintained by the decoder itself
            // - "Desired file position" dfp - position from which the decoder wants to read the new content
            // 
            // Decoder operates by checking points against the file signature, reads data in sequential flow
            // However it may face situation when required file position is not the same as buffer begging 
            // because some parts of the file were skipped due to "sparse content" in mp4 format, e.g skipped by header

            // mdat box size 8-16 bytes is always read sequentially (except the last one in the file, which can be skipped)
            // however content of the mdat box may be skipped and mdat box can be moved out of decoding area or completely processed            
            
            // when activeMediaDataBox is exist, but additional content is required DFP is modified to read 
            // when increased DFP doesn't fit inside returned packet it sets desired file position
            // buffer refills, if incoming buffer data start is equal to DFP old data is released, new data is appended
            // if buffer read start is less than DFP decoder checks if it could be moved to a new position - if yes then part is skipped
            // that parts contain overlapping header information (e.g. when new header returned small amount of new info) but media data is non-overlapping
            #endregion

            reader.Seek(0, SeekOrigin.Begin);
            // When a reposition is pending, the buffer is either dropped or skipped into. For
            // example, with 500 bytes buffered from offset 1000, a target of 1200 moves the read
            // position to 200; a target of 1600 drops everything.
            if (reader.DesiredFilePosition != long.MinValue) //not parsing any 256K block:
            {
                //if the last data block is processed and this is the last block then parsing is over
                if (reader.DesiredFilePosition >= reader.FilePosition + reader.Length)
                {
                    // The whole buffer counts as consumed before Flush, which also releases queued
                    // samples; the caller must then deliver data starting at DesiredFilePosition.
                    reader.FilePosition += reader.Length;
                    Flush(); // must call this, the case is that network source stopped connection and signalized flush, but false diagnosis was done if it is processing its queue only
                    return null;
                }
                
                // if stream position doesn't match required position skip the data and repeat (DesiredFilePosition == FilePosition)
                // however skip only if it won't hit the mdat payload or it is skipped
                reader.Seek(DesiredFilePosition - reader.FilePosition, SeekOrigin.Begin); 
                // The reposition is now satisfied, so the request is cleared.
                reader.DesiredFilePosition = long.MinValue;
            }
            
            // The loop ends when the buffer runs out, a box asks for a reposition, or a box stays
            // incomplete. An incomplete last box is resumed on the next call with the new bytes.
            if (!allBoxesParsed)
            {
                bool lastBoxComplete = true;

                do
                {
                    lastBoxComplete = true;

                    Box box = null;
                    // Only the last box in the list can be incomplete, because a new box is
                    // started only after the previous one completed.
                    if (boxes.Count > 0 && !boxes[boxes.Count - 1].IsComplete) //continue parsing incomplete box (not enough bytes to be complete)
                    {
                        box = boxes[boxes.Count - 1];
                        lastBoxComplete = box.Decode(reader);
                    }
                    else // parse new box
                    {
                        // A null result means no box could be read at this point. If the buffered
                        // data reaches the file end and bytes remain unread, those trailing bytes
                        // are skipped.
                        box = Box.Decode(Parameters, reader, long.MaxValue);
                        if (box != null)
                        {
                            boxes.Add(box);
                            lastBoxComplete = box.IsComplete;
                        }
                        else
                        {
                            // do not retry, all data read needed, but garbage was found
                            lastBoxComplete = false;

                            // source file may contain "garbage" tail (EOF not reached, but not content remaining within the buffer)
                            if (reader.FilePosition + reader.Length == FileSize && reader.FilePosition + reader.Position < FileSize)
                            {
                                // Seeking to the end of the buffer marks the trailing bytes as
                                // consumed, so the position update below moves FilePosition to
                                // FileSize.
                                Log.Debug("Drop garbage " + (FileSize - reader.FilePosition - reader.Position) + " bytes in the end of the file");
                                reader.Seek(0, SeekOrigin.End);
                            }
                        }
                    }

                } while (reader.Position < reader.Length && reader.DesiredFilePosition == long.MinValue && lastBoxComplete);

                // A box asked for a reposition, usually to skip over mdat payload.
                if (reader.DesiredFilePosition != long.MinValue)
                {
                    // A target equal to FileSize means no boxes are left. The request is cleared
                    // and the read position rewound to 0, so no buffered bytes are consumed by the
                    // position update below.
                    if (reader.DesiredFilePosition == FileSize)
                    {
                        Log.Debug("Parsed till the end of the file (seek to the end)");
                        reader.DesiredFilePosition = long.MinValue;
                        allBoxesParsed = true;
                        reader.Seek(0, SeekOrigin.Begin);
                    }
                    else 
                    {
                        // Otherwise the rest of the buffer is marked consumed, and the caller will
                        // supply data at the requested offset.
                        reader.Seek(0, SeekOrigin.End); //don't read mdat payload in parsing stage
                    }
                }

                // adjust main file position to current stream position
                reader.FilePosition += reader.Position;

                // and release all buffers remaining in stream
                inputStream.TrimBegin();

                // Network sources try to build the stream list as soon as a usable moov has
                // arrived, without waiting for every top-level box.
                if (Parameters.IsNetwork && CurrentState == State.Uninitialized)
                    checkDescriptorReady();

                // Having consumed bytes up to the file end also counts as having parsed all boxes,
                // even without an explicit reposition to FileSize.
                if (!allBoxesParsed && reader.FilePosition + reader.Position == FileSize)
                {
                    Log.Debug("Parsed till the end of the file (stream ends)");
                    allBoxesParsed = true;
                }

                // Once parsing ends, the descriptor is tried one last time. No supported track
                // means the file cannot be demuxed, so the state becomes Error.
                if (allBoxesParsed && CurrentState == State.Uninitialized)
                {
                    checkDescriptorReady(); //maybe some track hasn't showed up but we still should pass desc now

                    if (CurrentState != State.ParsingMedia)
                    {
                        Log.Error("Failed to find media streams");
                        CurrentState = State.Error;
                    }
                }
            }
            
            // Media reading only runs when no reposition is pending; otherwise the call returns
            // after the box phase.
            if (CurrentState == State.ParsingMedia && reader.DesiredFilePosition == long.MinValue)
            {
                //parse active mdat
                while (true)
                {
                    // A null active mdat means the previous one is finished or a seek happened. If
                    // no mdat is found, reading ends with Eof.
                    if (activeMediaDataBox == null)
                    {
                        findNextMediaDataBox();
                        if (activeMediaDataBox == null)
                        {
                            Log.Debug("All media data parsed");
                            CurrentState = State.Eof;
                            break;
                        }
                    }

                    // The next chunk lies outside the buffer, so the buffer is marked consumed and
                    // the loop exits; the caller must provide data at DesiredFilePosition.
                    if (reader.DesiredFilePosition != long.MinValue)
                    {
                        // read media data payload seek
                        reader.Seek(0, SeekOrigin.End);
                        break;
                    }

                    // Without ReadMediaData the call returns once an mdat has been chosen and
                    // positioned, without consuming payload or trimming the buffer.
                    if (!parameters.ReadMediaData)
                    {
                        return null; //file operation is performed
                    }

                    // read media box bytes directly from the mp4 file
                    bool boxComplete = false;
                    // An incomplete result needs more bytes. A complete one clears the active
                    // mdat, so the next pass asks findNextMediaDataBox for the next one.
                    activeMediaDataBox.DecodeMedia(reader, out boxComplete);
                    if (!boxComplete)
                        break; // need more data

                    // switch to next mdat
                    activeMediaDataBox = null;
                }

                // adjust main file position to current stream position
                reader.FilePosition += reader.Position;

                // and release all buffers remaining in stream
                inputStream.TrimBegin();
                
                // send one second long chunks of decoder packets or less
                if (parameters.Samples.Count > 0)
                {
                    // At Eof every queued sample is released. Otherwise the limit is the smallest
                    // LastQueuedDts among streams that are not at end of stream, and nothing is
                    // released while any such stream is still behind the earliest queued DTS. For
                    // example, with video at 900, audio at 1200 and the earliest queued DTS at 0,
                    // samples up to DTS 900 are returned.
                    long minLastQueuedDts = -1;
                    if (CurrentState == State.Eof)
                    {
                        minLastQueuedDts = long.MaxValue;
                    }
                    else // don't check this for EOF case - otherwise last block won't be processed
                    {
                        // Keys are DTS values in ascending order, so Keys[0] is the earliest
                        // queued DTS.
                        long firstSampleDts = parameters.Samples.Keys[0];
                        foreach (var stream in parameters.Streams.Values)
                        {
                            if (!stream.Eos) // skip other EOS streams
                            {
                                if (stream.LastQueuedDts < firstSampleDts) // don't flush if none of the tracks has appropriate samples (wait for next data)
                                {
                                    minLastQueuedDts = -1;
                                    break;
                                }
                                
                                if (minLastQueuedDts < 0 || minLastQueuedDts > stream.LastQueuedDts) 
                                {
                                    minLastQueuedDts = stream.LastQueuedDts;
                                }
                            }
                        }
                    }
                    // If every stream is at end of stream but the state is not Eof, the limit
                    // stays -1 and nothing is emitted on this call.
                    if (minLastQueuedDts >= 0)
                    {
                        // all streams have required data parsed till the minLastQueuedDts
                        List<PacketBuffer> output = new List<PacketBuffer>();
                        // Ownership of each buffer passes to the caller along with the output
                        // list, so the queue entry is removed without Release.
                        while (parameters.Samples.Count > 0 && parameters.Samples.Keys[0] <= minLastQueuedDts) //last available track DTS for all tracks/keys are equal
                        {
                            output.Add(parameters.Samples.Values[0]);
                            parameters.Samples.RemoveAt(0);
                        }

                        if (output.Count > 0)
                        {
                            return output;
                        }
                    }
                }
            }
            return null; //nothing to process in parsing head or success (return to main loop)
        }

        /// <summary>
        /// Builds the stream list from the first MovieBox. It returns without changing anything
        /// when the movie header, timescale or tracks are missing, so a later call can try again.
        /// Each track that passes the structure checks, uses an audio or video handler and keeps
        /// its media in the same file is turned into a StreamInformation filled from its sample
        /// table. Supported ones are registered and indexed video-first, which switches the state
        /// to ParsingMedia.
        /// </summary>
        private void checkDescriptorReady()
        {
            MovieBox movieBox = null;
            foreach (var box in boxes)
            {
                if (box is MovieBox)
                {
                    movieBox = box as MovieBox;
                    break;
                }
            }
            if (movieBox == null)
                return;

            // A zero timescale is rejected before it is used as a divisor below.
            if (movieBox.Header == null || movieBox.Header.Timescale == 0 || movieBox.Tracks.Count == 0)
                return;

            // Converts the movie duration to InternalTimescale. For example, mvhd duration 60,000
            // at timescale 1000 is 60 seconds, giving 60,000*Den/1000/Num ticks.
            Duration = (long)movieBox.Header.Duration * MediaType.InternalTimescale.Den / (long)movieBox.Header.Timescale / MediaType.InternalTimescale.Num;

            foreach (var track in movieBox.Tracks)
            {
                // A track is skipped unless every nested box needed below exists and there is
                // exactly one data entry.
                if (track.Header == null || track.Media == null || track.Media.Header == null || track.Media.Header.Timescale == 0 || track.Media.Handler == null 
                    || track.Media.Info == null || track.Media.Info.DataInfo == null ||track.Media.Info.SampleTable == null ||
                    track.Media.Info.DataInfo.DataRef == null || track.Media.Info.DataInfo.DataRef.DataEntryBoxes.Count != 1)
                {
                    continue;
                }

                // Only url and alias entries are accepted; the self-reference check comes later.
                if (!(track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] is DataEntryUrlBox 
                    || track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] is DataEntryAliasAtom))
                {
                    continue;
                }

                // The stream timescale is one tick per media-header unit. For example, an mdhd
                // timescale of 44100 becomes 1/44100.
                StreamInformation stream = new StreamInformation
                {
                    Parameters = parameters,
                    TrackId = (uint)track.Header.TrackID,
                    MediaType = { Timescale = new Rational(1, (int)track.Media.Header.Timescale) }
                };

                // in segment sample case audio is not always present in first segment, it could be detected later, however
                // media samples are doesn't have duration and timestamp information and should be skipped until segment 
                // audio/video are mixed, so for now we have to find maximal duration of all medias to convert duration from 'mvhd'
                long duration = Duration;

                // A non-zero mdhd duration replaces the movie-level fallback; this duration is
                // only used to estimate bitrate and frame rate in the stsz case.
                if (track.Media.Header.Duration != 0)
                {
                    duration = ((long)track.Media.Header.Duration) * MediaType.InternalTimescale.Den / (long)track.Media.Header.Timescale / MediaType.InternalTimescale.Num;
                }
                
                // The track language from mdhd comes first; the ES descriptor language is used
                // only when this one is missing.
                if (!string.IsNullOrEmpty(track.Media.Header.Language))
                {
                    stream.MediaType.Metadata.Add("Language", track.Media.Header.Language);
                }
                // Any handler other than audio or video makes continue skip the whole track,
                // because continue inside a switch goes to the next iteration of the foreach.
                switch (track.Media.Handler.HandlerType)
                {
                    case HandlerType.AudioTrack:
                        stream.MediaType.ContentType = ContentType.AUDIO;
                        break;

                    case HandlerType.VideoTrack:
                        stream.MediaType.ContentType = ContentType.VIDEO;
                        break;


                    default:
                        continue;
                }
                // The media must be in this same file, either as a self-contained url entry or as
                // a self-referencing alias.
                if (track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] is DataEntryUrlBox)
                {
                    if (!(track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] as DataEntryUrlBox).IsSelfContained)
                        continue;
                }
                else if (track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] is DataEntryAliasAtom)
                {
                    if (!(track.Media.Info.DataInfo.DataRef.DataEntryBoxes[0] as DataEntryAliasAtom).IsSelfReference)
                        continue;
                }

                // The sample table's children are matched by type. Each one fills a set of
                // StreamInformation arrays that later drive chunk lookup and timing.
                foreach (Box box in track.Media.Info.SampleTable.Subboxes)
                {
                    switch (box.BoxType)
                    {
                        //  Mandatory boxes for single track
                        case BoxType.SampleDescription:
                            SampleDescriptionBox sampleDescriptionBox = box as SampleDescriptionBox;

                            if (sampleDescriptionBox.SampleEntries.Count > 0)
                            {
                                // For AVC, the configuration record becomes CodecPrivateData, and
                                // parsing it fills frame rate and pixel aspect ratio when it
                                // succeeds.
                                if (sampleDescriptionBox.SampleEntries[0] is AvcSampleEntryBox)
                                {
                                    AvcSampleEntryBox entry = sampleDescriptionBox.SampleEntries[0] as AvcSampleEntryBox;

                                    stream.SupportedMediaType = true;
                                    stream.MediaType.CodecId = Codec.H264;
                                    stream.MediaType.Width = (int)entry.Width;
                                    stream.MediaType.Height = (int)entry.Height;

                                    stream.MediaType.CodecPrivateData = entry.AvcConfiguration.AvcPrivateData;
                                    
                                    // parse to read additional data
                                    Codecs.H264.ConfigurationParser parser = new Codecs.H264.ConfigurationParser();
                                    if (parser.Parse(stream.MediaType.CodecPrivateData) >= 0)
                                    {
                                        Rational fr = parser.FrameRate;
                                        if (!fr.IsNull())
                                        {
                                            stream.MediaType.Framerate = MediaType.GetWellKnownFramerate(fr);
                                        }

                                        stream.MediaType.PixelAspectRatio = parser.AspectRatio;
                                    }

                                    // IsAvc set to 1 tells a writer that samples are
                                    // length-prefixed, not Annex B; Encode reads this key.
                                    stream.MediaType.Metadata.Add("IsAvc", "1");

                                    if (stream.MediaType.CodecPrivateData != null && stream.MediaType.CodecPrivateData.Length > 4)
                                    {
                                        // The low two bits of byte 4 hold the lengthSizeMinusOne
                                        // field of the AVC configuration record. For example, 0xFF
                                        // there gives 3 + 1 = 4-byte NAL lengths.
                                        int nalUnitSize = (stream.MediaType.CodecPrivateData[4] & 3) + 1;
                                        stream.MediaType.Metadata.Add("NalUnitSize", nalUnitSize.ToString());
                                    }
                                }
                                else if (sampleDescriptionBox.SampleEntries[0] is Mp4AudioSampleEntryBox)
                                {
                                    Mp4AudioSampleEntryBox entry = sampleDescriptionBox.SampleEntries[0] as Mp4AudioSampleEntryBox;

                                    // With no ES descriptor, the entry is still accepted as AAC
                                    // with a placeholder bitrate.
                                    if (entry.EsDescriptor == null)
                                    {
                                        // fake sample entry, which uses another parent box inside 'wave' box (QT encodings)
                                        // required value is in the next box
                                        
                                        stream.SupportedMediaType = true;
                                        stream.MediaType.CodecId = Codec.AAC;
                                        stream.MediaType.Bitrate = 128000; //stub
                                    }
                                    else
                                    {
                                        // Object types other than these two leave
                                        // SupportedMediaType false, so the track is dropped at the
                                        // end unless another sample-table box sets it.
                                        switch (entry.EsDescriptor.ObjectType)
                                        {
                                            case Mp4ObjectType.Audio:
                                                stream.SupportedMediaType = true;
                                                stream.MediaType.CodecId = Codec.AAC;
                                                break;
                                            case Mp4ObjectType.Audio11172_3:
                                                stream.SupportedMediaType = true;
                                                stream.MediaType.CodecId = Codec.MP3;
                                                break;
                                        }

                                        // Bitrate and private data come from the ES descriptor
                                        // whatever the object type.
                                        stream.MediaType.Bitrate = (int)entry.EsDescriptor.AvgBitrate;
                                        stream.MediaType.CodecPrivateData = entry.EsDescriptor.CodecPrivateData;
                                        if (entry.EsDescriptor.Languages.Count > 0 && !stream.MediaType.Metadata.ContainsKey("Language"))
                                            stream.MediaType.Metadata.Add("Language", entry.EsDescriptor.Languages[0]);                                        
                                    }

                                    stream.MediaType.Channels = (int)entry.ChannelCount;
                                    stream.MediaType.BitsPerSample = (int)entry.SampleSize;
                                    stream.MediaType.SampleRate = (int)entry.SampleRate;
                                    
                                    // Channels and sample rate are assigned just above, before
                                    // this call, so the generated AAC configuration sees them.
                                    if (stream.MediaType.CodecId == Codec.AAC && stream.MediaType.CodecPrivateData == null)
                                    {
                                        // generate CodecPrivateData
                                        Codecs.AAC.ConfigurationParser.GenerateCodecPrivateData(stream.MediaType);
                                    }
                                }
                                else if (sampleDescriptionBox.SampleEntries[0] is Mp4VisualSampleEntryBox)
                                {
                                    Mp4VisualSampleEntryBox entry = sampleDescriptionBox.SampleEntries[0] as Mp4VisualSampleEntryBox;

                                    stream.SupportedMediaType = true;
                                    stream.MediaType.CodecId = Codec.MPEG_4_VISUAL;
                                    stream.MediaType.Width = (int)entry.Width;
                                    stream.MediaType.Height = (int)entry.Height;

                                    // MPEG-4 visual uses its ES descriptor for bitrate and decoder
                                    // configuration, and then reads frame rate and aspect ratio
                                    // the same way as AVC.
                                    stream.MediaType.Bitrate = (int)entry.EsDescriptor.AvgBitrate;
                                    stream.MediaType.CodecPrivateData = entry.EsDescriptor.CodecPrivateData;

                                    // parse to read additional data
                                    Codecs.Mpeg4.ConfigurationParser parser = new Codecs.Mpeg4.ConfigurationParser();
                                    if (parser.Parse(stream.MediaType.CodecPrivateData) >= 0)
                                    {
                                        Rational fr = parser.FrameRate;
                                        if (!fr.IsNull())
                                        {
                                            stream.MediaType.Framerate = MediaType.GetWellKnownFramerate(fr);
                                        }

                                        stream.MediaType.PixelAspectRatio = parser.AspectRatio;
                                    }
                                }
                                else if (sampleDescriptionBox.SampleEntries[0] is Ac3SampleEntryBox)
                                {
                                    // AC-3 and E-AC-3 take channels, sample size, sample rate and
                                    // bitrate straight from their sample entries.
                                    Ac3SampleEntryBox entry = sampleDescriptionBox.SampleEntries[0] as Ac3SampleEntryBox;

                                    stream.SupportedMediaType = true;
                                    stream.MediaType.CodecId = Codec.AC3;

                                    stream.MediaType.Channels = (int)entry.ChannelCount;
                                    stream.MediaType.BitsPerSample = (int)entry.SampleSize;
                                    stream.MediaType.SampleRate = (int)entry.SampleRate;
                                    stream.MediaType.Bitrate = entry.Ac3Specific.Bitrate;
                                }
                                else if (sampleDescriptionBox.SampleEntries[0] is Eac3SampleEntryBox)
                                {
                                    Eac3SampleEntryBox entry = sampleDescriptionBox.SampleEntries[0] as Eac3SampleEntryBox;

                                    stream.SupportedMediaType = true;
                                    stream.MediaType.CodecId = Codec.EAC3;

                                    stream.MediaType.Channels = (int)entry.ChannelCount;
                                    stream.MediaType.BitsPerSample = (int)entry.SampleSize;
                                    stream.MediaType.SampleRate = (int)entry.SampleRate;
                                    stream.MediaType.Bitrate = entry.Eac3Specific.Bitrate;
                                }
                            }
                            break;

                        case BoxType.DecodingTimeToSample:
                            DecodingTimeToSampleBox decodingTimeToSampleBox = box as DecodingTimeToSampleBox;

                            // The stts counts and deltas are kept as run-length arrays.
                            stream.SampleDtsCount = decodingTimeToSampleBox.SampleCount;
                            stream.SampleDtsDelta = decodingTimeToSampleBox.SampleDelta;

                            break;

                        case BoxType.SampleToChunk:
                            SampleToChunkBox sampleToChunkBox = box as SampleToChunkBox;

                            // stsc runs map chunks to samples-per-chunk and sample description
                            // index.
                            stream.FirstChunk = sampleToChunkBox.FirstChunk;
                            stream.SamplesPerChunk = sampleToChunkBox.SamplesPerChunk;
                            stream.SampleDescriptionIndex = sampleToChunkBox.SampleDescriptionIndex;
                            break;

                        case BoxType.SampleSize:
                            SampleSizeBox sampleSizeBox = box as SampleSizeBox;

                            // FixedSampleSize holds the box's single size value, and EntrySize
                            // holds the per-sample list.
                            stream.FixedSampleSize = sampleSizeBox.SampleSize;

                            stream.SampleCount = sampleSizeBox.SampleCount;
                            stream.SampleSize = sampleSizeBox.EntrySize;

                            // Video bitrate and frame rate are estimated from the sample table
                            // only when the codec data left them unset and the duration is
                            // positive.
                            if (stream.MediaType.ContentType == ContentType.VIDEO && duration > 0)
                            {
                                // Bits per second: total bytes times 8 divided by the duration in
                                // seconds. For example, 10,000,000 bytes over 100 s gives 800,000.
                                if (stream.MediaType.Bitrate == 0)
                                    stream.MediaType.Bitrate = (int)(sampleSizeBox.TrackSize * 8 * MediaType.InternalTimescale.Den / duration / MediaType.InternalTimescale.Num);

                                if (stream.MediaType.Framerate.IsNull())
                                {
                                    // Samples per second, for example 3000 samples over 100 s
                                    // gives 30. If that does not match a well-known rate, it is
                                    // rounded to a whole number over 1.
                                    double framerate = (double)sampleSizeBox.SampleCount * MediaType.InternalTimescale.Den / duration / MediaType.InternalTimescale.Num;
                                    stream.MediaType.Framerate = MediaType.GetWellKnownFramerate(framerate);
                                    if (stream.MediaType.Framerate.IsNull())
                                    {
                                        stream.MediaType.Framerate = new Rational((int)Math.Round(framerate), 1);
                                    }
                                }
                            }

                            break;

                        case BoxType.ChunkOffset:
                            ChunkOffsetBox chunkOffsetBox = box as ChunkOffsetBox;

                            // stco and co64 both fill ChunkOffset, so later code sees a single
                            // offset array.
                            stream.ChunkOffset = chunkOffsetBox.ChunkOffset;

                            break;

                        case BoxType.ChunkOffset64:
                            ChunkOffset64Box chunkOffset64Box = box as ChunkOffset64Box;

                            stream.ChunkOffset = chunkOffset64Box.ChunkOffset;

                            break;
    
                        //  Optional boxes for single track
                        case BoxType.CompositionTimeToSample:
                            CompositionTimeToSampleBox compositionTimeToSampleBox = box as CompositionTimeToSampleBox;

                            // Composition offsets come from ctts when it is present.
                            stream.SamplePtsCount = compositionTimeToSampleBox.SampleCount;
                            stream.SamplePtsOffset = compositionTimeToSampleBox.SampleOffset;

                            break;

                        case BoxType.SyncSample:
                            SyncSampleBox syncSampleBox = box as SyncSampleBox;

                            // Sync sample numbers from stss; CleanPoints stays unset when the
                            // track has no stss.
                            stream.CleanPoints = syncSampleBox.SampleNumber;

                            break;                                        
                    }
                }

                // Only supported tracks are registered, keyed by track id. A repeated track id
                // would make SortedList.Add throw.
                if (stream.SupportedMediaType)
                {
                    // this track could be copied into output tracks collection
                    parameters.Streams.Add(stream.TrackId, stream);
                    Log.DebugFormat("Detected supported track {0} type {1}", stream.TrackId, stream.MediaType);
                }
            }

            // sort input tracks by Content Type (audio later than video)
            if (parameters.Streams.Count > 0)
            {
                // Video streams come first, then audio. Within each type the order follows
                // ascending track id, because Streams is a SortedList. StreamIndex records each
                // stream's position.
                streamIndex2IsoStreamId = new List<uint>();

                // demux video first
                foreach (var stream in parameters.Streams.Values)
                {
                    if (stream.MediaType.ContentType == ContentType.VIDEO)
                    {
                        stream.StreamIndex = streamIndex2IsoStreamId.Count;
                        streamIndex2IsoStreamId.Add(stream.TrackId);
                    }
                }

                // then add audio
                foreach (var stream in parameters.Streams.Values)
                {
                    if (stream.MediaType.ContentType == ContentType.AUDIO)
                    {
                        stream.StreamIndex = streamIndex2IsoStreamId.Count;
                        streamIndex2IsoStreamId.Add(stream.TrackId);
                    }
                }

                // Reaching ParsingMedia is what lets decode start reading media.
                CurrentState = State.ParsingMedia;
            }
        }


        /// <summary>
        /// Chooses the stream whose next chunk should be read, finds the mdat that holds that
        /// chunk, and either seeks inside the buffer or asks for a new file position. When no
        /// stream can be served, the state becomes Eof.
        /// </summary>
        private void findNextMediaDataBox()
        {
            // find suitable MDAT box to parse next data in the file

            // old type of LastStreamId == LastFilePosition
            // this value is required to not pick single stream with the lowest file position continuosly
            uint findStreamId = 0;
            // After 100 or more consecutive reads from one stream, that stream is skipped for this
            // choice, unless it is the only one not at end of stream.
            if (parameters.ConsecutiveReads >= 100) // major consecutive reads indicate highly uneven load - audio with video in one file (preinterleaved)
            {
                // require the next track read
                findStreamId = parameters.LastReadStream;

                // check if there is no other active tracks
                bool lastStream = true;
                foreach (var s in parameters.Streams.Values)
                {
                    if (s.TrackId != findStreamId && !s.Eos)
                    {
                        lastStream = false;
                        break;
                    }
                }
                if (lastStream)
                {
                    findStreamId = 0; // leave it as is (search first stream for all file parts locations)
                }
            }

            // targetStreamId 0 means no candidate yet; the first stream that is not skipped always
            // becomes the candidate.
            uint targetStreamId = 0;
            long minDts = -1;
            long minFilePosition = -1;
            int eosStreamCount = 0;
            
            // reset LastStreamId and do full search
            foreach (var s in parameters.Streams.Values)
            {
                // perform seek to different I-frames, so I-frames and video blocks should be cashed
                if (seekTimestamp >= 0)
                {
                    // The seek runs on every stream before the Eos test, so the test sees each
                    // stream's state after its seek.
                    s.Seek(seekTimestamp);
                }

                if (s.Eos)
                {
                    ++eosStreamCount;
                    continue;
                }

                // skip locked stream - consecutiveReads condition if always overwritten by things below if there is no stalled stream
                if (s.TrackId == findStreamId)
                    continue;

                // find the most appropriate stream
                if (targetStreamId == 0 || s.LastDts <= minDts - 30000000 || 
                    (s.LastFilePosition < minFilePosition && s.LastDts < minDts + 30000000)) //30,000,000 (100sec) - empirical limit
                {
                    // A stream replaces the candidate if it is at least 30,000,000 DTS units
                    // earlier, or if its file position is lower and it is less than 30,000,000
                    // units later. For example, A at DTS 0 and position 5000 loses to B at DTS
                    // 10,000,000 and position 1000; at DTS 40,000,000, B would lose.
                    targetStreamId = s.TrackId;
                    minDts = s.LastDts;
                    minFilePosition = s.LastFilePosition;
                }
            }

            // The seek is applied once, even if no mdat is found.
            seekTimestamp = -1; //one time

            // Reading continues only when some stream is still active and a candidate was found.
            if (eosStreamCount < parameters.Streams.Count && targetStreamId > 0)
            {
                parameters.LastReadStream = 0;
                parameters.ConsecutiveReads = 0;
                // The chosen mdat is the one whose range [FilePosition, FilePosition + Size)
                // contains the chunk offset.
                foreach (var box in boxes)
                {
                    if (box is MediaDataBox)
                    {
                        MediaDataBox mdatBox = box as MediaDataBox;
                        if (mdatBox.FilePosition <= minFilePosition && mdatBox.FilePosition + (long)mdatBox.Size > minFilePosition)
                        {
                            activeMediaDataBox = mdatBox;
                            break;
                        }
                    }
                }
                // A chunk offset outside every known mdat ends reading with Eof.
                if (activeMediaDataBox == null)
                {
                    Log.DebugFormat("Can't find suitable mdat box for chunk {0}", minFilePosition);
                    CurrentState = State.Eof;
                    return;
                }

                // A chunk starting before the buffer or past its end needs a reposition. An offset
                // exactly at the buffer end counts as inside and is reached by a seek.
                if (minFilePosition < reader.FilePosition || minFilePosition > reader.FilePosition + reader.Length)
                {
                    reader.DesiredFilePosition = minFilePosition;
                    Log.DebugFormat("Seek to {0} required, current file position {1}", reader.DesiredFilePosition, reader.FilePosition + reader.Length);
                    return;
                }
                // The chunk is already buffered, so the read position moves to it relative to
                // FilePosition.
                reader.Seek(minFilePosition - reader.FilePosition, SeekOrigin.Begin);
                return;
            }

            // no suitable MDATs - end of file or only a few blocks (60+ samples) per track collected
            CurrentState = State.Eof;
        }

        /// <summary>
        /// Builds the complete output box tree from the stream descriptor: one trak per supported
        /// stream, a udta metadata block, ftyp, and a layout chosen by WriteMediaDataLast and
        /// UseSegments. It registers each supported stream in parameters.Streams and
        /// streamIndex2IsoStreamId, and picks the anchor track.
        /// </summary>
        private void initializeWriter(List<MediaType> sd)
        {
            
            DateTime now = DateTime.Now;

            // The movie header uses 1000 units per second, so movie and track header durations are
            // in milliseconds.
            movieBox = new MovieBox {Parameters = parameters};
            movieBox.Header = new MovieHeaderBox 
            {Parameters = parameters, CreationTime = now, ModificationTime = now, Timescale = 1000 };
            movieBox.Subboxes.Add(movieBox.Header);

            // create separate box to show that it is an ISO fragmented stream
            MovieExtendsBox movieExtendsBox = null;
            // The mvex box marks the output as fragmented, and gets one trex per track below.
            if (parameters.UseSegments)
            {
                movieExtendsBox = new MovieExtendsBox {Parameters = parameters};
            }

            // trackId starts at 1 and grows only for supported streams; its final value becomes
            // NextTrackID.
            int index = -1;
            uint trackId = 1;
            // With a 600 ms maximum fragment, minFragmentSize is 300 ms; these values size the
            // preallocated arrays and the samples per chunk.
            int maxFragmentDuration = 600; // in milliseconds
            long minFragmentSize = (maxFragmentDuration / 2); // in milliseconds
            bool containsAvc = false;
            double sampleRateMultiplier = 1.0; // to correct allocation sizes for high bitrate stream

            //create tracks
            foreach (var streamType in sd)
            {
                index++;

                // The working type is a clone, so changing timescale and codec data never alters
                // the caller's descriptor.
                MediaType output = streamType.Clone();

                bool supportedMediaType = false;
                int maxSamplesAllocateCount = 0;
                int maxSamplesPerChunk = 0;

                switch (output.ContentType)
                {
                    case ContentType.VIDEO: // video
                    case ContentType.TIMECODE:
                        // set timescale
                        if (output.Framerate.IsNull())
                        {
                            // Video without a frame rate uses a 1/90000 timescale with 3000 ticks
                            // per frame.
                            output.Timescale = new Rational(1, 90000);
                            output.FrameDuration = 3000;
                        } else
                        {
                            // With a known frame rate, each frame lasts 1000 ticks. For example,
                            // 25 fps gives timescale 1/25000, and 30000/1001 gives (int)29970.03 =
                            // 29970.
                            output.Timescale = new Rational(1, (int)(output.Framerate.ToDouble() * 1000));
                            output.FrameDuration = 1000;
                            // Above 30 fps the movie box reservation is scaled; for example, 60
                            // fps doubles it.
                            if (output.Framerate.ToDouble() > 30)
                            {
                                sampleRateMultiplier = output.Framerate.ToDouble() / 30;
                            }
                        }

                        switch (output.CodecId)
                        {
                            case Codec.MPEG_4_VISUAL:
                                supportedMediaType = true;
                                break;

                            case Codec.H264:
                                supportedMediaType = true;
                                containsAvc = true;
                                // H.264 codec data is converted to AVC configuration form before
                                // it goes into the avcC box.
                                Codecs.H264.ConfigurationParser.ConvertCodecPrivateDataToAvc(output);
                                break;

                            case Codec.TIMECODE:
                                supportedMediaType = true;
                                break;
                        }

                        // For example, at 25 fps this preallocates 600*25/1 = 15,000 sample slots
                        // and allows 300*25/1/1000 = 7 samples per chunk. At 30000/1001 it gives
                        // 17,982 slots and 8 per chunk.
                        maxSamplesAllocateCount = (int)(maxFragmentDuration) * output.Framerate.Num / output.Framerate.Den;
                        maxSamplesPerChunk = (int)(minFragmentSize * output.Framerate.Num / output.Framerate.Den / 1000);

                        break;

                    case ContentType.AUDIO: // audio
                        // Audio ticks once per PCM sample, so the timescale is 1/SampleRate.
                        output.Timescale = new Rational(1, output.SampleRate);

                        switch(output.CodecId)
                        {
                            case Codec.MPEG_4_AUDIO_BSAC:
                            case Codec.AAC:
                                supportedMediaType = true;
                                // At 48 kHz with 1024-sample frames, this preallocates
                                // 600*48000/1024 = 28,125 slots, and 300*48000/1024/1000 gives 14
                                // samples per chunk.
                                maxSamplesAllocateCount = (maxFragmentDuration * output.SampleRate / 1024);
                                maxSamplesPerChunk = (int)(minFragmentSize * output.SampleRate / 1024 / 1000);
                                output.FrameDuration = 1024;
                                break;
                        }

                        break;

                    default:
                        output.Timescale = new Rational(1, 90000);
                        break;
                }

                // Unsupported streams get no trak and no track id, and they are left out of
                // streamIndex2IsoStreamId.
                if (!supportedMediaType)
                {
                    Log.DebugFormat("Input stream {0} media type {1} is not supported, skip it", index, streamType);
                    continue;
                }

                // Low rates round the chunk size to zero; for example, 2 fps gives 300*2/1000 = 0,
                // which is raised to 1.
                if (maxSamplesPerChunk == 0)
                {
                    maxSamplesPerChunk = 1; //should be one at least, otherwise all samples will be written one per chunk
                }

                // LastDts starts at 0. SourceMediaType keeps the original input type, and
                // MediaType holds the adjusted output type.
                StreamInformation stream = new StreamInformation
                {
                    Parameters = parameters,
                    StreamIndex = index,
                    TrackId = trackId++,
                    SourceMediaType = streamType.Clone(),
                    MediaType = output,
                    SupportedMediaType = true,
                    Samples = new SortedList<long, PacketBuffer>(new DuplicateKeyComparer<long>()),
                    MaxSamplesPerChunk = maxSamplesPerChunk,
                    LastDts = 0
                };

                // most containers support only one sample description per track
                // "mp4 encoder doesn't support new sample entry", "track level sd might be deprecated"

                // preallocate memory to randomly set values, it will be trimmed after 
                stream.InitializeArrays(maxSamplesAllocateCount, stream.MediaType.ContentType != ContentType.VIDEO);
                
                parameters.Streams.Add(stream.TrackId, stream);
                streamIndex2IsoStreamId.Add(stream.TrackId);

                // selection of anchor track (video preferred)
                if (output.ContentType == ContentType.AUDIO || output.ContentType == ContentType.VIDEO)
                {
                    // The first audio or video track becomes the anchor, and the first video track
                    // later replaces an audio anchor. Timecode tracks are never chosen.
                    if (parameters.AnchorTrackId == 0)
                    {
                        parameters.AnchorTrackId = stream.TrackId;
                    }
                    else if (output.ContentType == ContentType.VIDEO && parameters.Streams[parameters.AnchorTrackId].MediaType.ContentType != ContentType.VIDEO)
                    {
                        parameters.AnchorTrackId = stream.TrackId;
                    }
                }

                #region Track Construction
                /////////////////
                // Track
                TrackBox trackBox = new TrackBox {Parameters = parameters};
                // Each trak is added both to the Tracks list, which flushBoxes searches, and to
                // Subboxes, which is what gets encoded.
                movieBox.Tracks.Add(trackBox);
                movieBox.Subboxes.Add(trackBox);

                // Width is scaled by the pixel aspect ratio and both sizes are shifted into 16.16
                // fixed point. For example, width 720 with aspect 16/15 gives 768 << 16.
                trackBox.Header = new TrackHeaderBox 
                {
                    Parameters = parameters,
                    Flags = 3, //TrackEnabled | TrackInMovie,
                    CreationTime = now, ModificationTime = now,
                    TrackID = stream.TrackId,
                    Volume = (short)(output.ContentType == ContentType.AUDIO ? 0x100 : 0),
                    Width = (uint)((output.ContentType != ContentType.AUDIO ? output.Width * output.PixelAspectRatio.Num / output.PixelAspectRatio.Den : 0) << 16),
                    Height = (uint)((output.ContentType != ContentType.AUDIO ? output.Height : 0) << 16)
                };

                // Audio tracks keep flags 3; all other tracks also get bit 4.
                if (output.ContentType != ContentType.AUDIO)
                {
                    trackBox.Header.Flags |= 4; // enabled in preview
                }

                EditListContBox editList = null;
                // An edit list is added only with an expected duration and PrefillHeaders: a
                // single entry covering the whole expected duration, starting at media time 0 at
                // normal rate.
                if (parameters.ExpectedFileDuration.Ticks > 0)
                {
                    if (parameters.PrefillHeaders)
                    {
                        editList = new EditListContBox();
                        EditListBox editListBox = new EditListBox();
                        editListBox.Entries.Add(new EditListBox.Entry() 
                        {
                            SegmentDuration = (ulong)parameters.ExpectedFileDuration.TotalMilliseconds,
                            MediaTime = 0,
                            MediaRateInteger = 1,
                            MediaRateFraction = 0
                        });
                        editList.Subboxes.Add(editListBox);
                    }
                }

                // Subboxes are added in the order they are encoded: tkhd, optional edts, then
                // mdia.
                trackBox.Media = new MediaBox {Parameters = parameters};

                trackBox.Subboxes.Add(trackBox.Header);
                if (editList != null)
                    trackBox.Subboxes.Add(editList);
                trackBox.Subboxes.Add(trackBox.Media);

                // The mdhd timescale is the reciprocal of the stream timescale. For example,
                // 1/25000 gives 25000.
                trackBox.Media.Header = new MediaHeaderBox 
                {
                    Parameters = parameters,
                    CreationTime = now, ModificationTime = now,
                    Timescale = (uint)(output.Timescale.Den / output.Timescale.Num)
                };

                // The Language metadata key carries a language through from reading, where
                // checkDescriptorReady sets it, into the output mdhd.
                if (output.Metadata.ContainsKey("Language"))
                {
                    trackBox.Media.Header.Language = output.Metadata["Language"];
                }

                trackBox.Media.Handler = new HandlerBox { Parameters = parameters };

                // Each content type gets a matching handler; other types keep the handler's
                // defaults.
                switch (output.ContentType)
                {
                    case ContentType.AUDIO:
                        trackBox.Media.Handler.HandlerType = HandlerType.AudioTrack;
                        trackBox.Media.Handler.Name = "SoundHandler";
                        break;

                    case ContentType.VIDEO:
                        trackBox.Media.Handler.HandlerType = HandlerType.VideoTrack;
                        trackBox.Media.Handler.Name = "VideoHandler";
                        break;

                    case ContentType.TIMECODE:
                        trackBox.Media.Handler.HandlerType = HandlerType.TimecodeTrack;
                        trackBox.Media.Handler.Name = "";
                        break;
                }
                
                trackBox.Media.Info = new MediaInfoBox { Parameters = parameters };
                trackBox.Media.Subboxes.Add(trackBox.Media.Header);
                trackBox.Media.Subboxes.Add(trackBox.Media.Handler);
                trackBox.Media.Subboxes.Add(trackBox.Media.Info);

                // Video and audio get their own media header box. Timecode gets a generic header
                // with base and timecode info children.
                switch (output.ContentType)
                {
                    case ContentType.VIDEO:
                        trackBox.Media.Info.Header = new VideoHeaderBox { Parameters = parameters };
                        break;

                    case ContentType.AUDIO:
                        trackBox.Media.Info.Header = new SoundHeaderBox { Parameters = parameters };
                        break;

                    case ContentType.TIMECODE:
                        BaseMediaInformationHeaderAtom generic = new BaseMediaInformationHeaderAtom { Parameters = parameters };
                        BaseMediaInfoAtom generic1 = new BaseMediaInfoAtom();
                        TimecodeMediaInformationAtom generic2 = new TimecodeMediaInformationAtom();
                        generic.Subboxes.Add(generic1);
                        generic.Subboxes.Add(generic2);
                        trackBox.Media.Info.Header = generic;
                        break;
                }

                trackBox.Media.Info.DataInfo = new DataInfoBox { Parameters = parameters };
                trackBox.Media.Info.SampleTable = new SampleTableBox { Parameters = parameters };

                trackBox.Media.Info.Subboxes.Add(trackBox.Media.Info.Header);
                trackBox.Media.Info.Subboxes.Add(trackBox.Media.Info.DataInfo);
                trackBox.Media.Info.Subboxes.Add(trackBox.Media.Info.SampleTable);

                // A single url entry with flag 1, which is the self-contained form that
                // checkDescriptorReady accepts when reading.
                trackBox.Media.Info.DataInfo.DataRef = new DataReferenceBox { Parameters = parameters };
                trackBox.Media.Info.DataInfo.Subboxes.Add(trackBox.Media.Info.DataInfo.DataRef);

                // Exactly one data entry, matching the reading-side check that requires a count of
                // one.
                trackBox.Media.Info.DataInfo.DataRef.DataEntryBoxes.Add(
                    new DataEntryUrlBox {Parameters = parameters, Flags = 1});

                // Each codec gets a single sample entry, and flushBoxes relies on it being at
                // index 0.
                SampleDescriptionBox sampleDescriptionBox = new SampleDescriptionBox { Parameters = parameters };

                switch (output.CodecId)
                {
                    case Codec.H264:
                        AvcSampleEntryBox avcSampleEntryBox = new AvcSampleEntryBox
                        {
                            Parameters = parameters,
                            Width = (ushort) output.Width,
                            Height = (ushort) output.Height,
                            CompressorName = "AVC Coding",
                            AvcConfiguration = new AvcConfigurationBox
                            {
                                Parameters = parameters,
                                AvcPrivateData = output.CodecPrivateData
                            }
                        };
                        avcSampleEntryBox.Subboxes.Add(avcSampleEntryBox.AvcConfiguration);
                        sampleDescriptionBox.SampleEntries.Add(avcSampleEntryBox);
                        break;

                    case Codec.MPEG_4_VISUAL:
                        Mp4VisualSampleEntryBox mp4VisualSampleEntryBox = new Mp4VisualSampleEntryBox
                        {
                            Parameters = parameters,
                            Width = (ushort) output.Width,
                            Height = (ushort) output.Height,
                            CompressorName = "MPEG4 Coding",
                            EsDescriptor = new Mp4EsDescriptorBox
                            {
                                Parameters = parameters,
                                ObjectType = Mp4ObjectType.Visual,
                                StreamType = Mp4StreamType.Visual,
                                BufferSizeDb = 0,
                                MaxBitrate = (uint) output.Bitrate,
                                AvgBitrate = (uint) output.Bitrate,
                                CodecPrivateData = output.CodecPrivateData
                            }
                        };

                        if (output.Metadata.ContainsKey("Language"))
                        {
                            mp4VisualSampleEntryBox.EsDescriptor.Languages.Add(output.Metadata["Language"]);
                        }

                        mp4VisualSampleEntryBox.Subboxes.Add(mp4VisualSampleEntryBox.EsDescriptor);
                        sampleDescriptionBox.SampleEntries.Add(mp4VisualSampleEntryBox);
                        break;

                    case Codec.AAC:
                    case Codec.MPEG_4_AUDIO_BSAC:
                        Mp4AudioSampleEntryBox mp4AudioSampleEntryBox = new Mp4AudioSampleEntryBox
                        {
                            Parameters = parameters,
                            ChannelCount = (ushort) output.Channels,
                            SampleSize = (ushort) (output.BitsPerSample == 0 ? 0x10 : output.BitsPerSample),
                            SampleRate = (ushort) output.SampleRate,
                            EsDescriptor = new Mp4EsDescriptorBox
                            {
                                Parameters = parameters,
                                ObjectType = Mp4ObjectType.Audio,
                                StreamType = Mp4StreamType.Audio,
                                BufferSizeDb = 0,
                                MaxBitrate = (uint) output.Bitrate,
                                AvgBitrate = (uint) output.Bitrate,
                                CodecPrivateData = output.CodecPrivateData
                            }
                        };

                        if (output.Metadata.ContainsKey("Language"))
                        {
                            mp4AudioSampleEntryBox.EsDescriptor.Languages.Add(output.Metadata["Language"]);
                        }

                        mp4AudioSampleEntryBox.Subboxes.Add(mp4AudioSampleEntryBox.EsDescriptor);
                        sampleDescriptionBox.SampleEntries.Add(mp4AudioSampleEntryBox);
                        break;

                    case Codec.TIMECODE:
                        TimecodeSampleDescriptionAtom timecodeAtom = new TimecodeSampleDescriptionAtom
                        {
                            //CodecPrivateData is bigendian uint32
                            Flags = 2,
                            Timescale = (int) Math.Round((double) output.Timescale.Den / (double) output.Timescale.Num),
                            FrameDuration = (int) output.FrameDuration,
                            NumberOfFrames = (byte) Math.Round((double) output.Framerate.Num / output.Framerate.Den)
                        };
                        // The extra flag bit is set only when the frame rate denominator is not 1.
                        if (output.Framerate.Den != 1)
                        {
                            timecodeAtom.Flags |= 1;
                        }

                        sampleDescriptionBox.SampleEntries.Add(timecodeAtom);
                        break;
                }

                trackBox.Media.Info.SampleTable.Subboxes.Add(sampleDescriptionBox);

                // In segment mode each track gets a trex. Video defaults to non-sync samples, and
                // flushBoxes clears that for the first sample of each run.
                if (movieExtendsBox != null)
                {
                    TrackExtendsBox trackExtendsBox = new TrackExtendsBox
                    {
                        Parameters = parameters,
                        TrackID = stream.TrackId
                    };
                    if (output.ContentType == ContentType.VIDEO)
                    {
                        trackExtendsBox.DefaultSampleFlagsSampleIsNonSyncSample = true;
                    }
                    else
                    {
                        trackExtendsBox.DefaultSampleFlagsSampleIsNonSyncSample = false;
                    }

                    movieExtendsBox.Subboxes.Add(trackExtendsBox);
                }

                Log.DebugFormat("Created track {0}: {1}", stream.TrackId, output);
                #endregion
            }

            // mvex is added after all trak boxes.
            if (movieExtendsBox != null)
            {
                movieBox.Subboxes.Add(movieExtendsBox);
            }

            // create user data
            UserDataBox userDataBox = new UserDataBox { Parameters = parameters };
            // The user data box holds a metadata box with a handler and an item list carrying the
            // encoder name.
            movieBox.Subboxes.Add(userDataBox);

            // create metadata
            MetadataBox metadataBox = new MetadataBox { Parameters = parameters };
            userDataBox.Subboxes.Add(metadataBox); 

            HandlerBox handlerBox = new HandlerBox { Parameters = parameters, HandlerType = HandlerType.Metadata, HandlerVendor = HandlerVendor.Apple };
            metadataBox.Subboxes.Add(handlerBox);
            
            ItemListAtom itemListAtom = new ItemListAtom { Parameters = parameters };
            metadataBox.Subboxes.Add(itemListAtom);

            // The encoder name includes the assembly's major, minor and build version numbers.
            Version version = typeof(IsoFormatParser).Assembly.GetName().Version;
            string encodingName = string.Format("TordeNex MP4 Library {0}.{1}.{2}",version.Major, version.Minor, version.Build);

            itemListAtom.Subboxes.Add(new EncodingAtom { Parameters = this.Parameters, StringValue = encodingName});

            //finish the movie box:
            movieBox.Header.NextTrackID = trackId;

            // create file type box
            FileTypeBox ftypBox = new FileTypeBox {Parameters = parameters, MajorBrand = Brand.Isom, MinorVersion = 0};
            // The avc1 brand is added only when at least one H.264 track was created.
            ftypBox.CompatibleBrands.Add(Brand.Isom);
            ftypBox.CompatibleBrands.Add(Brand.Iso2);
            ftypBox.CompatibleBrands.Add(Brand.Mp41);
            if (containsAvc)
            {
                ftypBox.CompatibleBrands.Add(Brand.Avc1);
            }

            // create preallocation free box
            FreeSpaceBox preallocate = new FreeSpaceBox { BoxType = BoxType.Free, Parameters = parameters, Size = 8 };
            // Segment mode creates its mdat in initializeSegment instead.
            if (!parameters.UseSegments)
            {
                activeMediaDataBox = new MediaDataBox { Parameters = parameters };
            }
            // prealloc space for additional media and timed data
            if (parameters.WriteMediaDataLast)
            {
                // With no expected duration, one hour is assumed. For example, 1.5 h at 60 fps
                // gives 3 h, or 6,291,456 bytes; the integer division and multiply by 8 round down
                // to a multiple of 8.
                double hoursDuration = parameters.ExpectedFileDuration.TotalHours * sampleRateMultiplier;
                if (hoursDuration == 0)
                    hoursDuration = 1;
                movieBoxPreserveSize = (ulong)(hoursDuration * MovieBoxPreserveSizePerHour) / 8 * 8; //2MB per hour

                // The free box takes whatever the reservation leaves after the moov, so mdat
                // starts at a fixed offset.
                spaceMoovPreserve =
                    new FreeSpaceBox
                    {
                        BoxType = BoxType.Free,
                        Parameters = parameters,
                        Size = (long)movieBoxPreserveSize - movieBox.Size
                    };

                // Layout: ftyp, moov, reserved free space, 8-byte free, mdat. Encode writes the
                // first four boxes before the mdat header.
                boxes.Add(ftypBox);
                boxes.Add(movieBox);
                boxes.Add(spaceMoovPreserve);

                boxes.Add(preallocate);

                boxes.Add(activeMediaDataBox);
                return;
            }

            // fragmented streaming here
            if (parameters.UseSegments)
            {
                // Segment layout: only ftyp and moov, which the first Flush writes as the
                // initialization header.
                boxes.Add(ftypBox);
                boxes.Add(movieBox);
                return;
            }
            // Default layout: ftyp, 8-byte free, mdat, then moov. Encode emits only the boxes
            // before mdat, and the final flush appends moov after the media.
            boxes.Add(ftypBox);
            boxes.Add(preallocate);

            boxes.Add(activeMediaDataBox);
            boxes.Add(movieBox);
        }

        private void initializeSegment()
        {
            // Each new fragment takes the next sequence number.
            movieFragmentBox = new MovieFragmentBox { Parameters = parameters };
            movieFragmentBox.Header = new MovieFragmentHeaderBox { Parameters = parameters, SequenceNumber = segmentSequenceNo++};            
            movieFragmentBox.Subboxes.Add(movieFragmentBox.Header);

            foreach (var streams in Parameters.Streams.Values)
            {
                TrackFragmentBox trackFragment = new TrackFragmentBox { Parameters = parameters };
                movieFragmentBox.Tracks.Add(trackFragment);
                movieFragmentBox.Subboxes.Add(trackFragment);
                // The flags value marks the tfhd as carrying default sample flags.
                trackFragment.Header = new TrackFragmentHeaderBox
                {
                    Parameters = parameters,
                    Flags = 0x020000, //traf-sample-flags-present,
                    TrackID = streams.TrackId
                };
                // The base decode time is the DTS just after the previous fragment's last sample,
                // or 0 when nothing was written. It is read before the Reset below.
                trackFragment.DecodeTime = new TrackFragmentDecodeTimeBox
                {
                    Parameters = parameters, 
                    Version = 1, // 64bit 
                    BaseMediaDecodeTime = (ulong)((streams.LastDtsIndex >= 0) ? streams.LastDts + streams.SampleDtsDelta[streams.LastDtsIndex] : 0)
                };
                // there is no TrackFragmentRunBox yet, it will be added in flushBoxes
                
                trackFragment.Subboxes.Add(trackFragment.Header);
                trackFragment.Subboxes.Add(trackFragment.DecodeTime);

                // LastDts is saved around Reset and restored afterwards, so DTS values keep
                // increasing across fragments.
                long lastDts = streams.LastDts;
                streams.Reset();
                streams.LastDts = lastDts;
            }

            // A fresh mdat collects this fragment's samples in its cache until flushBoxes writes
            // it after the moof.
            activeMediaDataBox = new MediaDataBox { Parameters = parameters};

            // The moof is added before the mdat, matching the order flushBoxes writes them in.
            boxes.Add(movieFragmentBox);
            boxes.Add(activeMediaDataBox);
        }
    }
}
