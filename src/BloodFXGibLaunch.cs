using System;

namespace TelviVia.Experience.BloodFX
{
    // One blast's worth of launch state: armed once a hit is known to be a
    // death with an action, and taken by the first post-death tick. A stray
    // arming must not launch pieces on a later death.
    internal struct BloodFXGibLaunchLatch
    {
        private bool _armed;

        internal bool IsArmed
        {
            get { return _armed; }
        }

        internal void Arm()
        {
            _armed = true;
        }

        internal void Disarm()
        {
            _armed = false;
        }

        // Fires at most once per arming, so of two stackable hits on the same
        // frame only the first launches.
        internal bool TryFire()
        {
            if (!_armed)
            {
                return false;
            }

            _armed = false;
            return true;
        }
    }

    // The kill's own blast carried onto the gib pieces.
    //
    // The incoming body velocity is resolved into a yaw-only BODY frame and
    // the blast origin is taken there.
    //
    //   strength = 0.6 + 0.4 * clamp01((|v|-5)/15)   (below 5 m/s: no blast)
    //
    // Each piece draws, in this order: a fallback heading, a scatter offset
    // within ±35 degrees, an outward speed and an upward speed from its
    // category's band, both scaled by strength. The heading points from the
    // origin to the piece, or the fallback heading when the piece is within
    // 0.08 m of the origin horizontally.
    internal static class BloodFXGibBlast
    {
        internal const float BlastMinSpeed = 5f;
        internal const float CentreHeight = 1f;
        internal const float OriginDistance = 1f;
        internal const float MinStrength = 0.6f;
        internal const float FullStrengthSpeed = 20f;
        internal const float MaxScatterDegrees = 35f;
        internal const float MinHeadingRadius = 0.08f;

        private const float ChunkOutwardMin = 6f;
        private const float ChunkOutwardMax = 11f;
        private const float ChunkUpMin = 8f;
        private const float ChunkUpMax = 13f;
        private const float LimbOutwardMin = 4.5f;
        private const float LimbOutwardMax = 8.5f;
        private const float LimbUpMin = 7f;
        private const float LimbUpMax = 11f;
        private const float TrunkOutwardMin = 2.5f;
        private const float TrunkOutwardMax = 5f;
        private const float TrunkUpMin = 5f;
        private const float TrunkUpMax = 8f;

        // Salts the launch stream apart from every other draw on the same seed.
        private const uint StreamSalt = 2980430046u;
        private const float TwoPi = 6.2831855f;
        private const float DegreesToRadians = 0.017453292f;

        internal static float MaxBlastLaunchSpeed
        {
            // This is the fastest a piece can leave at strength 1: √(11² + 13²) ≈ 17.03 m/s.
            get { return (float)Math.Sqrt((double)ChunkOutwardMax * ChunkOutwardMax + (double)ChunkUpMax * ChunkUpMax); }
        }

        internal static bool IsBlast(in BloodFXGibVec3 bodyVelocity)
        {
            return bodyVelocity.IsFinite && bodyVelocity.Magnitude >= BlastMinSpeed;
        }

        internal static float Strength(in BloodFXGibVec3 bodyVelocity)
        {
            // For example, 12.5 m/s gives a fraction of 0.5 and a strength of 0.8; 20 m/s or more
            // gives 1.
            float fraction = (bodyVelocity.Magnitude - BlastMinSpeed) / (FullStrengthSpeed - BlastMinSpeed);
            if (!(fraction > 0f))
            {
                fraction = 0f;
            }
            else if (fraction > 1f)
            {
                fraction = 1f;
            }

            return MinStrength + (1f - MinStrength) * fraction;
        }

        internal static BloodFXGibVec3 ToBodyFrame(in BloodFXGibVec3 world, float yawDegrees)
        {
            double radians = yawDegrees * (System.Math.PI / 180d);
            float cos = (float)System.Math.Cos(radians);
            float sin = (float)System.Math.Sin(radians);
            // FromBodyFrame inverts this rotation about Y; the two must be changed together.
            return new BloodFXGibVec3(world.X * cos - world.Z * sin, world.Y, world.X * sin + world.Z * cos);
        }

        internal static BloodFXGibVec3 FromBodyFrame(in BloodFXGibVec3 body, float yawDegrees)
        {
            double radians = yawDegrees * (System.Math.PI / 180d);
            float cos = (float)System.Math.Cos(radians);
            float sin = (float)System.Math.Sin(radians);
            return new BloodFXGibVec3(body.X * cos + body.Z * sin, body.Y, body.Z * cos - body.X * sin);
        }

