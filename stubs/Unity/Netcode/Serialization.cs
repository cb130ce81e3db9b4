// Stand-in for Netcode's serialization: BufferSerializer over a binary reader or writer, and the codec that
// turns RPC arguments and NetworkVariable values (primitives, strings, Unity values, FixedString128Bytes,
// arrays and lists, INetworkSerializable) into bytes on the wire.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Empty in this stub, unlike Netcode's IReaderWriter, which declares members such as IsReader
    /// and IsWriter.
    /// </summary>
    public interface IReaderWriter { }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    // The two sides of a BufferSerializer: one writes values, the other reads them back in the same order.
    public struct BufferWriter : IReaderWriter
    {
        internal BinaryWriter Writer;
    }

    public struct BufferReader : IReaderWriter
    {
        internal BinaryReader Reader;
    }

    /// <summary>
    /// Netcode's BufferSerializer exposes IsReader and IsWriter properties; this stub has neither,
    /// so serialization code cannot branch on direction.
    /// </summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter m_Impl;
        internal BufferSerializer(TReaderWriter impl) { m_Impl = impl; }

        private void Value<T>(ref T value)
        {
            if (m_Impl is BufferWriter w) NetCodec.Write(w.Writer, typeof(T), value);
            else value = (T)NetCodec.Read(((BufferReader)(object)m_Impl).Reader, typeof(T));
        }

        /// <summary>
        /// Netcode also has SerializeValue overloads for Unity values such as Vector3, Quaternion
        /// and Color, for arrays and for INetworkSerializable values. This stub offers only these
        /// seven primitive and string overloads.
        /// </summary>
        public void SerializeValue(ref ulong value) => Value(ref value);
        public void SerializeValue(ref int value) => Value(ref value);
        public void SerializeValue(ref byte value) => Value(ref value);
        public void SerializeValue(ref bool value) => Value(ref value);
        public void SerializeValue(ref float value) => Value(ref value);
        public void SerializeValue(ref double value) => Value(ref value);
        /// <summary>
        /// Netcode's string overload also takes an optional oneByteChars flag, which this stub does
        /// not accept.
        /// </summary>
        public void SerializeValue(ref string value) => Value(ref value);
    }

    internal static class NetCodec
    {
        public static void Write(BinaryWriter w, Type type, object value)
        {
            if (type == typeof(string)) { w.Write(value != null); if (value != null) w.Write((string)value); return; }
            if (type.IsEnum) { w.Write(Convert.ToInt64(value)); return; }
            switch (value)
            {
                case bool v: w.Write(v); return;
                case byte v: w.Write(v); return;
                case int v: w.Write(v); return;
                case uint v: w.Write(v); return;
                case long v: w.Write(v); return;
                case ulong v: w.Write(v); return;
                case float v: w.Write(v); return;
                case double v: w.Write(v); return;
                case Vector2Int v: w.Write(v.x); w.Write(v.y); return;
                case Vector2 v: w.Write(v.x); w.Write(v.y); return;
                case Vector3 v: w.Write(v.x); w.Write(v.y); w.Write(v.z); return;
                case Quaternion v: w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); return;
                case Color v: w.Write(v.r); w.Write(v.g); w.Write(v.b); w.Write(v.a); return;
                case FixedString128Bytes v: w.Write(v.ToString()); return;
            }
            if (type.IsArray || IsList(type))
            {
                w.Write(value != null);
                if (value == null) return;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = (IList)value;
                w.Write(list.Count);
                foreach (object item in list) Write(w, element, item);
                return;
            }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                if (!type.IsValueType)
                {
                    w.Write(value != null);
                    if (value == null) return;
                }
                ((INetworkSerializable)value).NetworkSerialize(new BufferSerializer<BufferWriter>(new BufferWriter { Writer = w }));
                return;
            }
            throw new ArgumentException($"Netcode cannot serialize a value of type {type.FullName}.");
        }

        public static object Read(BinaryReader r, Type type)
        {
            if (type == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (type.IsEnum) return Enum.ToObject(type, r.ReadInt64());
            if (type == typeof(bool)) return r.ReadBoolean();
            if (type == typeof(byte)) return r.ReadByte();
            if (type == typeof(int)) return r.ReadInt32();
            if (type == typeof(uint)) return r.ReadUInt32();
            if (type == typeof(long)) return r.ReadInt64();
            if (type == typeof(ulong)) return r.ReadUInt64();
            if (type == typeof(float)) return r.ReadSingle();
            if (type == typeof(double)) return r.ReadDouble();
            if (type == typeof(Vector2Int)) return new Vector2Int(r.ReadInt32(), r.ReadInt32());
            if (type == typeof(Vector2)) return new Vector2(r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Color)) return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(FixedString128Bytes)) return new FixedString128Bytes(r.ReadString());
            if (type.IsArray || IsList(type))
            {
                if (!r.ReadBoolean()) return null;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                int count = r.ReadInt32();
                IList list = type.IsArray ? Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < count; i++)
                {
                    object item = Read(r, element);
                    if (type.IsArray) list[i] = item; else list.Add(item);
                }
                return list;
            }
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                if (!type.IsValueType && !r.ReadBoolean()) return null;
                var value = (INetworkSerializable)Activator.CreateInstance(type, true);
                value.NetworkSerialize(new BufferSerializer<BufferReader>(new BufferReader { Reader = r }));
                return value;
            }
            throw new ArgumentException($"Netcode cannot deserialize a value of type {type.FullName}.");
        }

        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    }
}
