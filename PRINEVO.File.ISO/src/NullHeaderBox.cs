/*
 * Handles a full box that has no payload beyond its version and flags. Decoding only checks that
 * the whole box is in the reader before marking it complete, and encoding is left to the base
 * class.
 */
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // Null Media Header Box
    internal class NullHeaderBox : FullBox
    {
        #region Constructor

        public NullHeaderBox()
        {
            BoxType = BoxType.NullHeader;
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

            // Nothing after the header is consumed here; false means the box's full extent has not
            // yet arrived.
            if (reader.Position - headerSize + (long)Size > reader.Length)
            {
                return false;
            }

            IsComplete = true;
            return true;
        }

        #endregion Box Overriden Methods
    }
}
