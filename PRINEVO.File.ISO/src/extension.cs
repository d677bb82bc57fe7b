/*
 * Decodes the extension that follows a version 1 item info entry. The static Decode picks a
 * subclass from the extension type, then calls the virtual Decode on it. The file delivery
 * subclass reads two null-terminated strings, two 64-bit lengths and a list of 32-bit group IDs;
 * any other type gets a plain base object, and the reader jumps to the block end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class ItemInfoExtension
    {
        public ItemInfoExtension()
        {
        }

        public ExtensionType Type { get; set; }

        public static ItemInfoExtension Decode(EndianBinaryReader reader, ExtensionType type, long blockEnd)
        {
            ItemInfoExtension newExtension;

            // Only ExtensionType.FDItem has its own subclass; every other type goes to the default
            // branch.
            switch (type)
            {
                case ExtensionType.FDItem:
                    newExtension = new FDItemInfoExtension();
                    break;

                default:
                    newExtension = new ItemInfoExtension {Type = type};
                    Log.DebugFormat($"Unsupported ItemInfoExtension type {type}");
                    // Skipping to blockEnd keeps the reader aligned for whatever follows the
                    // entry.
                    reader.Seek(blockEnd, System.IO.SeekOrigin.Begin);
                    break;
            }

            // For the base class this call reads nothing, so the default case leaves the reader at
            // blockEnd.
            newExtension.Decode(reader, blockEnd);

            return newExtension;
        }

        public virtual void Decode(EndianBinaryReader reader, long blockEnd)
        {
        }
    }

    internal class FDItemInfoExtension : ItemInfoExtension
    {
        public List<uint> GroupID { get; set; } = new List<uint>();

        public FDItemInfoExtension()
        {
            Type = ExtensionType.FDItem;
        }

        public string ContentLocation { get; set; }
        public string ContentMD5 { get; set; }
        public ulong ContentLength { get; set; }
        public ulong TransferLength { get; set; }

        public override void Decode(EndianBinaryReader reader, long blockEnd)
        {
            base.Decode(reader, blockEnd);

            // Scratch buffer sized to the bytes left in the block, reused for both strings.
            var temp = new byte[blockEnd - reader.Position];
            var j = 0;
            var strCnt = 0;

            byte b;
            // Bytes are copied until a zero; the first zero ends the content location and the
            // second the MD5 text, and strCnt is reset between them.
            while (j < 2)
            {
                b = reader.ReadByte();
                if (b == 0)
                {
                    j++;
                    switch (j)
                    {
                        case 1:
                            ContentLocation = Encoding.UTF8.GetString(temp, 0, strCnt);
                            break;

                        case 2:
                            ContentMD5 = Encoding.UTF8.GetString(temp, 0, strCnt);
                            break;
                    }
                    strCnt = 0;
                }
                else
                    temp[strCnt++] = b;
            }

            ContentLength = reader.ReadUInt64();
            TransferLength = reader.ReadUInt64();

            // The group count is one byte, so at most 255 IDs follow, 4 bytes each.
            var entry_count = reader.ReadByte();
            for (int i = 0; i < entry_count; i++)
            {
                GroupID.Add(reader.ReadUInt32());
            }
        }
    }
}
