/*
 * Metadata item-list container. Past the header it holds only child atoms, which are decoded up to
 * the box end and written back in Subboxes order.
 */
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    /// <summary>
    /// http://developer.apple.com/library/mac/#documentation/QuickTime/QTFF/Metadata/Metadata.html#//apple_ref/doc/uid/TP40000939-CH1-SW34
    /// aligned(8) class ItemListAtom
    /// extends Atom(’ilst’) {
    ///     Atom() boxes[];
    /// }
    /// </summary>
    internal class ItemListAtom : ContainerBox
    {
        public ItemListAtom()
        {
            BoxType = BoxType.ItemListAtom;
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            // reader.Position sits just after the header, so subtracting headerSize gives the box
            // start. A box at offset 100 with an 8-byte header and Size 40 ends at 140.
            long endPosition = reader.Position - headerSize + (long)Size;

            return ReadSubboxes(reader, endPosition);
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);
            WriteSubboxes(writer);
        }
    }
}
