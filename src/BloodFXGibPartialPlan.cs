namespace TelviVia.Experience.BloodFX;

/// <summary>
/// The Eyeless Dog's planned cuts: one or two limbs, each with its offset in milliseconds after the dog
/// takes the body.
/// </summary>
internal readonly struct BloodFXGibDogTearPlan
{
    /// <summary>Earliest cut offset.</summary>
    internal const int MinOffsetMs = 250;
    /// <summary>Latest cut offset.</summary>
    internal const int MaxOffsetMs = 1850;
    /// <summary>Smallest gap between the two cuts.</summary>
    internal const int MinGapMs = 300;

    private readonly BloodFXGibPartialLimb _limb0, _limb1;
    private readonly int _offset0Ms, _offset1Ms;

    /// <summary>Ordered cuts: Count is 1 or 2.</summary>
    internal readonly int Count;

    internal BloodFXGibDogTearPlan(BloodFXGibPartialLimb limb0, int offset0Ms, BloodFXGibPartialLimb limb1, int offset1Ms, int count)
    {
        _limb0 = limb0;
        _offset0Ms = offset0Ms;
        _limb1 = limb1;
        _offset1Ms = offset1Ms;
        Count = count;
    }

    /// <summary>
    /// With one cut, _limb1 is ignored even if set.
    /// </summary>
    internal BloodFXGibPartialLimb Mask => Count <= 1 ? _limb0 : _limb0 | _limb1;

    internal BloodFXGibPartialLimb Limb(int index) => index == 0 ? _limb0 : _limb1;

    internal int OffsetMilliseconds(int index) => index == 0 ? _offset0Ms : _offset1Ms;

    internal float Offset(int index) => OffsetMilliseconds(index) / 1000f;

    /// <summary>
    /// -1 for a limb that is not among the plan's cuts.
    /// </summary>
    internal int OffsetMillisecondsOf(BloodFXGibPartialLimb limb)
    {
        if (limb == _limb0) return _offset0Ms;
        return Count > 1 && limb == _limb1 ? _offset1Ms : -1;
    }
}

/// <summary>
/// Partial outcome planning: which limb goes on a generic Partial, the Eyeless Dog's cuts, the Split chunk
/// count and the head variant. Every choice is drawn from a seed, so the same seed gives the same result.
/// </summary>
internal static class BloodFXGibPartialPlan
{
    // A distinct salt per consumer of the same seed.
    private const uint GenericLimbSalt = 0x3C6EF372u;
    private const uint DogCountSalt = 0xA54FF53Au;
    private const uint DogFirstSalt = 0x510E527Fu;
    private const uint DogSecondSalt = 0x9B05688Cu;
    private const uint DogOffset0Salt = 0x1F83D9ABu;
    private const uint DogOffset1Salt = 0x5BE0CD19u;
    private const uint ChunkSalt = 0xCBBB9D5Du;
    private const uint HeadVariantSalt = 0x629A292Au;

    internal const int MinSplitChunks = 2;
    internal const int MaxSplitChunks = 4;
    private const double AimTieTolerance = 0.01;
    // The dog's first cut is always an arm or a leg.
    private static readonly BloodFXGibPartialLimb[] DogFirstLimbs =
    {
        BloodFXGibPartialLimb.ArmLeft, BloodFXGibPartialLimb.ArmRight, BloodFXGibPartialLimb.LegLeft, BloodFXGibPartialLimb.LegRight,
    };

    /// <summary>Rough direction of each limb from the torso, indexed by limb bit.</summary>
    private static readonly BloodFXGibVec3[] LimbDirections =
    {
        new(0f, 1f, 0f), new(-0.64f, 0.77f, 0f), new(0.64f, 0.77f, 0f), new(-0.26f, -0.97f, 0f), new(0.26f, -0.97f, 0f),
    };

    /// <summary>
    /// A generic Partial's limb, drawn uniformly among the allowed limbs. The result is always inside the mask.
    /// </summary>
    internal static BloodFXGibPartialLimb GenericLimb(uint rollSeed, BloodFXGibLimbs allowed)
    {
        var limbs = BloodFXGibPartialLimbs.Expand(allowed);
        var count = BloodFXGibPartialLimbs.Count(limbs);
        if (count == 0) return BloodFXGibPartialLimb.None;
        // Picks the n-th set bit: 3 allowed limbs and a draw of 7 gives 7 % 3 = 1, the second
        // lowest set bit.
        return NthBit(limbs, (int)(Draw(rollSeed, GenericLimbSalt) % (uint)count));
    }

