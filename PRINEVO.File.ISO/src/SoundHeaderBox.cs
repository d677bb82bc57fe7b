using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.5.3 Sound Media Header Box
    internal class SoundHeaderBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// A fixed-point 8.8 number that places mono tracks in a stereo space;
        /// 0 is centre (the normal value); full left is -1.0 and full right is 1.0.
        /// </summary>
        public short Balance { get; set; }

        #endregion Public Properties

        public SoundHeaderBox()
        {
            BoxType = BoxType.SoundHeader;
        }

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // 2 bytes of balance plus 2 reserved bytes.
            get { return base.EstimatedSize + 4; }
        }

        #endregion Box Overriden Properties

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

            if (reader.Position - headerSize + (long)Size > reader.Length)
            {
                return false;
            }

            // Balance is raw 8.8 fixed point: 256 is 1.0 (full right), -256 is -1.0 (full left), 0
            // is centre.
            Balance = reader.ReadInt16();
            reader.Seek(2, SeekOrigin.Current); // reserved

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            // Balance is written first, then 2 zero bytes for the reserved field.
            base.Encode(writer);
            writer.Write(Balance);
            writer.Fill(0, 2); // reserved
        }

        #endregion Box Overriden Methods
    }
}
