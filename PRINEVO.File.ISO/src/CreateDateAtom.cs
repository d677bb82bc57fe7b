/*
 * Keeps one text value inside a box and supports two layouts through SimpleMode. Decode uses the
 * shared Parameters to pick the layout. A Metadata handler of the vendor tested means child boxes
 * with a DataAtom. Anything else means an inline length, a language code and UTF-8 text. The
 * setter, EstimatedSize and Encode use the same flag, so the mode should be set before the text.
 */
using System;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal class CreateDateAtom : ContainerBox
    {
        /// <summary>
        /// Holds the text bytes for child-box mode. The same instance is entered in Subboxes, and
        /// Encode reaches it that way.
        /// </summary>
        private DataAtom data;
        private String stringValue = String.Empty;

        public CreateDateAtom()
        {
            BoxType = BoxType.CreateDateAtom;
        }

        public Boolean SimpleMode { get; set; }
        public Int16 LanguageCode { get; set; }

        public String StringValue
        {
            get
            {
                return stringValue;
            }
            set
            {
                stringValue = value;

                // On the first set in child-box mode a DataAtom with Flags 1 is created and
                // attached. Every later set just refreshes its bytes.
                if (!SimpleMode)
                {
                    if (data == null)
                    {
                        data = new DataAtom()
                        {
                            Parameters = Parameters,
                            Flags = 1
                        };

                        Subboxes.Add(data);
                    }
                    data.Data = System.Text.Encoding.UTF8.GetBytes(stringValue);
                }
            }
        }

        public override UInt64 EstimatedSize
        {
            get
            {
                if (!SimpleMode)
                {
                    return base.EstimatedSize;
                }

                // Inline size equals base.EstimatedSize plus 4 plus the UTF-8 length. For "2020"
                // that is base + 8.
                return base.EstimatedSize + 4 + (UInt64)System.Text.Encoding.UTF8.GetByteCount(stringValue);
            }
        }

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

            // Box end equals the header start plus Size. For a box at 200 with a 12-byte header
            // and Size 60 this gives 260.
            var payloadEnd = reader.Position - headerSize + (Int64)Size;

            if (Parameters.CurrentHandler != null && Parameters.CurrentHandler.HandlerType == HandlerType.Metadata && Parameters.CurrentHandler.HandlerVendor == HandlerVendor.Apple)
            {
                SimpleMode = false;

                if (ReadSubboxes(reader, payloadEnd))
                {
                    foreach (var b in Subboxes)
                    {
                        if (b is DataAtom)
                        {
                            data = b as DataAtom;
                            // The string is taken from the first DataAtom child only.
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
                SimpleMode = true;
                var stringLength = reader.ReadInt16();
                LanguageCode = reader.ReadInt16();
                stringValue = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(stringLength));
            }

            // Every successful path ends at the box end, so trailing bytes inside the box are
            // ignored.
            reader.Seek(payloadEnd, System.IO.SeekOrigin.Begin);

            IsComplete = true;
            return true;
        }

        public override void Encode(EndianBinaryWriter writer)
        {
            base.Encode(writer);

            if (SimpleMode)
            {
                var stringData = System.Text.Encoding.UTF8.GetBytes(stringValue);

                writer.Write((Int16)stringData.Length);
                writer.Write(LanguageCode);
                writer.Write(stringData);
            }
            else
            {
                WriteSubboxes(writer);
            }
        }
    }
}
