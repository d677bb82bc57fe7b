using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.1 Media Box
    internal class MediaBox : ContainerBox
    {
        #region Children Properties

        /// <summary>
        /// Declares overall information about the media data within a track.
        /// </summary>
        public MediaHeaderBox Header { get; set; }

        /// <summary>
        /// The declared process by which the media-data in the track is presented,
        /// and thus, the nature of the media in the track.
        /// </summary>
        public HandlerBox Handler { get; set; }

        /// <summary>
        /// A container for the objects that declare characteristic information of the media in the track.
        /// </summary>
        public MediaInfoBox Info { get; set; }

        #endregion Children Properties

        #region Constructor

        public MediaBox()
        {
            BoxType = BoxType.Media;
        }

        #endregion Constructor

        #region Box Overriden Methods

        /// <summary>
        /// Typed children are assigned only after ReadSubboxes succeeds. A missing child leaves its
        /// property null, and with duplicates the last one wins. Other box types remain only in
        /// Subboxes.
        /// </summary>
        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (base.Decode(reader))
                {
                    headerFinished = true;
                }
                else
                {
                    return false;
                }
            }

            long blockEnd = reader.Position - headerSize + (long)Size;
            bool res = ReadSubboxes(reader, blockEnd);

            if (res)
            {
                // get the subboxes
                foreach (var b in Subboxes)
                {
                    if (b is MediaHeaderBox)
                    {
                        Header = b as MediaHeaderBox;
                    }
                    else if (b is HandlerBox)
                    {
                        Handler = b as HandlerBox;
                    }
                    else if (b is MediaInfoBox)
                    {
                        Info = b as MediaInfoBox;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Only Subboxes are written. Setting Header, Handler or Info alone does not add them here.
        /// </summary>
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }

        #endregion Box Overriden Methods
    }
}
