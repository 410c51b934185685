using System;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// The host's answer to one dog tear plan: one limb, or one limb and a second at least 0.3s after
// the first. Offsets are whole milliseconds so both sides schedule from the same rolled value.
internal readonly struct BloodFXGibDogTearPlan
{
    /// <summary>
    /// Offsets run from 250 to 1850 ms; with two tears the first lands at most at 1550, the second
    /// at least 300 ms later.
    /// </summary>
    internal const int MinOffsetMs = 250;
    internal const int MaxOffsetMs = 1850;
    internal const int MinGapMs = 300;

    private readonly BloodFXGibPartialLimb _limb0;
    private readonly BloodFXGibPartialLimb _limb1;
    private readonly int _offset0Ms;
    private readonly int _offset1Ms;

    internal readonly int Count;

    internal BloodFXGibDogTearPlan(BloodFXGibPartialLimb limb0, int offset0Ms,
        BloodFXGibPartialLimb limb1, int offset1Ms, int count)
    {
        _limb0 = limb0;
        _offset0Ms = offset0Ms;
        _limb1 = limb1;
        _offset1Ms = offset1Ms;
        Count = count;
    }

    /// <summary>
    /// With one tear the second limb is None, so the mask is just the first limb.
    /// </summary>
    internal BloodFXGibPartialLimb Mask => Count > 1 ? (BloodFXGibPartialLimb)((byte)_limb0 | (byte)_limb1) : _limb0;

    internal BloodFXGibPartialLimb Limb(int index) => index == 0 ? _limb0 : _limb1;

    internal int OffsetMilliseconds(int index) => index == 0 ? _offset0Ms : _offset1Ms;

    internal float Offset(int index) => OffsetMilliseconds(index) / 1000f;

    // The rolled tear offset for one limb, or -1 for a limb outside the plan.
    internal int OffsetMillisecondsOf(BloodFXGibPartialLimb limb)
    {
        if (limb == _limb0)
        {
            return _offset0Ms;
        }

        return Count > 1 && limb == _limb1 ? _offset1Ms : -1;
    }
}

// The pure outcome draws. Every selection comes from a seed plus a salt, so the host and every
// replay rebuild the identical result with no per-side state.
internal static class BloodFXGibPartialPlan
{
    /// <summary>
    /// Each draw uses its own salt, so the draws from one seed do not repeat each other.
    /// </summary>
    private const uint GenericLimbSalt = 0x3C6EF372u;
    private const uint DogCountSalt = 0xA54FF53Au;
    private const uint DogFirstSalt = 0x510E527Fu;
    private const uint DogSecondSalt = 0x9B05688Cu;
    private const uint DogOffset0Salt = 0x1F83D9ABu;
    private const uint DogOffset1Salt = 0x5BE0CD19u;
    private const uint ChunkSalt = 0xCBBB9D5Du;
    private const uint HeadVariantSalt = 0x629A292Au;

    // Two to four chunks, drawn from the seed so a replayed Split is exact.
    internal const int MinSplitChunks = 2;
    internal const int MaxSplitChunks = 4;

    // A limb counts as aimed at when its alignment is within this of the best one: symmetric limbs
    // tie on a straight throw, and floating point must not break the tie.
    private const double AimTieTolerance = 0.01;

    // Rest directions in limb space, Y up: head, arms out to either side, shins below.
    private static readonly BloodFXGibVec3[] LimbDirections = new BloodFXGibVec3[]
    {
        new BloodFXGibVec3(0f, 1f, 0f),
        new BloodFXGibVec3(-0.64f, 0.77f, 0f),
        new BloodFXGibVec3(0.64f, 0.77f, 0f),
        new BloodFXGibVec3(-0.26f, -0.97f, 0f),
        new BloodFXGibVec3(0.26f, -0.97f, 0f),
    };

    private static readonly BloodFXGibPartialLimb[] DogFirstLimbs =
    {
        BloodFXGibPartialLimb.ArmLeft, BloodFXGibPartialLimb.ArmRight,
        BloodFXGibPartialLimb.LegLeft, BloodFXGibPartialLimb.LegRight,
    };

    // A random allowed limb; limbs that are not allowed are excluded before the draw.
    internal static BloodFXGibPartialLimb GenericLimb(uint rollSeed, BloodFXGibLimbs allowed)
    {
        BloodFXGibPartialLimb expanded = BloodFXGibPartialLimbs.Expand(allowed);
        int count = BloodFXGibPartialLimbs.Count(expanded);
        if (count == 0)
        {
            return BloodFXGibPartialLimb.None;
        }

        // Example: three allowed limbs and a draw of 7 gives 7 % 3 = 1, the second set bit.
        uint pick = Draw(rollSeed, GenericLimbSalt) % (uint)count;
        return NthBit(expanded, (int)pick);
    }

