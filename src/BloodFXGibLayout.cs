using System;

namespace TelviVia.Experience.BloodFX
{
    internal readonly struct BloodFXGibPieceSpec
    {
        internal readonly BloodFXGibCategory Category;
        internal readonly int Variant;
        internal readonly BloodFXGibVec3 Offset;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly BloodFXGibVec3 Spin;

        internal BloodFXGibPieceSpec(
            BloodFXGibCategory category, int variant, BloodFXGibVec3 offset, BloodFXGibVec3 velocity, BloodFXGibVec3 spin)
        {
            Category = category;
            Variant = variant;
            Offset = offset;
            Velocity = velocity;
            Spin = spin;
        }
    }

    /// <summary>
    /// The deterministic xorshift32 used everywhere FX randomness has to agree across machines.
    /// <c>UnityEngine.Random</c> is process-global and timing-dependent, so it cannot be that.
    /// </summary>
    internal struct BloodFXGibRandom
    {
        // The golden-ratio odd constant. xorshift32 from a zero state would stay zero, because it
        // only ever xorshifts and never adds.
        private const uint ZeroStateReplacement = 0x9E3779B9U;

        private uint _state;

        internal BloodFXGibRandom(uint seed)
        {
            // Mixing the seed first means nearby seeds, such as consecutive death ids, do not
            // begin from nearby states.
            uint state = BloodFXGibRoll.Mix(seed);
            _state = state != 0 ? state : ZeroStateReplacement;
        }

        /// <summary>Xorshift32. Xorshift has a fixed point at zero, so the state never leaves non-zero.</summary>
        internal uint NextUInt()
        {
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _state = x;
            return x;
        }

        internal float NextFloat()
        {
            // Keeps the top 24 bits and scales by 2^-24, so the result lies in [0, 1) and never
            // reaches 1. For example, 0xFFFFFFFF gives 16777215/16777216.
            return (NextUInt() >> 8) * (1f / 16777216f);
        }

        internal float Range(float min, float max)
        {
            return min + (max - min) * NextFloat();
        }

        /// <summary>
        /// <c>0..count-1</c>, uniformly. The modulo bias is noise for a count this small, and both
        /// ends stay reachable. A count of zero or one has one answer.
        /// </summary>
        internal int Below(int count)
        {
            return count > 1 ? (int)(NextUInt() % (uint)count) : 0;
        }

        internal int Between(int min, int max)
        {
            // Both ends are inclusive. Between(2, 4) asks Below(3) and returns 2, 3 or 4. With max
            // < min the count is zero or negative, so it returns min.
            return min + Below(max - min + 1);
        }
    }

    /// <summary>
    /// Where each category's mesh sits relative to the body's anchor, with the body at local zero.
    /// A modder who re-models the body re-tunes this table; nothing else assumes a body shape.
    /// </summary>
    internal static class BloodFXGibLayout
    {
        internal const int CategoryCount = 8;
        /// <summary>
        /// Six survivor categories plus up to the chunk cap. Select writes survivorCount +
        /// chunkCount entries, and that total has to stay within this figure.
        /// </summary>
        internal const int MaxPieces = 22;

        // How much of the body's speed a piece keeps. 0 means pieces drop where they were and 1
        // carries the ragdoll's whole push into the gore.
        internal const float InheritedFraction = 0.35f;
        internal const float MaxInheritedSpeed = 6f;

        // Heights on the body's axis, from its anchor. Calibrated against the suit's proportions.
        internal const float HeadHeight = 2.3f;
        internal const float ArmHeight = 1.5f;
        internal const float ArmLateral = 0.36f;
        internal const float LegHeight = 0.72f;
        internal const float LegLateral = 0.16f;
        internal const float ChunkHeight = 1.65f;
        internal const float TorsoHeight = 1.58f;
        internal const float PelvisHeight = 1.22f;
        internal const float AnchorJitter = 0.04f;
        internal const float ChunkLateralSpread = 0.22f;
        internal const float ChunkVerticalSpread = 0.30f;

        private const float SurvivorOutwardMin = 2.5f;
        private const float SurvivorOutwardMax = 5f;
        private const float SurvivorUpMin = 4.5f;
        private const float SurvivorUpMax = 7.5f;

        private const float ChunkOutwardMin = 3f;
        private const float ChunkOutwardMax = 6.5f;
        private const float ChunkUpMin = 5f;
        private const float ChunkUpMax = 9f;

