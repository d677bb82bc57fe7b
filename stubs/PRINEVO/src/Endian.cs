// Stand-in for the media SDK's big-endian binary reader and writer (PRINEVO.Common), with the
// bit-field reads and writes and the file-offset bookkeeping the ISO box parser uses.
using System;
using System.IO;

namespace PRINEVO.Common
{
    public class EndianBinaryReader : IDisposable
    {
        readonly Stream stream;
        int bitByte, bitsLeft;

        public EndianBinaryReader(Stream s) { stream = s; }

        // Position and Length are those of the underlying window; FilePosition is the file offset of its start.
        public long Position { get => stream.Position; set { stream.Position = value; bitsLeft = 0; } }
        public long Length => stream.Length;
        public long FilePosition { get; set; }
        public long FileSize { get; set; }
        public long DesiredFilePosition { get; set; } = long.MinValue;

        public long Seek(long offset, SeekOrigin origin) { bitsLeft = 0; return stream.Seek(offset, origin); }
        public int Read(byte[] buffer, int index, int count) { bitsLeft = 0; return stream.Read(buffer, index, count); }

        public byte[] ReadBytes(int count)
        {
            var b = new byte[count];
            if (Read(b, 0, count) < count) throw new EndOfStreamException();
            return b;
        }

        ulong ReadBig(int byteCount)
        {
            bitsLeft = 0;
            ulong v = 0;
            for (int i = 0; i < byteCount; i++)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                v = v << 8 | (uint)b;
            }
            return v;
        }

        public byte ReadByte() => (byte)ReadBig(1);
        public short ReadInt16() => (short)ReadBig(2);
        public ushort ReadUInt16() => (ushort)ReadBig(2);
        public int ReadInt32() => (int)ReadBig(4);
        public int ReadInt32(int byteCount) => (int)ReadBig(byteCount);
        public uint ReadUInt32() => (uint)ReadBig(4);
        public uint ReadUInt32(int byteCount) => (uint)ReadBig(byteCount);
        public long ReadInt64() => (long)ReadBig(8);
        public long ReadInt64(int byteCount) => (long)ReadBig(byteCount);
        public ulong ReadUInt64() => ReadBig(8);
        public double ReadDouble() => BitConverter.Int64BitsToDouble((long)ReadBig(8));

        // Bit fields, most significant bit first; a following byte read starts at the next whole byte.
        public ulong ReadBits(int bits)
        {
            ulong v = 0;
            while (bits-- > 0)
            {
                if (bitsLeft == 0)
                {
                    bitByte = stream.ReadByte();
                    if (bitByte < 0) throw new EndOfStreamException();
                    bitsLeft = 8;
                }
                v = v << 1 | (ulong)((bitByte >> --bitsLeft) & 1);
            }
            return v;
        }

        public void SeekBits(int bits) => ReadBits(bits);
        public void SeekBits(int bits, SeekOrigin origin)
        {
            if (origin != SeekOrigin.Current) { Seek(bits / 8, origin); bits %= 8; }
            ReadBits(bits);
        }

        public void Dispose() => stream.Dispose();
    }

    public class EndianBinaryWriter : IDisposable
    {
        readonly bool leaveOpen;
        int bitByte, bitCount;

        public EndianBinaryWriter(Stream s) : this(s, false) { }
        public EndianBinaryWriter(Stream s, bool leaveOpen) { BaseStream = s; this.leaveOpen = leaveOpen; }

        public Stream BaseStream { get; }
        public long Position { get => BaseStream.Position; set { FlushBits(); BaseStream.Position = value; } }
        public long Length => BaseStream.Length;
        // File offset of the start of BaseStream, for writers that write a part of a file elsewhere first.
        public long FilePosition { get; set; }

        public long Seek(long offset, SeekOrigin origin) { FlushBits(); return BaseStream.Seek(offset, origin); }
        public void Flush() { FlushBits(); BaseStream.Flush(); }

        void WriteBig(ulong v, int byteCount)
        {
            FlushBits();
            for (int i = byteCount - 1; i >= 0; i--) BaseStream.WriteByte((byte)(v >> (8 * i)));
        }

        public void Write(byte v) => WriteBig(v, 1);
        public void Write(byte[] v) { FlushBits(); BaseStream.Write(v, 0, v.Length); }
        public void Write(short v) => WriteBig((ulong)v, 2);
        public void Write(ushort v) => WriteBig(v, 2);
        public void Write(int v) => WriteBig((ulong)v, 4);
        public void Write(int v, int byteCount) => WriteBig((ulong)v, byteCount);
        public void Write(uint v) => WriteBig(v, 4);
        public void Write(uint v, int byteCount) => WriteBig(v, byteCount);
        public void Write(long v) => WriteBig((ulong)v, 8);
        public void Write(long v, int byteCount) => WriteBig((ulong)v, byteCount);
        public void Write(ulong v) => WriteBig(v, 8);

        public void Fill(byte value, long count)
        {
            for (long i = 0; i < count; i++) Write(value);
        }

        // Bit fields, most significant bit first; a partial byte is completed with zero bits by the next byte write.
        public void WriteBits(long value, int bits) => WriteBits((ulong)value, bits);
        public void WriteBits(ulong value, int bits)
        {
            while (bits-- > 0)
            {
                bitByte = bitByte << 1 | (int)((value >> bits) & 1);
                if (++bitCount == 8) { BaseStream.WriteByte((byte)bitByte); bitByte = bitCount = 0; }
            }
        }

        void FlushBits()
        {
            if (bitCount > 0) { BaseStream.WriteByte((byte)(bitByte << (8 - bitCount))); bitByte = bitCount = 0; }
        }

        public void Dispose()
        {
            FlushBits();
            if (!leaveOpen) BaseStream.Dispose();
        }
    }
}
