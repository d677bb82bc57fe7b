/*
 * Reads and writes a container box whose children pass through ContainerBox without any typed
 * access here. Decoding can span several calls, returning false until ReadSubboxes has consumed
 * the whole box.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.5 Sample Table Box
    internal class SampleTableBox : ContainerBox
    {
        #region Constructor

        public SampleTableBox()
        {
            BoxType = BoxType.SampleTable;
        }

        #endregion Constructor

        #region Box Overriden Methods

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
            // Resumed calls compute the same end, because ReadSubboxes keeps headerSize equal to
            // the bytes consumed since the box start.
            long blockEnd = reader.Position - headerSize + (long)Size;

            return ReadSubboxes(reader, blockEnd);
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }

        #endregion Box Overriden Methods
    }
}