        private const float LimbForwardVeer = 0.6f;
        private const float MaxSpin = 14f;
        /// <summary>
        /// Head is not in this list, so Select never emits it as a survivor. AnchorOf still has a
        /// place for it.
        /// </summary>
        private static readonly BloodFXGibCategory[] SurvivorCategories = new BloodFXGibCategory[]
        {
            BloodFXGibCategory.ArmLeft,
            BloodFXGibCategory.ArmRight,
            BloodFXGibCategory.LegLeft,
            BloodFXGibCategory.LegRight,
            BloodFXGibCategory.Torso,
            BloodFXGibCategory.Pelvis,
        };
        private const float TwoPi = 6.2831855f;

        /// <summary>
        /// The fastest a piece is tossed: the hardest chunk toss.
        /// </summary>
        internal static float MaxLaunchSpeed
        {
            // sqrt(6.5^2 + 9^2)
            get { return (float)Math.Sqrt(ChunkOutwardMax * ChunkOutwardMax + ChunkUpMax * ChunkUpMax); }
        }

        /// <summary>
        /// Which pieces to spawn, and where, given how many of each the body carries.
        /// <paramref name="into"/> is a caller-owned scratch array so the expiry sweep allocates
        /// nothing. Returns the count written.
        /// </summary>
        internal static int Select(
            uint seed, int[] variantCounts, int maxSurvivors, int maxChunks, BloodFXGibPieceSpec[] into, bool blast = false)
        {
            if (variantCounts == null || variantCounts.Length < CategoryCount)
            {
                throw new ArgumentException("One variant count per gib category is required.", "variantCounts");
            }
            if (into == null || into.Length < MaxPieces)
            {
                throw new ArgumentException("Room for " + MaxPieces + " pieces is required.", "into");
            }

            // Every random draw below happens in a fixed order: shuffle, counts, then each piece.
            // Adding, removing or reordering a draw changes the layout on every machine, so all
            // peers must run the same code.
            BloodFXGibRandom random = new BloodFXGibRandom(seed);

            // A Fisher-Yates shuffle of the populated survivor categories: which ones survive and
            // in what order. The chunk pool is a separate category and does not compete with them.
            Span<int> order = stackalloc int[6];
            int populated = 0;
            for (int index = 0; index < SurvivorCategories.Length; index++)
            {
                int category = (int)SurvivorCategories[index];
                if (variantCounts[category] > 0)
                {
                    order[populated++] = category;
                }
            }
            for (int index = populated - 1; index > 0; index--)
            {
                int swap = random.Below(index + 1);
                int held = order[index];
                order[index] = order[swap];
                order[swap] = held;
            }

            int survivorMax = BloodFXGibCounts.ClampSurvivors(maxSurvivors);
            int chunkMax = BloodFXGibCounts.ClampChunks(maxChunks);
            // A blast takes every survivor up to the cap, with no draw. Otherwise the count is
            // rolled between MinFor and the cap. The blast branch uses one fewer draw, which
            // changes every value after it.
            int survivorCount = blast ? Math.Min(populated, survivorMax) : Math.Min(populated, random.Between(BloodFXGibCounts.MinFor(survivorMax), survivorMax));

            int chunkHave = variantCounts[(int)BloodFXGibCategory.Chunk];
            int minChunks = blast ? BloodFXGibCounts.BlastMinChunks(chunkMax) : BloodFXGibCounts.MinFor(chunkMax);
            // With no chunk variants this spends no draw. Between is still rolled when chunkHave >
            // 0, even if the result is then zero.
            int chunkCount = chunkHave > 0 ? random.Between(minChunks, chunkMax) : 0;

            int written = 0;
            for (int index = 0; index < survivorCount; index++)
            {
                BloodFXGibCategory category = (BloodFXGibCategory)order[index];
                into[written++] = Survivor(category, variantCounts[order[index]], ref random);
            }

            for (int index = 0; index < chunkCount; index++)
            {
                into[written++] = Chunk(chunkHave, ref random);
            }

            return written;
        }

        /// <summary>
        /// The body's velocity, scaled and clamped.
        /// </summary>
        internal static BloodFXGibVec3 InheritedVelocity(in BloodFXGibVec3 bodyVelocity)
        {
            // Scales first, then clamps. A body at 10 m/s gives 3.5 m/s; at 20 m/s it gives 7,
            // which is clamped to 6.
            return bodyVelocity.Scale(InheritedFraction).ClampMagnitude(MaxInheritedSpeed);
        }

