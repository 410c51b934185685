/*
 * Defines the five partial-limb bits as a byte mask and maps them to the coarser allowed-limb
 * flags, root bone names and gib piece categories. Masks are checked against the low five bits,
 * and Count ignores any bit above them.
 */
using System;
using System.Runtime.CompilerServices;

namespace TelviVia.Experience.BloodFX
{
    // Authoritative limb metadata for the ragdoll contract shared by the sender's roll and the owner's geometry.
    internal static class BloodFXGibPartialLimbs
    {
        /// <summary>
        /// One bit per limb; IsValidMask rejects any byte with a higher bit set.
        /// </summary>
        internal const byte AllMask = (byte)31;
        internal const int LimbCount = 5;

        internal static bool IsValidMask(byte mask)
            => (mask & ~AllMask) == 0;

        internal static int Count(BloodFXGibPartialLimb limbs)
        {
            unchecked
            {
                // Each pass clears the lowest set bit, so the loop runs once per limb; 0b10110
                // takes three passes and returns 3.
                int mask = (byte)limbs & 31;
                int count = 0;
                while (mask != 0)
                {
                    mask &= mask - 1;
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Needs both a valid mask and exactly one bit, so None and combined limbs fail.
        /// </summary>
        internal static bool IsSingle(BloodFXGibPartialLimb limb)
            => IsValidMask((byte)limb) && Count(limb) == 1;

        /// <summary>
        /// Arm and Leg each expand to both sides, so Head with Leg becomes Head, LegLeft and
        /// LegRight.
        /// </summary>
        internal static BloodFXGibPartialLimb Expand(BloodFXGibLimbs allowed)
        {
            BloodFXGibPartialLimb limbs = BloodFXGibPartialLimb.None;
            if ((allowed & BloodFXGibLimbs.Head) != 0)
                limbs |= BloodFXGibPartialLimb.Head;
            if ((allowed & BloodFXGibLimbs.Arm) != 0)
                limbs |= BloodFXGibPartialLimb.ArmLeft | BloodFXGibPartialLimb.ArmRight;
            if ((allowed & BloodFXGibLimbs.Leg) != 0)
                limbs |= BloodFXGibPartialLimb.LegLeft | BloodFXGibPartialLimb.LegRight;
            return limbs;
        }

        /// <summary>
        /// Returns null for None or any combination of limbs, not only for unknown values.
        /// </summary>
        internal static string RootBoneName(BloodFXGibPartialLimb limb)
            => limb switch
            {
                BloodFXGibPartialLimb.Head => "spine.004",
                BloodFXGibPartialLimb.ArmLeft => "arm.L_upper",
                BloodFXGibPartialLimb.ArmRight => "arm.R_upper",
                BloodFXGibPartialLimb.LegLeft => "thigh.L",
                BloodFXGibPartialLimb.LegRight => "thigh.R",
                _ => null
            };

        /// <summary>
        /// Unlike RootBoneName, an empty or combined mask throws here.
        /// </summary>
        internal static BloodFXGibCategory PieceCategory(BloodFXGibPartialLimb limb)
            => limb switch
            {
                BloodFXGibPartialLimb.Head => BloodFXGibCategory.Head,
                BloodFXGibPartialLimb.ArmLeft => BloodFXGibCategory.ArmLeft,
                BloodFXGibPartialLimb.ArmRight => BloodFXGibCategory.ArmRight,
                BloodFXGibPartialLimb.LegLeft => BloodFXGibCategory.LegLeft,
                BloodFXGibPartialLimb.LegRight => BloodFXGibCategory.LegRight,
                _ => throw new ArgumentOutOfRangeException(nameof(limb), limb, "A piece needs exactly one limb.")
            };
    }
}
