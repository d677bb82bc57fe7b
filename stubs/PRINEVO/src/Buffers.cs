// Stand-in for the media SDK's sample buffers (PRINEVO.Common): ref-counted byte buffers carrying
// one media sample, their allocators and a Stream over a chain of them. No pooling: a released
// buffer is left to the garbage collector.
using System;
using System.Collections.Generic;
using System.IO;

namespace PRINEVO.Common
{
    [Flags]
    public enum PacketBufferFlag { Header = 1, WallclockMode = 2 }

    public class VersatileBuffer
    {
        // Key of the boxed PacketBufferFlag value in PacketBuffer.ExtraData.
        public const string FlagsAttribute = "Flags";
    }

    public class PacketBuffer : VersatileBuffer
    {
        int refCount = 1;

        internal PacketBuffer(int size) { Buffer = new byte[size]; }

        public byte[] Buffer { get; private set; }
        public int Size => Buffer.Length;
        public int ActualSize { get; set; }
        public int Position { get; set; }
        public long Dts { get; set; }
        public long Pts { get; set; }
        public int StreamIndex { get; set; }
        public bool KeyFrame { get; set; }
        public bool Discontinuity { get; set; }
        public bool CleanPoint { get; set; }
        public IDictionary<string, object> ExtraData { get; } = new Dictionary<string, object>();

        public void AddRef() => refCount++;
        public void Release() => refCount--;

        public void CopyAttributes(PacketBuffer to)
        {
            to.Dts = Dts; to.Pts = Pts; to.StreamIndex = StreamIndex; to.KeyFrame = KeyFrame;
            to.Discontinuity = Discontinuity; to.CleanPoint = CleanPoint;
            foreach (var e in ExtraData) to.ExtraData[e.Key] = e.Value;
        }

        public void WriteTo(Stream s)
        {
            var w = new BinaryWriter(s);
            w.Write(StreamIndex); w.Write(Dts); w.Write(Pts); w.Write(KeyFrame); w.Write(ActualSize);
            w.Write(Buffer, 0, ActualSize);
            w.Flush();
        }

        public void ReadFrom(Stream s)
        {
            var r = new BinaryReader(s);
            StreamIndex = r.ReadInt32(); Dts = r.ReadInt64(); Pts = r.ReadInt64(); KeyFrame = r.ReadBoolean();
            ActualSize = r.ReadInt32();
            if (ActualSize > Size) Buffer = new byte[ActualSize];
            s.Read(Buffer, 0, ActualSize);
        }
    }

    public class BufferAllocator
    {
        internal BufferAllocator(int bufferSize) { BufferSize = bufferSize; }
        public int BufferSize { get; }
        public PacketBuffer LockBuffer() => new PacketBuffer(BufferSize);
    }

    public static class MediaGlobal
    {
        public static BufferAllocator SmallAllocator { get; } = new BufferAllocator(4 * 1024);
        public static BufferAllocator Allocator { get; } = new BufferAllocator(64 * 1024);
        public static BufferAllocator BigAllocator { get; } = new BufferAllocator(1024 * 1024);

        // The pools would be sized by this scale; without pools there is nothing to size.
        public static void Initialize(float scale) { }

        public static PacketBuffer LockBuffer(int size) => new PacketBuffer(size);
    }
}
