/*
 * Turns a surface impact into sanitized splatter inputs and then into eight ray directions fanned
 * around the inward normal. It also clamps the decal count and decal size. TryPrepare normalizes
 * the normal and splits the impact velocity into a surface tangent and a spray direction. It also
 * flags steep surfaces as walls. PlanFanRays consumes the prepared inputs and a seed. For a given
 * seed and set of inputs it yields the same rays, because every random value comes from one
 * BloodFXGibRandom stream drawn in a fixed order.
 */
using System;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Normal and SprayDirection are unit vectors. TangentDirection is a unit vector when
    /// HasTangent is true and zero otherwise.
    /// </summary>
    internal readonly struct BloodFXImpactSplatterInputs
    {
        internal readonly BloodFXGibVec3 Point;
        internal readonly BloodFXGibVec3 Normal;
        internal readonly BloodFXGibVec3 TangentDirection;
        internal readonly bool HasTangent;
        internal readonly BloodFXGibVec3 SprayDirection;
        internal readonly float Scale;
        internal readonly bool IsWall;

        internal BloodFXImpactSplatterInputs(in BloodFXGibVec3 point, in BloodFXGibVec3 normal,
            in BloodFXGibVec3 tangentDirection, bool hasTangent, in BloodFXGibVec3 sprayDirection,
            float scale, bool isWall)
        {
            Point = point;
            Normal = normal;
            TangentDirection = tangentDirection;
            HasTangent = hasTangent;
            SprayDirection = sprayDirection;
            Scale = scale;
            IsWall = isWall;
        }
    }

    internal static class BloodFXImpactSplatterPlan
    {
        internal const float MinScale = 0.25f;
        internal const float MaxScale = 4f;
        internal const float MinNormalSqrLength = 1e-4f;
        internal const float MinTangentSpeed = 0.5f;
        internal const float ProbeStandOff = 0.25f;
        internal const float ProbeReach = 0.9f;
        internal const float FanStandOff = 0.35f;
        internal const float FanReach = 2.4f;
        internal const float ParticleStandOff = 0.08f;
        internal const float MinHitNormalAlignment = 0.25f;
        internal const int BaseDecalBudget = 5;
        internal const int MaxDecalBudget = 8;
        internal const int FanRayCount = 8;
        internal const int SurfaceFanRayCount = 6;
        internal const float WallNormalMaxAbsY = 0.5f;
        internal const float MinDecalSize = 0.25f;
        internal const float MaxDecalSize = 3.2f;

        private const float SprayNormalWeight = 0.65f;
        private const float SprayTangentWeight = 0.75f;
        private const float CloseTiltMinDegrees = 28f;
        private const float CloseTiltMaxDegrees = 44f;
        private const float WideTiltMinDegrees = 48f;
        private const float WideTiltMaxDegrees = 66f;
        private const float FloorExtraTiltMinDegrees = 52f;
        private const float FloorExtraTiltMaxDegrees = 70f;
        private const float AngleJitterDegrees = 10f;
        private const uint StreamSalt = 0x7410A9C3u;
        private const double DegreesToRadians = 0.017453292519943295d;

        private static readonly float[] GlancingAnglesDegrees = { 0f, 22f, -22f, 48f, -48f, 155f };

        /// <summary>
        /// Rejects non-finite inputs and normals of length 0.01 or less. For a normal of (0, 1, 0)
        /// and a velocity of (2, -3, 0), normalAlong is -3, which leaves the tangent (2, 0, 0) with
        /// a speed of 2. The unit tangent is then (1, 0, 0). The spray direction is (0.75, 0.65, 0)
        /// normalized, about (0.756, 0.655, 0), and the surface is not a wall.
        /// </summary>
        internal static bool TryPrepare(in BloodFXGibVec3 point, in BloodFXGibVec3 surfaceNormal,
            in BloodFXGibVec3 impactVelocity, float scale, out BloodFXImpactSplatterInputs prepared)
        {
            prepared = default;
            if (!point.IsFinite || !surfaceNormal.IsFinite || !impactVelocity.IsFinite) return false;

            var normalSqrLength = SqrMagnitude(in surfaceNormal);
            if (!(normalSqrLength > MinNormalSqrLength)) return false;

            var normal = surfaceNormal.Scale(1f / (float)Math.Sqrt(normalSqrLength));
            var sanitizedScale = SanitizeScale(scale);

            var normalAlong = Dot(in impactVelocity, in normal);
            var tangentDirection = new BloodFXGibVec3(
                impactVelocity.X - normal.X * normalAlong,
                impactVelocity.Y - normal.Y * normalAlong,
                impactVelocity.Z - normal.Z * normalAlong);
            var tangentSpeed = tangentDirection.Magnitude;

            // A sliding speed under 0.5 counts as a straight-on hit, so the spray follows the
            // normal alone.
            var hasTangent = tangentSpeed >= MinTangentSpeed;
            var tangent = hasTangent ? tangentDirection.Scale(1f / tangentSpeed) : default;
            var sprayUnnormalized = hasTangent
                ? new BloodFXGibVec3(normal.X * SprayNormalWeight + tangent.X * SprayTangentWeight,
                    normal.Y * SprayNormalWeight + tangent.Y * SprayTangentWeight,
                    normal.Z * SprayNormalWeight + tangent.Z * SprayTangentWeight)
                : normal;
            var sprayDirection = hasTangent ? NormalizeOr(in sprayUnnormalized, in normal) : normal;

            // Any surface whose normal's vertical part is at most 0.5 counts as a wall, which
            // means the normal is at least 60° away from vertical.
            var isWall = Math.Abs(normal.Y) <= WallNormalMaxAbsY;
            prepared = new BloodFXImpactSplatterInputs(in point, in normal, in tangent, hasTangent,
                in sprayDirection, sanitizedScale, isWall);
            return true;
        }

        /// <summary>
        /// A non-finite scale gives 1. Other values are clamped to the range 0.25 to 4.
        /// </summary>
        internal static float SanitizeScale(float scale)
        {
            if (!BloodFXGibVec3.IsFiniteValue(scale)) return 1f;
            return scale < MinScale ? MinScale : scale > MaxScale ? MaxScale : scale;
        }

        /// <summary>
        /// A cap of zero or less gives 0. A non-finite or non-positive intensity counts as 1, which
        /// yields 5. Intensity 1.3 gives 6.5, which rounds away from zero to 7, and the result is
        /// then limited to the cap. The result is always between 1 and 8 before the cap applies.
        /// </summary>
        internal static int DecalBudget(float intensity, int worldCap)
        {
            if (worldCap <= 0) return 0;

            var safeIntensity = BloodFXGibVec3.IsFiniteValue(intensity) && intensity > 0f ? intensity : 1f;
            var raw = (int)Math.Round(BaseDecalBudget * safeIntensity, MidpointRounding.AwayFromZero);
            var desired = raw < 1 ? 1 : raw > MaxDecalBudget ? MaxDecalBudget : raw;
            return Math.Min(worldCap, desired);
        }

        internal static float ClampDecalSize(float size)
        {
            if (!BloodFXGibVec3.IsFiniteValue(size)) return 1f;
            return size < MinDecalSize ? MinDecalSize : size > MaxDecalSize ? MaxDecalSize : size;
        }

        /// <summary>
        /// Writes exactly the first eight entries and throws if the buffer is shorter. The basis is
        /// built from the inward normal as axis, the surface tangent (or a fallback) as U, and
        /// normal × U as V.
        /// </summary>
        internal static void PlanFanRays(in BloodFXImpactSplatterInputs inputs, uint seed, BloodFXGibVec3[] rays)
        {
            if (rays == null || rays.Length < FanRayCount)
                throw new ArgumentException($"The ray buffer must hold at least {FanRayCount} rays.", nameof(rays));

            var normal = inputs.Normal;
            var axis = normal.Scale(-1f);

            BloodFXGibVec3 basisU;
            if (inputs.HasTangent)
            {
                var alongSurface = Dot(in inputs.TangentDirection, in normal);
                var surfaceTangent = new BloodFXGibVec3(
                    inputs.TangentDirection.X - normal.X * alongSurface,
                    inputs.TangentDirection.Y - normal.Y * alongSurface,
                    inputs.TangentDirection.Z - normal.Z * alongSurface);
                var surfaceFallback = FallbackTangent(in normal);
                basisU = NormalizeOr(in surfaceTangent, in surfaceFallback);
            }
            else
            {
                basisU = FallbackTangent(in normal);
            }
            var crossV = Cross(in normal, in basisU);
            var basisVFallback = FallbackTangent(in basisU);
            var basisV = NormalizeOr(in crossV, in basisVFallback);

            // Mixing the seed with the salt means the stream does not start from the raw seed.
            // Changing the number or order of draws below changes every later ray for the same
            // seed.
            var random = new BloodFXGibRandom(seed ^ StreamSalt);
            // Both counts are 6, so the first loop always fills rays 0 to 5. Without a tangent the
            // spacing is 60°.
            var surfaceRayCount = inputs.HasTangent ? SurfaceFanRayCount : GlancingAnglesDegrees.Length;
            // The starting offset is drawn even when a tangent exists, so the same number of draws
            // happens before the loop either way.
            var countedAzimuth = random.Range(0f, 360f / surfaceRayCount);
            for (var i = 0; i < surfaceRayCount; i++)
            {
                // With a tangent, the azimuths cluster around the slide direction (0°, ±22°,
                // ±48°), plus one ray at 155° pointing back. Each azimuth gets ±10° of jitter.
                var azimuth = inputs.HasTangent
                    ? GlancingAnglesDegrees[i] + random.Range(-AngleJitterDegrees, AngleJitterDegrees)
                    : countedAzimuth + i * (360f / surfaceRayCount) + random.Range(-AngleJitterDegrees, AngleJitterDegrees);
                // Even rays tilt 28–44° from the axis and odd rays tilt 48–66°, which alternates
                // close and wide rings.
                var tilt = i % 2 == 0
                    ? random.Range(CloseTiltMinDegrees, CloseTiltMaxDegrees)
                    : random.Range(WideTiltMinDegrees, WideTiltMaxDegrees);
                rays[i] = ConeRay(in axis, in basisU, in basisV, azimuth, tilt);
            }

            // On walls, rays 6 and 7 lean mostly straight down through the −1 on Y. They are
            // pushed to opposite sides along V, with the side offset between 0.05 and FanStandOff.
            if (inputs.IsWall)
            {
                for (var i = 6; i < FanRayCount; i++)
                {
                    var along = random.Range(0.15f, 0.45f);
                    var side = i == 6 ? random.Range(-FanStandOff, -0.05f) : random.Range(0.05f, FanStandOff);
                    // This weight along U is only drawn when a tangent exists, so a wall hit
                    // without a tangent makes one fewer draw per ray.
                    var normalize = inputs.HasTangent ? random.Range(0.15f, 0.4f) : 0f;
                    var wallRay = new BloodFXGibVec3(
                        axis.X * along + basisU.X * normalize + basisV.X * side,
                        -1f + axis.Y * along + basisU.Y * normalize + basisV.Y * side,
                        axis.Z * along + basisU.Z * normalize + basisV.Z * side);
                    rays[i] = NormalizeOr(in wallRay, new BloodFXGibVec3(0f, -1f, 0f));
                }
                return;
            }

            // On floors, the two extra rays tilt steeply, 52–70°. They sit at ±14° around the
            // slide direction, or 180° apart starting 30° past the random start when there is no
            // tangent.
            for (var i = 6; i < FanRayCount; i++)
            {
                var compassAzimuth = inputs.HasTangent
                    ? (i == 6 ? 14f : -14f)
                    : countedAzimuth + (i - 6) * 180f + 30f;
                var azimuth = compassAzimuth + random.Range(-AngleJitterDegrees, AngleJitterDegrees);
                var tilt = random.Range(FloorExtraTiltMinDegrees, FloorExtraTiltMaxDegrees);
                rays[i] = ConeRay(in axis, in basisU, in basisV, azimuth, tilt);
            }
        }

        /// <summary>
        /// Computes axis·cos(tilt) plus (U·cos(az) + V·sin(az))·sin(tilt). A tilt of 0 returns the
        /// axis, and a tilt of 90° lies in the surface plane.
        /// </summary>
        private static BloodFXGibVec3 ConeRay(in BloodFXGibVec3 axis, in BloodFXGibVec3 basisU,
            in BloodFXGibVec3 basisV, float azimuthDegrees, float tiltDegrees)
        {
            var azimuth = azimuthDegrees * DegreesToRadians;
            var tilt = tiltDegrees * DegreesToRadians;
            var cosTilt = (float)Math.Cos(tilt);
            var sinTilt = (float)Math.Sin(tilt);
            var cosAzimuth = (float)Math.Cos(azimuth);
            var sinAzimuth = (float)Math.Sin(azimuth);
            var ray = new BloodFXGibVec3(
                axis.X * cosTilt + (basisU.X * cosAzimuth + basisV.X * sinAzimuth) * sinTilt,
                axis.Y * cosTilt + (basisU.Y * cosAzimuth + basisV.Y * sinAzimuth) * sinTilt,
                axis.Z * cosTilt + (basisU.Z * cosAzimuth + basisV.Z * sinAzimuth) * sinTilt);
            return NormalizeOr(in ray, in axis);
        }

        private static BloodFXGibVec3 FallbackTangent(in BloodFXGibVec3 normal)
        {
            // Uses world up as the reference unless the normal is within the 0.9 threshold of
            // vertical, in which case it uses the X axis. This keeps the cross product away from
            // zero length. The threshold is ProbeReach's value.
            var reference = Math.Abs(normal.Y) < ProbeReach ? new BloodFXGibVec3(0f, 1f, 0f) : new BloodFXGibVec3(1f, 0f, 0f);
            var crossed = Cross(in reference, in normal);
            var unitZ = new BloodFXGibVec3(1f, 0f, 0f);
            return NormalizeOr(in crossed, in unitZ);
        }

        internal static float Dot(in BloodFXGibVec3 a, in BloodFXGibVec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static float SqrMagnitude(in BloodFXGibVec3 v)
        {
            return v.X * v.X + v.Y * v.Y + v.Z * v.Z;
        }

        private static BloodFXGibVec3 Cross(in BloodFXGibVec3 a, in BloodFXGibVec3 b)
        {
            return new BloodFXGibVec3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Anything shorter than 1e-4 in length returns the fallback unchanged.
        /// </summary>
        private static BloodFXGibVec3 NormalizeOr(in BloodFXGibVec3 v, in BloodFXGibVec3 fallback)
        {
            var sqr = SqrMagnitude(in v);
            return sqr > 1e-8f ? v.Scale(1f / (float)Math.Sqrt(sqr)) : fallback;
        }
    }
}
