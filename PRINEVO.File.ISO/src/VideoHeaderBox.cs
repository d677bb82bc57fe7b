using System.Collections.Generic;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    // 8.4.5.2 Video Media Header Box
    internal class VideoHeaderBox : FullBox
    {
        #region Public Properties

        /// <summary>
        /// Defines a composition mode for this video track, from the following enumerated set,
        /// which may be extended by derived specifications:
        /// copy = 0 copy over the existing image
        /// </summary>
        public ushort GraphicsMode { get; set; }

        /// <summary>
        /// A set of 3 colour values (red, green, blue)
        /// available for use by graphics modes.
        /// </summary>
        public List<ushort> Opcolor { get; set; } = new List<ushort>(DefaultOpcolors);

        #endregion Public Properties

        /// <summary>
        /// Each instance copies these values into its own list, so changing an instance's Opcolor
        /// never alters this array.
        /// </summary>
        protected static readonly ushort[] DefaultOpcolors = { 0, 0, 0 };

        public VideoHeaderBox()
        {
            BoxType = BoxType.VideoHeader;
            Flags = 1; // to be compliant with Apple QTFF
        }

        #region Box Overriden Properties

        public override ulong EstimatedSize
        {
            // 2 bytes of graphics mode plus three 2-byte colours.
            get { return base.EstimatedSize + 8; }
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

            GraphicsMode = reader.ReadUInt16();
            // Clearing first keeps exactly three colours, even when the instance is decoded again.
            Opcolor.Clear(); // replace the default colours
            for (int i = 0; i < 3; ++i)
            {
                Opcolor.Add(reader.ReadUInt16());
            }

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(GraphicsMode);
            // Every list element is written, while EstimatedSize assumes three. The list must hold
            // exactly three entries.
            foreach (var p in Opcolor)
            {
                writer.Write(p);
            }
        }

        #endregion Box Overriden Methods
    }
}
