// Stand-in for FishNet (FishNet.dll): writing and reading a value by its type, as RPC arguments and SyncVar values
// cross the wire (numbers, bool, string, enums, Vector3, Quaternion, byte[], connections, behaviour references,
// else the GenericWriter/GenericReader registered for the type).
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    internal static class Boxed
    {
        static void Float(Writer w, float f) => w.WriteInt32(BitConverter.ToInt32(BitConverter.GetBytes(f), 0));
        static float Float(Reader r) => BitConverter.ToSingle(BitConverter.GetBytes(r.ReadInt32()), 0);
        static void Long(Writer w, long l) { w.WriteInt32((int)l); w.WriteInt32((int)(l >> 32)); }
        static long Long(Reader r) => (uint)r.ReadInt32() | ((long)r.ReadInt32() << 32);

        static readonly Dictionary<Type, (Action<Writer, object> write, Func<Reader, object> read)> s_Codecs =
            new Dictionary<Type, (Action<Writer, object>, Func<Reader, object>)>
            {
                [typeof(bool)] = ((w, v) => w.WriteBoolean((bool)v), r => r.ReadBoolean()),
                [typeof(byte)] = ((w, v) => w.WriteByte((byte)v), r => r.ReadByte()),
                [typeof(sbyte)] = ((w, v) => w.WriteByte((byte)(sbyte)v), r => (sbyte)r.ReadByte()),
                [typeof(short)] = ((w, v) => w.WriteUInt16((ushort)(short)v), r => (short)r.ReadUInt16()),
                [typeof(ushort)] = ((w, v) => w.WriteUInt16((ushort)v), r => r.ReadUInt16()),
                [typeof(int)] = ((w, v) => w.WriteInt32((int)v), r => r.ReadInt32()),
                [typeof(uint)] = ((w, v) => w.WriteInt32((int)(uint)v), r => (uint)r.ReadInt32()),
                [typeof(long)] = ((w, v) => Long(w, (long)v), r => Long(r)),
                [typeof(float)] = ((w, v) => Float(w, (float)v), r => Float(r)),
                [typeof(double)] = ((w, v) => Long(w, BitConverter.DoubleToInt64Bits((double)v)), r => BitConverter.Int64BitsToDouble(Long(r))),
                [typeof(string)] = ((w, v) => w.WriteString((string)v), r => r.ReadStringAllocated()),
                [typeof(byte[])] = ((w, v) => w.WriteArray((byte[])v), r => r.ReadArrayAllocated<byte>()),
                [typeof(Vector3)] = ((w, v) => { var p = (Vector3)v; Float(w, p.x); Float(w, p.y); Float(w, p.z); },
                    r => new Vector3(Float(r), Float(r), Float(r))),
                [typeof(Quaternion)] = ((w, v) => { var q = (Quaternion)v; Float(w, q.x); Float(w, q.y); Float(w, q.z); Float(w, q.w); },
                    r => new Quaternion(Float(r), Float(r), Float(r), Float(r))),
                [typeof(NetworkConnection)] = ((w, v) => w.WriteInt32(v is NetworkConnection c ? c.ClientId : -1), r => r.ReadConnection()),
            };

        public static void Write(Writer writer, Type type, object value)
        {
            if (type.IsEnum)
            {
                var under = Enum.GetUnderlyingType(type);
                s_Codecs[under].write(writer, Convert.ChangeType(value, under));
            }
            else if (s_Codecs.TryGetValue(type, out var codec)) codec.write(writer, value);
            else if (typeof(NetworkBehaviour).IsAssignableFrom(type)) writer.WriteNetworkBehaviour((NetworkBehaviour)value);
            else
            {
                var write = (Delegate)typeof(GenericWriter<>).MakeGenericType(type).GetProperty("Write").GetValue(null)
                    ?? throw new InvalidOperationException($"No writer registered for {type.FullName}.");
                write.DynamicInvoke(writer, value);
            }
        }

        public static object Read(Reader reader, Type type)
        {
            if (type.IsEnum) return Enum.ToObject(type, s_Codecs[Enum.GetUnderlyingType(type)].read(reader));
            if (s_Codecs.TryGetValue(type, out var codec)) return codec.read(reader);
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                var b = reader.ReadNetworkBehaviour();
                return type.IsInstanceOfType(b) ? b : null;
            }
            var read = (Delegate)typeof(GenericReader<>).MakeGenericType(type).GetProperty("Read").GetValue(null)
                ?? throw new InvalidOperationException($"No reader registered for {type.FullName}.");
            return read.DynamicInvoke(reader);
        }
    }
}