        // Body-frame blast origin: one metre back along the blast direction
        // from the centre height; the centre itself when the blast has no
        // usable direction.
        internal static BloodFXGibVec3 Origin(in BloodFXGibVec3 bodyBlast)
        {
            float horizontalLength = bodyBlast.Magnitude;
            if (horizontalLength <= 0f || !bodyBlast.IsFinite)
            {
                return new BloodFXGibVec3(0f, CentreHeight, 0f);
            }

            float scale = 1f / horizontalLength;
            // Despite the name, horizontalLength is the full 3D magnitude, so a blast with a
            // vertical component also shifts the origin's height.
            return new BloodFXGibVec3(-bodyBlast.X * scale, CentreHeight - bodyBlast.Y * scale,
                                      -bodyBlast.Z * scale);
        }

        // The entire blast transform. Returns false untouched for a sub-blast
        // velocity.
        internal static bool Apply(uint seed, float yawDegrees, in BloodFXGibVec3 bodyVelocity,
                                   BloodFXGibPieceSpec[] pieces, int count, out BloodFXGibVec3 origin)
        {
            if (pieces == null || count < 0 || count > pieces.Length)
            {
                // An invalid array is a caller bug and throws, rather than returning false, which
                // means only "no blast".
                throw new ArgumentException("The pieces must hold the layout's count.", "pieces");
            }

            origin = default;
            if (!IsBlast(bodyVelocity))
            {
                return false;
            }

            BloodFXGibVec3 bodyBlast = ToBodyFrame(bodyVelocity, yawDegrees);
            origin = Origin(bodyBlast);
            float strength = Strength(bodyVelocity);
            float scatterRadians = MaxScatterDegrees * DegreesToRadians;
            BloodFXGibRandom random = new BloodFXGibRandom(seed ^ StreamSalt);

            for (int i = 0; i < count; i++)
            {
                BloodFXGibPieceSpec piece = pieces[i];

                Band(piece.Category, out float outwardMin, out float outwardMax,
                     out float upMin, out float upMax);
                // All four values are drawn for every piece even when a value goes unused, so each
                // piece consumes a fixed number of draws and the stream stays aligned across
                // peers.
                float bodyAngle = random.Range(0f, TwoPi);
                float scatter = random.Range(-scatterRadians, scatterRadians);
                float outwardSpeed = random.Range(outwardMin, outwardMax) * strength;
                float upSpeed = random.Range(upMin, upMax) * strength;

                // Piece offsets are origin-relative, so the origin is the centre.
                float outX = piece.Offset.X - origin.X;
                float outZ = piece.Offset.Z - origin.Z;
                // Atan2(x, z) measures the heading from +Z, matching the Sin/Cos use below.
                float heading = (outX * outX + outZ * outZ)
                                >= MinHeadingRadius * MinHeadingRadius
                                    ? (float)System.Math.Atan2(outX, outZ)
                                    : bodyAngle;
                heading += scatter;

                BloodFXGibVec3 body = new BloodFXGibVec3((float)System.Math.Sin(heading) * outwardSpeed, upSpeed,
                                                         (float)System.Math.Cos(heading) * outwardSpeed);

                // Only the velocity changes; category, variant, offset and spin are kept.
                pieces[i] = new BloodFXGibPieceSpec(piece.Category, piece.Variant, piece.Offset, body, piece.Spin);
            }

            return true;
        }

        // Band bounds in m/s at strength 1.
        private static void Band(BloodFXGibCategory category, out float outwardMin, out float outwardMax,
                                 out float upMin, out float upMax)
        {
            switch (category)
            {
                case BloodFXGibCategory.Head:
                case BloodFXGibCategory.ArmLeft:
                case BloodFXGibCategory.ArmRight:
                case BloodFXGibCategory.LegLeft:
                case BloodFXGibCategory.LegRight:
                    outwardMin = LimbOutwardMin;
                    outwardMax = LimbOutwardMax;
                    upMin = LimbUpMin;
                    upMax = LimbUpMax;
                    return;
                case BloodFXGibCategory.Chunk:
                    outwardMin = ChunkOutwardMin;
                    outwardMax = ChunkOutwardMax;
                    upMin = ChunkUpMin;
                    upMax = ChunkUpMax;
                    return;
                default:
                    outwardMin = TrunkOutwardMin;
                    outwardMax = TrunkOutwardMax;
                    upMin = TrunkUpMin;
                    upMax = TrunkUpMax;
                    return;
            }
        }
    }
}
