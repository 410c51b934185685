/*
 * Works on the five-bit partial limb mask: it counts limbs, expands the coarser BloodFXGibLimbs
 * set into sides, and maps single limbs to rig bone names and gib piece categories. Any bit above
 * the low five makes a mask invalid.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>The five limbs a partial gib can take off, with their root bones and piece categories.</summary>
    internal static class BloodFXGibPartialLimbs
    {
        internal const byte AllMask = 0b11111;
        internal const int LimbCount = 5;

        internal static bool IsValidMask(byte mask) => (mask & ~AllMask) == 0;

        internal static int Count(BloodFXGibPartialLimb limbs)
        {
            // Bits above the low five are ignored here; IsValidMask is what rejects them.
            int mask = (byte)limbs & AllMask;
            int count = 0;
            while (mask != 0)
            {
                // Each pass clears the lowest set bit: 0b10110 becomes 0b10100, then 0b10000, then
                // 0, for a count of 3.
                mask &= mask - 1;
                count++;
            }
            return count;
        }

        /// <summary>
        /// None, combined limbs and out-of-range bits all fail.
        /// </summary>
        internal static bool IsSingle(BloodFXGibPartialLimb limb) => IsValidMask((byte)limb) && Count(limb) == 1;

        /// <summary>
        /// <see cref="BloodFXGibLimbs.Head"/> expands to the head alone; arms and legs expand to both sides.
        /// </summary>
        internal static BloodFXGibPartialLimb Expand(BloodFXGibLimbs allowed)
        {
            // For example, Head together with Leg expands to Head, LegLeft and LegRight.
            BloodFXGibPartialLimb result = BloodFXGibPartialLimb.None;
            if ((allowed & BloodFXGibLimbs.Head) != 0) result |= BloodFXGibPartialLimb.Head;
            if ((allowed & BloodFXGibLimbs.Arm) != 0) result |= BloodFXGibPartialLimb.ArmLeft | BloodFXGibPartialLimb.ArmRight;
            if ((allowed & BloodFXGibLimbs.Leg) != 0) result |= BloodFXGibPartialLimb.LegLeft | BloodFXGibPartialLimb.LegRight;
            return result;
        }

        internal static string RootBoneName(BloodFXGibPartialLimb limb)
        {
            // Only a single limb has a root bone; None or a combination returns null, whereas
            // PieceCategory throws.
            switch (limb)
            {
                case BloodFXGibPartialLimb.Head: return "spine.004";
                case BloodFXGibPartialLimb.ArmLeft: return "arm.L_upper";
                case BloodFXGibPartialLimb.ArmRight: return "arm.R_upper";
                case BloodFXGibPartialLimb.LegLeft: return "thigh.L";
                case BloodFXGibPartialLimb.LegRight: return "thigh.R";
                default: return null;
            }
        }

        internal static BloodFXGibCategory PieceCategory(BloodFXGibPartialLimb limb)
        {
            switch (limb)
            {
                case BloodFXGibPartialLimb.Head: return BloodFXGibCategory.Head;
                case BloodFXGibPartialLimb.ArmLeft: return BloodFXGibCategory.ArmLeft;
                case BloodFXGibPartialLimb.ArmRight: return BloodFXGibCategory.ArmRight;
                case BloodFXGibPartialLimb.LegLeft: return BloodFXGibCategory.LegLeft;
                case BloodFXGibPartialLimb.LegRight: return BloodFXGibCategory.LegRight;
                default: throw new ArgumentOutOfRangeException(nameof(limb), limb, "A piece needs exactly one limb.");
            }
        }
    }
}
