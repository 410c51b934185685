using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

// One bone of the player rig, flattened for the pure planner. Parent indexes point into the same
// list; -1 means the rig root.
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

// The pure half of tear planning: finding the lost limb's bone chain and which of it carries a
// BodyPart.
internal static class BloodFXGibPartialRig
{
    // Returns Planned with the anchor bone, the BodyPart to carry velocity (-1 while none of the
    // chain carries one), and the chain to detach (root first, then its descendants in rig order),
    // written into the caller's lists.
    internal static BloodFXGibTearPlanResult PlanTear(IReadOnlyList<BloodFXGibRigBone> bones, BloodFXGibPartialLimb limb,
        int pinBodyPart, int attachedBodyPart, List<int> chainBones, List<int> chainBodyParts,
        out int anchorBone, out int velocityBodyPart)
    {
        chainBones.Clear();
        chainBodyParts.Clear();
        anchorBone = -1;
        velocityBodyPart = -1;

        string rootName = BloodFXGibPartialLimbs.RootBoneName(limb);
        if (rootName == null || bones == null)
        {
            return BloodFXGibTearPlanResult.NoBone;
        }

        int root = -1;
        for (int i = 0; i < bones.Count; i++)
        {
            if (string.Equals(bones[i].Name, rootName, System.StringComparison.Ordinal))
            {
                root = i;
                break;
            }
        }

        if (root < 0)
        {
            return BloodFXGibTearPlanResult.NoBone;
        }

        // The root goes first, so the first carried BodyPart is the root's when it has one.
        chainBones.Add(root);
        for (int i = 0; i < bones.Count; i++)
        {
            // Descendants are added in rig order, not depth order.
            if (i != root && HasAncestor(bones, i, root))
            {
                chainBones.Add(i);
            }
        }

        // A chain holding the pinned or attached BodyPart cannot be torn.
        for (int i = 0; i < chainBones.Count; i++)
        {
            int bodyPart = bones[chainBones[i]].BodyPartIndex;
            if (bodyPart < 0)
            {
                continue;
            }

            if (pinBodyPart >= 0 && bodyPart == pinBodyPart ||
                attachedBodyPart >= 0 && bodyPart == attachedBodyPart)
            {
                // Both lists are emptied so a refused chain leaves nothing for the caller to act
                // on.
                chainBones.Clear();
                chainBodyParts.Clear();
                return BloodFXGibTearPlanResult.ChainHoldsPin;
            }

            chainBodyParts.Add(bodyPart);
        }

        anchorBone = root;
        // The velocity part is the first carried BodyPart in chain order, or -1 when the chain
        // carries none.
        velocityBodyPart = chainBodyParts.Count > 0 ? chainBodyParts[0] : -1;
        return BloodFXGibTearPlanResult.Planned;
    }

    // Walks up the parents; the guard stops a cyclic parent chain.
    private static bool HasAncestor(IReadOnlyList<BloodFXGibRigBone> bones, int bone, int ancestor)
    {
        // The walk stops after as many steps as there are bones, or at a parent index out of
        // range, so a broken rig cannot loop forever.
        for (int i = bones[bone].Parent, guard = 0; guard < bones.Count && i >= 0 && i < bones.Count; i = bones[i].Parent, guard++)
        {
            if (i == ancestor)
            {
                return true;
            }
        }

        return false;
    }
}
