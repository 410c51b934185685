// Part of the netcode stand-in (stands in for the argument serialization NGO generates for each RPC):
// writes and reads one RPC argument by its declared parameter type. Numbers, bools, vectors,
// quaternions, colours and NetworkObjectReference as their little-endian bytes; enums as a long;
// strings and arrays behind a presence flag, arrays with their length.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class RpcArguments
    {
        private static readonly Dictionary<Type, (Action<FastBufferWriter, object> Write, Func<FastBufferReader, object> Read)> s_Codecs =
            new Dictionary<Type, (Action<FastBufferWriter, object>, Func<FastBufferReader, object>)>
            {
                [typeof(bool)] = Codec<bool>(),
                [typeof(byte)] = Codec<byte>(),
                [typeof(sbyte)] = Codec<sbyte>(),
                [typeof(short)] = Codec<short>(),
                [typeof(ushort)] = Codec<ushort>(),
                [typeof(int)] = Codec<int>(),
                [typeof(uint)] = Codec<uint>(),
                [typeof(long)] = Codec<long>(),
                [typeof(ulong)] = Codec<ulong>(),
                [typeof(float)] = Codec<float>(),
                [typeof(double)] = Codec<double>(),
                [typeof(char)] = Codec<char>(),
                [typeof(Vector2)] = Codec<Vector2>(),
                [typeof(Vector3)] = Codec<Vector3>(),
                [typeof(Quaternion)] = Codec<Quaternion>(),
                [typeof(Color)] = Codec<Color>(),
                [typeof(NetworkObjectReference)] = Codec<NetworkObjectReference>(),
            };

        private static (Action<FastBufferWriter, object>, Func<FastBufferReader, object>) Codec<T>() where T : unmanaged
        {
            return ((writer, value) => writer.WriteValueSafe((T)value), reader =>
            {
                reader.ReadValueSafe(out T value);
                return value;
            });
        }

        internal static void Write(FastBufferWriter writer, Type type, object value)
        {
            if (s_Codecs.TryGetValue(type, out var codec))
            {
                codec.Write(writer, value);
            }
            else if (type.IsEnum)
            {
                // NGO's generated code writes an enum in the size of its underlying type, but this
                // always writes an eight-byte long, and Read expects the same.
                writer.WriteValueSafe(Convert.ToInt64(value));
            }
            else if (type == typeof(string))
            {
                writer.WriteValueSafe(value != null);
                if (value != null)
                {
                    writer.WriteValueSafe((string)value);
                }
            }
            else if (type.IsArray)
            {
                var array = (Array)value;
                writer.WriteValueSafe(array != null);
                if (array != null)
                {
                    writer.WriteValueSafe(array.Length);
                    foreach (object element in array)
                    {
                        Write(writer, type.GetElementType(), element);
                    }
                }
            }
            else
            {
                // Types this stub lacks throw here when the call is made, including
                // INetworkSerializable structs, which NGO does serialize as RPC arguments.
                throw new NotSupportedException($"RPC arguments of type {type} are not supported");
            }
        }

        internal static object Read(ref FastBufferReader reader, Type type)
        {
            if (s_Codecs.TryGetValue(type, out var codec))
            {
                return codec.Read(reader);
            }

            if (type.IsEnum)
            {
                reader.ReadValueSafe(out long number);
                return Enum.ToObject(type, number);
            }

            if (type == typeof(string))
            {
                reader.ReadValueSafe(out bool present);
                if (!present)
                {
                    return null;
                }

                reader.ReadValueSafe(out string text);
                return text;
            }

            if (type.IsArray)
            {
                reader.ReadValueSafe(out bool present);
                if (!present)
                {
                    return null;
                }

                reader.ReadValueSafe(out int length);
                var array = Array.CreateInstance(type.GetElementType(), length);
                for (int i = 0; i < length; i++)
                {
                    array.SetValue(Read(ref reader, type.GetElementType()), i);
                }

                return array;
            }

            throw new NotSupportedException($"RPC arguments of type {type} are not supported");
        }
    }
}
