/*
 * Base class for full boxes that contain child boxes. ReadSubboxes parses children one at a time
 * up to a given end offset; it can be called again after returning false and then resumes the last
 * incomplete child. WriteSubboxes encodes the children in list order. UpdateSize recomputes sizes
 * from the bottom up, while EstimatedSize only sums each child's current Size.
 */
using PRINEVO.Common;
using System.Collections.Generic;

namespace PRINEVO.File.ISO 
{
    internal abstract class ContainerFullBox : FullBox
    {
        public List<Box> Subboxes { get; set; } = new List<Box>();

        public ContainerFullBox()
        {
        }

        public override void Dispose()
        {
            if (Subboxes != null)
            {
                foreach (var child in Subboxes)
                    child.Dispose();
                Subboxes = null;
            }

            base.Dispose();
        }

        public override ulong EstimatedSize
        {
            get 
            {
                ulong estimatedSize = base.EstimatedSize;
                foreach (var subbox in Subboxes)
                    estimatedSize += (ulong)subbox.Size;
                return estimatedSize;
            }
        }

        public override void UpdateSize()
        {
            // base.EstimatedSize gives this box's own header bytes. Each child's size is refreshed
            // before it is added, so nested containers are sized first.
            size = base.EstimatedSize;
            foreach (var subbox in Subboxes)
            {
                subbox.UpdateSize();
                size += (ulong)subbox.Size;
            }
            sizeInitialized = true;
        }

        public bool ReadSubboxes(EndianBinaryReader reader, long blockEnd)
        {
            // Start of this box in the stream, used to record how far decoding has progressed.
            var startOfBox = blockEnd - (long)Size;

			Box childBox = null;
            var previousHandler = Parameters.CurrentHandler;
            while (reader.Position < blockEnd)
			{
				// Incomplete box found
				if (Subboxes.Count > 0 && !Subboxes[Subboxes.Count-1].IsComplete)
				{
					childBox = Subboxes[Subboxes.Count-1];
					childBox.Decode(reader);
					// headerSize becomes the number of bytes consumed since the start of the box.
					// A later Decode that computes Position - headerSize + Size therefore finds
					// the same box end after resuming.
					headerSize = reader.Position - startOfBox;
					if (!childBox.IsComplete)
                    {
                        Parameters.CurrentHandler = previousHandler;
                        return false;
                    }
				}
				else
				{
					childBox = Box.Decode(Parameters, reader, blockEnd);
					if (childBox != null)
					{
						headerSize = reader.Position - startOfBox;
						Subboxes.Add(childBox);
						if (!childBox.IsComplete)
                        {
                            Parameters.CurrentHandler = previousHandler;
                            return false;
                        }
						// A handler child updates Parameters.CurrentHandler so that later siblings
						// decode with it. The previous handler is restored on every exit so it
						// does not carry over beyond this container.
						if( childBox is HandlerBox )
							Parameters.CurrentHandler = childBox as HandlerBox;
					}
					else
					{
						// Found end of block
						if (reader.Position == blockEnd)
							break;
						// nothing useful found
                        Parameters.CurrentHandler = previousHandler;
                        return false;
					}
				}
				// Found move request
				if (reader.DesiredFilePosition != long.MinValue)
				{
                    // A set DesiredFilePosition stops parsing with false so the caller can act on
                    // the move request and call again.
                    Parameters.CurrentHandler = previousHandler;
                    return false;
				}
			}

            Parameters.CurrentHandler = previousHandler;

            IsComplete = true;
			return true;
		}

        public void WriteSubboxes(EndianBinaryWriter writer)
        {
            foreach (var childBox in Subboxes)
                    childBox.Encode(writer);
        }
    }
}
