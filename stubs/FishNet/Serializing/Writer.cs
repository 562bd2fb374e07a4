// Stand-in for FishNet (FishNet.dll): Writer, a little-endian binary writer, and the GenericWriter registry the game fills at load.
using System;
using System.Text;
using FishNet.Object;

namespace FishNet.Serializing
{
    public class Writer
    {
        byte[] _buffer = new byte[64];
        public int Length { get; private set; }

        void Reserve(int count)
        {
            if (Length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        }

        public void WriteByte(byte value) { Reserve(1); _buffer[Length++] = value; }
        public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteUInt16(ushort value) { WriteByte((byte)value); WriteByte((byte)(value >> 8)); }
        public void WriteInt32(int value) { for (int i = 0; i < 4; i++) WriteByte((byte)(value >> (8 * i))); }

        public void WriteBytes(byte[] value, int offset, int count)
        {
            Reserve(count);
            Buffer.BlockCopy(value, offset, _buffer, Length, count);
            Length += count;
        }

        /// <summary>UTF-8 with an Int32 byte count in front; null is written as count -1.</summary>
        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            WriteBytes(bytes, 0, bytes.Length);
        }

        /// <summary>Element count (-1 for null), then each element through its writer.</summary>
        public void WriteArray<T>(T[] value)
        {
            if (value == null) { WriteInt32(-1); return; }
            WriteInt32(value.Length);
            if (value is byte[] bytes) { WriteBytes(bytes, 0, bytes.Length); return; }
            foreach (T item in value) Write(item);
        }

        /// <summary>A reference by object id and component index; null or unspawned is id -1.</summary>
        public void WriteNetworkBehaviour(NetworkBehaviour value)
        {
            if (value == null || !value.IsSpawned) { WriteInt32(-1); return; }
            WriteInt32(value.NetworkObject.ObjectId);
            WriteByte(value.ComponentIndex);
        }

        public void Write<T>(T value)
        {
            var write = GenericWriter<T>.Write ?? throw new InvalidOperationException($"No writer registered for {typeof(T).FullName}.");
            write(this, value);
        }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Buffer.BlockCopy(_buffer, 0, copy, 0, Length);
            return copy;
        }
    }

    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }
}
