using System.Collections.Generic;
using System.IO;
using PRINEVO.Common;

namespace PRINEVO.File.ISO
{
    internal abstract class ContainerBox : Box
    {
        #region Children

        public List<Box> Subboxes { get; set; } = new List<Box>();

        #endregion Children

        #region Constructor

        public ContainerBox()
        {
        }

        #endregion Constructor

        #region Box Overriden Methods

        public override void Dispose()
        {
            if (Subboxes != null)
            {
                foreach (var b in Subboxes)
                {
                    b.Dispose();
                }
                Subboxes = null;
            }
            base.Dispose();
        }

        #endregion Box Overriden Methods

        #region Box Overriden Properites

        public override ulong EstimatedSize
        {
            get
            {
                ulong size = base.EstimatedSize;
                foreach (var box in Subboxes)
                {
                    size += (ulong)box.Size;
                }
                return size;
            }
        }

        public override void UpdateSize()
        {
            foreach (var box in Subboxes)
            {
                box.UpdateSize();
            }
            size = EstimatedSize;
            sizeInitialized = true;
        }

        #endregion Box Overriden Properites

        #region Public Methods

        public bool ReadSubboxes(EndianBinaryReader reader, long blockEnd)
        {
            long headerStart = blockEnd - (long)Size;
            Box pendingBox = null;

            // save the current handlerType - so subclasses that use decoded data can decode it correctly
            var savedHandler = Parameters.CurrentHandler;

            while (reader.Position < blockEnd)
            {
                if (Subboxes.Count > 0 && !Subboxes[Subboxes.Count - 1].IsComplete)
                {
                    // continue with the pending box
                    pendingBox = Subboxes[Subboxes.Count - 1];
                    pendingBox.Decode(reader);
                    // track the bytes consumed so far, so the block end can be recomputed
                    headerSize = reader.Position - headerStart;
                    if (!pendingBox.IsComplete)
                    {
                        // restore
                        Parameters.CurrentHandler = savedHandler;

                        // the pending box haven't finished decoding, and need more data
                        return false;
                    }
                }
                else
                {
                    // decode the subbox
                    var box = Box.Decode(Parameters, reader, blockEnd);
                    if (box != null)
                    {
                        // update size so it does not include current box's header
                        headerSize = reader.Position - headerStart;
                        Subboxes.Add(box);
                        if (!box.IsComplete)
                        {
                            // restore
                            Parameters.CurrentHandler = savedHandler;

                            // the box haven't been fully parsed and needs more data
                            return false;
                        }
                        if (box is HandlerBox)
                        {
                            Parameters.CurrentHandler = box as HandlerBox;
                        }
                    }
                    else
                    {
                        // there is a problem, but there are no more bytes in the block and the box header wasn't parsed either
                        if (reader.Position == blockEnd)
                        {
                            break;
                        }

                        // restore
                        Parameters.CurrentHandler = savedHandler;

                        // else - the block isn't complete, and we need more bytes
                        return false;
                    }
                }

                if (reader.DesiredFilePosition != long.MinValue)
                {
                    // restore
                    Parameters.CurrentHandler = savedHandler;

                    // the seek is in process, go on
                    return false;
                }
            }

            // restore
            Parameters.CurrentHandler = savedHandler;

            IsComplete = true;
            return true;
        }

        public void WriteSubboxes(EndianBinaryWriter writer)
        {
            foreach (var box in Subboxes)
            {
                box.Encode(writer);
            }
        }

        #endregion Public Methods
    }
}