    /// <summary>A blow's momentum picks its limb: the permitted bit whose own direction agrees best with it.</summary>
    internal static BloodFXGibPartialLimb AimedLimb(uint rollSeed, BloodFXGibLimbs allowed, in BloodFXGibVec3 aim)
    {
        var limbs = BloodFXGibPartialLimbs.Expand(allowed);
        var speed = aim.Magnitude;
        // !(speed > 0) also rejects NaN; a zero or non-finite aim falls back to the uniform draw.
        if (limbs == BloodFXGibPartialLimb.None || !aim.IsFinite || !(speed > 0)) return GenericLimb(rollSeed, allowed);
        var best = double.NegativeInfinity;
        for (var bit = 0; bit < 5; bit++)
            if ((limbs & (BloodFXGibPartialLimb)(1 << bit)) != 0)
                best = System.Math.Max(best, Alignment(bit, aim, speed));
        var tied = BloodFXGibPartialLimb.None;
        for (var bit = 0; bit < 5; bit++)
        {
            var candidate = (BloodFXGibPartialLimb)(1 << bit);
            if ((limbs & candidate) != 0 && Alignment(bit, aim, speed) >= best - AimTieTolerance) tied |= candidate;
        }
        var count = BloodFXGibPartialLimbs.Count(tied);
        // Limbs within AimTieTolerance of the best share the tie, which is broken by the same draw
        // as GenericLimb.
        return count == 1 ? tied : NthBit(tied, (int)(Draw(rollSeed, GenericLimbSalt) % (uint)count));
    }

    /// <summary>
    /// Limbs and timing of the dog's cuts. The second cut never repeats the first and comes at least
    /// MinGapMs after it.
    /// </summary>
    internal static BloodFXGibDogTearPlan DogTears(uint outcomeSeed)
    {
        // The draw's low bit gives one or two cuts.
        var count = 1u + (Draw(outcomeSeed, DogCountSalt) & 1u);
        var first = DogFirstLimbs[Draw(outcomeSeed, DogFirstSalt) % (uint)DogFirstLimbs.Length];
        if (count == 1)
        {
            var offset = Between(outcomeSeed, DogOffset0Salt, BloodFXGibDogTearPlan.MinOffsetMs, BloodFXGibDogTearPlan.MaxOffsetMs);
            return new BloodFXGibDogTearPlan(first, offset, BloodFXGibPartialLimb.None, -1, 1);
        }
        // 0x1F holds all five limb bits; removing first leaves four, so the count below is never
        // zero. The second cut may be any of those four, even one outside DogFirstLimbs.
        var rest = (BloodFXGibPartialLimb)(0x1F & ~(int)first);
        var second = NthBit(rest, (int)(Draw(outcomeSeed, DogSecondSalt) % (uint)BloodFXGibPartialLimbs.Count(rest)));
        // offset0 lies in 250..1550 and offset1 in offset0+300..1850; offset0 = 1550 forces
        // offset1 = 1850.
        var offset0 = Between(outcomeSeed, DogOffset0Salt, BloodFXGibDogTearPlan.MinOffsetMs, BloodFXGibDogTearPlan.MaxOffsetMs - BloodFXGibDogTearPlan.MinGapMs);
        var offset1 = Between(outcomeSeed, DogOffset1Salt, offset0 + BloodFXGibDogTearPlan.MinGapMs, BloodFXGibDogTearPlan.MaxOffsetMs);
        return new BloodFXGibDogTearPlan(first, offset0, second, offset1, 2);
    }

    /// <summary>Two to four chunks.</summary>
    internal static int SplitChunkCount(uint seed) => MinSplitChunks + (int)(Draw(seed, ChunkSalt) % 3u);

    /// <summary>
    /// Which of the three prefab ragdolls a death shows: when both head variants exist, the seed splits
    /// between them.
    /// </summary>
    internal static BloodFXGibRagdollVariant PickHeadVariant(uint rollSeed, bool headGone, bool headBurst)
    {
        // Both head variants present: the draw's low bit picks between them.
        if (headGone && headBurst)
            return (Draw(rollSeed, HeadVariantSalt) & 1u) != 0 ? BloodFXGibRagdollVariant.HeadBurst : BloodFXGibRagdollVariant.HeadGone;
        if (headGone) return BloodFXGibRagdollVariant.HeadGone;
        // Neither head variant: the plain ragdoll.
        return headBurst ? BloodFXGibRagdollVariant.HeadBurst : BloodFXGibRagdollVariant.Plain;
    }

    /// <summary>
    /// Depends only on seed and salt, so every peer rolling the same seed gets the same value.
    /// </summary>
    private static uint Draw(uint seed, uint salt) => BloodFXGibRoll.Mix(BloodFXGibRoll.Mix(seed ^ salt) + salt);

    /// <summary>
    /// Both ends inclusive: 250..1850 gives 1601 values. max must not be below min.
    /// </summary>
    private static int Between(uint seed, uint salt, int min, int max) => min + (int)(Draw(seed, salt) % (uint)(max - min + 1));

    private static BloodFXGibPartialLimb NthBit(BloodFXGibPartialLimb limbs, int index)
    {
        // Walks bits low to high; an index past the last set bit gives None.
        for (var limb = 0; limb < 5; limb++)
        {
            var bit = (BloodFXGibPartialLimb)(1 << limb);
            if ((limbs & bit) == 0) continue;
            if (index == 0) return bit;
            index--;
        }
        return BloodFXGibPartialLimb.None;
    }

    private static double Alignment(int bit, in BloodFXGibVec3 aim, double speed)
    {
        var direction = LimbDirections[bit];
        var length = direction.Magnitude;
        // Cosine of the angle between limb and aim, in -1..1; dividing by both lengths lets the
        // table vectors be off unit length.
        return ((double)direction.X * aim.X + (double)direction.Y * aim.Y + (double)direction.Z * aim.Z) / (length * speed);
    }
}
