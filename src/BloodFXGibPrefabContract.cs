namespace TelviVia.Experience.BloodFX
{
    // What a runtime body's prefab actually carries, gathered Unity-side only to be judged
    // here - the contract stays pure and testable.
    internal readonly struct BloodFXGibPrefabShape
    {
        internal readonly int MeshFilterCount;
        internal readonly bool MeshAssigned;
        internal readonly bool RendererBesideFilter;
        internal readonly int SkinnedRendererCount;
        internal readonly int ColliderCount;
        internal readonly int RootColliderCount;
        internal readonly bool RootColliderIsPrimitive;
        internal readonly int RigidbodyCount;

        internal BloodFXGibPrefabShape(int meshFilterCount, bool meshAssigned, bool rendererBesideFilter,
            int skinnedRendererCount, int colliderCount, int rootColliderCount, bool rootColliderIsPrimitive,
            int rigidbodyCount)
        {
            MeshFilterCount = meshFilterCount;
            MeshAssigned = meshAssigned;
            RendererBesideFilter = rendererBesideFilter;
            SkinnedRendererCount = skinnedRendererCount;
            ColliderCount = colliderCount;
            RootColliderCount = rootColliderCount;
            RootColliderIsPrimitive = rootColliderIsPrimitive;
            RigidbodyCount = rigidbodyCount;
        }
    }

    // The structure a gib piece prefab must have: one MeshFilter with a mesh and a
    // MeshRenderer beside it, no skinned renderer, exactly one primitive collider on the root
    // and no Rigidbody of its own.
    internal static class BloodFXGibPrefabContract
    {
        // null when the shape is accepted - otherwise the violated rule, worded for a log line.
        internal static string FindViolation(in BloodFXGibPrefabShape shape)
        {
            // The checks run in a fixed order and return only the first violation, so a prefab
            // with several faults reports only the first one found.
            if (shape.MeshFilterCount != 1)
            {
                return "needs exactly one MeshFilter, has " + shape.MeshFilterCount;
            }

            if (!shape.MeshAssigned)
            {
                return "its MeshFilter has no mesh";
            }

            if (!shape.RendererBesideFilter)
            {
                return "has no MeshRenderer beside its MeshFilter";
            }

            if (shape.SkinnedRendererCount > 0)
            {
                return "has a SkinnedMeshRenderer; gib pieces are static meshes";
            }

            // Both counts must be 1: a single collider on a child, or extra colliders under the
            // root, is rejected.
            if (shape.ColliderCount != 1 || shape.RootColliderCount != 1)
            {
                return "needs exactly one collider, on the root (has " + shape.ColliderCount +
                    ", " + shape.RootColliderCount + " on the root)";
            }

            if (!shape.RootColliderIsPrimitive)
            {
                return "its root collider is not a Box, Sphere or Capsule collider";
            }

            // The runtime adds its own Rigidbody to each piece, so a prefab that brings one is
            // rejected.
            if (shape.RigidbodyCount > 0)
            {
                return "has a Rigidbody; the runtime adds physics itself";
            }

            return null;
        }

        // A complete kit has at least one piece in every category.
        internal static bool IsCompleteKit(int head, int armLeft, int armRight, int legLeft, int legRight, int chunks)
        {
            // One empty category makes the whole kit incomplete, however full the others are.
            return head > 0 && armLeft > 0 && armRight > 0 && legLeft > 0 && legRight > 0 && chunks > 0;
        }
    }
}
