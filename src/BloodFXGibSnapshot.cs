/*
 * Keeps a fixed pool of up to eight death entries, each holding up to twenty-two pieces, and
 * writes them to or reads them from the wire. Entries are allocated once and reused. Clear and
 * Fail only reset the count, TryAdd resets and hands out the next pooled Entry, and RemoveEmpty
 * moves entries that received pieces to the front. TryRead rebuilds the pool from a reader and
 * rejects the whole snapshot, leaving Count at zero, on any out-of-range field, bad piece or
 * trailing byte.
 */
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Newest authority gib evidence carried by the clock snapshot.
    /// </summary>
    /// <remarks>
    /// The snapshot is intentionally tiny: at most eight sanitized eligible deaths, each
    /// retaining at most twenty-two original local pieces. No live Transform, Rigidbody,
    /// object graph, speed threshold, or clientCanGib request crosses the host boundary.
    /// </remarks>
    internal sealed class BloodFXGibSnapshot
    {
        /// <summary>
        /// These caps fix the pool sizes and keep the count bytes that Write casts within range.
        /// </summary>
        internal const int MaxEntries = 8;
        internal const int MaxPiecesPerEntry = 22;
        internal const int HeaderBytes = 2;
        internal const int EntryHeaderBytes = 4 + 4 + 4 + 1;
        internal const int PieceBytes = 1 + 1 + 1 + (3 * 4) + (4 * 4);
        /// <summary>
        /// Works out to 2 + 8·13 + 8·22·31 = 5562 bytes. PieceBytes counts three single bytes,
        /// three 4-byte position values and four 4-byte rotation values.
        /// </summary>
        internal const int MaxPayloadBytes = HeaderBytes + (MaxEntries * EntryHeaderBytes) + (MaxEntries * MaxPiecesPerEntry * PieceBytes);
        /// <summary>
        /// A quaternion whose squared length is below 0.01, meaning its length is under 0.1, is
        /// rejected by Piece.TryRead.
        /// </summary>
        private const float MinRotationLengthSquared = 0.01f;
        /// <summary>
        /// Upper bound on the RemainingSeconds that TryRead accepts.
        /// </summary>
        private const float MaxRemainingSeconds = 300f;
        /// <summary>
        /// Categories read as 8 or higher are rejected.
        /// </summary>
        private const int CategoryCount = 8;

        /// <summary>
        /// Entries are created once in the constructor and reused; only _count says how many are
        /// live.
        /// </summary>
        private readonly Entry[] _entries = new Entry[MaxEntries];
        private int _count;

        internal BloodFXGibSnapshot()
        {
            for (int i = 0; i < _entries.Length; i++)
            {
                _entries[i] = new Entry();
            }
        }

        internal int Count => _count;
        internal Entry this[int index] => _entries[index];

        internal void Clear()
        {
            _count = 0;
        }

        /// <summary>
        /// Returns null once all eight entries are in use. Otherwise it resets and returns the next
        /// pooled entry, whose old pieces stay in its array but are hidden because PieceCount is 0.
        /// </summary>
        internal Entry TryAdd(uint deathId, int suitId, float remainingSeconds)
        {
            if (_count >= MaxEntries)
            {
                return null;
            }

            Entry entry = _entries[_count++];
            entry.Reset(deathId, suitId, remainingSeconds);
            return entry;
        }

        internal void RemoveEmpty()
        {
            // Moves entries that have pieces to the front by swapping, so empty Entry objects go
            // to the tail and stay in the pool. For example, [A empty, B, C] becomes [B, A, C]
            // after read 1 and [B, C, A] after read 2. That leaves Count 2 with B and C in their
            // original order.
            int write = 0;
            for (int read = 0; read < _count; read++)
            {
                Entry entry = _entries[read];
                if (entry.PieceCount == 0)
                {
                    continue;
                }

                _entries[read] = _entries[write];
                _entries[write] = entry;
                write++;
            }

            _count = write;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            // Writes the schema, the entry count, and then for each entry its id, suit, seconds,
            // piece count and pieces. The byte casts hold because the pools cap the counts at 8
            // and 22.
            writer.Begin(BloodFXWire.GibSnapshot.Schema);
            writer.WriteByte((byte)_count);
            for (int i = 0; i < _count; i++)
            {
                Entry entry = _entries[i];
                writer.WriteUInt32(entry.DeathId);
                writer.WriteInt32(entry.SuitId);
                writer.WriteSingle(entry.RemainingSeconds);
                writer.WriteByte((byte)entry.PieceCount);
                for (int piece = 0; piece < entry.PieceCount; piece++)
                {
                    entry.PieceAt(piece).Write(writer);
                }
            }
        }

        internal bool TryRead(ref BloodFXWireReader reader)
        {
            // The count is cleared first so a failed read never leaves the previous snapshot's
            // entries visible.
            _count = 0;
            if (!reader.TryReadByte(out byte count) || count > MaxEntries)
            {
                return false;
            }

            for (int e = 0; e < count; e++)
            {
                if (!reader.TryReadUInt32(out uint deathId)
                    || !reader.TryReadInt32(out int suitId)
                    || !reader.TryReadSingle(out float remainingSeconds)
                    || !reader.TryReadByte(out byte pieceCount))
                {
                    return Fail();
                }

                // The snapshot is rejected if any entry has a zero death id, a non-finite or
                // non-positive time, a time over 300 seconds, or more than 22 pieces.
                if (deathId == 0
                    || !BloodFXGibVec3.IsFiniteValue(remainingSeconds)
                    || remainingSeconds <= 0f
                    || remainingSeconds > MaxRemainingSeconds
                    || pieceCount > MaxPiecesPerEntry)
                {
                    return Fail();
                }

                // This cannot return null, because _count was reset and count is at most eight.
                // For the same reason TryAddPiece below cannot overflow, since pieceCount is at
                // most 22.
                Entry entry = TryAdd(deathId, suitId, remainingSeconds);
                for (int p = 0; p < pieceCount; p++)
                {
                    if (!Piece.TryRead(ref reader, out Piece piece))
                    {
                        return Fail();
                    }

                    entry.TryAddPiece(piece);
                }
            }

            // Any bytes left after the last entry fail the read.
            return reader.IsAtEnd || Fail();
        }

        private bool Fail()
        {
            // Drops the entries added so far, so callers see either a complete snapshot or none.
            _count = 0;
            return false;
        }

        /// <summary>One deduplicated eligible death and its local eligible pieces.</summary>
        internal sealed class Entry
        {
            private readonly Piece[] _pieces = new Piece[MaxPiecesPerEntry];

            internal uint DeathId { get; private set; }
            internal int SuitId { get; private set; }
            internal float RemainingSeconds { get; private set; }
            internal int PieceCount { get; private set; }
            /// <summary>
            /// Only indexes below PieceCount hold pieces of the current death.
            /// </summary>
            internal Piece PieceAt(int index) => _pieces[index];

            /// <summary>
            /// Returns false without storing anything once 22 pieces are held.
            /// </summary>
            internal bool TryAddPiece(in Piece piece)
            {
                if (PieceCount >= MaxPiecesPerEntry)
                {
                    return false;
                }

                _pieces[PieceCount++] = piece;
                return true;
            }

            /// <summary>
            /// Only the count is cleared; the piece array is overwritten as new pieces are added.
            /// </summary>
            internal void Reset(uint deathId, int suitId, float remainingSeconds)
            {
                DeathId = deathId;
                SuitId = suitId;
                RemainingSeconds = remainingSeconds;
                PieceCount = 0;
            }
        }

        /// <summary>Local visual reference; <see cref="ShipLocal"/> chooses the owner basis.</summary>
        internal readonly struct Piece
        {
            internal readonly BloodFXGibCategory Category;
            internal readonly byte Variant;
            internal readonly bool ShipLocal;
            internal readonly BloodFXGibVec3 Position;
            internal readonly float RotationX;
            internal readonly float RotationY;
            internal readonly float RotationZ;
            internal readonly float RotationW;

            internal Piece(
                BloodFXGibCategory category,
                byte variant,
                bool shipLocal,
                BloodFXGibVec3 position,
                float rotationX,
                float rotationY,
                float rotationZ,
                float rotationW)
            {
                Category = category;
                Variant = variant;
                ShipLocal = shipLocal;
                Position = position;
                RotationX = rotationX;
                RotationY = rotationY;
                RotationZ = rotationZ;
                RotationW = rotationW;
            }

            internal void Write(BloodFXWireWriter writer)
            {
                writer.WriteByte((byte)Category);
                writer.WriteByte(Variant);
                writer.WriteBool(ShipLocal);
                Position.Write(writer);
                writer.WriteSingle(RotationX);
                writer.WriteSingle(RotationY);
                writer.WriteSingle(RotationZ);
                writer.WriteSingle(RotationW);
            }

            internal static bool TryRead(ref BloodFXWireReader reader, out Piece piece)
            {
                piece = default(Piece);
                if (!reader.TryReadByte(out byte category)
                    || !reader.TryReadByte(out byte variant)
                    || !reader.TryReadBool(out bool shipLocal)
                    || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 position)
                    || !reader.TryReadSingle(out float x)
                    || !reader.TryReadSingle(out float y)
                    || !reader.TryReadSingle(out float z)
                    || !reader.TryReadSingle(out float w))
                {
                    return false;
                }

                // Rejects categories of 8 or more, non-finite rotation components and near-zero
                // quaternions. For example, (0,0,0,0.05) has squared length 0.0025, below 0.01,
                // and fails, while (0,0,0,1) passes. The rotation is not normalised here.
                if (category >= CategoryCount
                    || !new BloodFXGibVec3(x, y, z).IsFinite
                    || !BloodFXGibVec3.IsFiniteValue(w)
                    || (x * x) + (y * y) + (z * z) + (w * w) < MinRotationLengthSquared)
                {
                    return false;
                }

                piece = new Piece((BloodFXGibCategory)category, variant, shipLocal, position, x, y, z, w);
                return true;
            }
        }
    }
}
