/*
 * Holds the host's gib policy as an immutable value and encodes it in two wire layouts, alongside
 * a reusable snapshot of gib pieces with its own layout. BloodFXGibRules values come from the
 * config (copying six source rules), from Defaults, from WithSalt, or from the v2 and v3 readers.
 * The readers validate every field and return false on any bad value. BloodFXGibSnapshot
 * preallocates all its entries and pieces and reuses them through Clear and TryAdd. Its TryRead
 * refills them from a payload and clears the snapshot on any failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace TelviVia.Experience.BloodFX;

/// <summary>
/// One source's outcome: the kind it forces and a 0–100 percent chance. The default value holds
/// kind 0 with chance 0.
/// </summary>
internal readonly struct BloodFXGibSourceRule
{
    internal readonly BloodFXGibKind Kind;
    internal readonly byte Chance;

    internal BloodFXGibSourceRule(BloodFXGibKind kind, byte chance)
    {
        Kind = kind;
        Chance = chance;
    }
}

internal readonly struct BloodFXGibRules
{
    /// <summary>
    /// WriteV2 byte count: the 12-byte header (4+1+4+1+1+1) plus a slot-count byte plus 8 slots of
    /// 2 bytes gives 29.
    /// </summary>
    internal const int PayloadBytesV2 = 29;
    /// <summary>
    /// WriteV3 byte count: the 12-byte header plus a count byte plus 6 sources of 2 bytes plus two
    /// 4-byte floats gives 33.
    /// </summary>
    internal const int PayloadBytesV3 = 33;
    internal const byte MaxChance = 100;
    /// <summary>
    /// Also used as the upper bound of the config ranges and of IsValidVelocity.
    /// </summary>
    internal const float MaxVelocity = 100f;
    internal const float DefaultFullVelocity = 30f;
    internal const float DefaultPartialVelocity = 12f;

    // One bit per defined kind above None.
    private const byte DefinedKindMask = 0x3E;

    internal readonly uint RoundSalt;
    internal readonly byte DeathChance;
    internal readonly uint PartialCauseMask;
    internal readonly byte PartialChance;
    internal readonly BloodFXGibLimbs PartialLimbs;
    internal readonly byte HostKindMask;
    /// <summary>
    /// False only for rules read from a v2 payload. Their velocity fields are then 0.
    /// </summary>
    internal readonly bool HasVelocityRules;
    internal readonly float FullVelocity;
    internal readonly float PartialVelocity;
    /// <summary>
    /// Null only in default(BloodFXGibRules). Source then returns the default rule for every index.
    /// </summary>
    private readonly BloodFXGibSourceRule[]? _sources;

    /// <summary>
    /// Always marks velocity rules present and clones the array. It throws ArgumentException unless
    /// there are exactly six rules.
    /// </summary>
    internal BloodFXGibRules(
        uint roundSalt,
        byte deathChance,
        uint partialCauseMask,
        byte partialChance,
        BloodFXGibLimbs partialLimbs,
        byte hostKindMask,
        float fullVelocity,
        float partialVelocity,
        BloodFXGibSourceRule[] sources)
        : this(roundSalt, deathChance, partialCauseMask, partialChance, partialLimbs, hostKindMask, true, fullVelocity, partialVelocity, CopySources(sources))
    { }

    /// <summary>
    /// Takes the array as given without copying. Defaults, WithSalt and TryReadV2 pass arrays
    /// nothing else writes to.
    /// </summary>
    private BloodFXGibRules(
        uint roundSalt,
        byte deathChance,
        uint partialCauseMask,
        byte partialChance,
        BloodFXGibLimbs partialLimbs,
        byte hostKindMask,
        bool hasVelocityRules,
        float fullVelocity,
        float partialVelocity,
        BloodFXGibSourceRule[]? ownedSources)
    {
        RoundSalt = roundSalt;
        DeathChance = deathChance;
        PartialCauseMask = partialCauseMask;
        PartialChance = partialChance;
        PartialLimbs = partialLimbs;
        HostKindMask = hostKindMask;
        HasVelocityRules = hasVelocityRules;
        FullVelocity = fullVelocity;
        PartialVelocity = partialVelocity;
        _sources = ownedSources;
    }

    /// <summary>
    /// An out-of-range index or a missing array yields the default rule rather than throwing.
    /// </summary>
    internal BloodFXGibSourceRule Source(int index)
    {
        if (_sources == null || index < 0 || index >= _sources.Length)
        {
            return default;
        }

        return _sources[index];
    }

    /// <summary>
    /// Defaults: each source gets its default kind at 100%, deaths burst at 100%, there are no
    /// partial causes and a 0 partial chance, all limbs are allowed, and the thresholds are 30 and
    /// 12 m/s.
    /// </summary>
    internal static BloodFXGibRules Defaults(uint roundSalt, byte hostKindMask)
    {
        var sources = new BloodFXGibSourceRule[6];
        for (var index = 0; index < sources.Length; index++)
        {
            sources[index] = new BloodFXGibSourceRule(BloodFXGibSourceTable.DefaultKind(index), MaxChance);
        }

        return new BloodFXGibRules(roundSalt, MaxChance, 0, 0, BloodFXGibLimbs.All, hostKindMask, true, DefaultFullVelocity, DefaultPartialVelocity, sources);
    }

    /// <summary>
    /// Shares the source array with this value. That is fine because no member ever writes to it.
    /// </summary>
    internal BloodFXGibRules WithSalt(uint roundSalt)
        => new(roundSalt, DeathChance, PartialCauseMask, PartialChance, PartialLimbs, HostKindMask, HasVelocityRules, FullVelocity, PartialVelocity, _sources);

    /// <summary>
    /// Compares every field, the salt included, and each source rule.
    /// </summary>
    internal bool SameContentAs(in BloodFXGibRules other)
    {
        // Floats are compared with Equals, so two NaN thresholds count as equal.
        if (RoundSalt != other.RoundSalt
            || DeathChance != other.DeathChance
            || PartialCauseMask != other.PartialCauseMask
            || PartialChance != other.PartialChance
            || PartialLimbs != other.PartialLimbs
            || HostKindMask != other.HostKindMask
            || HasVelocityRules != other.HasVelocityRules
            || !FullVelocity.Equals(other.FullVelocity)
            || !PartialVelocity.Equals(other.PartialVelocity))
        {
            return false;
        }

        // Goes through Source, so default rules with a null array equal rules whose six sources
        // are all default.
        for (var index = 0; index < 6; index++)
        {
            BloodFXGibSourceRule expected = Source(index);
            BloodFXGibSourceRule actual = other.Source(index);
            if (expected.Kind != actual.Kind || expected.Chance != actual.Chance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The v2 layout has eight fixed slots. A slot that maps to no source (negative index) is
    /// written as kind 0 with chance 0.
    /// </summary>
    internal void WriteV2(BloodFXWireWriter writer)
    {
        WriteHeader(writer);
        writer.WriteByte(8);
        for (var slot = 0; slot < 8; slot++)
        {
            int source = BloodFXGibSourceTable.V2SlotIndex(slot);
            BloodFXGibSourceRule rule = source < 0 ? default : Source(source);
            writer.WriteByte((byte)rule.Kind);
            writer.WriteByte(rule.Chance);
        }
    }

    internal void WriteV3(BloodFXWireWriter writer)
    {
        WriteHeader(writer);
        writer.WriteByte(6);
        for (var index = 0; index < 6; index++)
        {
            BloodFXGibSourceRule rule = Source(index);
            writer.WriteByte((byte)rule.Kind);
            writer.WriteByte(rule.Chance);
        }

        // Rules without velocity thresholds still write both floats, so the
        // payload's shape never depends on how it was built.
        writer.WriteSingle(HasVelocityRules ? FullVelocity : 0f);
        writer.WriteSingle(HasVelocityRules ? PartialVelocity : 0f);
    }

    /// <summary>
    /// Reads the v2 layout. The header must be valid, the slot count must be 8, and every slot's
    /// chance and kind must pass before any value is stored. rules stays default whenever this
    /// returns false.
    /// </summary>
    internal static bool TryReadV2(ref BloodFXWireReader reader, out BloodFXGibRules rules)
    {
        rules = default;
        if (!TryReadHeader(ref reader, out uint roundSalt, out byte deathChance, out uint partialCauseMask, out byte partialChance, out byte partialLimbs, out byte hostKindMask)
            || !reader.TryReadByte(out byte slotCount)
            || slotCount != 8)
        {
            return false;
        }

        var sources = new BloodFXGibSourceRule[6];
        for (var slot = 0; slot < 8; slot++)
        {
            if (!reader.TryReadByte(out byte kindByte) || !reader.TryReadByte(out byte chance))
            {
                return false;
            }

            // The kind byte is range-checked against Spill before it is cast to the enum and
            // checked against the slot's table.
            if (chance > MaxChance || kindByte > (byte)BloodFXGibKind.Spill || !BloodFXGibSourceTable.V2SlotAllows(slot, (BloodFXGibKind)kindByte))
            {
                return false;
            }

            // Slots without a source are still validated, then dropped. Sources no slot maps to
            // keep the default rule.
            int source = BloodFXGibSourceTable.V2SlotIndex(slot);
            if (source >= 0)
            {
                sources[source] = new BloodFXGibSourceRule((BloodFXGibKind)kindByte, chance);
            }
        }

        // A v2 payload has no velocity fields.
        rules = new BloodFXGibRules(roundSalt, deathChance, partialCauseMask, partialChance, (BloodFXGibLimbs)partialLimbs, hostKindMask, false, 0f, 0f, sources);
        return true;
    }

    /// <summary>
    /// Reads the v3 layout: exactly six sources checked against the current table, then two
    /// thresholds that must each pass IsValidVelocity. It uses the copying constructor.
    /// </summary>
    internal static bool TryReadV3(ref BloodFXWireReader reader, out BloodFXGibRules rules)
    {
        rules = default;
        if (!TryReadHeader(ref reader, out uint roundSalt, out byte deathChance, out uint partialCauseMask, out byte partialChance, out byte partialLimbs, out byte hostKindMask)
            || !reader.TryReadByte(out byte slotCount)
            || slotCount != 6)
        {
            return false;
        }

        var sources = new BloodFXGibSourceRule[6];
        for (var index = 0; index < sources.Length; index++)
        {
            if (!reader.TryReadByte(out byte kindByte) || !reader.TryReadByte(out byte chance))
            {
                return false;
            }

            if (chance > BloodFXGibRules.MaxChance || kindByte > (byte)BloodFXGibKind.Spill || !BloodFXGibSourceTable.Allows(index, (BloodFXGibKind)kindByte))
            {
                return false;
            }

            sources[index] = new BloodFXGibSourceRule((BloodFXGibKind)kindByte, chance);
        }

        if (!reader.TryReadSingle(out float full)
            || !reader.TryReadSingle(out float partial)
            || !IsValidVelocity(full)
            || !IsValidVelocity(partial))
        {
            return false;
        }

        rules = new BloodFXGibRules(roundSalt, deathChance, partialCauseMask, partialChance, (BloodFXGibLimbs)partialLimbs, hostKindMask, true, full, partial, sources);
        return true;
    }

    /// <summary>
    /// Rejects NaN and anything outside 0–100. That covers both infinities: +∞ is above 100 and −∞
    /// is below 0.
    /// </summary>
    internal static bool IsValidVelocity(float velocity)
        => !float.IsNaN(velocity) && velocity >= 0f && velocity <= MaxVelocity;

    /// <summary>
    /// Prints each source as name, kind and chance, for example "&lt;name&gt; Full 100%". The
    /// chance is left out when the kind is None.
    /// </summary>
    internal string DescribeSources()
    {
        StringBuilder builder = new(160);
        for (var index = 0; index < 6; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }

            BloodFXGibSourceRule rule = Source(index);
            builder.Append(BloodFXGibSourceTable.ConfigName(index)).Append(' ').Append(BloodFXGibKinds.ConfigName(rule.Kind));
            if (rule.Kind != BloodFXGibKind.None)
            {
                builder.Append(' ').Append(rule.Chance.ToString(CultureInfo.InvariantCulture)).Append('%');
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// v2 rules carry no thresholds. A threshold of 0 prints as "off".
    /// </summary>
    internal string DescribeVelocity()
    {
        if (!HasVelocityRules)
        {
            return "none (Policy.v2)";
        }

        return "Full " + DescribeThreshold(FullVelocity) + ", Partial " + DescribeThreshold(PartialVelocity);
    }

    /// <summary>
    /// "0.#" keeps at most one decimal: 30 prints as "from 30 m/s" and 12.5 as "from 12.5 m/s".
    /// </summary>
    private static string DescribeThreshold(float velocity)
        => velocity > 0f ? "from " + velocity.ToString("0.#", CultureInfo.InvariantCulture) + " m/s" : "off";

    /// <summary>
    /// Field order must match TryReadHeader: salt, death chance, cause mask, partial chance, limbs,
    /// host kind mask.
    /// </summary>
    private void WriteHeader(BloodFXWireWriter writer)
    {
        writer.WriteUInt32(RoundSalt);
        writer.WriteByte(DeathChance);
        writer.WriteUInt32(PartialCauseMask);
        writer.WriteByte(PartialChance);
        writer.WriteByte((byte)PartialLimbs);
        writer.WriteByte(HostKindMask);
    }

    private static bool TryReadHeader(
        ref BloodFXWireReader reader,
        out uint roundSalt,
        out byte deathChance,
        out uint partialCauseMask,
        out byte partialChance,
        out byte partialLimbs,
        out byte hostKindMask)
    {
        // Outputs are set first so an early return leaves them defined. roundSalt is always
        // assigned by its own read.
        partialCauseMask = 0;
        partialChance = 0;
        partialLimbs = 0;
        hostKindMask = 0;
        deathChance = 0;
        if (!reader.TryReadUInt32(out roundSalt)
            || !reader.TryReadByte(out deathChance)
            || !reader.TryReadUInt32(out partialCauseMask)
            || !reader.TryReadByte(out partialChance)
            || !reader.TryReadByte(out partialLimbs)
            || !reader.TryReadByte(out hostKindMask))
        {
            return false;
        }

        // Chances must be at most 100, and the limb bits and host kind bits must stay inside their
        // defined masks.
        return deathChance <= MaxChance && partialChance <= MaxChance
            && (partialLimbs & ~(byte)BloodFXGibLimbs.All) == 0
            && (hostKindMask & ~DefinedKindMask) == 0;
    }

    /// <summary>
    /// Cloning keeps the rules independent of the caller's array, such as the config's reused
    /// _readSources buffer.
    /// </summary>
    private static BloodFXGibSourceRule[] CopySources(BloodFXGibSourceRule[] sources)
    {
        if (sources == null || sources.Length != 6)
        {
            throw new ArgumentException(
                string.Format(CultureInfo.InvariantCulture, "Gib rules need exactly {0} source rules.", 6),
                nameof(sources));
        }

        return (BloodFXGibSourceRule[])sources.Clone();
    }
}

internal sealed class BloodFXGibSnapshot
{
    internal const int MaxEntries = 8;
    internal const int MaxPiecesPerEntry = 22;
    internal const int HeaderBytes = 2;
    /// <summary>
    /// 4 + 4 + 4 + 1 = 13 bytes per entry header: death id, suit id, remaining seconds and piece
    /// count.
    /// </summary>
    internal const int EntryHeaderBytes = sizeof(uint) + sizeof(int) + sizeof(float) + 1;
    /// <summary>
    /// 3 + 12 + 16 = 31 bytes per piece.
    /// </summary>
    internal const int PieceBytes = 1 + 1 + 1 + 3 * sizeof(float) + 4 * sizeof(float);
    /// <summary>
    /// 2 + 8 × (13 + 22 × 31) = 2 + 8 × 695 = 5562 bytes at most.
    /// </summary>
    internal const int MaxPayloadBytes = HeaderBytes + MaxEntries * (EntryHeaderBytes + MaxPiecesPerEntry * PieceBytes);

    /// <summary>
    /// Entries are allocated once and reused. Clear only resets Count, so entries past Count keep
    /// stale data until TryAdd resets them.
    /// </summary>
    private readonly Entry[] _entries = new Entry[MaxEntries];

    // A well-formed rotation has unit length; this rejects a zero quaternion.
    private const float MinRotationLengthSquared = 0.01f;

    internal BloodFXGibSnapshot()
    {
        for (var index = 0; index < _entries.Length; index++)
        {
            _entries[index] = new Entry();
        }
    }

    internal int Count { get; private set; }
    internal Entry this[int index] => _entries[index];

    internal void Clear() => Count = 0;

    /// <summary>
    /// Returns null once eight entries are in use. Otherwise it resets the next preallocated entry,
    /// emptying its pieces, and returns it.
    /// </summary>
    internal Entry? TryAdd(uint deathId, int suitId, float remainingSeconds)
    {
        if (Count >= MaxEntries)
        {
            return null;
        }

        Entry entry = _entries[Count++];
        entry.Reset(deathId, suitId, remainingSeconds);
        return entry;
    }

    /// <summary>
    /// Drops any entry with no pieces by swapping non-empty entries forward; the
    /// kept entries keep their relative order.
    /// </summary>
    internal void RemoveEmpty()
    {
        // Swapping rather than overwriting keeps every Entry object in the array exactly once. For
        // piece counts [2, 0, 1], the kept entries end in slots 0 and 1, the empty one moves to
        // slot 2, and Count becomes 2.
        var kept = 0;
        for (var index = 0; index < Count; index++)
        {
            Entry entry = _entries[index];
            if (entry.PieceCount == 0)
            {
                continue;
            }

            _entries[index] = _entries[kept];
            _entries[kept] = entry;
            kept++;
        }

        Count = kept;
    }

    internal void Write(BloodFXWireWriter writer)
    {
        writer.Begin(BloodFXWire.GibSnapshot.Schema);
        // Counts are written as single bytes. They fit because Count is capped at 8 and PieceCount
        // at 22.
        writer.WriteByte((byte)Count);
        for (var entryIndex = 0; entryIndex < Count; entryIndex++)
        {
            Entry entry = _entries[entryIndex];
            writer.WriteUInt32(entry.DeathId);
            writer.WriteInt32(entry.SuitId);
            writer.WriteSingle(entry.RemainingSeconds);
            writer.WriteByte((byte)entry.PieceCount);
            for (var pieceIndex = 0; pieceIndex < entry.PieceCount; pieceIndex++)
            {
                entry.PieceAt(pieceIndex).Write(writer);
            }
        }
    }

    internal bool TryRead(ref BloodFXWireReader reader)
    {
        // Count is reset first so a failed read never leaves old entries visible.
        Count = 0;
        // Capping at MaxEntries here means TryAdd below cannot return null, which the
        // null-forgiving operator relies on.
        if (!reader.TryReadByte(out byte entryCount) || entryCount > MaxEntries)
        {
            return false;
        }

        for (var entryIndex = 0; entryIndex < entryCount; entryIndex++)
        {
            if (!reader.TryReadUInt32(out uint deathId)
                || !reader.TryReadInt32(out int suitId)
                || !reader.TryReadSingle(out float remainingSeconds)
                || !reader.TryReadByte(out byte pieceCount))
            {
                return Fail();
            }

            // Death id 0 is rejected. Remaining seconds must be finite and in (0, 300], and the
            // piece count must fit the entry's fixed buffer.
            if (deathId == 0 || !BloodFXGibVec3.IsFiniteValue(remainingSeconds) || remainingSeconds <= 0f || remainingSeconds > 300f || pieceCount > MaxPiecesPerEntry)
            {
                return Fail();
            }

            Entry entry = TryAdd(deathId, suitId, remainingSeconds)!;
            for (var pieceIndex = 0; pieceIndex < pieceCount; pieceIndex++)
            {
                if (!Piece.TryRead(ref reader, out Piece piece))
                {
                    return Fail();
                }

                // Cannot fail here, because the piece count was already checked against
                // MaxPiecesPerEntry.
                entry.TryAddPiece(piece);
            }
        }

        // Trailing bytes after the last entry also fail the read and clear the snapshot.
        return reader.IsAtEnd || Fail();
    }

    private bool Fail()
    {
        Count = 0;
        return false;
    }

    /// <summary>
    /// One death's gib state, with a fixed 22-slot piece buffer reused across Reset calls.
    /// </summary>
    internal sealed class Entry
    {
        private readonly Piece[] _pieces = new Piece[MaxPiecesPerEntry];

        internal uint DeathId { get; private set; }
        internal int SuitId { get; private set; }
        internal float RemainingSeconds { get; private set; }
        internal int PieceCount { get; private set; }
        internal Piece PieceAt(int index) => _pieces[index];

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
        /// Resetting only zeroes PieceCount. Old pieces stay in the buffer and are overwritten as
        /// new ones are added.
        /// </summary>
        internal void Reset(uint deathId, int suitId, float remainingSeconds)
        {
            DeathId = deathId;
            SuitId = suitId;
            RemainingSeconds = remainingSeconds;
            PieceCount = 0;
        }
    }

    /// <summary>
    /// One gib piece: category, variant, a ship-local flag, a position, and a rotation stored as
    /// four quaternion components.
    /// </summary>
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

        internal Piece(BloodFXGibCategory category, byte variant, bool shipLocal, BloodFXGibVec3 position, float rotationX, float rotationY, float rotationZ, float rotationW)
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

        /// <summary>
        /// Write order must match TryRead: category, variant, flag, position, then X, Y, Z, W.
        /// </summary>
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
            piece = default;
            if (!reader.TryReadByte(out byte category) || !reader.TryReadByte(out byte variant) || !reader.TryReadBool(out bool shipLocal) || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 position)
                || !reader.TryReadSingle(out float rotationX) || !reader.TryReadSingle(out float rotationY) || !reader.TryReadSingle(out float rotationZ) || !reader.TryReadSingle(out float rotationW))
            {
                return false;
            }

            // Category must be below 8, every rotation component finite, and the squared length at
            // least 0.01. (0, 0, 0, 0.05) gives 0.0025 and is rejected; (0, 0, 0, 1) gives 1 and
            // passes. The rotation is not normalized.
            if (category >= 8
                || !new BloodFXGibVec3(rotationX, rotationY, rotationZ).IsFinite
                || !BloodFXGibVec3.IsFiniteValue(rotationW)
                || rotationX * rotationX + rotationY * rotationY + rotationZ * rotationZ + rotationW * rotationW < MinRotationLengthSquared)
            {
                return false;
            }

            piece = new Piece((BloodFXGibCategory)category, variant, shipLocal, position, rotationX, rotationY, rotationZ, rotationW);
            return true;
        }
    }
}