        internal static BloodFXGibVec3 AnchorOf(BloodFXGibCategory category)
        {
            switch (category)
            {
                case BloodFXGibCategory.Head: return new BloodFXGibVec3(0f, HeadHeight, 0f);
                case BloodFXGibCategory.ArmLeft: return new BloodFXGibVec3(-ArmLateral, ArmHeight, 0f);
                case BloodFXGibCategory.ArmRight: return new BloodFXGibVec3(ArmLateral, ArmHeight, 0f);
                case BloodFXGibCategory.LegLeft: return new BloodFXGibVec3(-LegLateral, LegHeight, 0f);
                case BloodFXGibCategory.LegRight: return new BloodFXGibVec3(LegLateral, LegHeight, 0f);
                case BloodFXGibCategory.Torso: return new BloodFXGibVec3(0f, TorsoHeight, 0f);
                case BloodFXGibCategory.Pelvis: return new BloodFXGibVec3(0f, PelvisHeight, 0f);
                // Chunk and any other category not listed share the chunk height.
                default: return new BloodFXGibVec3(0f, ChunkHeight, 0f);
            }
        }

        private static BloodFXGibPieceSpec Survivor(BloodFXGibCategory category, int variants, ref BloodFXGibRandom random)
        {
            // Below(variants) returns 0 for a count of 0 or 1, but Select only calls this for
            // categories with count > 0.
            int variant = random.Below(variants);

            BloodFXGibVec3 anchor = AnchorOf(category);
            BloodFXGibVec3 offset = new BloodFXGibVec3(
                anchor.X + random.Range(-AnchorJitter, AnchorJitter),
                anchor.Y + random.Range(-AnchorJitter, AnchorJitter),
                anchor.Z + random.Range(-AnchorJitter, AnchorJitter));

            // Where it launches. A central part bursts in any horizontal direction; a limb leaves
            // sideways of its own attachment and only veers slightly forward.
            float outX;
            float outZ;
            // An X of exactly zero marks a central part. Jitter is added to the offset, not to the
            // anchor, so this test stays exact.
            if (anchor.X == 0f)
            {
                float angle = random.Range(0f, TwoPi);
                outX = (float)Math.Sin(angle);
                outZ = (float)Math.Cos(angle);
            }
            else
            {
                outX = anchor.X > 0f ? 1f : -1f;
                outZ = random.Range(-LimbForwardVeer, LimbForwardVeer);
            }

            float outward = random.Range(SurvivorOutwardMin, SurvivorOutwardMax);
            float up = random.Range(SurvivorUpMin, SurvivorUpMax);

            return new BloodFXGibPieceSpec(category, variant, offset, Launch(outX, outZ, outward, up), Spin(ref random));
        }

        private static BloodFXGibPieceSpec Chunk(int variants, ref BloodFXGibRandom random)
        {
            int variant = random.Below(variants);

            float offX = random.Range(-ChunkLateralSpread, ChunkLateralSpread);
            float offZ = random.Range(-ChunkLateralSpread, ChunkLateralSpread);
            BloodFXGibVec3 offset = new BloodFXGibVec3(offX, ChunkHeight + random.Range(-ChunkVerticalSpread, ChunkVerticalSpread), offZ);

            // A chunk flies out along its own offset from the axis, so pieces spread away from the
            // centre rather than crossing it.
            float outX = offX;
            float outZ = offZ;
            // Below a length of 0.01 m the direction is too short to normalise reliably. The extra
            // draw happens only in this case.
            if (outX * outX + outZ * outZ < 0.0001f)
            {
                // Dead centre has no direction of its own, so it picks one.
                float angle = random.Range(0f, TwoPi);
                outX = (float)Math.Sin(angle);
                outZ = (float)Math.Cos(angle);
            }

            float outward = random.Range(ChunkOutwardMin, ChunkOutwardMax);
            float up = random.Range(ChunkUpMin, ChunkUpMax);

            return new BloodFXGibPieceSpec(BloodFXGibCategory.Chunk, variant, offset, Launch(outX, outZ, outward, up), Spin(ref random));
        }

        private static BloodFXGibVec3 Launch(float outX, float outZ, float outward, float up)
        {
            float length = (float)Math.Sqrt(outX * outX + outZ * outZ);
            // Normalises the horizontal direction to length outward, so speed does not depend on
            // the length of the direction vector. A zero direction gives a straight-up launch.
            float scale = length > 0f ? outward / length : 0f;
            return new BloodFXGibVec3(outX * scale, up, outZ * scale);
        }

        private static BloodFXGibVec3 Spin(ref BloodFXGibRandom random)
        {
            return new BloodFXGibVec3(random.Range(-MaxSpin, MaxSpin), random.Range(-MaxSpin, MaxSpin), random.Range(-MaxSpin, MaxSpin));
        }
    }
}
