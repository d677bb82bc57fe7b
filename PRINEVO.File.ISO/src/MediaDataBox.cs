/*
 * Carries sample bytes in both directions. On network reads, Decode takes each stream's next
 * sample, in file-position order, out of the buffered window into the shared DTS-keyed sample
 * list, and asks for a seek when that sample lies outside the window. When writing, EncodeMedia
 * queues incoming samples per stream and holds them back until the anchor track sets the base
 * timestamp. It then writes one stream's chunk at a time through CacheStream. With PrefillHeaders,
 * prefillData first lays out estimated slots that writePrefilledData fills in order, and
 * FlushMedia drains every queue at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;

using PRINEVO.Common;
using PRINEVO.Media;

namespace PRINEVO.File.ISO
{
    class MediaDataBox: Box
    {
        /// <summary>
        /// The stream whose queued samples EncodeMedia is currently writing. Null means a stream
        /// has to be chosen again on the next call.
        /// </summary>
        private StreamInformation activeStream;

        /// <summary>
        /// One reserved slot of the estimated layout: the output offset where its bytes start, how
        /// many bytes were reserved, the track, its DTS in the stream's source timescale, and
        /// whether it was laid out as a keyframe.
        /// </summary>
        private struct PrefillInfo
        {
            public long Position { get; set; }
            public int  Size { get; set; }
            public uint StreamId { get; set; }
            public long Dts { get; set; }
            public bool Keyframe { get; set; }
        }
        /// <summary>
        /// prefillInfoIndex is the next slot to fill. writePrefilledData advances it for every
        /// sample it writes or gap slot it fills. Once it reaches the array length, EncodeMedia
        /// drops every further sample.
        /// </summary>
        private PrefillInfo[] prefillInfo;
        private int prefillInfoIndex;

        /// <summary>
        /// These buffers are created by prefillData, owned by this box and returned to their
        /// allocators in Dispose.
        /// </summary>
        private PacketBuffer videoBuffer;
        private EndianBinaryWriter videoWriter;
        private PacketBuffer audioBuffer;

        /// <summary>
        /// Stays true until a sample has passed through the write loop. While it is true,
        /// EncodeMedia runs prefillData, prefers a timed-text stream as the first active stream and
        /// skips the chunk-switch check.
        /// </summary>
        private bool firstMediaFrame = true;

        public MediaDataBox()
            : base()
        {
            this.BoxType = BoxType.MediaData;
        }

        /// <summary>
        /// Each resource is released and then set to null, so a second Dispose releases nothing
        /// twice before reaching base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            if (this.CacheStream != null)
            {
                this.CacheStream.Dispose();
                this.CacheStream = null;
            }
            if (this.videoWriter != null)
            {
                this.videoWriter.Dispose();
                this.videoWriter = null;
            }
            if (this.videoBuffer != null)
            {
                this.videoBuffer.Release();
                this.videoBuffer = null;
            }
            if (this.audioBuffer != null)
            {
                this.audioBuffer.Release();
                this.audioBuffer = null;
            }
            base.Dispose();
        }

        /// <summary>
        /// Created on the first EncodeMedia call from one big-allocator buffer. Without segments it
        /// buffers writes, and is copied to writer.BaseStream and rewound whenever the next sample
        /// would not fit, and in FlushMedia. With segments it grows by appended buffers, is never
        /// flushed here, and sample positions are offsets inside it.
        /// </summary>
        public PacketBufferStream CacheStream { get; private set; }

        /// <summary>
        /// Returns false until the header is parsed. headerFinished keeps a later call from
        /// decoding the header again.
        /// </summary>
        public override Boolean Decode(EndianBinaryReader reader)
        {
            if(!this.headerFinished)
            {
                if(base.Decode(reader))
                {
                    this.headerFinished = true;
                }
                else
                {
                    return false;
                }
            }

            // This end is relative to the buffered window. For example, a header starting at
            // window offset 100 with headerSize 8 and Size 5000 leaves Position at 108, so the end
            // is 108 − 8 + 5000 = 5100.
            Int64 boxEndPosition = reader.Position - this.headerSize + (Int64)this.Size;
            Boolean endOfBox    = false;

            // Only network sources pull samples out of the payload here. Other sources skip the
            // payload at once and mark the box complete.
            if (Parameters.IsNetwork)
            {
                DecodeMedia(reader, out endOfBox);
            }
            else
            {
                endOfBox = true;
            }

            if (endOfBox)
            {
                // When the box end is past the buffered bytes, the reader cannot seek there.
                // Instead it records the file-absolute target (window start plus end) for the
                // caller, and the box still counts as complete.
                if (boxEndPosition > reader.Length)
                {
                    reader.DesiredFilePosition = reader.FilePosition + boxEndPosition;
                    Log.DebugFormat("Seek to {0} required, current file position {1}", reader.DesiredFilePosition, reader.FilePosition + reader.Length);
                }
                else
                {
                    reader.Seek(boxEndPosition, SeekOrigin.Begin);
                }
                IsComplete = true;
            }

            // In network mode this stays false while samples remain. The caller calls Decode again
            // after more data arrives or the requested seek is done, and the header is not
            // re-read.
            return IsComplete;
        }

        /// <summary>
        /// Stream positions are absolute file offsets, while reader.Position is relative to a
        /// window that starts at reader.FilePosition and holds Length bytes. The loop stops in
        /// three cases: no stream has a sample left (end of box), the next sample starts outside
        /// the window (a seek is requested), or it starts inside but ends beyond it (the method
        /// waits for more data without requesting a seek).
        /// </summary>
        public void DecodeMedia(EndianBinaryReader reader, out bool endOfBox)
        {
            endOfBox = false;
            while (true)
            {
                var stream = findNextReadStream(reader);
                if (stream == null)
                {
                    Log.Debug("End of box");
                    endOfBox = true;
                    break;
                }
                else if (stream.LastFilePosition < reader.FilePosition || stream.LastFilePosition >= reader.FilePosition + reader.Length)
                {
                    reader.DesiredFilePosition = stream.LastFilePosition;
                    Log.DebugFormat("Seek to {0} required, current cached positions {1}-{2}", reader.DesiredFilePosition, reader.FilePosition, reader.FilePosition + reader.Length);
                    break;
                }
                else if (stream.LastFilePosition + stream.LastSampleSize > reader.FilePosition + reader.Length)
                {
                    break;
                }

                // Converts the absolute sample position into a window offset before seeking.
                if (stream.LastFilePosition != reader.FilePosition + reader.Position)
                {
                    Log.DebugFormat("Seek cached stream to {0} ({1}), current position {2} ({3})", stream.LastFilePosition - reader.FilePosition, stream.LastFilePosition, reader.Position, reader.FilePosition + reader.Position);
                    reader.Seek(stream.LastFilePosition - reader.FilePosition, SeekOrigin.Begin);
                }

                // The pooled buffer is locked at exactly the sample's size and is handed to
                // Parameters.Samples together with the sample.
                PacketBuffer sample = MediaGlobal.LockBuffer((int)stream.LastSampleSize);
                reader.Read(sample.Buffer, 0, (int)stream.LastSampleSize);
                sample.ActualSize = (int)stream.LastSampleSize;
                
                sample.StreamIndex = stream.StreamIndex;
                sample.Dts = stream.LastDts;
                sample.Pts = stream.LastPts;
                // Every audio sample is marked as a keyframe and clean point. Video samples are
                // marked only when the stream reports its current sample as a keyframe.
                if (stream.MediaType.ContentType == ContentType.Audio || stream.IsKeyframe)
                {
                    sample.KeyFrame = true;
                    sample.CleanPoint = true;
                }

                stream.LastQueuedDts = sample.Dts;
                // One list holds every track's samples, keyed by DTS. SortedList.Add throws
                // ArgumentException when another sample already has the same DTS.
                Parameters.Samples.Add(sample.Dts, sample);

                // findNextReadStream resets the counter whenever a different track is chosen.
                // After 100 samples in a row from one track, with more than one stream present,
                // reading stops and the box is reported as ended.
                if (!Parameters.IsNetwork)
                {
                    Parameters.ConsecutiveReads += 1;
                    if (Parameters.Streams.Count > 1 && Parameters.ConsecutiveReads >= 100)
                    {
                        Log.DebugFormat("Track {0} has been read {1} times in a row, forcibly switch to another track", stream.TrackId, Parameters.ConsecutiveReads);
                        endOfBox = true;
                        break;
                    }
                }

                // Moves the stream's position, size and timestamps on to its next sample, which
                // the next loop pass picks up.
                stream.MoveNext();
            }
        }

        /// <summary>
        /// Called once per incoming sample. It takes its own reference (AddRef) for every sample it
        /// keeps in a queue, so the caller's reference stays the caller's. Many paths return
        /// without writing anything and leave the sample queued.
        /// </summary>
        public void EncodeMedia(EndianBinaryWriter writer, PacketBuffer sample, uint trackId)
        {
            // Once every prefilled slot has been used, further samples are discarded without being
            // queued.
            if(Parameters.PrefillHeaders && this.prefillInfo != null && this.prefillInfoIndex >= this.prefillInfo.Length)
            {
                return;
            }

            if (this.CacheStream == null)
            {
                this.CacheStream = new PacketBufferStream(MediaGlobal.BigAllocator.LockBuffer(), 0, MediaGlobal.BigAllocator.BufferSize);
            }

            StreamInformation stream = Parameters.Streams[trackId];
            // Queue keys must increase strictly per track. A DTS at or below the last one is keyed
            // as last + 1: for example, last 1000 and incoming 990 gives key 1001. sample.Dts
            // stays 990 and is still what the relative timestamps use.
            long dts = sample.Dts;
            if(stream.LastOriginalDts >= sample.Dts)
            {
                Log.WarnFormat("Track {0} DTS {1} non-monotonic timestamp, last timestamp {2}", trackId, sample.Dts, stream.LastOriginalDts);
                dts = stream.LastOriginalDts + 1;
            }

            // Until the anchor track delivers a sample, samples of other tracks are kept as
            // pre-roll. When the anchor sample arrives, its DTS becomes BaseTimestamp, and kept
            // audio or video samples keyed earlier are released. Other content types keep theirs.
            if (Parameters.BaseTimestamp == long.MinValue)
            {
                if (trackId == Parameters.AnchorTrackId)
                {
                    Parameters.BaseTimestamp = sample.Dts;
                    Log.DebugFormat("Initialized base timestamp {0}", Parameters.BaseTimestamp);

                    foreach (var preRollStream in Parameters.Streams.Values)
                    {
                        if(preRollStream.TrackId == trackId
                        || (preRollStream.MediaType.ContentType != ContentType.Audio && preRollStream.MediaType.ContentType != ContentType.Video))
                        {
                            continue;
                        }
                        // Queues are sorted by key, so index 0 is always the earliest remaining
                        // sample.
                        while(preRollStream.Samples.Count > 0 && preRollStream.Samples.Keys[0] < Parameters.BaseTimestamp)
                        {
                            var s = preRollStream.Samples.Values[0];
                            Log.DebugFormat("Drop kept pre-roll sample track {0} DTS {1} PTS {2} base timestamp {3}", preRollStream.TrackId, s.Dts, s.Pts, Parameters.BaseTimestamp);
                            preRollStream.Samples.RemoveAt(0);
                            s.Release();
                        }
                    }
                }
                else
                {
                    Log.DebugFormat("Keep pre-roll sample track {0} DTS {1} PTS {2}", trackId, sample.Dts, sample.Pts);
                    stream.Samples.Add(dts, sample);
                    stream.LastOriginalDts = dts;
                    sample.AddRef();
                    return;
                }
            }
            else if (sample.Dts < Parameters.BaseTimestamp)
            {
                Log.DebugFormat("Drop pre-roll sample track {0} DTS {1} PTS {2} base timestamp {3}", trackId, sample.Dts, sample.Pts, Parameters.BaseTimestamp);
                return;
            }

            stream.Samples.Add(dts, sample);
            stream.LastOriginalDts = dts;
            // This reference belongs to the queue and is released after the sample is written.
            sample.AddRef();

            if (Parameters.PrefillHeaders)
            {
                // The layout needs the first sample of every stream as placeholder data, so
                // nothing is written until each stream has queued at least one.
                if (this.firstMediaFrame)
                {
                    foreach(var s in Parameters.Streams.Values)
                    {
                        if(s.Samples.Count == 0)
                        {
                            return;
                        }
                    }
                    this.prefillData(writer);
                }
                // With prefill, the next slot's track decides which stream is written, whatever
                // track the incoming sample belongs to.
                if(this.prefillInfo != null)
                {
                    if (this.prefillInfoIndex < this.prefillInfo.Length)
                    {
                        this.activeStream = Parameters.Streams[this.prefillInfo[this.prefillInfoIndex].StreamId];
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Without prefill, the first active stream is the incoming sample's track. On the very
            // first frame it is instead the first timed-text stream in track order, if there is
            // one.
            if(this.activeStream == null)
            {
                this.activeStream = Parameters.Streams[trackId];
                if (this.firstMediaFrame)
                {
                    foreach(var s in Parameters.Streams.Values)
                    {
                        if (s.MediaType.CodecId == Codec.TimedText)
                        {
                            this.activeStream = s;
                            break;
                        }
                    }
                }
            }

            // A sample for a track other than the active one stays queued. The active chunk is cut
            // short only when another stream has backed up to twice its MaxSamplesPerChunk (40
            // queued when that is 20). The next stream is then the one with the earliest queued
            // DTS, excluding the track just closed.
            if (this.activeStream.TrackId != trackId && !this.firstMediaFrame)
            {
                foreach (var otherStream in Parameters.Streams.Values)
                {
                    if (otherStream.TrackId != this.activeStream.TrackId && otherStream.Samples.Count >= otherStream.MaxSamplesPerChunk * 2)
                    {
                        this.activeStream.FinishChunk();
                        this.findNextWriteStream(this.activeStream.TrackId);
                        return;
                    }
                }
                return;
            }

            // Writes the active queue in DTS order. It stops when the queue runs empty, when a
            // finished chunk moves writing to another track, or when timed text or an exhausted
            // layout clears activeStream.
            while (this.activeStream != null)
            {
                if (this.activeStream.Samples.Count == 0)
                {
                    return;
                }

                sample = this.activeStream.Samples.Values[0];
                this.activeStream.Samples.RemoveAt(0);

                // Room is made before writing: segment mode appends another buffer, otherwise the
                // cached bytes are written out and the cache rewinds. The position below is
                // writer.Position plus the cache offset, or the cache offset alone with segments.
                if (this.CacheStream.Position + sample.ActualSize > this.CacheStream.Length)
                {
                    if (Parameters.UseSegments)
                    {
                        this.CacheStream.Append(MediaGlobal.BigAllocator.LockBuffer(), 0, MediaGlobal.BigAllocator.BufferSize);
                    }
                    else
                    {
                        this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                        this.CacheStream.Position = 0;
                    }
                }

                long position       = (Parameters.UseSegments ? 0 : writer.Position) + this.CacheStream.Position;
                int size            = sample.ActualSize;
                // Timestamps are made relative to BaseTimestamp: a base of 90,000 and a sample DTS
                // of 93,600 give relativeDts 3,600.
                long relativeDts    = sample.Dts - Parameters.BaseTimestamp;
                long relativePts    = sample.Pts - Parameters.BaseTimestamp;
                bool keyframe       = sample.KeyFrame;

                // A text sample is written whole as a keyframe with its own, not base-relative,
                // timestamps. Clearing activeStream ends the loop, so the next call chooses a
                // stream again.
                if (this.activeStream.MediaType.CodecId == Codec.TimedText)
                {
                    this.CacheStream.Write(sample.Buffer, 0, sample.ActualSize);
                    this.activeStream.AppendFrame(position, sample.Dts, sample.Pts, true, size);
                    this.activeStream = null;
                }
                else if (Parameters.PrefillHeaders)
                {
                    this.writePrefilledData(writer, sample, relativeDts, relativePts);
                    if (this.prefillInfoIndex < this.prefillInfo.Length)
                    {
                        // After the sample is placed, the next slot picks the next stream, or null
                        // once the layout is used up.
                        this.activeStream = Parameters.Streams[this.prefillInfo[this.prefillInfoIndex].StreamId];
                    }
                    else
                    {
                        this.activeStream = null;
                    }
                }
                else
                {
                    this.CacheStream.Write(sample.Buffer, 0, sample.ActualSize);
                    // When AppendFrame returns true, the stream with the earliest queued DTS among
                    // all tracks becomes active. The loop continues only if that is still the
                    // incoming sample's track.
                    if (this.activeStream.AppendFrame(position, relativeDts, relativePts, keyframe, size))
                    {
                        this.findNextWriteStream(0);
                        if (this.activeStream == null || this.activeStream.TrackId != trackId)
                        {
                            sample.Release();
                            break;
                        }
                    }
                }
                // Drops the queue's reference now that the bytes are in CacheStream.
                sample.Release();
                this.firstMediaFrame = false;
            }
        }

        /// <summary>
        /// Does nothing until a base timestamp exists, so held pre-roll samples are never written
        /// here. With final, each stream's queue is written out in DTS order, one stream after
        /// another, and its chunk is finished. Then, outside segment mode, the remaining cached
        /// bytes are written to writer.BaseStream. A non-final call only does that last step.
        /// </summary>
        public void FlushMedia(EndianBinaryWriter writer, bool final)
        {
            if (Parameters.BaseTimestamp == long.MinValue)
            {
                return;
            }

            if (final)
            {
                foreach (var stream in Parameters.Streams.Values)
                {
                    while (stream.Samples.Count > 0)
                    {
                        var sample = stream.Samples.Values[0];
                        stream.Samples.RemoveAt(0);

                        if (this.CacheStream.Position + sample.ActualSize > this.CacheStream.Length)
                        {
                            if (Parameters.UseSegments)
                            {
                                this.CacheStream.Append(MediaGlobal.BigAllocator.LockBuffer(), 0, MediaGlobal.BigAllocator.BufferSize);
                            }
                            else
                            {
                                this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                                this.CacheStream.Position = 0;
                            }
                        }

                        long position = (Parameters.UseSegments ? 0 : writer.Position) + this.CacheStream.Position;
                        this.CacheStream.Write(sample.Buffer, 0, sample.ActualSize);
                        stream.AppendFrame(position, sample.Dts - Parameters.BaseTimestamp, sample.Pts - Parameters.BaseTimestamp, sample.KeyFrame, sample.ActualSize);
                        sample.Release();
                    }
                    stream.FinishChunk();
                }
            }

            if (this.CacheStream.Position > 0 && !Parameters.UseSegments)
            {
                this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                this.CacheStream.Position = 0;
            }
        }

        /// <summary>
        /// Picks the stream, not at end, whose next sample has the lowest file position at or after
        /// this box's start and before the file end. On a tie the stream met first in track-ID
        /// order wins. Choosing a different track resets the consecutive-read count.
        /// </summary>
        private StreamInformation findNextReadStream(EndianBinaryReader reader)
        {
            StreamInformation result = null;
            foreach (var stream in Parameters.Streams.Values)
            {
                if (!stream.Eos && stream.LastFilePosition >= this.FilePosition && stream.LastFilePosition < reader.FileSize)
                {
                    if (result == null || stream.LastFilePosition < result.LastFilePosition)
                    {
                        result = stream;
                    }
                }
            }

            if (result != null && Parameters.LastReadStream != result.TrackId)
            {
                Parameters.LastReadStream = result.TrackId;
                Parameters.ConsecutiveReads = 0;
            }

            return result;
        }

        /// <summary>
        /// Sets activeStream to the stream, other than skipTrackId, whose earliest queued key is
        /// smallest, or to null when none has samples. The strict comparison gives ties to the
        /// lower track ID.
        /// </summary>
        private void findNextWriteStream(uint skipTrackId)
        {
            this.activeStream = null;
            foreach (var stream in Parameters.Streams.Values)
            {
                if (stream.TrackId != skipTrackId && stream.Samples.Count > 0)
                {
                    if (this.activeStream == null || stream.Samples.Keys[0] < this.activeStream.Samples.Keys[0])
                    {
                        this.activeStream = stream;
                    }
                }
            }
        }

        /// <summary>
        /// Builds, once, an estimated layout of every sample for ExpectedFileDuration, so that
        /// table entries exist before the real data. Each audio or video stream's first queued
        /// sample is written MaxSamplesPerChunk times into the cache as placeholder data. Tracks
        /// are then walked chunk by chunk, and each slot reserves a byte range and appends a frame.
        /// The walk moves on to another track when AppendFrame reports finished or the track
        /// reaches the expected duration.
        /// </summary>
        private void prefillData(EndianBinaryWriter writer)
        {
            int sampleCount = 0;
            // Per-track state keyed by track ID: next slot index, last laid-out DTS, reserved
            // frame and keyframe sizes, keyframe interval, placeholder position and size, DTS
            // limit and finished flag.
            var chunkInfoPerStream = new SortedList<uint, int>();
            var positionPerStream = new SortedList<uint, long>();
            var sampleBitratePerStream = new SortedList<uint, int>();
            var chunkBitratePerStream = new SortedList<uint, int>();
            var chunkSamplesPerStream = new SortedList<uint, int>();
            var keyChunkPositionPerStream = new SortedList<uint, long>();
            var keyChunkSizePerStream = new SortedList<uint, int>();
            var chunkRepresentativeSamplePositionPerStream = new SortedList<uint, long>();
            var trackFinishedPerStream = new SortedList<uint, bool>();

            foreach(var stream in Parameters.Streams.Values)
            {
                if(stream.MediaType.CodecId == Codec.TimedText)
                {
                    continue;
                }

                chunkInfoPerStream.Add(stream.TrackId, 0);
                positionPerStream.Add(stream.TrackId, 0);
                keyChunkPositionPerStream.Add(stream.TrackId, -1);
                keyChunkSizePerStream.Add(stream.TrackId, -1);
                trackFinishedPerStream.Add(stream.TrackId, false);

                // The limit is the expected duration in the stream's source timescale. With Num =
                // 1 and Den = 90,000, 10 s is 100,000,000 ticks × 90,000 / 1 / 10,000,000 =
                // 900,000. Otherwise the duration's raw ticks are used.
                long ticksLimit = Parameters.ExpectedFileDuration.Ticks;
                if(stream.SourceMediaType.Timescale != MediaType.InternalTimescale)
                {
                    ticksLimit = Parameters.ExpectedFileDuration.Ticks * stream.SourceMediaType.Timescale.Den / stream.SourceMediaType.Timescale.Num / TimeSpan.TicksPerSecond;
                }
                chunkRepresentativeSamplePositionPerStream.Add(stream.TrackId, ticksLimit);

                switch (stream.MediaType.ContentType)
                {
                    case ContentType.Video:
                        {
                            var sample = stream.Samples.Values[0];
                            // The placeholder's position is the output offset of the first copy,
                            // about to be written.
                            keyChunkPositionPerStream[stream.TrackId] = writer.Position + this.CacheStream.Position;
                            keyChunkSizePerStream[stream.TrackId] = sample.ActualSize;
                            for (int i = 0; i < stream.MaxSamplesPerChunk; i++)
                            {
                                if (this.CacheStream.Position + sample.ActualSize > this.CacheStream.Length)
                                {
                                    this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                                    this.CacheStream.Position = 0;
                                }
                                this.CacheStream.Write(sample.Buffer, 0, sample.ActualSize);
                            }
                            // The frame count for the duration: 10 s at 30000/1001 is 100,000,000
                            // × 30,000 / 10,000,000 / 1001 = 299 frames.
                            sampleCount += (int)((long)Parameters.ExpectedFileDuration.Ticks * stream.MediaType.Framerate.Num / TimeSpan.TicksPerSecond / stream.MediaType.Framerate.Den);
                            int chunkBitrate;
                            // An ordinary frame reserves 1.5 times the average bytes per frame:
                            // 4,000,000 bps at 25/1 gives 4,000,000 × 1 × 3 / 25 / 8 / 2 = 30,000
                            // bytes. Every tenth frame is a keyframe and reserves Bitrate / 8,
                            // which is 500,000 bytes here.
                            chunkBitrate = (int)((long)stream.MediaType.Bitrate * stream.MediaType.Framerate.Den * 3 / stream.MediaType.Framerate.Num / 8 / 2);
                            sampleBitratePerStream.Add(stream.TrackId, chunkBitrate);
                            chunkBitrate = stream.MediaType.Bitrate / 8;
                            chunkBitratePerStream.Add(stream.TrackId, chunkBitrate);
                            chunkSamplesPerStream.Add(stream.TrackId, (int)(10));

                            // A full big-allocator buffer, counted as entirely used. Byte 4 is set
                            // to 12 and every later byte to 0xFF, and videoWriter writes into this
                            // same buffer.
                            this.videoBuffer = MediaGlobal.BigAllocator.LockBuffer();
                            this.videoBuffer.ActualSize = this.videoBuffer.Size;
                            this.videoWriter = new EndianBinaryWriter(new PacketBufferStream(this.videoBuffer));
                            this.videoBuffer.Buffer[4] = 12;
                            for(int j = 5; j < this.videoBuffer.Size; j++)
                            {
                                this.videoBuffer.Buffer[j] = 0xFF;
                            }
                            break;
                        }
                    case ContentType.Audio:
                        {
                            var sample = stream.Samples.Values[0];
                            keyChunkPositionPerStream[stream.TrackId] = writer.Position + this.CacheStream.Position;
                            keyChunkSizePerStream[stream.TrackId] = sample.ActualSize;
                            for (int i = 0; i < stream.MaxSamplesPerChunk; i++)
                            {
                                if (this.CacheStream.Position + sample.ActualSize > this.CacheStream.Length)
                                {
                                    this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                                    this.CacheStream.Position = 0;
                                }
                                this.CacheStream.Write(sample.Buffer, 0, sample.ActualSize);
                            }
                            // Audio frames are duration × SampleRate / FrameDuration: 10 s at
                            // 48,000 Hz with 1024-sample frames gives 468. 128,000 bps reserves
                            // 128,000 × 1024 × 3 / 48,000 / 8 / 2 = 512 bytes per frame, and every
                            // audio slot is a keyframe.
                            sampleCount += (int)((long)Parameters.ExpectedFileDuration.Ticks * stream.MediaType.SampleRate / TimeSpan.TicksPerSecond / stream.MediaType.FrameDuration);
                            int chunkBitrate;
                            chunkBitrate = (int)((long)stream.MediaType.Bitrate * stream.MediaType.FrameDuration * 3 / stream.MediaType.SampleRate / 8 / 2);
                            sampleBitratePerStream.Add(stream.TrackId, chunkBitrate);

                            // Taken from the smaller allocator and zero-filled over its whole
                            // size.
                            this.audioBuffer = MediaGlobal.Allocator.LockBuffer();
                            this.audioBuffer.ActualSize = this.audioBuffer.Size;
                            for(int j = 0; j < this.audioBuffer.Size; j++)
                            {
                                this.audioBuffer.Buffer[j] = 0;
                            }
                            break;
                        }
                }
            }

            // The layout starts with the anchor track, at the output offset just after the
            // placeholder copies.
            uint anchorTrackId = Parameters.AnchorTrackId;
            var anchorStream = Parameters.Streams[anchorTrackId];
            long currentPosition = writer.Position + this.CacheStream.Position;

            // The array is sized from the sum of all tracks' frame counts. i advances only when a
            // slot is recorded, and the loop also ends once every track is finished.
            this.prefillInfo = new PrefillInfo[sampleCount];
            for(int i = 0; i < sampleCount; )
            {
                int chunkIndex = chunkInfoPerStream[anchorTrackId]++;
                long dts = 0;
                long relativeDts = 0;
                int size = 0;
                bool keyframe = false;
                long samplePosition = currentPosition;
                int sampleSize = 0;
                switch (anchorStream.MediaType.ContentType)
                {
                    case ContentType.Audio:
                        {
                            // A slot's DTS is its index times the frame duration in the source
                            // timescale. With 1024-sample frames at 48,000 Hz, Num = 1 and Den =
                            // 48,000, index 3 gives 3 × 1024 × 48,000 / 48,000 / 1 = 3,072.
                            dts = chunkIndex * anchorStream.MediaType.FrameDuration * anchorStream.SourceMediaType.Timescale.Den / anchorStream.MediaType.SampleRate / anchorStream.SourceMediaType.Timescale.Num;
                            relativeDts = dts;
                            size = sampleBitratePerStream[anchorTrackId];
                            keyframe = true;
                            if (keyChunkPositionPerStream[anchorTrackId] >= 0)
                            {
                                samplePosition = keyChunkPositionPerStream[anchorTrackId];
                                sampleSize = keyChunkSizePerStream[anchorTrackId];
                            }
                            else
                            {
                                sampleSize = size;
                            }
                        }
                        break;
                    case ContentType.Video:
                        {
                            dts = ((long)chunkIndex) * anchorStream.MediaType.Framerate.Den * anchorStream.SourceMediaType.Timescale.Den / anchorStream.MediaType.Framerate.Num / anchorStream.SourceMediaType.Timescale.Num;
                            relativeDts = dts;
                            // Indexes 0, 10, 20 and so on are laid out as keyframes with the
                            // larger reserved size.
                            if ((chunkIndex % chunkSamplesPerStream[anchorTrackId]) == 0)
                            {
                                keyframe = true;
                                size = chunkBitratePerStream[anchorTrackId];
                            }
                            else
                            {
                                size = sampleBitratePerStream[anchorTrackId];
                            }
                            // The table entry points at the placeholder copy with its size, while
                            // the slot records the reserved range at currentPosition. The else
                            // branch applies only when no placeholder position was recorded.
                            if (keyChunkPositionPerStream[anchorTrackId] >= 0)
                            {
                                samplePosition = keyChunkPositionPerStream[anchorTrackId];
                                sampleSize = keyChunkSizePerStream[anchorTrackId];
                            }
                            else
                            {
                                sampleSize = size;
                            }
                        }
                        break;
                }
                bool finished = false;
                // A slot at or beyond the DTS limit is not recorded, and the track is marked
                // finished instead.
                if(relativeDts < chunkRepresentativeSamplePositionPerStream[anchorTrackId])
                {
                    finished = anchorStream.AppendFrame(samplePosition, dts, relativeDts, keyframe, sampleSize);
                    this.prefillInfo[i].Position = currentPosition;
                    this.prefillInfo[i].Size = size;
                    this.prefillInfo[i].StreamId = anchorTrackId;
                    this.prefillInfo[i].Dts = dts;
                    this.prefillInfo[i].Keyframe = keyframe;
                    positionPerStream[anchorTrackId] = dts;
                    currentPosition += size;
                    i++;
                }
                else
                {
                    finished = true;
                    trackFinishedPerStream[anchorTrackId] = true;
                }
                // The next track is the unfinished non-text track whose last laid-out DTS is
                // smallest, with ties going to the lowest track ID. Zero means none is left, and
                // the layout stops.
                if(finished)
                {
                    long positionToUse = Int64.MaxValue;
                    anchorTrackId = 0;
                    foreach(var trackPositionPair in positionPerStream)
                    {
                        if(Parameters.Streams[trackPositionPair.Key].MediaType.CodecId != Codec.TimedText
                        && trackFinishedPerStream[trackPositionPair.Key] == false
                        && trackPositionPair.Value < positionToUse)
                        {
                            positionToUse = trackPositionPair.Value;
                            anchorTrackId = trackPositionPair.Key;
                        }
                    }
                    if(anchorTrackId == 0)
                    {
                        break;
                    }
                    anchorStream = Parameters.Streams[anchorTrackId];
                }
            }
        }

        /// <summary>
        /// dts and pts arrive base-relative. dts is turned into a frame index and compared with
        /// LastUpdatedSampleIndex so that each slot gets one entry, in order.
        /// </summary>
        private void writePrefilledData(EndianBinaryWriter writer, PacketBuffer sample, long dts, long pts)
        {
            long position   = writer.Position + this.CacheStream.Position;
            int size        = this.prefillInfo[this.prefillInfoIndex].Size;
            long relativeDts = dts;

            switch (this.activeStream.MediaType.ContentType)
            {
                case ContentType.Audio:
                    {
                        // This inverts the slot formula: a DTS of 3,072 at 48,000 Hz, 1024-sample
                        // frames, Num = 1 and Den = 48,000 gives 3,072 × 48,000 × 1 / 1024 /
                        // 48,000 = 3.
                        relativeDts = dts * this.activeStream.MediaType.SampleRate * this.activeStream.SourceMediaType.Timescale.Num / this.activeStream.MediaType.FrameDuration / this.activeStream.SourceMediaType.Timescale.Den;
                        break;
                    }
                case ContentType.Video:
                    {
                        relativeDts = dts * this.activeStream.MediaType.Framerate.Num * this.activeStream.SourceMediaType.Timescale.Num / this.activeStream.MediaType.Framerate.Den / this.activeStream.SourceMediaType.Timescale.Den;
                        break;
                    }
            }

            // Say the last index is 5. Index 6 is the normal case. Index 9 skips more than one
            // slot, so 6 to 8 are filled first. Indexes 4, 5 and 7 are written as they are. Index
            // 3 or lower is dropped without using a slot.
            if (relativeDts != this.activeStream.LastUpdatedSampleIndex + 1)
            {
                if (relativeDts > this.activeStream.LastUpdatedSampleIndex + 2)
                {
                    Log.DebugFormat("Track {0} filling a gap of {1} samples", this.activeStream.TrackId, relativeDts - this.activeStream.LastUpdatedSampleIndex - 1);
                    long sampleIndex = this.activeStream.LastUpdatedSampleIndex + 1;
                    for (long i = sampleIndex; i < relativeDts; i++)
                    {
                        long dtsToFill = 0;
                        long ptsToFill = 0;
                        switch (this.activeStream.MediaType.ContentType)
                        {
                            case ContentType.Audio:
                                {
                                    dtsToFill   = i * this.activeStream.MediaType.FrameDuration * this.activeStream.SourceMediaType.Timescale.Den / this.activeStream.MediaType.SampleRate / this.activeStream.SourceMediaType.Timescale.Num;
                                    ptsToFill   = dtsToFill;
                                    break;
                                }
                            case ContentType.Video:
                                {
                                    dtsToFill   = i * this.activeStream.MediaType.Framerate.Den * this.activeStream.SourceMediaType.Timescale.Den / this.activeStream.MediaType.Framerate.Num / this.activeStream.SourceMediaType.Timescale.Num;
                                    ptsToFill   = dtsToFill;
                                    break;
                                }
                        }
                        // Each missing frame becomes a zero-size, non-key entry at the current
                        // output position and uses up one slot.
                        this.activeStream.UpdateFrame(position, dtsToFill, ptsToFill, false, 0);
                        this.prefillInfoIndex += 1;
                        // If the layout moves to another track part-way through a gap, the real
                        // sample goes back on the active queue under a free key at or below its
                        // DTS. AddRef is needed because EncodeMedia releases the sample after this
                        // returns. Filling resumes when this track is active again.
                        if (this.prefillInfoIndex >= this.prefillInfo.Length || this.prefillInfo[this.prefillInfoIndex].StreamId != this.activeStream.TrackId)
                        {
                            long keyToInsert = sample.Dts;
                            while (this.activeStream.Samples.ContainsKey(keyToInsert))
                            {
                                keyToInsert -= 1;
                            }
                            this.activeStream.Samples.Add(keyToInsert, sample);
                            sample.AddRef();
                            Log.DebugFormat("Track {0} chunk finished, filled {1} samples, filling will continue on the next chunk", this.activeStream.TrackId, i - sampleIndex + 1);
                            return;
                        }
                    }
                }
                else if (relativeDts < this.activeStream.LastUpdatedSampleIndex - 1)
                {
                    Log.DebugFormat("Track {0} unexpected frame {1} last written frame {2}, dropping the frame", this.activeStream.TrackId, relativeDts, this.activeStream.LastUpdatedSampleIndex);
                    return;
                }
            }

            // The bytes written are the sample's actual size, not the size reserved for the slot.
            size = sample.ActualSize;
            this.CacheStream.Write(sample.Buffer, 0, size);
            if (size > sample.ActualSize)
            {
                if (this.CacheStream.Position + (size - sample.ActualSize) > this.CacheStream.Length)
                {
                    this.CacheStream.CopyTo(writer.BaseStream, 0, (int)this.CacheStream.Position, false);
                    this.CacheStream.Position = 0;
                }

                switch (this.activeStream.MediaType.CodecId)
                {
                    case Codec.MPEG4_AVC:
                        if(size - sample.ActualSize <= 5)
                        {
                            for(int i = 0; i < (size - sample.ActualSize); i++)
                            {
                                this.CacheStream.WriteByte(0);
                            }
                            break;
                        }
                        this.videoWriter.Seek(0, SeekOrigin.Begin);
                        this.videoWriter.Write(size - sample.ActualSize - 4);
                        this.CacheStream.Write(this.videoBuffer.Buffer, 0, (size - sample.ActualSize));
                        break;
                    case Codec.MPEG4_AAC:
                        this.CacheStream.Write(this.audioBuffer.Buffer, 0, (size - sample.ActualSize));
                        break;
                }
            }
            // Replaces the laid-out entry with the real position, timestamps, keyframe flag and
            // size, then advances to the next slot.
            this.activeStream.UpdateFrame(position, dts, pts, sample.KeyFrame, size);
            this.prefillInfoIndex += 1;
        }
    }
}
