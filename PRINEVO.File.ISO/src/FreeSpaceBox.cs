using System;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    #region FreeSpaceBox
    internal class FreeSpaceBox : Box
    {
        public FreeSpaceBox() { }
        public FreeSpaceBox(BoxType boxType) { BoxType = boxType; }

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
            
            Int64 seekTo = reader.Position - headerSize + (Int64)Size;
            if (seekTo > reader.Length)
            {
                reader.DesiredFilePosition = reader.FilePosition + seekTo;
                Log.DebugFormat(String.Format("Seek to {0} required, current file position {1}", reader.DesiredFilePosition, reader.FilePosition + reader.Length), new object[0]);
            }
            else
            {
                reader.Seek(seekTo, SeekOrigin.Begin);
            }
            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            Int64 start = writer.Position;
            base.Encode(writer);

            Int64 length = (Int64)Size - writer.Position + start;
            if (length > 0)
            {
                writer.Fill(0x00, length);
            }
        }

        /// <summary>
        /// Encodes only the box header
        /// </summary>
        /// <param name="writer">EndianBinaryWriter to write to</param>
        public void EncodeHeader(EndianBinaryWriter writer)
        {
            base.Encode(writer);
        }
    }
    #endregion
}
