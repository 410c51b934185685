/*
 * Holds float 3-vectors and wall-probe ray records without Unity types. Magnitude sums the squares
 * in double before taking the root, and Distance is the magnitude of the difference.
 * ClampMagnitude and TryRead both check IsFinite first, so a NaN or infinite component gives the
 * zero vector or a failed read. Write and TryRead use the same X, Y, Z order of three singles, so
 * a written vector reads back in the same order.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    // A minimal float vector for the gore geometry - no UnityEngine dependency. Finiteness is the
    // precondition.
    internal readonly struct BloodFXGibVec3
    {
        internal readonly float X;
        internal readonly float Y;
        internal readonly float Z;

        internal BloodFXGibVec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float Magnitude
        {
            // Squaring in double keeps large components from overflowing float before the root;
            // (3,4,0) gives 5.
            get { return (float)Math.Sqrt((X * (double)X) + (Y * (double)Y) + (Z * (double)Z)); }
        }

        internal bool IsFinite
        {
            get { return IsFiniteValue(X) && IsFiniteValue(Y) && IsFiniteValue(Z); }
        }

        internal static float Distance(in BloodFXGibVec3 a, in BloodFXGibVec3 b)
        {
            return new BloodFXGibVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z).Magnitude;
        }

        internal BloodFXGibVec3 Scale(float factor)
        {
            return new BloodFXGibVec3(X * factor, Y * factor, Z * factor);
        }

        // The same direction, at most maxLength long; the zero vector for anything non-finite.
        internal BloodFXGibVec3 ClampMagnitude(float maxLength)
        {
            if (!IsFinite)
            {
                return default;
            }

            float magnitude = Magnitude;
            // The magnitude > 0 test keeps the division away from zero; a length of 10 with
            // maxLength 6 scales by 0.6, giving length 6.
            return magnitude > maxLength && magnitude > 0 ? Scale(maxLength / magnitude) : this;
        }

        internal void Write(BloodFXWireWriter writer)
        {
            writer.WriteSingle(X);
            writer.WriteSingle(Y);
            writer.WriteSingle(Z);
        }

        internal static bool TryRead(ref BloodFXWireReader reader, out BloodFXGibVec3 value)
        {
            value = default;
            // Reading stops at the first missing single and returns false.
            if (!reader.TryReadSingle(out float x) || !reader.TryReadSingle(out float y) || !reader.TryReadSingle(out float z))
            {
                return false;
            }

            BloodFXGibVec3 candidate = new BloodFXGibVec3(x, y, z);
            // A non-finite vector is refused, so value stays default and callers never get NaN or
            // infinity from the wire.
            if (!candidate.IsFinite)
            {
                return false;
            }

            value = candidate;
            return true;
        }

        internal static bool IsFiniteValue(float value)
        {
            // NaN, positive infinity and negative infinity all count as non-finite.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // Invariant-culture diagnostic text.
        public override string ToString()
        {
            // Each component is rounded to at most two decimals with a dot separator, whatever the
            // current culture.
            return FormattableString.Invariant($"({X:0.##},{Y:0.##},{Z:0.##})");
        }
    }

    // A wall probe ray: its origin and direction, and the height and angles it was cast at.
    internal readonly struct BloodFXGibWallRay
    {
        internal readonly BloodFXGibVec3 Origin;
        internal readonly BloodFXGibVec3 Direction;
        internal readonly float Height;
        internal readonly float AzimuthDegrees;
        internal readonly float PitchDegrees;

        internal BloodFXGibWallRay(in BloodFXGibVec3 origin, in BloodFXGibVec3 direction, float height,
            float azimuthDegrees, float pitchDegrees)
        {
            Origin = origin;
            Direction = direction;
            Height = height;
            AzimuthDegrees = azimuthDegrees;
            PitchDegrees = pitchDegrees;
        }
    }
}
