// Stand-in for FishNet (FishNet.dll): Reader, the binary reader matching Writer, and the GenericReader registry the game fills at load.
using System;
using System.IO;
using System.Text;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;

namespace FishNet.Serializing
{
    public class Reader
    {
        readonly byte[] _buffer;
        readonly int _end;
        public int Position;
        /// <summary>Resolves NetworkBehaviour references against this manager's spawned objects.</summary>
        public NetworkManager NetworkManager { get; }
        /// <summary>Read by the server: client ids resolve against its clients, else against the client's view.</summary>
        internal bool AsServer;

        public Reader(byte[] data, NetworkManager networkManager) : this(new ArraySegment<byte>(data), networkManager) { }

        public Reader(ArraySegment<byte> segment, NetworkManager networkManager)
        {
            _buffer = segment.Array; Position = segment.Offset; _end = segment.Offset + segment.Count;
            NetworkManager = networkManager;
        }

        int Take(int count)
        {
            if (count < 0 || Position + count > _end) throw new EndOfStreamException($"Read of {count} byte(s) past the end of the data.");
            int at = Position;
            Position += count;
            return at;
        }

        public byte ReadByte() => _buffer[Take(1)];
        public bool ReadBoolean() => ReadByte() != 0;
        public ushort ReadUInt16() { int i = Take(2); return (ushort)(_buffer[i] | (_buffer[i + 1] << 8)); }
        public int ReadInt32() { int i = Take(4); return _buffer[i] | (_buffer[i + 1] << 8) | (_buffer[i + 2] << 16) | (_buffer[i + 3] << 24); }

        public string ReadStringAllocated()
        {
            int count = ReadInt32();
            if (count < 0) return null;
            return Encoding.UTF8.GetString(_buffer, Take(count), count);
        }

        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadInt32();
            if (count < 0) return null;
            var result = new T[count];
            if (result is byte[] bytes) { Buffer.BlockCopy(_buffer, Take(count), bytes, 0, count); return result; }
            for (int i = 0; i < count; i++) result[i] = Read<T>();
            return result;
        }

        public NetworkBehaviour ReadNetworkBehaviour()
        {
            int id = ReadInt32();
            if (id < 0) return null;
            byte index = ReadByte();
            if (NetworkManager == null || !NetworkManager.Spawned.TryGetValue(id, out var nob) || nob == null) return null;
            return index < nob.Behaviours.Length ? nob.Behaviours[index] : null;
        }

        internal NetworkConnection ReadConnection()
        {
            int id = ReadInt32();
            if (id < 0 || NetworkManager == null) return null;
            if (!AsServer) return NetworkManager.ClientManager.ConnectionFor(id);
            return NetworkManager.ServerManager.Clients.TryGetValue(id, out var conn) ? conn : null;
        }

        public T Read<T>()
        {
            var read = GenericReader<T>.Read ?? throw new InvalidOperationException($"No reader registered for {typeof(T).FullName}.");
            return read(this);
        }
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    /// <summary>Broadcast framing: packet id, a 16-bit key from the message type's full name, then the message.</summary>
    internal static class BroadcastKeys
    {
        public static ushort Of<T>()
        {
            uint hash = 2166136261;
            foreach (char c in typeof(T).FullName) hash = (hash ^ c) * 16777619;
            return (ushort)(hash ^ (hash >> 16));
        }

        public static byte[] Pack<T>(T message)
        {
            var writer = new Writer();
            writer.WriteByte((byte)Transporting.PacketId.Broadcast);
            writer.WriteUInt16(Of<T>());
            writer.Write(message);
            return writer.ToArray();
        }
    }
}
