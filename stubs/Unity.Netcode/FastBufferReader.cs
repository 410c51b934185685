// Stand-in for Netcode for GameObjects' FastBufferReader (netcode stand-in): reads what FastBufferWriter
// wrote, little-endian, and throws OverflowException when a read would pass the end.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferReader
    {
        internal sealed class Handle
        {
            internal byte[] Buffer;
            internal int Position;
            internal int Length;
        }

        internal Handle m_Handle;

        /// <summary>
        /// copyAllocator is ignored: the bytes from offset on are always copied into a managed
        /// array of the reader's own, so later changes to buffer never show through, whereas in the
        /// library the allocator decides where that copy lives.
        /// </summary>
        internal FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0)
            {
                length = buffer.Length - offset;
            }

            byte[] copy = new byte[length];
            System.Buffer.BlockCopy(buffer, offset, copy, 0, length);
            m_Handle = new Handle { Buffer = copy, Length = length };
        }

        public int Position => Live.Position;

        public int Length => Live.Length;

        private Handle Live
        {
            get
            {
                if (m_Handle == null)
                {
                    throw new ObjectDisposedException(nameof(FastBufferReader));
                }

                return m_Handle;
            }
        }

        /// <summary>
        /// Dispose here is internal and only drops the handle, after which any read throws
        /// ObjectDisposedException, unlike the library's reader, which is IDisposable with a public
        /// Dispose that frees its memory.
        /// </summary>
        internal void Dispose()
        {
            m_Handle = null;
        }

        public void ReadByteSafe(out byte value)
        {
            Take(1);
            value = m_Handle.Buffer[m_Handle.Position++];
        }

        // Fills value from offset on; a missing or too short array is replaced by one that fits.
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Take(size);
            if (value == null || value.Length < offset + size)
            {
                Array.Resize(ref value, offset + size);
            }

            System.Buffer.BlockCopy(m_Handle.Buffer, m_Handle.Position, value, offset, size);
            m_Handle.Position += size;
        }

        internal void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Take(size);
            value = MemoryMarshal.Read<T>(m_Handle.Buffer.AsSpan(m_Handle.Position, size));
            m_Handle.Position += size;
        }

        internal void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            ReadValueSafe(out uint chars);
            if (oneByteChars)
            {
                Take((int)chars);
                char[] text = new char[chars];
                for (int i = 0; i < text.Length; i++)
                {
                    text[i] = (char)m_Handle.Buffer[m_Handle.Position++];
                }

                value = new string(text);
                return;
            }

            int bytes = checked((int)chars * 2);
            Take(bytes);
            value = Encoding.Unicode.GetString(m_Handle.Buffer, m_Handle.Position, bytes);
            m_Handle.Position += bytes;
        }

        private void Take(int size)
        {
            Handle handle = Live;
            if (size < 0 || handle.Position + size > handle.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }
    }
}
