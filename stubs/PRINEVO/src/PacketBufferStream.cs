// Stand-in for the media SDK's PacketBufferStream (PRINEVO.Common): a Stream over a chain of
// PacketBuffer parts, read and written in place, that the ISO parser and the HTTP tunnel use.
using System;
using System.Collections.Generic;
using System.IO;

namespace PRINEVO.Common
{
    public class PacketBufferStream : Stream
    {
        class Part { public PacketBuffer Buffer; public int Offset, Count; }

        readonly List<Part> parts = new List<Part>();
        long position, length;

        public PacketBufferStream() { }
        public PacketBufferStream(PacketBuffer b) : this(b, 0, b.ActualSize) { }
        public PacketBufferStream(PacketBuffer b, int offset, int count) { Append(b, offset, count); }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => length;
        public override long Position { get => position; set => position = value; }

        public void Append(PacketBuffer b, int offset, int count)
        {
            b.AddRef();
            parts.Add(new Part { Buffer = b, Offset = offset, Count = count });
            length += count;
        }

        // Releases the parts that lie wholly before Position; positions then count from the first part kept.
        public void TrimBegin()
        {
            while (parts.Count > 0 && parts[0].Count <= position)
            {
                position -= parts[0].Count;
                length -= parts[0].Count;
                parts[0].Buffer.Release();
                parts.RemoveAt(0);
            }
        }

        // Copies (or, to another PacketBufferStream, appends) everything this stream holds.
        public void CopyAllTo(Stream s)
        {
            foreach (var p in parts)
            {
                if (s is PacketBufferStream pbs) pbs.Append(p.Buffer, p.Offset, p.Count);
                else s.Write(p.Buffer.Buffer, p.Offset, p.Count);
            }
        }

        // Copies count bytes from Position on.
        public new void CopyTo(Stream destination, int count)
        {
            // This hides Stream.CopyTo(Stream, int), whose int is a buffer size and which copies
            // all remaining bytes. Here the int is a byte count, and a call made through a Stream
            // reference still reaches the base method.
            var b = new byte[count];
            destination.Write(b, 0, Read(b, 0, count));
        }

        // Copies the bytes [offset, offset + count), leaving Position where it is.
        public void CopyTo(Stream s, int offset, int count, bool x)
        {
            long keep = position;
            position = offset;
            CopyTo(s, count);
            position = keep;
        }

        public override int Read(byte[] buffer, int offset, int count) => Transfer(buffer, offset, count, false);
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Transfer(buffer, offset, count, true) < count) throw new NotSupportedException("Write past the end of the appended buffers");
        }

        int Transfer(byte[] buffer, int offset, int count, bool write)
        {
            int done = 0;
            long start = 0;
            foreach (var p in parts)
            {
                if (done == count) break;
                if (position < start + p.Count)
                {
                    int inPart = (int)(position - start), n = Math.Min(count - done, p.Count - inPart);
                    if (write) Array.Copy(buffer, offset + done, p.Buffer.Buffer, p.Offset + inPart, n);
                    else Array.Copy(p.Buffer.Buffer, p.Offset + inPart, buffer, offset + done, n);
                    done += n;
                    position += n;
                }
                start += p.Count;
            }
            return done;
        }

        public override long Seek(long o, SeekOrigin s) => position = (s == SeekOrigin.Begin ? 0 : s == SeekOrigin.Current ? position : length) + o;
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() { }

        protected override void Dispose(bool disposing)
        {
            parts.ForEach(p => p.Buffer.Release());
            parts.Clear();
            base.Dispose(disposing);
        }
    }
}
