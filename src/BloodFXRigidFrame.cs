using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Converts body-owned effect coordinates into permanently parented world coordinates. A detached effect
    /// keeps its already converted world value because a null parent is the identity frame.
    /// </summary>
    internal static class BloodFXRigidFrame
    {
        /// <summary>
        /// Inverse of ToWorld. Only position and rotation are used, so parent scale is ignored.
        /// Example: a parent at (0,1,0) with no rotation maps world (2,1,0) to local (2,0,0).
        /// </summary>
        internal static Vector3 ToLocal(Transform parent, Vector3 world)
        {
            return parent == null ? world : Quaternion.Inverse(parent.rotation) * (world - parent.position);
        }

        internal static Vector3 ToWorld(Transform parent, Vector3 local)
        {
            return parent == null ? local : parent.position + parent.rotation * local;
        }

        internal static Quaternion ToLocal(Transform parent, Quaternion world)
        {
            return parent == null ? world : Quaternion.Inverse(parent.rotation) * world;
        }

        internal static Quaternion ToWorld(Transform parent, Quaternion local)
        {
            return parent == null ? local : parent.rotation * local;
        }
    }
}
