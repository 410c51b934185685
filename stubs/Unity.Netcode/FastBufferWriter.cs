// Stand-in for Netcode for GameObjects' FastBufferWriter (netcode stand-in): a growable byte buffer
// written little-endian. Copies of the struct share one buffer, as in the real writer.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        internal sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal int MaxCapacity;
        }

        internal Handle m_Handle;

        /// <summary>
        /// allocator is ignored and the buffer is a managed byte array, so Dispose below only drops
        /// the handle instead of freeing memory from that allocator as the library's writer does; a
        /// negative maxSize still means no growth past size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }

            m_Handle = new Handle
            {
                Buffer = new byte[size],
                MaxCapacity = maxSize < size ? size : maxSize,
            };
        }

        internal int Length => Live.Position;

        private Handle Live
        {
            get
            {
                if (m_Handle == null)
                {
                    throw new ObjectDisposedException(nameof(FastBufferWriter));
                }

                return m_Handle;
            }
        }

        public void Dispose()
        {
            m_Handle = null;
        }

        /// <summary>
        /// ToArray copies only the first Position bytes, so the result is exactly what has been
        /// written so far.
        /// </summary>
        internal byte[] ToArray()
        {
            Handle handle = Live;
            byte[] copy = new byte[Length];
            System.Buffer.BlockCopy(handle.Buffer, 0, copy, 0, copy.Length);
            return copy;
        }

        public void WriteByteSafe(byte value)
        {
            Reserve(1);
            m_Handle.Buffer[m_Handle.Position++] = value;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0)
            {
                size = value.Length;
            }

            Reserve(size);
            System.Buffer.BlockCopy(value, offset, m_Handle.Buffer, m_Handle.Position, size);
            m_Handle.Position += size;
        }

        // Unmanaged values (numbers, bools, enums, vectors) as their little-endian bytes.
        internal void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Reserve(size);
            T copy = value;
            MemoryMarshal.Write(m_Handle.Buffer.AsSpan(m_Handle.Position, size), in copy);
            m_Handle.Position += size;
        }

        // A string as its length in chars (uint) and then UTF-16 chars, or single bytes when asked.
        internal void WriteValueSafe(string value, bool oneByteChars = false)
        {
            value ??= string.Empty;
            WriteValueSafe((uint)value.Length);
            if (oneByteChars)
            {
                for (int i = 0; i < value.Length; i++)
                {
                    WriteByteSafe((byte)value[i]);
                }

                return;
            }

            WriteBytesSafe(Encoding.Unicode.GetBytes(value));
        }

        private void Reserve(int size)
        {
            Handle handle = Live;
            int needed = handle.Position + size;
            if (needed <= handle.Buffer.Length)
            {
                return;
            }

            if (needed > handle.MaxCapacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }

            int grown = Math.Min(handle.MaxCapacity, Math.Max(needed, handle.Buffer.Length * 2));
            Array.Resize(ref handle.Buffer, grown);
        }
    }
}
