using System;
using System.Text;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Bounded, fail-closed payload reader and writer.
///
/// Every primitive is length-checked against the kind bound before it is read or
/// written, so a short, oversized, corrupt or zero-length buffer yields a
/// rejected decode: the reader forbids over-reads, and the writer forbids
/// overflow. Strings are length-prefixed with a hard bound, so multi-byte text
/// survives intact.
/// </summary>
internal struct BloodFXWireReader
{
    private readonly byte[] _buffer;
    private readonly int _length;
    private int _position;
    private bool _failed;

    private BloodFXWireReader(byte[] buffer, int length)
    {
        _buffer = buffer;
        _length = length;
        // Starting at one means Remaining and IsAtEnd count only body bytes.
        _position = 1; // Byte zero is the consumed schema lead byte.
        _failed = false;
    }

    /// <summary>
    /// Opens a reader only when the buffer, declared length and schema byte all
    /// satisfy the kind bounds; otherwise a failed reader is returned.
    /// </summary>
    internal static bool TryOpen(
        byte[] buffer,
        int length,
        int maxPayloadBytes,
        byte expectedSchema,
        out BloodFXWireReader reader)
    {
        if (buffer == null
            || length < 1
            || length > buffer.Length
            || length > maxPayloadBytes
            || buffer[0] != expectedSchema)
        {
            reader = default;
            // The failed flag is set on the default reader so every later read on it fails,
            // instead of relying on the null buffer alone.
            reader._failed = true;
            return false;
        }

        reader = new BloodFXWireReader(buffer, length);
        return true;
    }

    internal bool Failed => _failed || _buffer == null;

    internal int Remaining => Failed ? 0 : _length - _position;

    /// <summary>
    /// True only when every declared payload byte was consumed and the reader did
    /// not fail. Callers use this to reject trailing bytes past a payload that
    /// already decoded cleanly.
    /// </summary>
    internal bool IsAtEnd => !Failed && _position == _length;

    internal bool TryReadByte(out byte value)
    {
        if (!Take(1))
        {
            value = 0;
            return false;
        }
        value = _buffer[_position - 1];
        // Take has already advanced the position, so the byte just consumed is at position minus
        // one.
        return true;
    }

    internal bool TryReadBool(out bool value)
    {
        value = false;
        if (!TryReadByte(out byte raw))
        {
            return false;
        }
        // Any value other than 0 or 1 is treated as corruption and fails the whole reader.
        if (raw > 1)
        {
            _failed = true;
            return false;
        }
        value = raw == 1;
        return true;
    }

    internal bool TryReadUInt16(out ushort value)
    {
        if (!Take(2))
        {
            value = 0;
            return false;
        }
        int start = _position - 2;
        // Little-endian: bytes 0x34, 0x12 read as 0x1234. The writer uses the same order.
        value = (ushort)(_buffer[start] | (_buffer[start + 1] << 8));
        return true;
    }

    internal bool TryReadInt32(out int value)
    {
        bool ok = TryReadUInt32(out uint raw);
        // The unsigned bits are reinterpreted, so 0xFFFFFFFF reads as -1.
        value = (int)raw;
        return ok;
    }

    internal bool TryReadUInt32(out uint value)
    {
        if (!Take(4))
        {
            value = 0;
            return false;
        }
        int start = _position - 4;
        value = (uint)_buffer[start]
            | ((uint)_buffer[start + 1] << 8)
            | ((uint)_buffer[start + 2] << 16)
            | ((uint)_buffer[start + 3] << 24);
        return true;
    }

    internal bool TryReadUInt64(out ulong value)
    {
        if (!Take(8))
        {
            value = 0;
            return false;
        }
        int start = _position - 8;
        ulong result = 0;
        // Folding from the last byte down rebuilds a little-endian value, matching WriteUInt64.
        for (int i = 7; i >= 0; i--)
        {
            result = (result << 8) | _buffer[start + i];
        }
        value = result;
        return true;
    }

    internal bool TryReadSingle(out float value)
    {
        bool ok = TryReadUInt32(out uint bits);
        // The raw bits are reinterpreted, so NaN and infinity pass through unchanged.
        value = BitConverter.Int32BitsToSingle((int)bits);
        return ok;
    }

    /// <summary>
    /// Reads a UInt16 length-prefixed UTF-8 string, refusing any declared length
    /// over <paramref name="maxBytes"/> or over the bytes actually remaining.
    /// </summary>
    internal bool TryReadString(int maxBytes, out string value)
    {
        value = string.Empty;
        if (!TryReadUInt16(out ushort declared))
        {
            return false;
        }
        // The second bound keeps a declared length from reading past the payload into the rest of
        // the buffer.
        if (declared > maxBytes || declared > _length - _position)
        {
            _failed = true;
            return false;
        }
        value = declared == 0 ? string.Empty : Encoding.UTF8.GetString(_buffer, _position, declared);
        _position += declared;
        return true;
    }

