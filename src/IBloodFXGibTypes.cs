using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    // ---- Pure ragdoll / partial-variant resolution. ----
    //
    // Classifies a ragdoll prefab's name into a ragdoll variant family, resolves the
    // family indices from a list of prefab names, and substitutes a partial death
    // animation only when the base ragdoll row is present.

    internal readonly struct BloodFXGibRagdollIndices
    {
        // Base plain name and each partial variant's prefab name prefix.
        internal const string PlainName = "PlayerRagdoll";
        /// <summary>
        /// Matched with StartsWith, so any name that begins with this text, suffixed or not, counts
        /// as the sliced variant.
        /// </summary>
        internal const string SlicedPrefix = "PlayerRagdollSlicedInHalf";
        internal const string HeadGonePrefix = "PlayerRagdollHeadGone";
        internal const string HeadBurstPrefix = "PlayerRagdollHeadBurst";

        /// <summary>
        /// Each index is a position in the resolved prefab list, or -1 when that prefab was not
        /// found.
        /// </summary>
        internal readonly int Plain;
        internal readonly int Sliced;
        internal readonly int HeadGone;
        internal readonly int HeadBurst;

        internal BloodFXGibRagdollIndices(int plain, int sliced, int headGone, int headBurst)
        {
            Plain = plain;
            Sliced = sliced;
            HeadGone = headGone;
            HeadBurst = headBurst;
        }

        /// <summary>
        /// Flags every family whose index is negative; None means all four rows resolved.
        /// </summary>
        internal BloodFXGibRagdollMissing Missing
        {
            get
            {
                var m = BloodFXGibRagdollMissing.None;
                if (Plain < 0) { m |= BloodFXGibRagdollMissing.Plain; }
                if (Sliced < 0) { m |= BloodFXGibRagdollMissing.Sliced; }
                if (HeadGone < 0) { m |= BloodFXGibRagdollMissing.HeadGone; }
                if (HeadBurst < 0) { m |= BloodFXGibRagdollMissing.HeadBurst; }
                return m;
            }
        }

        /// <summary>
        /// Other and any unlisted variant map to -1, the same as an unresolved row.
        /// </summary>
        internal int IndexOf(BloodFXGibRagdollVariant variant)
        {
            switch (variant)
            {
                case BloodFXGibRagdollVariant.Plain: return Plain;
                case BloodFXGibRagdollVariant.SlicedInHalf: return Sliced;
                case BloodFXGibRagdollVariant.HeadGone: return HeadGone;
                case BloodFXGibRagdollVariant.HeadBurst: return HeadBurst;
                default: return -1;
            }
        }

        internal static readonly BloodFXGibRagdollIndices Unresolved =
            new BloodFXGibRagdollIndices(-1, -1, -1, -1);

        /// <summary>
        /// First occurrence of each of the four indexed prefabs in <paramref name="prefabNames"/>
        /// (order-independent). Other entries are ignored.
        /// </summary>
        internal static BloodFXGibRagdollIndices Resolve(IReadOnlyList<string> prefabNames)
        {
            // A null list resolves to all -1, never throws.
            if (prefabNames == null) { return Unresolved; }
            int plain = -1, sliced = -1, headGone = -1, headBurst = -1;
            for (var index = 0; index < prefabNames.Count; index++)
            {
                var name = prefabNames[index];
                if (string.IsNullOrEmpty(name)) { continue; }
                switch (Match(name))
                {
                    // Only the first hit is kept, so a duplicate later in the list never moves an
                    // index.
                    case BloodFXGibRagdollVariant.Plain: if (plain < 0) { plain = index; } break;
                    case BloodFXGibRagdollVariant.SlicedInHalf: if (sliced < 0) { sliced = index; } break;
                    case BloodFXGibRagdollVariant.HeadGone: if (headGone < 0) { headGone = index; } break;
                    case BloodFXGibRagdollVariant.HeadBurst: if (headBurst < 0) { headBurst = index; } break;
                }
            }
            return new BloodFXGibRagdollIndices(plain, sliced, headGone, headBurst);
        }

        internal static BloodFXGibRagdollVariant Match(string prefabName)
        {
            // The plain ragdoll needs an exact ordinal match; "PlayerRagdollSlicedInHalf" is not
            // taken as plain because it fails equality and falls to the prefix checks.
            if (string.Equals(prefabName, PlainName, StringComparison.Ordinal))
            { return BloodFXGibRagdollVariant.Plain; }
            if (prefabName.StartsWith(SlicedPrefix, StringComparison.Ordinal))
            { return BloodFXGibRagdollVariant.SlicedInHalf; }
            if (prefabName.StartsWith(HeadGonePrefix, StringComparison.Ordinal))
            { return BloodFXGibRagdollVariant.HeadGone; }
            if (prefabName.StartsWith(HeadBurstPrefix, StringComparison.Ordinal))
            { return BloodFXGibRagdollVariant.HeadBurst; }
            return BloodFXGibRagdollVariant.Other;
        }
    }

    /// <summary>
    /// Stateless helpers; results depend only on the arguments.
    /// </summary>
    internal static class BloodFXGibPartialVariants
    {
        /// <summary>
        /// Classifies a spawned-ragdoll GameObject name, stripping Unity's "(Clone)" suffix.
        /// </summary>
        internal static BloodFXGibRagdollVariant Classify(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) { return BloodFXGibRagdollVariant.Other; }
            var baseName = instanceName;
            // Repeated clone suffixes (defensive): peel until clean.
            while (baseName.EndsWith(CloneSuffix, StringComparison.Ordinal))
            { baseName = baseName.Substring(0, baseName.Length - CloneSuffix.Length).TrimEnd(); }
            // A name that was only clone suffixes, e.g. "(Clone)(Clone)", peels to empty and is
            // treated as Other.
            if (baseName.Length == 0) { return BloodFXGibRagdollVariant.Other; }
            return BloodFXGibRagdollIndices.Match(baseName);
        }

        private const string CloneSuffix = "(Clone)";

        /// <summary>
        /// Row 9 is excluded both as the incoming animation and as any substituted index.
        /// </summary>
        private const int NoGrabItemDeathAnimation = 9;

        /// <summary>
        /// Chooses the death animation for a gib: the sliced ragdoll row for a split, a
        /// rolled head variant row for a partial head gib on the plain ragdoll, otherwise
        /// <paramref name="originalDeathAnimation"/> unchanged. Row 9 is never substituted
        /// from or into.
        /// </summary>
        internal static int ChooseDeathAnimation(
            BloodFXGibKind kind,
            BloodFXGibPartialLimb limb,
            int originalDeathAnimation,
            in BloodFXGibRagdollIndices indices,
            uint rollSeed)
        {
            if (originalDeathAnimation == NoGrabItemDeathAnimation) { return originalDeathAnimation; }
            if (kind == BloodFXGibKind.Split)
            {
                // A sliced row that is missing or lands on row 9 leaves the original animation in
                // place.
                if (indices.Sliced < 0 || indices.Sliced == NoGrabItemDeathAnimation)
                { return originalDeathAnimation; }
                return indices.Sliced;
            }
            if (kind != BloodFXGibKind.Partial || limb != BloodFXGibPartialLimb.Head) { return originalDeathAnimation; }
            // Head variants are only swapped in when the death would already use the plain ragdoll
            // row.
            if (indices.Plain < 0 || originalDeathAnimation != indices.Plain) { return originalDeathAnimation; }
            var variant = BloodFXGibPartialPlan.PickHeadVariant(
                rollSeed, indices.HeadGone >= 0, indices.HeadBurst >= 0);
            var index = indices.IndexOf(variant);
            // A roll of Plain, a missing row or row 9 all fall back to the original animation.
            if (variant != BloodFXGibRagdollVariant.Plain && index >= 0 &&
                index != NoGrabItemDeathAnimation)
            { return index; }
            return originalDeathAnimation;
        }
    }
}
