/*
 * Decodes an item info entry, whose layout depends on the full-box version. Versions 0 and 1 carry
 * a 16-bit item ID, a protection index and two or three null-terminated strings, and version 1
 * then hands the rest to an ItemInfoExtension chosen by a 32-bit type. Versions 2 and 3 carry an
 * item ID of 16 or 32 bits, a protection index, a 32-bit item type and a name, followed by a
 * payload chosen by that type. All strings are assembled in one scratch buffer sized to the bytes
 * left in the box, so no string can be longer than the box.
 */
using System.Text;
using PRINEVO.Common;
namespace PRINEVO.File.ISO
{
    internal class ItemInfoEntryBox : FullBox
    {
        public ItemInfoEntryBox()
        {
            BoxType = BoxType.ItemInfoEntry;
        }

        public uint ItemID { get; set; }
        public ushort ItemProtectionIndex { get; set; }
        public string ItemName { get; set; }
        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public uint ItemType { get; set; }
        public string ItemURIType { get; set; }
        public ItemInfoExtension Extension { get; set; }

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

            var boxEnd = reader.Position - headerSize + Size;
            if (boxEnd > reader.Length)
            {
                return false;
            }

            // Scratch buffer reused for each string; length is reset after each one is taken.
            var temp = new byte[boxEnd - reader.Position];
            int length = 0;
            if (Version == 0 || Version == 1)
            {
                ItemID = reader.ReadUInt16();
                ItemProtectionIndex = reader.ReadUInt16();

                var strCnt = 0;

                // Version 0 stops after name and content type; version 1 also reads content
                // encoding, so it needs three terminators.
                var strCntStop = Version == 0 ? 2 : 3;
                byte b;
                while (strCnt < strCntStop)
                {
                    // Bytes are copied into temp until a zero arrives; each zero ends the current
                    // string and hands it to the next field in order.
                    b = reader.ReadByte();
                    if (b == 0)
                    {
                        strCnt++;
                        switch (strCnt)
                        {
                            case 1:
                                ItemName = Encoding.UTF8.GetString(temp, 0, length);
                                break;

                            case 2:
                                ContentType = Encoding.UTF8.GetString(temp, 0, length);
                                break;

                            case 3:
                                ContentEncoding = Encoding.UTF8.GetString(temp, 0, length);
                                break;
                        }
                        length = 0;
                    }
                    else
                        temp[length++] = b;
                }
            }

            if (Version == 1)
            {
                // Only version 1 has an extension; ItemInfoExtension.Decode picks the subclass and
                // reads up to boxEnd.
                var extensionType = (ExtensionType) reader.ReadUInt32();
                Extension = ItemInfoExtension.Decode(reader, extensionType, boxEnd);
            }

            if (Version >= 2)
            {
                if (Version == 2)
                {
                    ItemID = reader.ReadUInt16();
                }
                else if (Version == 3)
                {
                    ItemID = reader.ReadUInt32();
                }
                ItemProtectionIndex = reader.ReadUInt16();
                ItemType = reader.ReadUInt32();

                length = 0;
                byte b;
                // The item name is read byte by byte up to its zero terminator, which is consumed
                // and not stored.
                while ((b = reader.ReadByte()) != 0)
                {
                    temp[length++] = b;
                }
                ItemName = Encoding.UTF8.GetString(temp, 0, length);

                switch (ItemType)
                {
                    case 0x6D696D65: //mime
                        // The rest of the box holds content type, a zero, and an optional content
                        // encoding, read in one block and split at the first zero.
                        length = (int) (boxEnd - reader.Position);
                        reader.Read(temp, 0, length);
                        var strMid = System.Array.IndexOf(temp, (byte) 0);
                        ContentType = Encoding.UTF8.GetString(temp, 0, strMid);
                        // Content encoding is set only when bytes follow the first zero; it takes
                        // every remaining byte up to the box end.
                        if (strMid < length - 1)
                        {
                            ContentEncoding = Encoding.UTF8.GetString(temp, strMid + 1, length - strMid - 1);
                        }
                        break;
                    case 0x75726920: //'uri '
                        if (boxEnd != reader.Position)
                        {
                            ItemURIType =
                                Encoding.UTF8.GetString(
                                    reader.ReadBytes((int) (boxEnd - reader.Position))); //item_URI_type encoded in UTF-8
                        }
                        break;
                    default:
                        Log.DebugFormat($"Unsupported ItemInfoEntry type {ItemType}");
                        // For any other item type the remaining payload is skipped by seeking to
                        // the box end, so the next box starts in the right place.
                        reader.Seek(boxEnd, System.IO.SeekOrigin.Begin);
                        break;
                }
            }

            IsComplete = true;
            return true;
        }
    }
}
