/*
 * Plans, without engine types, which bones and body parts a torn limb takes, and which ragdoll
 * prefab indices hold each variant. PlanTear finds the limb's root bone by exact name and collects
 * it with all its descendants through the Parent links. It then maps those bones to body parts and
 * refuses a chain that contains the pinned or attached part. BloodFXGibRagdollIndices.Resolve
 * scans prefab names once with Match and keeps the first index for each variant; IndexOf and
 * Missing query the result.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// One bone of a flat rig list. Parent is the index of its parent in the same list, and a
    /// negative or out-of-range value ends the upward walk. A negative BodyPartIndex means the bone
    /// has no body part.
    /// </summary>
    internal readonly struct BloodFXGibRigBone
    {
        internal readonly string Name;
        internal readonly int Parent;
        internal readonly int BodyPartIndex;

        internal BloodFXGibRigBone(string name, int parent, int bodyPartIndex)
        {
            Name = name;
            Parent = parent;
            BodyPartIndex = bodyPartIndex;
        }
    }

    /// <summary>Unity-free transform-chain and ragdoll-prefab planners.</summary>
    internal static class BloodFXGibPartialRig
    {
        /// <summary>
        /// Outputs are cleared and set to -1 first, so every failure leaves them empty. The root is
        /// added first, then its descendants in list order rather than depth order. Example: bones
        /// 0 (parent -1), 1 (parent 0, part 3) and 2 (parent 1, part 4) with root 1 give chain [1,
        /// 2], body parts [3, 4], anchor 1 and velocity part 3.
        /// </summary>
        internal static BloodFXGibTearPlanResult PlanTear(
            IReadOnlyList<BloodFXGibRigBone> bones,
            BloodFXGibPartialLimb limb,
            int pinBodyPart,
            int attachedBodyPart,
            List<int> chainBones,
            List<int> chainBodyParts,
            out int anchorBone,
            out int velocityBodyPart)
        {
            chainBones.Clear();
            chainBodyParts.Clear();
            anchorBone = -1;
            velocityBodyPart = -1;

            var rootName = BloodFXGibPartialLimbs.RootBoneName(limb);
            if (rootName == null || bones == null)
            {
                return BloodFXGibTearPlanResult.NoBone;
            }

            var rootBone = -1;
            for (var i = 0; i < bones.Count; i++)
            {
                // Ordinal, exact match; the first bone with the name becomes the root.
                if (!string.Equals(bones[i].Name, rootName, StringComparison.Ordinal))
                {
                    continue;
                }

                rootBone = i;
                break;
            }

            if (rootBone < 0)
            {
                return BloodFXGibTearPlanResult.NoBone;
            }

            chainBones.Add(rootBone);
            for (var bone = 0; bone < bones.Count; bone++)
            {
                if (bone == rootBone)
                {
                    continue;
                }

                if (HasAncestor(bones, bone, rootBone))
                {
                    chainBones.Add(bone);
                }
            }

            for (var i = 0; i < chainBones.Count; i++)
            {
                var bodyPart = bones[chainBones[i]].BodyPartIndex;
                if (bodyPart < 0)
                {
                    continue;
                }

                // A negative pin or attached index means none and matches nothing. A match
                // anywhere in the chain clears both lists and returns without a plan.
                if ((pinBodyPart >= 0 && bodyPart == pinBodyPart)
                    || (attachedBodyPart >= 0 && bodyPart == attachedBodyPart))
                {
                    chainBones.Clear();
                    chainBodyParts.Clear();
                    return BloodFXGibTearPlanResult.ChainHoldsPin;
                }

                chainBodyParts.Add(bodyPart);
            }

            anchorBone = rootBone;
            // The first mapped part is the root's own when it has one; otherwise it is the first
            // descendant in list order that has one. It is -1 when no bone in the chain maps to a
            // part.
            velocityBodyPart = chainBodyParts.Count > 0 ? chainBodyParts[0] : -1;
            return BloodFXGibTearPlanResult.Planned;
        }

        /// <summary>
        /// Follows Parent links upward from the bone, not counting the bone itself. The step limit
        /// of bones.Count stops the walk if the links form a cycle. A negative or out-of-range
        /// parent ends the walk with false. With parents 0 → -1, 1 → 0 and 2 → 1, HasAncestor(2, 0)
        /// passes through 1 and then reaches 0.
        /// </summary>
        private static bool HasAncestor(
            IReadOnlyList<BloodFXGibRigBone> bones,
            int bone,
            int ancestor)
        {
            var parent = bones[bone].Parent;
            for (var steps = 0; steps < bones.Count && parent >= 0 && parent < bones.Count; steps++)
            {
                if (parent == ancestor)
                {
                    return true;
                }

                parent = bones[parent].Parent;
            }
            return false;
        }
    }

    /// <summary>
    /// Prefab-list indices of the four ragdoll variants. A value of -1 marks a variant not found,
    /// and Unresolved has all four at -1.
    /// </summary>
    internal readonly struct BloodFXGibRagdollIndices
    {
        internal const string PlainName = "PlayerRagdoll";
        internal const string SlicedPrefix = "PlayerRagdollSlicedInHalf";
        internal const string HeadGonePrefix = "PlayerRagdollHeadGone";
        internal const string HeadBurstPrefix = "PlayerRagdollHeadBurst";
        internal static readonly BloodFXGibRagdollIndices Unresolved =
            new BloodFXGibRagdollIndices(-1, -1, -1, -1);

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
        /// Sets a flag for each variant whose index is negative; the result is None when all four
        /// were found.
        /// </summary>
        internal BloodFXGibRagdollMissing Missing
        {
            get
            {
                var missing = BloodFXGibRagdollMissing.None;
                if (Plain < 0) missing |= BloodFXGibRagdollMissing.Plain;
                if (Sliced < 0) missing |= BloodFXGibRagdollMissing.Sliced;
                if (HeadGone < 0) missing |= BloodFXGibRagdollMissing.HeadGone;
                if (HeadBurst < 0) missing |= BloodFXGibRagdollMissing.HeadBurst;
                return missing;
            }
        }

        /// <summary>
        /// Other, and any variant not listed, gives -1, the same value as an unresolved index.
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

        /// <summary>
        /// A null list gives Unresolved, and null or empty names are skipped. When several names
        /// match one variant, the lowest index wins. For example, ["PlayerRagdollHeadGone",
        /// "PlayerRagdoll", "PlayerRagdollHeadGoneB"] gives HeadGone 0 and Plain 1.
        /// </summary>
        internal static BloodFXGibRagdollIndices Resolve(
            IReadOnlyList<string> prefabNames)
        {
            if (prefabNames == null)
            {
                return Unresolved;
            }

            var plain = -1;
            var sliced = -1;
            var headGone = -1;
            var headBurst = -1;
            for (var i = 0; i < prefabNames.Count; i++)
            {
                var name = prefabNames[i];
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                switch (Match(name))
                {
                    case BloodFXGibRagdollVariant.Plain:
                        if (plain < 0) plain = i;
                        break;
                    case BloodFXGibRagdollVariant.SlicedInHalf:
                        if (sliced < 0) sliced = i;
                        break;
                    case BloodFXGibRagdollVariant.HeadGone:
                        if (headGone < 0) headGone = i;
                        break;
                    case BloodFXGibRagdollVariant.HeadBurst:
                        if (headBurst < 0) headBurst = i;
                        break;
                }
            }

            return new BloodFXGibRagdollIndices(plain, sliced, headGone, headBurst);
        }

        /// <summary>
        /// Plain requires the whole name to be equal, so longer names that start with it go on to
        /// the prefix tests. The three prefixes differ after their shared start, so at most one of
        /// them can match. A name that matches none gives Other.
        /// </summary>
        internal static BloodFXGibRagdollVariant Match(string prefabName)
        {
            if (string.Equals(prefabName, PlainName, StringComparison.Ordinal))
            {
                return BloodFXGibRagdollVariant.Plain;
            }

            if (prefabName.StartsWith(SlicedPrefix, StringComparison.Ordinal))
            {
                return BloodFXGibRagdollVariant.SlicedInHalf;
            }

            if (prefabName.StartsWith(HeadGonePrefix, StringComparison.Ordinal))
            {
                return BloodFXGibRagdollVariant.HeadGone;
            }

            if (prefabName.StartsWith(HeadBurstPrefix, StringComparison.Ordinal))
            {
                return BloodFXGibRagdollVariant.HeadBurst;
            }

            return BloodFXGibRagdollVariant.Other;
        }
    }
}
