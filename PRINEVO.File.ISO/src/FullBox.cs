/*
 * Adds a one-byte version and 24-bit flags after the basic box header, for boxes that need them.
 * Decode reads these 4 bytes only when they are already buffered. Encode writes them right after
 * the base header.
 */
using System;
using System.IO;

using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    abstract class FullBox: Box
    {
        public FullBox()
            : base()
        {
        }

        public byte Version { get; set; }
        public int Flags { get; set; }

        public override ulong EstimatedSize
        {
            get
            {
                return base.EstimatedSize + 4;
            }
        }

        public override Boolean Decode(EndianBinaryReader reader)
        {
            // This returns true without reading anything. Setting headerFinished is left to the
            // derived classes.
            if (this.headerFinished)
            {
                return true;
            }
            else if (!base.Decode(reader))
            {
                return false;
            }
            else if(reader.Length - reader.Position < 4)
            {
                reader.Seek(-this.headerSize, SeekOrigin.Current);
                this.headerSize = 0;
                return false;
            }

            this.Version = reader.ReadByte();
            this.Flags = reader.ReadInt32(3);

            // headerSize counts these 4 bytes so that derived classes get the box start right when
            // they compute position − headerSize + Size.
            this.headerSize += 4;

            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            writer.Write(this.Version);
            writer.Write(this.Flags, 3);
        }
    }
}
