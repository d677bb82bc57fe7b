using System;

namespace PRINEVO.DASH
{
	/// <summary>
	/// Dynamic adaptive streaming over HTTP scan types.
	/// </summary>
	enum DashScanType
	{
		/// <summary>
		/// Unknown, indicating the media can be read as-is.
		/// </summary>
		Unknown,
		/// <summary>
		/// Progressive, meaning the media is not interlaced.
		/// </summary>
		Progressive,
		/// <summary>
		/// Interlaced, meaning that de-interlacing is needed to display the media.
		/// </summary>
		Interlaced,
	}

	/// <summary>
	/// Dynamic adaptive streaming over HTTP SAP types.
	/// </summary>
	enum DashSapType
	{
		/// <summary>
		/// Type 0 indicates the random access type is unknown or not named.
		/// </summary>
		Undetermined,
		/// <summary>
		/// SAP Type 1. Type 1 is a 'Closed GOP random access point', corresponding to an IDR frame with SPS and
		/// PPS.
		/// </summary>
		Type1,
		/// <summary>
		/// SAP Type 2. Type 2 is a 'Closed GOP random access point', the first picture in decoding order is the
		/// first coded picture in Presentation order
		/// </summary>
		Type2,
		/// <summary>
		/// SAP Type 3. Type 3 is an 'Open GOP random access point', with non-IDR I-frame and subsequent P-frame referencing earlier I-frames.
		/// </summary>
		Type3,
		/// <summary>
		/// SAP Type 4. Type 4 is a 'Gradual decode refresh random access point', the first picture in decoding order is a recovery point
		/// </summary>
		Type4,
		/// <summary>
		/// SAP Type 5. Type 5 is associated with (X)AVC Intra streams when SEI messages are present carrying picture timing information.
		/// <para />
		/// SAP Type 5 is defined such that, when the first picture of the GE is not the first picture in decoding order, then the last picture
		/// of the previous GE shall not follow the first picture of this GE in decoding order.
		/// </summary>
		Type5,
		/// <summary>
		/// SAP Type 6. Type 6 is a 'Gradual decode refresh random access point' where this condition is weakened
		/// so that there may be some parts of the region of interest that is covered by both the last picture of
		/// the previous GE and the first picture of this GD.
		/// </summary>
		Type6,
	}

	/// <summary>
	/// Dynamic adaptive streaming over HTTP random access strategy.
	/// </summary>
	enum DashRandomAccessStrategy
	{
		/// <summary>
		/// All segment start points are closed random access points.
		/// </summary>
		Closed,
		/// <summary>
		/// Segment start points are not closed random access points.
		/// Stream truncating edit operations like dash:appendAfterStreamPoint
		/// are carried out at an IDR point..
		/// </summary>
		Open,
		/// <summary>
		/// Segment start points are not closed random access points,
		/// and edits will be done just after a non-IDR intra point with SEI,
		/// process until the intra block refresh area has refreshed the
		/// whole picture. The use is then identical to that of an ‘open’
		/// edit.
		/// </summary>
		Gradual,
	}

	/// <summary>
	/// Dynamic adaptive streaming over HTTP switching strategy.
	/// </summary>
	enum DashSwitchingStrategy
	{
		/// <summary>
		/// De-multiplexed material can be seamlessly spliced by de-multiplexing and 
		/// re-multiplexing. The idea of multi-stream (or elementary stream [ES])
		/// splicing is implied.
		/// </summary>
		Media,
		/// <summary>
		/// Seamless splicing of complex streams requires high-level constraints. 
		/// Bit-stream switching follows the optimum case for such requirements.
		/// </summary>
		Bitstream,
	}

	/// <summary>
	/// Dynamic adaptive streaming over HTTP external link actuate.
	/// </summary>
	enum DashExternalLinkActuate
	{
		/// <summary>
		/// Device loads the content upon display, without any user interaction.
		/// </summary>
		OnLoad,
		/// <summary>
		/// The device remains in its context until a user or other factor initiates
		/// an action defined by this specification.
		/// </summary>
		OnRequest,
	}

	/// <summary>
	/// Dynamic adaptive streaming over HTTP role.
	/// </summary>
	enum DashRole
	{
		/// <summary>
		/// Indicates that the content is normal, and may be presented normally.
		/// </summary>
		Main,
		/// <summary>
		/// Indicates that the content is suitable for presentation as a caption, for example rendered text.
		/// </summary>
		Caption,
		/// <summary>
		/// Indicates that the content is suitable for presentation as a subtitle, for example rendered text.
		/// </summary>
		Subtitle,
		/// <summary>
		/// Indicates that the content is an alternative to another content, for example upon de-selection.
		/// </summary>
		Alternate,
		/// <summary>
		/// Indicates that the content is supplementary to another content, and may be presented along with the other content.
		/// </summary>
		Supplementary,
		/// <summary>
		/// Indicates that the content is a commentary upon another audio Representation. This can be a director’s commentary, or audio describing the key visual elements of the Representation.
		/// </summary>
		Commentary,
		/// <summary>
		/// Indicates that the audio content is a dub.
		/// </summary>
		Dub,
	}
	/// <summary>
	/// Dynamic adaptive streaming over HTTP media presnentation type.
	/// </summary>
	enum DashMediaPresentationType
	{
		/// <summary>
		/// Media presentation is a static.
		/// </summary>
		Static,
		/// <summary>
		/// Media presentation is dynamic.
		/// </summary>
		Dynamic,
	}
}
