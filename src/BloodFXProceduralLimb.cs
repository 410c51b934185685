/*
 * Small value types used for procedural limb cuts: a UV pair with clamped interpolation, a cut
 * edge between two points tagged with the categories on each side, and a joint cut given by an
 * optional anchor, a unit outward normal and two neighbor categories.
 */
namespace TelviVia.Experience.BloodFX;

internal readonly struct ProceduralUv2
{
    internal readonly float U;
    internal readonly float V;

    internal ProceduralUv2(float u, float v)
    {
        U = u;
        V = v;
    }

    internal static ProceduralUv2 Lerp(ProceduralUv2 a, ProceduralUv2 b, float t)
    {
        // t is clamped to 0..1, so Lerp never extrapolates; for example, t = 1.5 returns b and t =
        // −1 returns a.
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return new ProceduralUv2(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);
    }
}

internal readonly struct SeveranceEdge
{
    internal readonly UnityEngine.Vector3 A;
    internal readonly UnityEngine.Vector3 B;
    internal readonly BloodFXGibCategory TargetCategory;
    internal readonly BloodFXGibCategory NeighborCategory;

    internal SeveranceEdge(UnityEngine.Vector3 a, UnityEngine.Vector3 b, BloodFXGibCategory targetCategory, BloodFXGibCategory neighborCategory)
    {
        A = a;
        B = b;
        TargetCategory = targetCategory;
        NeighborCategory = neighborCategory;
    }
}

internal readonly struct JointCutSpec
{
    internal readonly UnityEngine.Vector3 AnchorPos;
    /// <summary>
    /// AnchorPos has no meaning when HasAnchor is false.
    /// </summary>
    internal readonly bool HasAnchor;
    internal readonly UnityEngine.Vector3 OutwardNormal;
    internal readonly BloodFXGibCategory PrimaryNeighbor;
    internal readonly BloodFXGibCategory SecondaryNeighbor;

    internal JointCutSpec(UnityEngine.Vector3 anchorPos, bool hasAnchor, UnityEngine.Vector3 outwardNormal,
        BloodFXGibCategory primaryNeighbor, BloodFXGibCategory secondaryNeighbor = BloodFXGibCategory.Chunk)
    {
        AnchorPos = anchorPos;
        HasAnchor = hasAnchor;
        // Normalized here so the stored normal has unit length; Unity returns a zero vector for a
        // near-zero input.
        OutwardNormal = outwardNormal.normalized;
        PrimaryNeighbor = primaryNeighbor;
        SecondaryNeighbor = secondaryNeighbor;
    }
}