    // With a direction, the chosen limb is one the blow was most aimed at among the allowed limbs;
    // without one, this is GenericLimb.
    internal static BloodFXGibPartialLimb AimedLimb(uint rollSeed, BloodFXGibLimbs allowed,
        in BloodFXGibVec3 aim)
    {
        BloodFXGibPartialLimb expanded = BloodFXGibPartialLimbs.Expand(allowed);
        double speed = aim.Magnitude;
        // A zero, infinite or NaN aim has no direction, so the pick falls back to the random limb.
        if (expanded == BloodFXGibPartialLimb.None || !aim.IsFinite || !(speed > 0.0))
        {
            return GenericLimb(rollSeed, allowed);
        }

        double best = double.NegativeInfinity;
        for (int bit = 0; bit < LimbDirections.Length; bit++)
        {
            if (((byte)expanded & (byte)(1 << bit)) != 0)
            {
                best = Math.Max(best, Alignment(bit, aim, speed));
            }
        }

        BloodFXGibPartialLimb aimed = BloodFXGibPartialLimb.None;
        for (int bit = 0; bit < LimbDirections.Length; bit++)
        {
            var flag = (BloodFXGibPartialLimb)(1 << bit);
            if ((expanded & flag) != 0 && Alignment(bit, aim, speed) >= best - AimTieTolerance)
            {
                aimed |= flag;
            }
        }

        int count = BloodFXGibPartialLimbs.Count(aimed);
        if (count == 1)
        {
            return aimed;
        }

        // Ties reuse the generic salt, so a tie resolves as GenericLimb would over the same limbs.
        uint pick = Draw(rollSeed, GenericLimbSalt) % (uint)count;
        return NthBit(aimed, (int)pick);
    }

    // One arm or leg, or that and any other limb torn at least MinGapMs later; one or two with
    // even odds.
    internal static BloodFXGibDogTearPlan DogTears(uint outcomeSeed)
    {
        // The low bit of one draw gives one or two tears with even odds.
        int count = 1 + (int)(Draw(outcomeSeed, DogCountSalt) & 1u);
        BloodFXGibPartialLimb first =
            DogFirstLimbs[(int)(Draw(outcomeSeed, DogFirstSalt) % (uint)DogFirstLimbs.Length)];
        if (count == 1)
        {
            int offset = Between(outcomeSeed, DogOffset0Salt, BloodFXGibDogTearPlan.MinOffsetMs,
                BloodFXGibDogTearPlan.MaxOffsetMs);
            return new BloodFXGibDogTearPlan(first, offset, BloodFXGibPartialLimb.None, -1, 1);
        }

        // The five limb bits minus the first, so the second tear is always a different limb, head
        // included.
        var second = (BloodFXGibPartialLimb)(0x1F & ~(byte)first);
        BloodFXGibPartialLimb secondLimb = NthBit(second,
            (int)(Draw(outcomeSeed, DogSecondSalt) % (uint)BloodFXGibPartialLimbs.Count(second)));
        int offset0 = Between(outcomeSeed, DogOffset0Salt, BloodFXGibDogTearPlan.MinOffsetMs,
            BloodFXGibDogTearPlan.MaxOffsetMs - BloodFXGibDogTearPlan.MinGapMs);
        // Example: offset0 of 1000 puts offset1 between 1300 and 1850.
        int offset1 = Between(outcomeSeed, DogOffset1Salt, offset0 + BloodFXGibDogTearPlan.MinGapMs,
            BloodFXGibDogTearPlan.MaxOffsetMs);
        return new BloodFXGibDogTearPlan(first, offset0, secondLimb, offset1, 2);
    }

    internal static int SplitChunkCount(uint seed) =>
        MinSplitChunks + (int)(Draw(seed, ChunkSalt) % (uint)(MaxSplitChunks - MinSplitChunks + 1));

    // Either head variant the round has, picked evenly when both exist; the plain ragdoll otherwise.
    internal static BloodFXGibRagdollVariant PickHeadVariant(uint rollSeed, bool headGone, bool headBurst)
    {
        if (headGone && headBurst)
        {
            return (Draw(rollSeed, HeadVariantSalt) & 1u) != 0u ? BloodFXGibRagdollVariant.HeadBurst :
                BloodFXGibRagdollVariant.HeadGone;
        }

        if (headGone)
        {
            return BloodFXGibRagdollVariant.HeadGone;
        }

        return headBurst ? BloodFXGibRagdollVariant.HeadBurst : BloodFXGibRagdollVariant.Plain;
    }

    private static uint Draw(uint seed, uint salt) => BloodFXGibRoll.Mix(BloodFXGibRoll.Mix(seed ^ salt) + salt);

    private static int Between(uint seed, uint salt, int min, int max) =>
        min + (int)(Draw(seed, salt) % (uint)(max - min + 1));

    private static BloodFXGibPartialLimb NthBit(BloodFXGibPartialLimb limbs, int index)
    {
        for (int bit = 0; bit < LimbDirections.Length; bit++)
        {
            var flag = (BloodFXGibPartialLimb)(1 << bit);
            if ((limbs & flag) != 0)
            {
                if (index == 0)
                {
                    return flag;
                }

                index--;
            }
        }

        return BloodFXGibPartialLimb.None;
    }

    // Cosine between the limb's rest direction and the aim.
    private static double Alignment(int bit, in BloodFXGibVec3 aim, double speed)
    {
        BloodFXGibVec3 direction = LimbDirections[bit];
        double length = direction.Magnitude;
        double dot = direction.X * (double)aim.X + direction.Y * (double)aim.Y + direction.Z * (double)aim.Z;
        // The speed is passed in so the aim's magnitude is computed once per pick.
        return dot / (length * speed);
    }
}
