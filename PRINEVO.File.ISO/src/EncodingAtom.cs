/*
 * Holds one text value stored in either of two layouts. Decode picks the data-box layout when the
 * current handler is Apple metadata: it reads the child boxes and takes the text from the first
 * DataAtom as UTF-8. Otherwise it reads a 16-bit byte length, a 16-bit language code and the bytes
 * inline. SimpleMode records which layout was read and steers EstimatedSize and Encode, so the
 * same layout is written back.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class EncodingAtom : ContainerBox
    {
        DataAtom data;
        string stringValue = string.Empty;

        public EncodingAtom()
        {
            BoxType = BoxType.EncodingAtom;
        }

        public bool SimpleMode { get; set; }

        public short LanguageCode { get; set; }

        public string StringValue
        {
            get { return stringValue; }
            set
            {
                stringValue = value;

                // In data-box mode the first assignment creates a UTF-8 DataAtom and adds it to
                // Subboxes, and later assignments only replace its bytes. Set SimpleMode before
                // StringValue, or a data box is added even for inline text.
                if (!SimpleMode)
                {
                    if (data == null)
                    {
                        data = new DataAtom() { Parameters = Parameters };
                        data.Flags = DataAtom.FlagUtf8;
                        Subboxes.Add(data);
                    }

                    data.Data = System.Text.Encoding.UTF8.GetBytes(stringValue);
                }
            }
        }

        public override ulong EstimatedSize
        {
            get
            {
                if (SimpleMode)
                {
                    // Inline text adds 4 bytes for the length and language code, plus its UTF-8
                    // byte count. For example, "abc" gives 7.
                    return base.EstimatedSize + 4 + (ulong)System.Text.Encoding.UTF8.GetByteCount(stringValue);
                }
                else
                {
                    return base.EstimatedSize;
                }
            }
        }

        public override bool Decode(EndianBinaryReader reader)
        {
            if (!headerFinished)
            {
                if (!base.Decode(reader)) return false;
                headerFinished = true;
            }

            long endPosition = reader.Position - headerSize + (long)Size;

            if (Parameters.CurrentHandler != null && Parameters.CurrentHandler.HandlerType == HandlerType.Metadata && Parameters.CurrentHandler.HandlerVendor == HandlerVendor.Apple)
            {
                // Atom using data subbox
                SimpleMode = false;

                if (ReadSubboxes(reader, endPosition))
                {
                    foreach (Box b in Subboxes)
                    {
                        if (b is DataAtom)
                        {
                            data = b as DataAtom;
                            // If no DataAtom is among the children, stringValue keeps its earlier
                            // value and data stays null.
                            stringValue = System.Text.Encoding.UTF8.GetString(data.Data);
                            break;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // "Simple mode" content 

                SimpleMode = true;

                int stringLength = reader.ReadInt16();
                LanguageCode = reader.ReadInt16();
                stringValue = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(stringLength));
            }

            // Seeking to the computed end leaves the reader after the box, whichever layout was
            // read.
            reader.Seek(endPosition, System.IO.SeekOrigin.Begin);
            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            if (SimpleMode)
            {
                byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(stringValue);
                writer.Write((short)stringBytes.Length);
                writer.Write(LanguageCode);
                writer.Write(stringBytes);
            }
            else
            {
                WriteSubboxes(writer);
            }
        }
    }
}
