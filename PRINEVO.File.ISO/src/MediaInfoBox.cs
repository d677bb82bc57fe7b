using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.4 Media Information Box
    internal class MediaInfoBox : ContainerBox
    {
        #region Children Properties

        /// <summary>
        /// One of the specific headers defined below.
        /// </summary>
        public Box Header { get; set; }

        /// <summary>
        /// The data information box,
        /// containing objects that declare the location of the media information in a track.
        /// </summary>
        public DataInfoBox DataInfo { get; set; }

        /// <summary>
        /// The sample table box, as defined  in 8.5,
        /// containing all the time and data indexing of the media samples in a track.
        /// </summary>
        public SampleTableBox SampleTable { get; set; }

        #endregion Children Properties

        #region Constructor

        public MediaInfoBox()
        {
            BoxType = BoxType.MediaInfo;
        }

        #endregion Constructor

        #region Box Overriden Methods

        /// <summary>
        /// Header takes only a VideoHeaderBox or SoundHeaderBox child. Others, including
        /// NullHeaderBox, leave it null. Properties are set only after ReadSubboxes succeeds, and
        /// with duplicates the last one wins.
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
                    if (b is VideoHeaderBox || // 8.4.5.2 Video Media Header Box
                    b is SoundHeaderBox) // 8.4.5.3 Sound Media Header Box
                    {
                        Header = b;
                    }
                    else if (b is DataInfoBox)
                    {
                        DataInfo = b as DataInfoBox;
                    }
                    else if (b is SampleTableBox)
                    {
                        SampleTable = b as SampleTableBox;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Output comes from Subboxes alone. The typed properties are not written here.
        /// </summary>
        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }

        #endregion Box Overriden Methods
    }
}
