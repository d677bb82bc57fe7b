/*
 * Holds one track's sample tables and the cursors that move over them, both for reading samples
 * and for building tables while frames are written. Reading starts with Seek, and each MoveNext
 * then steps one sample through the run-length timing tables and the chunk layout, giving the
 * current timestamp, file position, size and keyframe flag. Writing needs InitializeArrays first
 * and then AppendFrame for each frame, with FinishChunk closing chunks and IncreaseArrays doubling
 * tables as they fill. UpdateFrame rewrites sizes, chunk offsets and keyframes in a second pass
 * with its own chunk cursor. Reading and appending move the same Last* properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class StreamInformation : IDisposable
    {
        /// <summary>
        /// Sizes of the samples in the chunk UpdateFrame is filling, held back until the chunk is
        /// full and then copied into SampleSize; allocated once with MaxSamplesPerChunk entries.
        /// </summary>
        private int[] chunkSampleSizes;
        /// <summary>
        /// UpdateFrame's own chunk cursor, separate from the public LastChunk* properties that
        /// AppendFrame and MoveNext move; -1 in lastChunkOffset means no update-pass chunk is open.
        /// </summary>
        private long lastChunkOffset = -1;
        private long lastChunkIndex = -1;
        private int lastChunkSampleIndex = -1;
        /// <summary>
        /// File position and first sample index of the chunk being updated, written to ChunkOffset
        /// and SampleSize once it fills.
        /// </summary>
        private long chunkOffset = -1;
        private int chunkFirstSampleIndex = -1;
        /// <summary>
        /// Index in cleanPoints of the first original keyframe entry the update pass has not yet
        /// passed; ExtendedCleanPoints reports originals from here on, after the updated ones.
        /// </summary>
        private int lastCleanPointOffset = 0;
        private int lastUpdatedCleanPointIndex = -1;
        /// <summary>
        /// Largest difference, in track timescale ticks, between a new delta or offset and the
        /// current run's value that still counts as the same run; set by InitializeArrays.
        /// </summary>
        private long maxJitter;
        /// <summary>
        /// 1-based sample numbers of keyframes, valid up to LastCleanPointIndex.
        /// </summary>
        private uint[] cleanPoints;
        /// <summary>
        /// Lookup copy for IsKeyframe, built only in the CleanPoints setter, so entries later
        /// written into cleanPoints by AppendFrame or swapped in by IncreaseArrays are not in it.
        /// </summary>
        private SortedSet<uint> sortedCleanPoints;
        /// <summary>
        /// Keyframe sample numbers found by UpdateFrame, valid up to lastUpdatedCleanPointIndex.
        /// </summary>
        private uint[] updatedCleanPoints;

        /// <summary>
        /// Releases buffered packets if Dispose was not called; the null check in Dispose makes a
        /// second run do nothing.
        /// </summary>
        ~StreamInformation()
        {
            Dispose();
        }

        /// <summary>
        /// Calls Release on every buffered packet and drops the list, so later calls skip the loop.
        /// </summary>
        public void Dispose()
        {
            if (Samples != null)
            {
                foreach (var packetBuffer in Samples.Values)
                {
                    packetBuffer.Release();
                }
                Samples = null;
            }
        }

        public ParsingParameters Parameters { get; set; }
        public int StreamIndex { get; set; }
        public uint TrackId { get; set; }
        /// <summary>
        /// Track format: its Timescale is the tables' tick rate, and its InternalTimescale is the
        /// rate MoveNext converts timestamps into.
        /// </summary>
        public MediaType MediaType { get; set; } = new MediaType();
        /// <summary>
        /// Format of incoming frames; AppendFrame converts from its Timescale, so it must be set
        /// before the first append.
        /// </summary>
        public MediaType SourceMediaType { get; set; }
        public bool SupportedMediaType { get; set; }
        public bool IsH264AnnexB { get; set; }
        public bool IsH264BitstreamFormatDetected { get; set; }
        public int H264NalUnitSize { get; set; }
        public bool Discard { get; set; }
        public bool Eos { get; set; }

        /// <summary>
        /// Used in place of SampleSize while reading when that table is null.
        /// </summary>
        public uint FixedSampleSize { get; set; }
        public uint SampleCount { get; set; }
        public uint[] SampleSize { get; set; }
        /// <summary>
        /// Current sample, 0-based; -1 means no sample yet.
        /// </summary>
        public int LastSampleIndex { get; set; } = -1;
        public int LastUpdatedSampleIndex { get; private set; } = -1;

        /// <summary>
        /// Run-length decode time table: entry i says SampleDtsCount[i] consecutive samples each
        /// last SampleDtsDelta[i] ticks. For example, counts [3, 1] with deltas [3000, 1500] give
        /// decode times 0, 3000, 6000 and 9000.
        /// </summary>
        public uint[] SampleDtsCount { get; set; }
        public uint[] SampleDtsDelta { get; set; }

        /// <summary>
        /// Current run and position within it; LastOriginalDts is in track ticks, while LastDts is
        /// in internal units after MoveNext and in track ticks after AppendFrame.
        /// </summary>
        public int LastDtsIndex { get; set; } = -1;
        public int LastDtsSubindex { get; set; } = -1;
        public long LastOriginalDts { get; set; } = -1;
        public long FirstDts { get; set; } = -1;
        public long LastDts { get; set; } = -1;
        public long LastQueuedDts { get; set; } = -1;

        /// <summary>
        /// Run-length presentation offsets: SamplePtsCount[i] consecutive samples each have PTS =
        /// DTS + SamplePtsOffset[i]; null means PTS equals DTS.
        /// </summary>
        public uint[] SamplePtsCount { get; set; }
        public long[] SamplePtsOffset { get; set; }

        public int LastPtsIndex { get; set; } = -1;
        public int LastPtsSubindex { get; set; } = -1;
        public long LastOriginalPts { get; set; } = -1;
        public long LastPts { get; set; } = -1;

        /// <summary>
        /// Chunk layout: from 1-based chunk FirstChunk[i] until the next entry's chunk, every chunk
        /// holds SamplesPerChunk[i] samples; ChunkOffset gives each chunk's file position.
        /// </summary>
        public uint[] FirstChunk { get; set; }
        public uint[] SamplesPerChunk { get; set; }
        public uint[] SampleDescriptionIndex { get; set; }
        public int LastFirstChunkIndex { get; set; } = -1;
        public ulong[] ChunkOffset { get; set; }
        public long LastChunkIndex { get; set; } = -1;
        public int LastChunkSampleIndex { get; set; } = -1;
        /// <summary>
        /// While reading, byte offset of the current sample inside its chunk; while appending, the
        /// open chunk's file position, or -1 when no chunk is open.
        /// </summary>
        public long LastChunkOffset { get; set; } = -1;

        public SortedList<long, PacketBuffer> Samples { get; set; }
        /// <summary>
        /// Chunk size limit for AppendFrame and UpdateFrame; a chunk closes once it holds this many
        /// samples.
        /// </summary>
        public int MaxSamplesPerChunk { get; set; }
        public int MaxSampleSize { get; set; }
        /// <summary>
        /// Set whenever AppendFrame, UpdateFrame or FinishChunk change the tables.
        /// </summary>
        public bool Dirty { get; set; }

        /// <summary>
        /// Assigning also rebuilds the sorted lookup that IsKeyframe uses; null clears it.
        /// </summary>
        public uint[] CleanPoints
        {
            get
            {
                return cleanPoints;
            }
            set
            {
                cleanPoints = value;
                if (cleanPoints != null)
                {
                    sortedCleanPoints = new SortedSet<uint>(cleanPoints);
                }
                else
                {
                    sortedCleanPoints = null;
                }
            }
        }

        /// <summary>
        /// Lists keyframe numbers as (array, start, count) slices: first any updated points from
        /// UpdateFrame, then the original points from the first one not yet passed through
        /// LastCleanPointIndex. For example, original points [1, 31, 61] with LastCleanPointIndex
        /// 2, one updated point and lastCleanPointOffset 1 give (updated, 0, 1) and (cleanPoints,
        /// 1, 2).
        /// </summary>
        public List<Tuple<uint[], uint, uint>> ExtendedCleanPoints
        {
            get
            {
                if (cleanPoints != null)
                {
                    var array = new List<Tuple<uint[], uint, uint>>();
                    if (lastUpdatedCleanPointIndex >= 0)
                    {
                        array.Add(new Tuple<uint[], uint, uint>(updatedCleanPoints, 0, (uint)(lastUpdatedCleanPointIndex + 1)));
                    }
                    array.Add(new Tuple<uint[], uint, uint>(cleanPoints, (uint)lastCleanPointOffset, (uint)(LastCleanPointIndex + 1 - lastCleanPointOffset)));
                    return array;
                }
                return null;
            }
        }

        public int LastCleanPointIndex { get; set; } = -1;

        /// <summary>
        /// File position of the current sample while reading: the chunk's offset plus the bytes of
        /// the earlier samples in that chunk; -1 before a cursor is set or at end of stream.
        /// </summary>
        public long LastFilePosition
        {
            get
            {
                if (LastChunkIndex != -1 && !Eos)
                {
                    return (long)ChunkOffset[LastChunkIndex] + LastChunkOffset;
                }
                return -1;
            }
        }

        /// <summary>
        /// Size of the current sample while reading, taken from SampleSize or FixedSampleSize; 0
        /// with no current sample or at end of stream.
        /// </summary>
        public uint LastSampleSize
        {
            get
            {
                if (LastSampleIndex != -1 && !Eos)
                {
                    if (SampleSize != null)
                    {
                        return SampleSize[LastSampleIndex];
                    }
                    return FixedSampleSize;
                }
                return 0;
            }
        }

        /// <summary>
        /// Clean points are 1-based, hence LastSampleIndex + 1.
        /// </summary>
        public bool IsKeyframe
        {
            get
            {
                return LastSampleIndex != -1 && sortedCleanPoints != null && !Eos && sortedCleanPoints.Contains((uint)(LastSampleIndex + 1));
            }
        }

        /// <summary>
        /// Returns the cursors to the empty state that AppendFrame expects, with -1 marking no
        /// sample, run, chunk or open chunk yet. The tables, Eos and the update-pass cursors are
        /// left as they are.
        /// </summary>
        public void Reset()
        {
            Log.DebugFormat($"Track {TrackId} reset");

            LastSampleIndex = -1;
            LastDtsIndex = -1;
            LastDtsSubindex = -1;
            LastOriginalDts = -1;
            LastDts = -1;
            LastQueuedDts = -1;
            LastPtsIndex = -1;
            LastPtsSubindex = -1;
            LastOriginalPts = -1;
            LastPts = -1;
            LastFirstChunkIndex = -1;
            LastChunkIndex = -1;
            LastChunkSampleIndex = -1;
            LastChunkOffset = -1;
            LastCleanPointIndex = -1;
            MaxSampleSize = 0;
            Dirty = false;
        }

        /// <summary>
        /// Places the cursor on the first sample and steps forward until the decode time reaches
        /// timestamp or the tables end. The timestamp is in the internal timescale that MoveNext
        /// converts to, and the scan is linear in the number of samples skipped.
        /// </summary>
        public void Seek(long timestamp)
        {
            Log.DebugFormat($"Track {TrackId} seek to {timestamp}");

            LastSampleIndex = 0;
            LastDtsIndex = 0;
            LastDtsSubindex = 0;
            LastOriginalDts = 0;
            LastDts = 0;
            LastQueuedDts = 0;
            LastPtsIndex = 0;
            LastPtsSubindex = 0;
            LastOriginalPts = 0;
            LastPts = 0;
            LastFirstChunkIndex = 0;
            LastChunkIndex = 0;
            LastChunkSampleIndex = 0;
            LastChunkOffset = 0;
            LastCleanPointIndex = 0;
            MaxSampleSize = 0;
            Eos = false;
            while (LastDts < timestamp && !Eos)
            {
                MoveNext();
            }
        }

        /// <summary>
        /// Advances the read cursor by one sample. Any table that runs out sets Eos and ends the
        /// step early, so callers check Eos after each call.
        /// </summary>
        public void MoveNext()
        {
            // Adds the delta of the sample being left, then converts to the internal timescale,
            // multiplying before dividing. For example, Timescale 1/90000 and InternalTimescale
            // 1/10000000 turn 3000 ticks into 3000 × 1 × 10000000 / 90000 / 1 = 333333.
            LastOriginalDts += SampleDtsDelta[LastDtsIndex];
            LastDts = LastOriginalDts * MediaType.Timescale.Num * MediaType.InternalTimescale.Den / MediaType.Timescale.Den / MediaType.InternalTimescale.Num;
            LastDtsSubindex++;
            // Run used up: move to the next delta run; past the last run there are no more
            // samples.
            if (LastDtsSubindex >= SampleDtsCount[LastDtsIndex])
            {
                LastDtsSubindex = 0;
                LastDtsIndex++;
                if (LastDtsIndex >= SampleDtsCount.Length)
                {
                    Eos = true;
                    return;
                }
            }

            if (SamplePtsCount != null)
            {
                // PTS is the new DTS plus the current offset run's value; offset runs are stepped
                // through the same way as delta runs.
                LastOriginalPts = LastOriginalDts + SamplePtsOffset[LastPtsIndex];
                LastPts = LastOriginalPts * MediaType.Timescale.Num * MediaType.InternalTimescale.Den / MediaType.Timescale.Den / MediaType.InternalTimescale.Num;
                LastPtsSubindex++;
                if (LastPtsSubindex >= SamplePtsCount[LastPtsIndex])
                {
                    LastPtsSubindex = 0;
                    LastPtsIndex++;
                    if (LastPtsIndex >= SamplePtsCount.Length)
                    {
                        Eos = true;
                        return;
                    }
                }
            }
            else
            {
                LastOriginalPts = LastOriginalDts;
                LastPts = LastDts;
            }

            // Moves the in-chunk byte offset past the sample being left before the index advances.
            LastChunkOffset += SampleSize == null ? FixedSampleSize : SampleSize[LastSampleIndex];
            LastSampleIndex++;

            if (LastSampleIndex >= SampleCount)
            {
                Eos = true;
                return;
            }
            LastChunkSampleIndex++;
            // Chunk full: start the next chunk at byte 0. FirstChunk is 1-based, hence
            // LastChunkIndex + 1; for example, with FirstChunk [1, 5] and SamplesPerChunk [10, 4],
            // chunks 0 to 3 hold 10 samples and the switch to 4 happens when LastChunkIndex
            // becomes 4.
            if (LastChunkSampleIndex >= SamplesPerChunk[LastFirstChunkIndex])
            {
                LastChunkSampleIndex = 0;
                LastChunkOffset = 0;
                LastChunkIndex++;
                if (LastChunkIndex >= ChunkOffset.Length)
                {
                    Eos = true;
                    return;
                }
                if (LastFirstChunkIndex + 1 < FirstChunk.Length && LastChunkIndex + 1 >= FirstChunk[LastFirstChunkIndex + 1])
                {
                    ++LastFirstChunkIndex;
                }
            }
        }

        /// <summary>
        /// Appends one written frame to the tables and returns true when the frame filled its
        /// chunk, which FinishChunk has then closed. position is used only when a chunk opens, so a
        /// chunk's samples are taken to lie back to back in the file. InitializeArrays,
        /// SourceMediaType, Parameters and MaxSamplesPerChunk must be set first.
        /// </summary>
        public bool AppendFrame(long position, long dts, long pts, bool isKeyframe, int size)
        {
            LastSampleIndex++;
            // IncreaseArrays doubles every table whose index has reached half its length, so this
            // one call may grow several tables.
            if (LastSampleIndex >= SampleSize.Length)
            {
                IncreaseArrays();
            }
            SampleSize[LastSampleIndex] = (uint)size;

            if (size > MaxSampleSize)
            {
                MaxSampleSize = size;
            }
            // No delta run yet means this is the track's first frame since Reset or creation.
            bool firstSampleInTrack = LastDtsIndex < 0;

            // Converts from the source timescale to the track's. For example, source 1/10000000
            // and track 1/90000 turn 400000 into 400000 × 1 × 90000 / 10000000 / 1 = 3600.
            long currentDts = dts * SourceMediaType.Timescale.Num * MediaType.Timescale.Den / SourceMediaType.Timescale.Den / MediaType.Timescale.Num;
            long dtsDif = 0;
            // Until LastDts is positive, the gap is taken as FrameDuration, except for text, whose
            // gaps are always measured.
            if (LastDts > 0 || MediaType.CodecId == Codec.Text)
            {
                dtsDif = currentDts - LastDts;
            }
            else
            {
                dtsDif = MediaType.FrameDuration;
            }
            // Decode deltas must be positive, so a repeated or backward timestamp is logged and
            // given 1 tick.
            if (dtsDif <= 0)
            {
                Log.WarnFormat($"Track {TrackId} unexpected gap {dtsDif}");
                dtsDif = 1;
            }

            // A new run starts when there is none, when the gap differs from the current run's
            // delta by more than maxJitter, or when segments are used. Otherwise the sample joins
            // the run and takes its delta, which absorbs small timing noise.
            if (LastDtsIndex < 0 || Math.Abs(SampleDtsDelta[LastDtsIndex] - dtsDif) > maxJitter || Parameters.UseSegments)
            {
                // Snaps a gap lying within maxJitter of a whole number of frame durations to that
                // multiple. For example, with FrameDuration 3000 and maxJitter 1000, gap 5990
                // gives 6990 % 3000 = 990 ≤ 2000, so the gap becomes 6990 / 3000 × 3000 = 6000.
                if (LastDtsIndex >= 0 && MediaType.FrameDuration > 0 && dtsDif > maxJitter && (dtsDif + maxJitter) % MediaType.FrameDuration <= maxJitter * 2)
                {
                    dtsDif = (dtsDif + maxJitter) / MediaType.FrameDuration * MediaType.FrameDuration;
                    if (dtsDif == 0)
                    {
                        dtsDif = MediaType.FrameDuration;
                    }

                    if (dtsDif == SampleDtsDelta[LastDtsIndex])
                    {
                        dtsDif = 0;
                    }
                }

                if (dtsDif <= 0 && Parameters.UseSegments)
                {
                    // a segmented stream can't have a subintervals with 0 duration so we set it to 1 and
                    // let our synchornization or segmentation code handle it
                    dtsDif = 1;
                }

                // A 0 here means the snapped gap equals the current run's delta, so that run is
                // extended instead of a new one being opened.
                if (dtsDif > 0)
                {
                    ++LastDtsIndex;
                    if (LastDtsIndex >= SampleDtsDelta.Length)
                    {
                        IncreaseArrays();
                    }
                    SampleDtsDelta[LastDtsIndex] = (uint)dtsDif;
                    SampleDtsCount[LastDtsIndex] = 1;
                }
                else
                {
                    SampleDtsCount[LastDtsIndex] += 1;
                }
            }
            else
            {
                SampleDtsCount[LastDtsIndex] += 1;
            }

            // LastDts follows the stored deltas rather than the input, so the next gap is measured
            // from the timeline as written and accepted jitter does not add up.
            if (!firstSampleInTrack)
            {
                LastDts += SampleDtsDelta[LastDtsIndex];
            }

            // Presentation offsets use the same run logic, measured from the new LastDts and
            // clamped at 0; -1 rather than 0 marks extending the run, because 0 is a valid offset.
            if (SamplePtsCount != null)
            {
                long currentPts = pts * SourceMediaType.Timescale.Num * MediaType.Timescale.Den / SourceMediaType.Timescale.Den / MediaType.Timescale.Num;
                dtsDif = (uint)(currentPts - LastDts < 0 ? 0 : currentPts - LastDts);

                if (LastPtsIndex < 0 || Math.Abs(SamplePtsOffset[LastPtsIndex] - dtsDif) > maxJitter || Parameters.UseSegments)
                {
                    if (LastPtsIndex >= 0 && MediaType.FrameDuration > 0 && dtsDif > maxJitter && (dtsDif + maxJitter) % MediaType.FrameDuration <= maxJitter * 2)
                    {
                        dtsDif = (dtsDif + maxJitter) / MediaType.FrameDuration * MediaType.FrameDuration;
                        if (dtsDif == 0)
                        {
                            dtsDif = MediaType.FrameDuration;
                        }

                        if (dtsDif == SamplePtsOffset[LastPtsIndex])
                        {
                            dtsDif = -1;
                        }
                    }

                    if (dtsDif < 0 && Parameters.UseSegments)
                    {
                        dtsDif = 0;
                    }

                    if (dtsDif >= 0)
                    {
                        ++LastPtsIndex;
                        if (LastPtsIndex >= SamplePtsOffset.Length)
                        {
                            IncreaseArrays();
                        }
                        SamplePtsOffset[LastPtsIndex] = dtsDif;
                        SamplePtsCount[LastPtsIndex] = 1;
                    }
                    else
                    {
                        SamplePtsCount[LastPtsIndex] += 1;
                    }
                }
                else
                {
                    SamplePtsCount[LastPtsIndex] += 1;
                }

                // LastOriginalPts keeps the source-timescale value and LastPts the track-timescale
                // one.
                LastOriginalPts = pts;
                LastPts = currentPts;
            }

            // Records the 1-based number of each keyframe; without a clean point table nothing is
            // recorded.
            if (cleanPoints != null && isKeyframe)
            {
                LastCleanPointIndex++;
                if (LastCleanPointIndex >= cleanPoints.Length)
                {
                    IncreaseArrays();
                }

                cleanPoints[LastCleanPointIndex] = (uint)(LastSampleIndex + 1);
            }

            // No open chunk: open one at this frame's position.
            if (LastChunkOffset < 0)
            {
                LastChunkIndex++;
                if (LastChunkIndex >= ChunkOffset.Length)
                {
                    IncreaseArrays();
                }

                LastChunkOffset = position;
                LastChunkSampleIndex = 0;
                ChunkOffset[LastChunkIndex] = (ulong)position;
            }

            var chunkFinished = false;
            LastChunkSampleIndex++;
            // Closes the chunk once it holds MaxSamplesPerChunk samples; a partly filled last
            // chunk gets its samples-per-chunk entry only when FinishChunk is called afterwards.
            if (LastChunkSampleIndex >= MaxSamplesPerChunk)
            {
                chunkFinished = true;
                FinishChunk();
            }

            Dirty = true;
            return chunkFinished;
        }

        /// <summary>
        /// Second pass over samples already appended: advances its own sample index and records
        /// sizes and keyframes. It writes sizes and the chunk offset into the tables only when a
        /// chunk of MaxSamplesPerChunk samples is complete, and returns true then.
        /// </summary>
        public bool UpdateFrame(long position, long dts, long pts, bool isKeyframe, int size)
        {
            LastUpdatedSampleIndex++;
            if (size > MaxSampleSize)
            {
                MaxSampleSize = size;
            }

            if (cleanPoints != null)
            {
                // Allocated on first use with the length of cleanPoints, then doubled as needed.
                if (updatedCleanPoints == null)
                {
                    updatedCleanPoints = new uint[cleanPoints.Length];
                }
                // Skips original keyframe entries whose 1-based number is not above the current
                // 0-based index. For example, at index 30 an entry of 31 is kept, and at index 31
                // it is passed.
                for (; lastCleanPointOffset <= LastCleanPointIndex && cleanPoints[lastCleanPointOffset] <= LastUpdatedSampleIndex; ++lastCleanPointOffset)
                    ;
                if (isKeyframe)
                {
                    lastUpdatedCleanPointIndex++;
                    if (lastUpdatedCleanPointIndex >= updatedCleanPoints.Length)
                    {
                        var size2 = updatedCleanPoints.Length * 2;
                        Log.DebugFormat($"Track {TrackId} increasing updated clean point array from {updatedCleanPoints.Length} to {size2}, current index {lastUpdatedCleanPointIndex}");
                        var temp = new uint[size2];
                        Array.Copy(updatedCleanPoints, temp, Math.Min(updatedCleanPoints.Length, lastUpdatedCleanPointIndex + 1));
                        updatedCleanPoints = temp;
                    }
                    updatedCleanPoints[lastUpdatedCleanPointIndex] = (uint)(LastUpdatedSampleIndex + 1);
                }
            }

            // Opens an update-pass chunk at this position and remembers the first sample index it
            // covers.
            if (lastChunkOffset < 0)
            {
                lastChunkIndex++;
                lastChunkOffset = position;
                lastChunkSampleIndex = 0;
                chunkFirstSampleIndex = LastUpdatedSampleIndex;
                chunkOffset = position;
                if (chunkSampleSizes == null)
                {
                    chunkSampleSizes = new int[MaxSamplesPerChunk];
                }
            }
            chunkSampleSizes[lastChunkSampleIndex] = size;

            var chunkFinished = false;
            lastChunkSampleIndex++;
            // Chunk complete: commits its offset and buffered sizes, then marks no chunk open.
            if (lastChunkSampleIndex >= MaxSamplesPerChunk)
            {
                chunkFinished = true;
                ChunkOffset[lastChunkIndex] = (ulong)chunkOffset;
                for (int i = 0; i < lastChunkSampleIndex; i++)
                {
                    SampleSize[chunkFirstSampleIndex + i] = (uint)chunkSampleSizes[i];
                }
                lastChunkOffset = -1;
                Dirty = true;
            }
            return chunkFinished;
        }

        /// <summary>
        /// Closes the open append chunk; it adds a samples-per-chunk entry only when the chunk's
        /// count differs from the current entry's, or when segments are used. For example, chunks
        /// of 10, 10, 10 and 4 samples give entries (chunk 1, 10) and (chunk 4, 4). Does nothing
        /// when no chunk is open.
        /// </summary>
        public void FinishChunk()
        {
            if (LastChunkOffset < 0)
            {
                return;
            }

            LastChunkOffset = -1;
            if (LastChunkSampleIndex > 0)
            {
                if (LastFirstChunkIndex < 0 || SamplesPerChunk[LastFirstChunkIndex] != LastChunkSampleIndex || Parameters.UseSegments)
                {
                    ++LastFirstChunkIndex;
                    if (LastFirstChunkIndex >= SamplesPerChunk.Length)
                    {
                        IncreaseArrays();
                    }
                    // Chunk numbers are stored 1-based, and every entry gets sample description 1.
                    FirstChunk[LastFirstChunkIndex] = (uint)(LastChunkIndex + 1);
                    SamplesPerChunk[LastFirstChunkIndex] = (uint)LastChunkSampleIndex;
                    SampleDescriptionIndex[LastFirstChunkIndex] = 1;
                    Dirty = true;
                }
            }
        }

        /// <summary>
        /// Allocates the append tables: sample-indexed ones at expectedFrameCount and chunk-indexed
        /// ones at a tenth of it, all grown later by IncreaseArrays. simple skips the presentation
        /// offset and keyframe tables and leaves them as they were (null on a new object), so no
        /// offsets or keyframes are recorded.
        /// </summary>
        public void InitializeArrays(int expectedFrameCount, bool simple)
        {
            SampleSize = new uint[expectedFrameCount];
            SampleDtsCount = new uint[expectedFrameCount];
            SampleDtsDelta = new uint[expectedFrameCount];
            FirstChunk = new uint[expectedFrameCount / 10];
            SamplesPerChunk = new uint[expectedFrameCount / 10];
            SampleDescriptionIndex = new uint[expectedFrameCount / 10];
            ChunkOffset = new ulong[expectedFrameCount / 10];
            if (!simple)
            {
                SamplePtsCount = new uint[expectedFrameCount];
                SamplePtsOffset = new long[expectedFrameCount];
                cleanPoints = new uint[expectedFrameCount / 10];
            }

            // Jitter tolerance is a third of a frame for video and half a frame for other content,
            // or 3 ticks with no frame duration; for example, FrameDuration 3000 gives 1000 for
            // video and 1500 otherwise.
            if (MediaType != null && MediaType.FrameDuration > 0)
            {
                if (MediaType.ContentType == ContentType.Video)
                {
                    maxJitter = MediaType.FrameDuration / 3;
                }
                else
                {
                    maxJitter = MediaType.FrameDuration / 2;
                }
            }
            else
            {
                maxJitter = 3;
            }
        }

        /// <summary>
        /// Doubles each table whose write index has reached half its length, copying entries up to
        /// that index, so a call made when one index hits its table's end grows the others early
        /// too. For example, SampleSize of 1000 at index 1000 becomes 2000, and a delta table of
        /// 1000 at index 600 doubles in the same call.
        /// </summary>
        public void IncreaseArrays()
        {
            if (LastSampleIndex >= SampleSize.Length / 2)
            {
                var size = SampleSize.Length * 2;
                Log.DebugFormat($"Track {TrackId} increasing sample size array from {SampleSize.Length} to {size}, current index {LastSampleIndex}");
                uint[] temp = new uint[size];
                Array.Copy(SampleSize, temp, Math.Min(SampleSize.Length, LastSampleIndex + 1));
                SampleSize = temp;
            }
            if (LastDtsIndex >= SampleDtsCount.Length / 2)
            {
                var size = SampleDtsCount.Length * 2;
                Log.DebugFormat($"Track {TrackId} increasing DTS arrays from {SampleDtsCount.Length} to {size}, current index {LastDtsIndex}");
                uint[] temp = new uint[size];
                Array.Copy(SampleDtsCount, temp, Math.Min(SampleDtsCount.Length, LastDtsIndex + 1));
                SampleDtsCount = temp;
                temp = new uint[size];
                Array.Copy(SampleDtsDelta, temp, Math.Min(SampleDtsDelta.Length, LastDtsIndex + 1));
                SampleDtsDelta = temp;
            }
            if (SamplePtsCount != null && LastPtsIndex >= SamplePtsCount.Length / 2)
            {
                Log.DebugFormat($"Track {TrackId} increasing PTS arrays from {SamplePtsCount.Length} to {SamplePtsCount.Length * 2}, current index {LastPtsIndex}");
                uint[] temp = new uint[SamplePtsCount.Length * 2];
                Array.Copy(SamplePtsCount, temp, Math.Min(SamplePtsCount.Length, LastPtsIndex + 1));
                SamplePtsCount = temp;
                long[] temp2 = new long[SamplePtsOffset.Length * 2];
                Array.Copy(SamplePtsOffset, temp2, Math.Min(SamplePtsOffset.Length, LastPtsIndex + 1));
                SamplePtsOffset = temp2;
            }
            if (LastFirstChunkIndex >= FirstChunk.Length / 2)
            {
                Log.DebugFormat($"Track {TrackId} increasing chunk arrays from {FirstChunk.Length} to {FirstChunk.Length * 2}, current index {LastFirstChunkIndex}");
                uint[] temp = new uint[FirstChunk.Length * 2];
                Array.Copy(FirstChunk, temp, Math.Min(FirstChunk.Length, LastFirstChunkIndex + 1));
                FirstChunk = temp;
                temp = new uint[SamplesPerChunk.Length * 2];
                Array.Copy(SamplesPerChunk, temp, Math.Min(SamplesPerChunk.Length, LastFirstChunkIndex + 1));
                SamplesPerChunk = temp;
                temp = new uint[SampleDescriptionIndex.Length * 2];
                Array.Copy(SampleDescriptionIndex, temp, Math.Min(SampleDescriptionIndex.Length, LastFirstChunkIndex + 1));
                SampleDescriptionIndex = temp;
            }
            if (LastChunkIndex >= ChunkOffset.Length / 2)
            {
                Log.DebugFormat($"Track {TrackId} increasing chunk offset array from {ChunkOffset.Length} to {ChunkOffset.Length * 2}, current index {LastChunkIndex}");
                ulong[] temp = new ulong[ChunkOffset.Length * 2];
                Array.Copy(ChunkOffset, temp, Math.Min(ChunkOffset.Length, LastChunkIndex + 1));
                ChunkOffset = temp;
            }
            // Replaces the field directly, so the sorted lookup behind IsKeyframe is not rebuilt.
            if (cleanPoints != null && LastCleanPointIndex >= cleanPoints.Length / 2)
            {
                var size = cleanPoints.Length * 2;
                Log.DebugFormat($"Track {TrackId} increasing clean point array from {cleanPoints.Length} to {size}, current index {LastCleanPointIndex}");
                uint[] temp = new uint[size];
                Array.Copy(cleanPoints, temp, Math.Min(cleanPoints.Length, LastCleanPointIndex + 1));
                cleanPoints = temp;
            }
        }
    }
}
