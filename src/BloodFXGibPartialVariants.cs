/*
 * Chooses which ragdoll prefab index serves as the death animation for split, head-partial and
 * crush deaths, using the indices from BloodFXGibRagdollIndices. It also classifies spawned
 * instance names into the same variants. The index NoGrabItemDeathAnimation is never swapped away
 * and never chosen as a replacement.
 */
using System;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>Live-head target/candidate policy and one-ragdoll candidate choice.</summary>
    internal static class BloodFXGibPartialVariants
    {
        private const string CloneSuffix = "(Clone)";
        private const int NoGrabItemDeathAnimation = 9;

        internal static BloodFXGibRagdollVariant Classify(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return BloodFXGibRagdollVariant.Other;
            }

            var name = instanceName;
            // Strips repeated clone suffixes and the spaces before them: "PlayerRagdollHeadGone
            // (Clone)(Clone)" becomes "PlayerRagdollHeadGone" and classifies as HeadGone.
            while (name.EndsWith(CloneSuffix, StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd();
            }

            return name.Length == 0
                ? BloodFXGibRagdollVariant.Other
                : BloodFXGibRagdollIndices.Match(name);
        }

        /// <summary>
        /// The death animation is compared with and replaced by prefab indices, so it is used as
        /// one. A split takes the sliced index when that is resolved. A head partial is rerolled
        /// only when it would use the plain prefab, and it keeps the original if the seeded pick is
        /// Plain or an unresolved variant.
        /// </summary>
        internal static int ChooseDeathAnimation(
            BloodFXGibKind kind,
            BloodFXGibPartialLimb limb,
            int originalDeathAnimation,
            in BloodFXGibRagdollIndices indices,
            uint rollSeed)
        {
            if (originalDeathAnimation == NoGrabItemDeathAnimation)
            {
                return originalDeathAnimation;
            }

            if (kind == BloodFXGibKind.Split)
            {
                return indices.Sliced >= 0
                    && indices.Sliced != NoGrabItemDeathAnimation
                    ? indices.Sliced
                    : originalDeathAnimation;
            }

            if (kind != BloodFXGibKind.Partial
                || limb != BloodFXGibPartialLimb.Head
                || indices.Plain < 0
                || originalDeathAnimation != indices.Plain)
            {
                return originalDeathAnimation;
            }

            var chosen = BloodFXGibPartialPlan.PickHeadVariant(
                rollSeed,
                indices.HeadGone >= 0,
                indices.HeadBurst >= 0);
            var candidate = indices.IndexOf(chosen);
            return chosen != BloodFXGibRagdollVariant.Plain
                && candidate >= 0
                && candidate != NoGrabItemDeathAnimation
                    ? candidate
                    : originalDeathAnimation;
        }
        /// <summary>
        /// Uses the HeadGone index and returns true only when that index is resolved and neither it
        /// nor the original is NoGrabItemDeathAnimation.
        /// </summary>
        internal static bool TryCrushDeathAnimation(
            int originalDeathAnimation,
            in BloodFXGibRagdollIndices indices,
            out int deathAnimation)
        {
            var use = originalDeathAnimation != NoGrabItemDeathAnimation
                && indices.HeadGone >= 0
                && indices.HeadGone != NoGrabItemDeathAnimation;
            deathAnimation = use ? indices.HeadGone : originalDeathAnimation;
            return use;
        }
    }
}
