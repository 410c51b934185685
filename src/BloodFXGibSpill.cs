/*
 * Defines a spill anchor and a spill record together with the spill's wire layout. The constructor
 * clamps its inputs: velocity through ClampMagnitude(6f), chunk count to 3..8, and lifetime to
 * 10..300 seconds. Write emits the fields in a fixed order under the GibSpill schema, and TryRead
 * reads them back in the same order. TryRead rejects the record unless the reader ends exactly
 * after the last field, the death id is nonzero, the style is known, and the chunk count and
 * lifetime are within range. WithFallback copies a spill with a new fallback position and ship
 * flag.
 */
namespace TelviVia.Experience.BloodFX;

// A spill broadcast: anchored to a network object when one was resolved, otherwise placed at the fallback position.
// The reader validates every field before the spill is built.

internal readonly struct BloodFXGibSpillAnchor
{
    internal readonly ulong NetworkObjectId;
    internal readonly BloodFXGibVec3 Offset;
    internal readonly BloodFXGibVec3 Velocity;

    internal BloodFXGibSpillAnchor(ulong networkObjectId, BloodFXGibVec3 offset, BloodFXGibVec3 velocity)
    {
        NetworkObjectId = networkObjectId;
        Offset = offset;
        Velocity = velocity;
    }
}

internal readonly struct BloodFXGibSpill
{
    internal const int PayloadBytes = 60;
    internal const int MaxPayloadBytes = 60;

    internal readonly uint DeathId;
    internal readonly uint Seed;
    internal readonly BloodFXGibSpillStyle Style;
    internal readonly ulong AnchorId;       // 0 = world-anchored
    internal readonly BloodFXGibVec3 AnchorOffset;
    internal readonly BloodFXGibVec3 Fallback;
    internal readonly bool InShip;
    internal readonly BloodFXGibVec3 Velocity;
    internal readonly int ChunkCount;        // 3..8
    internal readonly float LifetimeSeconds; // 10..300

    internal BloodFXGibSpill(
        uint deathId,
        uint seed,
        BloodFXGibSpillStyle style,
        ulong anchorId,
        BloodFXGibVec3 anchorOffset,
        BloodFXGibVec3 fallback,
        bool inShip,
        BloodFXGibVec3 velocity,
        int chunkCount,
        float lifetimeSeconds)
    {
        DeathId = deathId;
        Seed = seed;
        Style = style;
        AnchorId = anchorId;
        AnchorOffset = anchorOffset;
        Fallback = fallback;
        InShip = inShip;
        // For example, a chunk count of 12 becomes 8 and 0 becomes 3, so every constructed spill
        // fits the ranges noted above.
        Velocity = velocity.ClampMagnitude(6f);
        ChunkCount = chunkCount < 3
            ? 3
            : chunkCount > 8
                ? 8
                : chunkCount;
        LifetimeSeconds = ClampLifetime(lifetimeSeconds);
    }

    /// <summary>
    /// The other values pass through the constructor's clamps again, but they are already in range,
    /// so they stay unchanged.
    /// </summary>
    internal BloodFXGibSpill WithFallback(BloodFXGibVec3 fallback, bool inShip)
    {
        return new BloodFXGibSpill(DeathId, Seed, Style, AnchorId, AnchorOffset,
            fallback, inShip, Velocity, ChunkCount, LifetimeSeconds);
    }

    internal void Write(BloodFXWireWriter writer)
    {
        // The write order must match the reads in TryRead field for field.
        writer.Begin(BloodFXWire.GibSpill.Schema);
        writer.WriteUInt32(DeathId);
        writer.WriteUInt32(Seed);
        writer.WriteByte((byte)Style);
        writer.WriteUInt64(AnchorId);
        AnchorOffset.Write(writer);
        Fallback.Write(writer);
        writer.WriteBool(InShip);
        Velocity.Write(writer);
        // The byte cast cannot truncate because ChunkCount is already clamped to 3..8.
        writer.WriteByte((byte)ChunkCount);
        writer.WriteSingle(LifetimeSeconds);
    }

    internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibSpill spill)
    {
        spill = default(BloodFXGibSpill);
        // The chain stops at the first failed read, and leftover bytes after lifetime also reject
        // the payload.
        if (!reader.TryReadUInt32(out uint deathId)
            || !reader.TryReadUInt32(out uint seed)
            || !reader.TryReadByte(out byte styleRaw)
            || !reader.TryReadUInt64(out ulong anchorId)
            || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 anchorOffset)
            || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 fallback)
            || !reader.TryReadBool(out bool inShip)
            || !BloodFXGibVec3.TryRead(ref reader, out BloodFXGibVec3 velocity)
            || !reader.TryReadByte(out byte chunkRaw)
            || !reader.TryReadSingle(out float lifetime)
            || !reader.IsAtEnd)
        {
            return false;
        }
        // The reader rejects out-of-range chunk counts and lifetimes outright rather than letting
        // the constructor clamp them, and a death id of 0 is never accepted.
        if (deathId == 0
            || !IsStyle(styleRaw)
            || chunkRaw < 3 || chunkRaw > 8
            || !BloodFXGibVec3.IsFiniteValue(lifetime)
            || lifetime < 10f
            || lifetime > 300f)
        {
            return false;
        }
        spill = new BloodFXGibSpill(
            deathId,
            seed,
            (BloodFXGibSpillStyle)styleRaw,
            anchorId,
            anchorOffset,
            fallback,
            inShip,
            velocity,
            chunkRaw,
            lifetime);
        return true;
    }

    internal static bool IsStyle(int style)
    {
        return style == (int)BloodFXGibSpillStyle.Burst || style == (int)BloodFXGibSpillStyle.Mouth;
    }

    private static float ClampLifetime(float seconds)
    {
        // The NaN check is explicit because NaN fails every comparison; for example, 5 gives 10,
        // 400 gives 300, and positive infinity gives 300.
        if (float.IsNaN(seconds) || seconds < 10f)
        {
            return 10f;
        }
        return seconds > 300f
            ? 300f
            : seconds;
    }
}
