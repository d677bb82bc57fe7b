/*
 * Decodes an audio sample entry by parsing its children with ReadSubboxes and then searching them
 * for the stream descriptor. The descriptor is taken either from a direct Mp4EsDescriptorBox child
 * or from inside an SiDecompressionParamAtom, whichever comes first in the child list. A box too
 * short to hold its payload is skipped whole.
 */
using PRINEVO.Common;
using System.IO;

namespace PRINEVO.File.ISO
{
    internal class Mp4AudioSampleEntryBox : AudioSampleEntryBox
    {
        public Mp4AudioSampleEntryBox()
        {
            BoxType = BoxType.Mp4AudioSampleEntry;
        }

        public Mp4EsDescriptorBox EsDescriptor { get; set; }

        public override bool Decode(EndianBinaryReader reader)
        {
            // This is computed before the header check, from the Size and headerSize values
            // present when Decode is called.
            var nextBoxOffset = reader.Position - headerSize + (long)Size;

            if (nextBoxOffset < reader.Position + 20) // would cause a negative amount read bytes by Mp4EsDescriptorBox
            {
                Common.Log.Debug("Dropping incorrect mp4a box");
                reader.Seek(nextBoxOffset, SeekOrigin.Begin);
                // The undersized box is marked complete and true is returned, so parsing continues
                // with the next box while EsDescriptor stays null.
                IsComplete = true;
                return true;
            }

            if (!headerFinished)
            {
                if (base.Decode(reader))
                    headerFinished = true;
                else
                    return false;
            }
            if (!ReadSubboxes(reader, nextBoxOffset))
                return false;

            foreach (var childBox in Subboxes)
            {
                if (childBox is Mp4EsDescriptorBox)
                {
                    EsDescriptor = childBox as Mp4EsDescriptorBox;
                    break;
                }
                if (childBox is SiDecompressionParamAtom)
                {
                    EsDescriptor = ((SiDecompressionParamAtom)childBox).EsDescriptor;
                    break;
                }
            }
            if (EsDescriptor == null)
                Common.Log.Error("ESDBox not found");

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            WriteSubboxes(writer);
        }
    }
}
