/*
 * Holds world-space positions for nine avatar joints, each paired with a flag saying whether that
 * joint was resolved; a vector whose flag is false has no meaning. WaistAnchor blends the spine
 * and hips joints into one point.
 */
using UnityEngine;

namespace TelviVia.Experience.BloodFX;

internal struct AvatarJointPose
{
    internal Vector3 Neck;
    internal bool HasNeck;
    internal Vector3 LeftUpperArm;
    internal bool HasLeftUpperArm;
    internal Vector3 LeftHand;
    internal bool HasLeftHand;
    internal Vector3 RightUpperArm;
    internal bool HasRightUpperArm;
    internal Vector3 RightHand;
    internal bool HasRightHand;
    internal Vector3 LeftUpperLeg;
    internal bool HasLeftUpperLeg;
    internal Vector3 RightUpperLeg;
    internal bool HasRightUpperLeg;
    internal Vector3 Spine;
    internal bool HasSpine;
    internal Vector3 Hips;
    internal bool HasHips;

    // Midpoint when both joints resolved, the one that did otherwise.
    internal Vector3 WaistAnchor
    {
        get
        {
            if (HasSpine && HasHips)
            {
                return (Spine + Hips) * 0.5f;
            }

            // When neither joint resolved this still returns Hips, which is meaningless, so
            // callers check HasWaistAnchor first.
            return HasSpine ? Spine : Hips;
        }
    }

    internal bool HasWaistAnchor => HasSpine || HasHips;
}