    private bool Take(int count)
    {
        // A failed reader stays failed: every later read returns false, so callers may check only
        // once at the end.
        if (Failed || _length - _position < count)
        {
            _failed = true;
            return false;
        }
        _position += count;
        return true;
    }
}

internal sealed class BloodFXWireWriter
{
    /// <summary>The hard bound for any length-prefixed string.</summary>
    internal const int MaxStringBytes = ushort.MaxValue;

    private readonly byte[] _buffer;
    private int _length;
    private bool _overflowed;

    internal BloodFXWireWriter(int capacity)
    {
        if (capacity < 1)
        {
            // A capacity of zero could not even hold the schema byte that Begin writes.
            throw new ArgumentOutOfRangeException(nameof(capacity), "A payload needs room for its schema byte.");
        }
        _buffer = new byte[capacity];
    }

    internal byte[] Buffer => _buffer;

    internal int Length => _length;

    internal int Capacity => _buffer.Length;

    internal bool Overflowed => _overflowed;

    /// <summary>Resets the writer and emits the fixed schema lead byte.</summary>
    internal void Begin(byte schema)
    {
        // Clearing the overflow flag lets one writer be reused across messages.
        _length = 0;
        _overflowed = false;
        WriteByte(schema);
    }

    internal void WriteByte(byte value)
    {
        if (!Reserve(1))
        {
            return;
        }
        _buffer[_length++] = value;
    }

    internal void WriteBool(bool value) => WriteByte((byte)(value ? 1 : 0));

    internal void WriteUInt16(ushort value)
    {
        if (!Reserve(2))
        {
            return;
        }
        _buffer[_length++] = (byte)value;
        _buffer[_length++] = (byte)(value >> 8);
    }

    /// <summary>
    /// Two's-complement bits, so -1 is written as FF FF FF FF.
    /// </summary>
    internal void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    internal void WriteUInt32(uint value)
    {
        if (!Reserve(4))
        {
            return;
        }
        _buffer[_length++] = (byte)value;
        _buffer[_length++] = (byte)(value >> 8);
        _buffer[_length++] = (byte)(value >> 16);
        _buffer[_length++] = (byte)(value >> 24);
    }

    internal void WriteUInt64(ulong value)
    {
        if (!Reserve(8))
        {
            return;
        }
        for (int shift = 0; shift < 64; shift += 8)
        {
            _buffer[_length++] = (byte)(value >> shift);
        }
    }

    internal void WriteSingle(float value) => WriteUInt32(unchecked((uint)BitConverter.SingleToInt32Bits(value)));

    /// <summary>
    /// Writes a UInt16 length-prefixed UTF-8 string, truncating the value (never
    /// the prefix) to <paramref name="maxBytes"/> without splitting a character.
    /// </summary>
    internal void WriteString(string value, int maxBytes)
    {
        if (maxBytes < 0 || maxBytes > MaxStringBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }

        string text = value ?? string.Empty;
        int chars = FittingCharCount(text, maxBytes, out int bytes);
        // The prefix and the whole string are reserved together, so on overflow nothing is written
        // at all.
        if (!Reserve(2 + bytes))
        {
            return;
        }
        // GetBytes writes after the two prefix bytes, and the prefix is filled in afterwards from
        // the real byte count.
        int written = chars == 0
            ? 0
            : Encoding.UTF8.GetBytes(text, 0, chars, _buffer, _length + 2);
        _buffer[_length] = (byte)written;
        _buffer[_length + 1] = (byte)(written >> 8);
        _length += 2 + written;
    }

    /// <summary>
    /// Largest character count whose UTF-8 encoding fits in <paramref name="maxBytes"/>,
    /// counting a surrogate pair as the 4-byte scalar it encodes rather than two.
    /// </summary>
    private static int FittingCharCount(string text, int maxBytes, out int bytes)
    {
        bytes = 0;
        int index = 0;
        while (index < text.Length)
        {
            char ch = text[index];
            int cost;
            int consumed;
            if (ch < 0x80)
            {
                cost = 1;
                consumed = 1;
            }
            else if (ch < 0x800)
            {
                cost = 2;
                consumed = 1;
            }
            else if (char.IsHighSurrogate(ch) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                // A valid high+low pair encodes one 4-byte scalar. Unpaired
                // surrogates fall through: .NET calls them 3-byte.
                cost = 4;
                consumed = 2;
            }
            else
            {
                cost = 3;
                consumed = 1;
            }
            // Stops at the first character that does not fit, so the cut never splits a character
            // or a surrogate pair; e.g. "aé€" with maxBytes 4 keeps "aé" in 3 bytes.
            if (bytes + cost > maxBytes)
            {
                break;
            }
            bytes += cost;
            index += consumed;
        }
        return index;
    }

    private bool Reserve(int count)
    {
        // Once overflowed, every later write is refused, so a truncated payload cannot continue
        // with misaligned fields.
        if (_overflowed || _length + count > _buffer.Length)
        {
            _overflowed = true;
            return false;
        }
        return true;
    }
}
