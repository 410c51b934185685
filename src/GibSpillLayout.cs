using System;

namespace TelviVia.Experience.BloodFX
{
    // One chunk of a spill, as laid out from the spill's seed.
    internal readonly struct BloodFXGibSpillChunk
    {
        internal readonly int Variant;
        internal readonly BloodFXGibVec3 Offset;
        internal readonly BloodFXGibVec3 Velocity;
        internal readonly BloodFXGibVec3 Spin;
        internal readonly BloodFXGibVec3 Euler;

        internal BloodFXGibSpillChunk(int variant, BloodFXGibVec3 offset, BloodFXGibVec3 velocity,
            BloodFXGibVec3 spin, BloodFXGibVec3 euler)
        {
            Variant = variant;
            Offset = offset;
            Velocity = velocity;
            Spin = spin;
            Euler = euler;
        }
    }

    // The make-up of a spill: how many chunks, where each starts, how fast and how it tumbles. A pure
    // function of the spill and the variant count, so every machine that reads the same spill produces
    // the same picture.
    internal static class BloodFXGibSpillLayout
    {
        internal const int MinChunks = 3;
        internal const int MaxChunks = 8;

        // The configured maximum, clamped, and never fewer than MinChunks.
        internal static int ChunkCount(int chunkMax)
        {
            // Example: with a configured maximum that comes out at 2 after ClampChunks and MinFor,
            // the result is raised to 3.
            int count = BloodFXGibCounts.MinFor(BloodFXGibCounts.ClampChunks(chunkMax));
            return count < MinChunks ? MinChunks : count;
        }

        internal const float MaxInheritedSpeed = 6f;
        internal const float MaxAnchorDriftMetres = 6f;

        // A mouth spill falls outward and down.
        private const float MouthOutwardMin = 1.5f;
        private const float MouthOutwardMax = 3.5f;
        private const float MouthVerticalMin = -2.5f;
        private const float MouthVerticalMax = -0.5f;
        private const float MouthLateralJitter = 0.15f;
        private const float MouthVerticalJitter = 0.1f;

        // A burst throws outward and up.
        private const float BurstOutwardMin = 2.5f;
        private const float BurstOutwardMax = 5f;
        private const float BurstVerticalMin = 2.5f;
        private const float BurstVerticalMax = 5.5f;
        private const float BurstLateralJitter = 0.2f;
        private const float BurstHeightMax = 0.4f;

        private const float MaxSpin = 14f;
        private const float FullTurnDegrees = 360f;
        private const float TwoPi = (float)(Math.PI * 2.0);

        internal static int Select(in BloodFXGibSpill spill, int chunkVariants, BloodFXGibSpillChunk[] into)
        {
            // Fixed room for MaxChunks lets the caller reuse one array; spill.ChunkCount is
            // trusted to be at most MaxChunks.
            if (into == null || into.Length < MaxChunks)
            {
                throw new ArgumentException("Room for " + MaxChunks + " chunks is required.", nameof(into));
            }

            // Returns before the random stream is created, so no draws are consumed.
            if (chunkVariants <= 0)
            {
                // Nothing to show.
                return 0;
            }

            bool mouth = spill.Style == BloodFXGibSpillStyle.Mouth;
            float outMin = mouth ? MouthOutwardMin : BurstOutwardMin;
            float outMax = mouth ? MouthOutwardMax : BurstOutwardMax;
            float upMin = mouth ? MouthVerticalMin : BurstVerticalMin;
            float upMax = mouth ? MouthVerticalMax : BurstVerticalMax;
            float lateral = mouth ? MouthLateralJitter : BurstLateralJitter;
            // A mouth chunk may start slightly below the grip point, from -0.1 to 0.1 metres; a
            // burst chunk starts from 0 to 0.4 metres above its origin.
            float heightMin = mouth ? -MouthVerticalJitter : 0f;
            float heightMax = mouth ? MouthVerticalJitter : BurstHeightMax;

            BloodFXGibVec3 inherited = spill.Velocity;
            // The same seed gives the same sequence of draws, so every machine lays out the same
            // chunks.
            var random = new BloodFXGibRandom(spill.Seed);
            int count = spill.ChunkCount;
            for (int i = 0; i < count; i++)
            {
                // The draw order is part of the layout: variant, bearing, outward, vertical, then the
                // offsets, the spins and the rotation.
                int variant = random.Below(chunkVariants);
                float bearing = random.Range(0f, TwoPi);
                float outward = random.Range(outMin, outMax);
                float upward = random.Range(upMin, upMax);

                BloodFXGibVec3 offset = new BloodFXGibVec3(
                    random.Range(-lateral, lateral),
                    random.Range(heightMin, heightMax),
                    random.Range(-lateral, lateral));

                BloodFXGibVec3 velocity = new BloodFXGibVec3(
                    (float)Math.Sin(bearing) * outward + inherited.X,
                    upward + inherited.Y,
                    (float)Math.Cos(bearing) * outward + inherited.Z);

                BloodFXGibVec3 spin = new BloodFXGibVec3(
                    random.Range(-MaxSpin, MaxSpin),
                    random.Range(-MaxSpin, MaxSpin),
                    random.Range(-MaxSpin, MaxSpin));

                BloodFXGibVec3 euler = new BloodFXGibVec3(
                    random.Range(0f, FullTurnDegrees),
                    random.Range(0f, FullTurnDegrees),
                    random.Range(0f, FullTurnDegrees));

                into[i] = new BloodFXGibSpillChunk(variant, offset, velocity, spin, euler);
            }

            return count;
        }

        // The anchor is used only when one was found, it is finite and it lies within
        // MaxAnchorDriftMetres of the fallback position; otherwise the chunks open on the fallback.
        internal static BloodFXGibVec3 Origin(bool anchorFound, in BloodFXGibVec3 anchorWorld,
            in BloodFXGibVec3 fallbackWorld, out bool usedAnchor)
        {
            // Example: an anchor 7 metres from the fallback is rejected because it is more than 6,
            // and the chunks open on the fallback.
            usedAnchor = anchorFound && anchorWorld.IsFinite &&
                BloodFXGibVec3.Distance(anchorWorld, fallbackWorld) <= MaxAnchorDriftMetres;
            return usedAnchor ? anchorWorld : fallbackWorld;
        }
    }
}
