/*
 * Reads and writes the header common to every ISO base media box: a 32-bit size, a four-byte type,
 * an optional 64-bit size and, for the extended type, a 16-byte GUID. The static Decode reads a
 * header from an EndianBinaryReader and checks it against three limits: the bytes the reader
 * holds, the end of the parent container and the file size. It then builds the subclass matching
 * the type code, skips unknown and extended boxes, and calls the virtual instance Decode to read
 * the body. A null result means no box was produced, either because the data ran out, the
 * container ended, or a reposition was requested through DesiredFilePosition. Size, FilePosition,
 * Parameters and headerSize are all set before the body is decoded, so overrides can rely on them.
 * Encode writes the same header layout back out and records where it started.
 */
using System;
using System.Linq;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    #region Box
        
    /// <summary>
    /// Base class for Atoms
    /// </summary>
	internal abstract class Box : IDisposable
	{
        /// <summary>
        /// Number of header bytes read before the body, set by the factory as the distance from the
        /// box start to the reader position once the header is parsed: 8 for a plain 32-bit size
        /// and type, 16 when a 64-bit size follows.
        /// </summary>
        protected long headerSize = 0; 
        protected bool headerFinished = false; 

		public Box()
		{
		}

		/// <summary>
		/// Finalization goes through the virtual Dispose, so a subclass override also runs when the
		/// object is collected without an explicit Dispose call.
		/// </summary>
		~Box()
		{
			Dispose();
		}

		/// <summary>
		/// The base holds nothing to release; subclasses that own resources override this.
		/// </summary>
		public virtual void Dispose()
		{
		}

        #region Properties

		/// <summary>
		/// Type of Box
		/// </summary>
		public BoxType BoxType { get; set; }

		/// <summary>
		/// Extended Type of Box
		/// The GUID for boxes of the extendedtype
		/// </summary>
		public Guid ExtendedBoxType { get; set; }
        
        public bool IsComplete { get; set; }
		
        /// <summary>
        /// Absolute file offset of the box's first header byte. The factory sets it from
        /// reader.FilePosition plus the box start inside the reader, and Encode sets it from the
        /// writer's file position plus its current position.
        /// </summary>
        public long FilePosition { get; set; }
        /// <summary>
        /// Parsing parameters
        /// </summary>
		public ParsingParameters Parameters { get; set; }      
        
		/// <summary>
		/// Backing store for Size, kept unsigned. It is 0 until Size is set or estimated, and
		/// EstimatedSize reads it to choose between a 32-bit and a 64-bit header.
		/// </summary>
		protected UInt64 size = 0; 		
        /// <summary>
        /// Separates "never assigned" from an assigned value, so the getter estimates only once and
        /// a size explicitly set to 0 is not replaced.
        /// </summary>
        protected bool sizeInitialized;

        /// <summary>
        /// Total size of the box including header
        /// </summary>
		public long Size
		{
			// Lazy: the first read of a size that was never assigned stores EstimatedSize and
			// keeps it, so later changes that would alter the estimate are not picked up until
			// UpdateSize or the setter runs.
			get
			{
				if (!sizeInitialized)
				{
                    size = EstimatedSize;		// size is variable
					sizeInitialized = true;
				}
				return (long)size;
			}
			// Any assignment, including the factory storing the size read from the file, stops
			// further lazy estimation.
			set
			{
				size = (ulong)value;
				sizeInitialized = true;
			}
		}
       
        /// <summary>
        /// Calculates or returns an estimate of the total atom size (including header)
        /// </summary>
        public virtual UInt64 EstimatedSize
        {
            get 
            {
                // Header bytes only: the 4-byte type plus either the 4-byte 32-bit size or, when
                // the stored size exceeds uint.MaxValue, 12 bytes (the size marker plus the 64-bit
                // size), plus 16 for an extended type's GUID. For example, a plain box gives 4+4 =
                // 8, a 5,000,000,000-byte box gives 4+12 = 16, and a small extended box gives
                // 4+4+16 = 24. Overrides add their body length to this.
                return 4 + (UInt64)((size > uint.MaxValue ? 12 : 4) + (BoxType == BoxType.Extended ? 16 : 0));
            }
        }

        /// <summary>
        /// Updates Size to the estimated 
        /// </summary>
        public virtual void UpdateSize()
        {
            // EstimatedSize reads the current size field before it is overwritten, so the header
            // width is chosen from the previous size value.
            this.size = this.EstimatedSize;
            this.sizeInitialized = true;
        }
        #endregion
	
        #region Factory
      
		/// <summary>
		/// Decodes a box at the current point in the EndianBinaryReader
		/// </summary>
		/// <param name="reader">EndianBinaryReader to decode from</param>
		/// <returns>Box object with all boxs set</returns>
        public static Box Decode(ParsingParameters parameters, EndianBinaryReader reader, Int64 endPosition = Int64.MaxValue)
        {
			// Stays null while unknown or extended boxes are skipped; the loop repeats until a
			// supported type is built or one of the returns leaves with null.
			Box box = null;
            // Get the box size
            Int64 boxStartPosition, boxFilePosition;
            UInt64 boxSize;
            // Each pass reads one sibling header at the reader's position; skipped boxes advance
            // the position and the next pass tries the following box.
            do
            {
                // Length minus Position is the amount of data the reader currently holds, which
                // can be less than the file. With fewer than 4 bytes no size can be read, so it
                // returns null without moving.
                if (reader.Length - reader.Position < 4)
                {
                    return null;
                }
                
                // An endPosition other than Int64.MaxValue marks the parent container's end, in
                // the same coordinates as reader.Position. Fewer than 4 bytes before it cannot
                // hold a header, so the remainder is skipped by seeking to the parent end.
                if (endPosition != long.MaxValue && endPosition - reader.Position < 4)
                {
                    // skip broken data inside the container
                    Log.DebugFormat(String.Format("Too small remaining container size {0} to read size, drop everything till the end of parent box {1} ({2})", endPosition - reader.Position, endPosition, reader.FilePosition + endPosition), new object[0]);
                    reader.Seek(endPosition, SeekOrigin.Begin);
                    return null;
                }

                // boxStartPosition is relative to the reader and is used for seeking;
                // boxFilePosition is the absolute offset, kept for the box's FilePosition.
                boxStartPosition = reader.Position;
                boxFilePosition = reader.FilePosition + boxStartPosition;
                // A value of 1 means a 64-bit size follows the type, and 0 means the box runs to
                // the end of the file; both cases are handled below.
                boxSize = reader.ReadUInt32();

                // Inside a container a zero size is treated as broken data: the rest of the parent
                // is skipped and no box is returned.
                if (endPosition != long.MaxValue && boxSize == 0)
                {
                    // skip broken data inside the container
                    reader.Seek(endPosition, SeekOrigin.Begin);
                    return null;
                }

                // The type needs 4 more buffered bytes; otherwise null is returned with the size
                // field already consumed.
                if (reader.Length - reader.Position < 4)
                {
                    return null;
                }

                // The same parent-end guard as above, now for the type field.
                if (endPosition != long.MaxValue && endPosition - reader.Position < 4)
                {
                    // skip broken data inside the container
                    Log.DebugFormat(String.Format("Too small remaining container size {0} to read type, drop everything till the end of parent box {1} ({2})", endPosition - reader.Position, endPosition, reader.FilePosition + endPosition), new object[0]);
                    reader.Seek(endPosition, SeekOrigin.Begin);
                    return null;
                }

                // Get the box type
                BoxType boxType = (BoxType)reader.ReadUInt32();
                // common box sizeextended type is none
                Guid extendedType = Guid.Empty;
                // Check the size for 64-bit
                if (boxSize == 1)
                {
                    // The 64-bit size needs 8 more buffered bytes. Without them the reader rewinds
                    // to the box start, so the header has not been consumed when null is returned.
                    if (reader.Length - reader.Position < 8)
                    {
                        reader.Seek(boxStartPosition, SeekOrigin.Begin);
                        return null;
                    }

                    // The 8-byte size must also fit before the parent end; otherwise the rest of
                    // the container is dropped.
                    if (endPosition != long.MaxValue && endPosition - reader.Position < 8)
                    {
                        // skip broken data inside the container
                        Log.DebugFormat(String.Format("Too small remaining container size {0}, drop everything till the end of parent box {1} ({2})", endPosition - reader.Position, endPosition, reader.FilePosition + endPosition), new object[0]);
                        reader.Seek(endPosition, SeekOrigin.Begin);
                        return null;
                    }
                    // Replaces the marker value 1, so boxSize now holds the real length including
                    // the 16-byte header.
                    boxSize = reader.ReadUInt64();
                }
                // Only reachable at top level for a 32-bit zero, because a zero inside a container
                // already returned above. The whole file size is a deliberately large value that
                // the overrun check below trims for media data and rejects for any other type.
                if (boxSize == 0)
                {
                    // box extends to end of file
                    boxSize = (ulong)reader.FileSize;
                }

                // Tests whether the box would end past the end of the file. For example, a box
                // starting at absolute offset 1000 in a 5000-byte file with boxSize 5000 gives
                // 1000+5000 > 5000.
                if (reader.FilePosition + boxStartPosition + (long)boxSize > reader.FileSize)
                {
                    if (endPosition == Int64.MaxValue)
                    {
                        // At top level a media data box that overruns the file is kept and
                        // shortened to the bytes left. In the example above its size becomes
                        // 5000-1000 = 4000.
                        if (boxType == BoxType.MediaData)
                        {
                            Log.DebugFormat(String.Format("Box {0} (0x{1:X}) corrupted box size {2}, assuming the size till the end of file {3}", BoxTypeHelper.ToString(boxType), boxType, boxSize, reader.FileSize - reader.FilePosition - boxStartPosition), new object[0]);
                            boxSize = (ulong)(reader.FileSize - reader.FilePosition - boxStartPosition);
                        }
                        else
                        {
                            // Any other overrunning top-level box ends parsing:
                            // DesiredFilePosition is set to the file size, asking the caller to
                            // move to the end of the file.
                            reader.DesiredFilePosition = reader.FileSize;
                            Log.DebugFormat(String.Format("Box {0} (0x{1:X}) corrupted box size {2}, drop everything till the end of file", BoxTypeHelper.ToString(boxType), boxType, boxSize), new object[0]);
                            return null;
                        }
                    }
                    else
                    {
                        // Inside a container: when the parent's end lies beyond the data the
                        // reader holds, a seek is not possible, so the absolute parent end is
                        // requested through DesiredFilePosition instead.
                        if (endPosition > reader.Length)
                        {
                            reader.DesiredFilePosition = reader.FilePosition + endPosition;
                            Log.DebugFormat(String.Format("Box {0} (0x{1:X}) corrupted box size {2}, seek to the end of parent box {3}", BoxTypeHelper.ToString(boxType), boxType, boxSize, reader.FilePosition + endPosition), new object[0]);
                        }
                        else
                        {
                            // skip broken data inside the container
                            Log.DebugFormat(String.Format("Box {0} (0x{1:X}) corrupted box size {2}, drop everything till the end of parent box {3} ({4})", BoxTypeHelper.ToString(boxType), boxType, boxSize, endPosition, reader.FilePosition + endPosition), new object[0]);
                            // The parent end is within the buffered data, so the reader seeks
                            // straight to it and the corrupt tail of the container is discarded.
                            reader.Seek(endPosition, SeekOrigin.Begin);
                        }
                        return null;
                    }
                }
                // Maps the type code to a concrete class. Only the instance is created here; the
                // header values are stored after the loop.
                switch (boxType)
                {

                    case BoxType.FileType:
                        box = new FileTypeBox();
                        break;
                    case BoxType.MediaData:
                        box = new MediaDataBox();
                        break;
                    // Both free-space codes share one class, so the code actually read is stored
                    // on the instance.
                    case BoxType.Free:
                    case BoxType.Skip:
                        box = new FreeSpaceBox() { BoxType = boxType };
                        break;
                    case BoxType.ProgressiveDownloadInfo:
                        box = new ProgressiveDownloadInfoBox();
                        break;
                    case BoxType.Movie:
                        box = new MovieBox();
                        break;
                    case BoxType.MovieHeader:
                        box = new MovieHeaderBox();
                        break;
                    case BoxType.Track:
                        box = new TrackBox();
                        break;
                    case BoxType.TrackHeader:
                        box = new TrackHeaderBox();
                        break;
                    case BoxType.TrackReference:
                        box = new TrackReferenceBox();
                        break;
                    // These reference type codes share one class, and the read type is assigned so
                    // each keeps its own code.
                    case BoxType.Hint:
                    case BoxType.Depth:
                    case BoxType.Subtitle:
                    case BoxType.Parallax:
                    case BoxType.Font:
                    case BoxType.Hind:
                    case BoxType.Referenced:
                        box = new TrackReferenceTypeBox() { BoxType = boxType };
                        break;
                    case BoxType.TrackGroup:
                        box = new TrackGroupBox();
                        break;
                    // Shares the track group type class, with the read code assigned explicitly.
                    case BoxType.MultiSource:
                        box = new TrackGroupTypeBox() { BoxType = boxType };
                        break;
                    case BoxType.Media:
                        box = new MediaBox();
                        break;
                    case BoxType.MediaHeader:
                        box = new MediaHeaderBox();
                        break;
                    case BoxType.Handler:
                        box = new HandlerBox();
                        break;
                    case BoxType.MediaInfo:
                        box = new MediaInfoBox();
                        break;
                    case BoxType.NullHeader:
                        box = new NullHeaderBox();
                        break;
                    case BoxType.SampleDescription:
                        box = new SampleDescriptionBox();
                        break;
                    case BoxType.BitRate:
                        box = new BitRateBox();
                        break;
                    case BoxType.SampleTable:
                        box = new SampleTableBox();
                        break;
                    case BoxType.VideoHeader:
                        box = new VideoHeaderBox();
                        break;
                    case BoxType.SoundHeader:
                        box = new SoundHeaderBox();
                        break;
                    case BoxType.DataInfo:
                        box = new DataInfoBox();
                        break;
                    case BoxType.DataReference:
                        box = new DataReferenceBox();
                        break;
                    case BoxType.DataEntryUrl:
                        box = new DataEntryUrlBox();
                        break;
                    case BoxType.DataEntryUrn:
                        box = new DataEntryUrnBox();
                        break;
                    case BoxType.DataEntryAlias:
                        box = new DataEntryAliasAtom();
                        break;
                    case BoxType.DecodingTimeToSample:
                        box = new DecodingTimeToSampleBox();
                        break;
                    case BoxType.CompositionTimeToSample:
                        box = new CompositionTimeToSampleBox();
                        break;
                    case BoxType.SampleToChunk:
                        box = new SampleToChunkBox();
                        break;
                    case BoxType.SampleSize:
                        box = new SampleSizeBox();
                        break;
                    case BoxType.ChunkOffset:
                        box = new ChunkOffsetBox();
                        break;
                    case BoxType.SyncSample:
                        box = new SyncSampleBox();
                        break;
                    case BoxType.UserData:
                        box = new UserDataBox();
                        break;
                    case BoxType.Metadata:
                        box = new MetadataBox();
                        break;
                    case BoxType.Copyright:
                        box = new CopyrightBox();
                        break;
                    case BoxType.TrackSelection:
                        box = new TrackSelectionBox();
                        break;
                    case BoxType.SubTrack:
                        box = new SubTrackBox();
                        break;
                    case BoxType.SubTrackInfo:
                        box = new SubTrackInfoBox();
                        break;
                    case BoxType.SubTrackDefinition:
                        box = new SubTrackDefinitionBox();
                        break;
                    case BoxType.SubTrackSampleGroup:
                        box = new SubTrackSampleGroupBox();
                        break;
                    case BoxType.AlbumLoudnessInfo:
                        box = new AlbumLoudnessInfoBox();
                        break;
                    case BoxType.TrackLoudnessInfo:
                        box = new TrackLoudnessInfoBox();
                        break;
                    case BoxType.Loudness:
                        box = new LoudnessBox();
                        break;
                    case BoxType.PrimaryItem:
                        box = new PrimaryItemBox();
                        break;
                    case BoxType.Kind:
                        box = new KindBox();
                        break;
                    case BoxType.ItemInfo:
                        box = new ItemInfoBox();
                        break;
                    case BoxType.ItemInfoEntry:
                        box = new ItemInfoEntryBox();
                        break;
                    case BoxType.AvcSampleEntry:
                        box = new AvcSampleEntryBox();
                        break;
                    case BoxType.AvcParameterSampleEntry:
                        box = new AvcParameterSampleEntryBox();
                        break;
                    case BoxType.AvcConfiguration:
                        box = new AvcConfigurationBox();
                        break;
                    case BoxType.Mp4AudioSampleEntry:
                        box = new Mp4AudioSampleEntryBox();
                        break;
                    case BoxType.Mp4EsDescriptor:
                        box = new Mp4EsDescriptorBox();
                        break;
                    case BoxType.Mp4OtherSampleEntry:
                        box = new Mp4OtherSampleEntryBox();
                        break;
                    case BoxType.Mp4VisualSampleEntry:
                        box = new Mp4VisualSampleEntryBox();
                        break;
                    case BoxType.ChannelLayout:
                        box = new ChannelLayoutBox();
                        break;
                    case BoxType.SamplingRate:
                        box = new SamplingRateBox();
                        break;
                    case BoxType.DownMixInstructions:
                        box = new DownMixInstructionsBox();
                        break;
                    case BoxType.ChunkOffset64:
                        box = new ChunkOffset64Box();
                        break;
                    case BoxType.CleanAperture:
                        box = new CleanApertureBox();
                        break;
                    case BoxType.PixelAspectRatio:
                        box = new PixelAspectRatioBox();
                        break;
                    case BoxType.DataAtom:
                        box = new DataAtom();
                        break;
                    case BoxType.EncodingAtom:
                        box = new EncodingAtom();
                        break;
                    case BoxType.ItemListAtom:
                        box = new ItemListAtom();
                        break;
                    case BoxType.MovieFragment:
                        box = new MovieFragmentBox();
                        break;
                    case BoxType.MovieFragmentHeader:
                        box = new MovieFragmentHeaderBox();
                        break;
                    case BoxType.TrackFragment:
                        box = new TrackFragmentBox();
                        break;
                    case BoxType.TrackFragmentHeader:
                        box = new TrackFragmentHeaderBox();
                        break;
                    case BoxType.MovieFragmentRandomAccess:
                        box = new MovieFragmentRandomAccessBox();
                        break;
                    case BoxType.TrackFragmentRandomAccess:
                        box = new TrackFragmentRandomAccessBox();
                        break;
                    case BoxType.MovieFragmentRandomAccessOffset:
                        box = new MovieFragmentRandomAccessOffsetBox();
                        break;
                    case BoxType.SubSampleInfo:
                        box = new SubSampleInfoBox();
                        break;
                    case BoxType.TrackFragmentDecodeTime:
                        box = new TrackFragmentDecodeTimeBox();
                        break;
                    case BoxType.SampleAuxiliaryInfoSizes:
                        box = new SampleAuxiliaryInfoSizesBox();
                        break;
                    case BoxType.SampleAuxiliaryInfoOffsets:
                        box = new SampleAuxiliaryInfoOffsetsBox();
                        break;
                    case BoxType.SampleToGroup:
                        box = new SampleToGroupBox();
                        break;
                    case BoxType.TrackFragmentRun:
                        box = new TrackFragmentRunBox();
                        break;
                    case BoxType.ArtistAtom:
                        box = new ArtistAtom();
                        break;
                    case BoxType.AlbumAtom:
                        box = new AlbumAtom();
                        break;
                    case BoxType.CommentAtom:
                        box = new CommentAtom();
                        break;
                    case BoxType.ComposerAtom:
                        box = new ComposerAtom();
                        break;
                    case BoxType.CopyrightAtom:
                        box = new CopyrightAtom();
                        break;
                    case BoxType.CreateDateAtom:
                        box = new CreateDateAtom();
                        break;
                    case BoxType.DescriptionAtom:
                        box = new DescriptionAtom();
                        break;
                    case BoxType.EncodedByAtom:
                        box = new EncodedByAtom();
                        break;
                    case BoxType.GenreAtom:
                        box = new GenreAtom();
                        break;
                    case BoxType.GroupingAtom:
                        box = new GroupingAtom();
                        break;
                    case BoxType.LyricsAtom:
                        box = new LyricsAtom();
                        break;
                    case BoxType.TitleAtom:
                        box = new TitleAtom();
                        break;
                    case BoxType.NarratorAtom:
                        box = new NarratorAtom();
                        break;
                    case BoxType.PublisherAtom:
                        box = new PublisherAtom();
                        break;
                    case BoxType.TrackAtom:
                        box = new TrackAtom();
                        break;
                    case BoxType.WriterAtom:
                        box = new WriterAtom();
                        break;
                    case BoxType.EditListCont:
                        box = new EditListContBox();
                        break;
                    case BoxType.EditList:
                        box = new EditListBox();
                        break;
                    case BoxType.ExtendedLanguage:
                        box = new ExtendedLanguageBox();
                        break;
                    case BoxType.SubtitleHeader:
                        box = new SubtitleHeaderBox();
                        break;
                    case BoxType.TimelineMapping:
                        box = new TimelineMappingBox();
                        break;
                    case BoxType.CompactSampleSizes:
                        box = new CompactSampleSizesBox();
                        break;
                    case BoxType.ShadowSyncSampleTable:
                        box = new ShadowSyncSampleTableBox();
                        break;
                    case BoxType.PaddingBits:
                        box = new PaddingBitsBox();
                        break;
                    case BoxType.DegradationPriority:
                        box = new DegradationPriorityBox();
                        break;
                    case BoxType.IndepDisp:
                        box = new IndepDispBox();
                        break;
                    case BoxType.MovieExtends:
                        box = new MovieExtendsBox();
                        break;
                    case BoxType.MovieExtendsHeader:
                        box = new MovieExtendsHeaderBox();
                        break;
                    case BoxType.TrackExtends:
                        box = new TrackExtendsBox();
                        break;
                    case BoxType.LevelAssignment:
                        box = new LevelAssignmentBox();
                        break;
                    case BoxType.AdditionalMetadata:
                        box = new AdditionalMetadataBox();
                        break;
                    case BoxType.MetaRelation:
                        box = new MetaRelationBox();
                        break;
                    case BoxType.SegmentType:
                        box = new SegmentTypeBox();
                        break;
                    case BoxType.SegmentIndex:
                        box = new SegmentIndexBox();
                        break;
                    case BoxType.SubsegmentIndex:
                        box = new SubsegmentIndexBox();
                        break;
                    case BoxType.ProducerReferenceTime:
                        box = new ProducerReferenceTimeBox();
                        break;
                    case BoxType.SampleGroupDescription:
                        box = new SampleGroupDescriptionBox();
                        break;
                    case BoxType.BaseMediaInformationHeader:
                        box = new BaseMediaInformationHeaderAtom();
                        break;
                    case BoxType.BaseMediaInfo:
                        box = new BaseMediaInfoAtom();
                        break;
                    case BoxType.TimecodeMediaInformation:
                        box = new TimecodeMediaInformationAtom();
                        break;
                    case BoxType.TimecodeSampleDescription:
                        box = new TimecodeSampleDescriptionAtom();
                        break;
                    case BoxType.Ac3SampleEntry:
                        box = new Ac3SampleEntryBox();
                        break;
                    case BoxType.Ac3Specific:
                        box = new Ac3SpecificBox();
                        break;
                    case BoxType.Eac3SampleEntry:
                        box = new Eac3SampleEntryBox();
                        break;
                    case BoxType.Eac3Specific:
                        box = new Eac3SpecificBox();
                        break;
                    case BoxType.SiDecompressionParam:
                        box = new SiDecompressionParamAtom();
                        break;
                    case BoxType.AudioChannelLayout:
                        box = new AudioChannelLayoutAtom();
                        break;
                    case BoxType.OriginalFormat:
                        box = new OriginalFormatBox();
                        break;
				    // Extended boxes are never decoded. The GUID is read only to log it, then the
				    // whole box is skipped and the loop moves on to the next sibling.
				    case BoxType.Extended:
					    // check if we have at least a guid size
				        if (reader.Length - reader.Position < 16)
				        {
				            // The 16-byte GUID is not yet buffered, so the reader rewinds to the
				            // box start and returns null, leaving the header unread.
				            reader.Seek(boxStartPosition, SeekOrigin.Begin);
				            return null;
				        }
                        // A GUID that would cross the parent end is treated as broken data, and
                        // the rest of the container is skipped.
                        if (endPosition != long.MaxValue && endPosition - reader.Position < 16)
                        {
                            // skip broken data inside the container
                            Log.DebugFormat(String.Format("Too small remaining container size {0}, drop everything till the end of parent box {1} ({2})", endPosition - reader.Position, endPosition, reader.FilePosition + endPosition), new object[0]);
                            reader.Seek(endPosition, SeekOrigin.Begin);
                            return null;
                        }
					    // The GUID is local to this call and is not stored on any box, because no
					    // box is created for this type.
					    extendedType = new Guid(reader.ReadBytes(16));
                        Log.DebugFormat(String.Format("Unsupported extended box type {0} size {1}", extendedType, boxSize), new object[0]);
					    // The box ends past the buffered data, so the caller is asked to continue
					    // at the absolute box end: reader.FilePosition + boxStartPosition +
					    // boxSize.
					    if (boxStartPosition + (long)boxSize > reader.Length)
					    {
					        reader.DesiredFilePosition = reader.FilePosition + boxStartPosition + (long)boxSize;
					        Log.DebugFormat(String.Format("Seek to {0} required, current file position {1}", reader.DesiredFilePosition, reader.FilePosition + reader.Length), new object[0]);
					        return null;
					    }
					    // Skips the body; boxSize counts from the box start, so this lands on the
					    // first byte after the box.
					    reader.Seek(boxStartPosition + (long)boxSize, SeekOrigin.Begin);
					    // When the skipped box ends exactly at the parent end, the container is
					    // exhausted and nothing more is returned.
					    if (reader.Position == endPosition)
					    {
                            return null;
					    }
					    // box is still null, so the loop condition holds and the next sibling
					    // header is read.
					    continue;

                    // Unsupported type codes are skipped using the same rules as extended boxes:
                    // request a seek past the buffer, or seek and either stop at the parent end or
                    // continue.
                    default:
                        // The log line is left out only for an 8-byte header whose type code is
                        // zero; such boxes are still skipped.
                        if (boxSize != 8 || boxType != 0)
                        {
                            Log.DebugFormat(String.Format("Unsupported box type {0} (0x{1:X}) size {2}", BoxTypeHelper.ToString(boxType), boxType, boxSize), new object[0]);
                        }
                        if (boxStartPosition + (long)boxSize > reader.Length)
                        {
                            reader.DesiredFilePosition = reader.FilePosition + boxStartPosition + (long)boxSize;
                            Log.DebugFormat(String.Format("Seek to {0} required, current file position {1}", reader.DesiredFilePosition, reader.FilePosition + reader.Length), new object[0]);
                            return null;
                        }
                        reader.Seek(boxStartPosition + (long)boxSize, SeekOrigin.Begin);
                        if (reader.Position == endPosition)
					    {
                            return null;
					    }
                        // Leaves only the switch; with box still null the do-while continues with
                        // the next sibling.
                        break;
                  }
            } while (box == null);

            #region Box size store
            // The header values are stored before the body is decoded, so an override of Decode
            // can use Size, FilePosition, Parameters and headerSize to know where its body ends.
            box.Size = (long)boxSize;
            box.FilePosition = boxFilePosition;
            box.Parameters = parameters;
            // The reader now sits right after the header, so this is 8 for a 32-bit size and 16
            // when a 64-bit size was read.
            box.headerSize = reader.Position - boxStartPosition;
			#endregion

            // Reads the body starting at the current position. The boolean result is not checked
            // here, and the box is returned either way.
            box.Decode(reader);
            return box;
		}
		#endregion

        #region Read/Write

        /// <summary>
        /// Method to decode the additional fields of the atom
        /// </summary>
        /// <param name="reader">EndianBinaryReader to read the additional Fields from</param>
        /// <returns>whether the complete body was decoded</returns>
        virtual public bool Decode(EndianBinaryReader reader) 
        {
            // No additional Fields
            return true;
        }

        /// <summary>
        /// Method to encode the atom's fields to writer
        /// </summary>
        /// <param name="writer">EndianBinaryWriter to write to</param>
        virtual public void Encode(EndianBinaryWriter writer)
		{
            // Records the absolute offset where this box's header starts in the output.
            FilePosition = writer.FilePosition + writer.Position;
            bool extendedSize = false;
			// Reading Size may trigger the lazy EstimatedSize when no size was assigned. Sizes
			// above uint.MaxValue switch to the 64-bit layout, matching the factory's check for
			// the value 1.
			if (Size > UInt32.MaxValue)
			{
				extendedSize = true;
				// The marker value 1 stands in for the size, telling a reader that a 64-bit size
				// follows the type.
				writer.Write((UInt32)1);
			}
			else
			{
				writer.Write((UInt32)Size);
			}
			writer.Write((UInt32)BoxType);
			if (extendedSize)
			{
				// Written after the type, the same order the factory reads it in, as a 64-bit
				// value.
				writer.Write(Size);
			}
			if (BoxType == BoxType.Extended)
			{
				// The GUID bytes follow the size fields, where the factory expects them for an
				// extended type.
				writer.Write(ExtendedBoxType.ToByteArray());
			}
		}

        #endregion

        #region RW helpers
		/// <summary>
		/// Nine values forming a 3x3 matrix in row order. The diagonal holds 1.0 in the 16.16
		/// fixed-point format and, in the last cell, 1.0 in the 2.30 format that the ISO base media
		/// format uses for transformation matrices, giving the identity transform.
		/// </summary>
		protected static readonly Int32[] DefaultMatrix = new Int32[]
        { 
            0x00010000, 0, 0,
            0, 0x00010000, 0,
            0, 0, 0x40000000 
        };
        #endregion
    }
    #endregion    
}
