/*
 * Holds a full box with two 32-bit handler type values and a one-byte relation between them.
 * Decode and Encode use that fixed field order.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class MetaRelationBox : FullBox
    {
        public MetaRelationBox()
        {
            BoxType = BoxType.MetaRelation;
        }

        public UInt32 FirstMetaboxHandlerType { get; set; }
        public UInt32 SecondMetaboxHandlerType { get; set; }
        public Byte MetaboxRelation { get; set; }

        /// <summary>
        /// Payload is a fixed 9 bytes: two 4-byte handler types and a one-byte relation.
        /// </summary>
        public override UInt64 EstimatedSize { get { return base.EstimatedSize + 9; } }

        public override Boolean Decode(EndianBinaryReader reader)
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

            // Returns false, reading nothing more, when the declared box extends beyond the
            // stream.
            if (reader.Position - headerSize + (Int64)Size > reader.Length)
            {
                return false;
            }

            FirstMetaboxHandlerType = reader.ReadUInt32();
            SecondMetaboxHandlerType = reader.ReadUInt32();
            MetaboxRelation = reader.ReadByte();

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            writer.Write(FirstMetaboxHandlerType);
            writer.Write(SecondMetaboxHandlerType);
            writer.Write(MetaboxRelation);
        }
    }
}
