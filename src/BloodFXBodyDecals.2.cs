/*
 * Spawns blood decal projectors parented to a bone or other anchor transform, sized from a
 * per-region Profile. PlaceAt is the capped entry point for contact hits: it picks a prefab, calls
 * SpawnAt with every decal layer, registers the result under a channel key and traces it.
 * SegmentSurface turns a bone, a segment end and a hit direction into a surface point and an
 * inward vector, which callers hand to SpawnAt. MoveToBone and MirrorOnto carry an existing decal
 * over to another bone.
 */
using DecalLayerEnum = UnityEngine.Rendering.HighDefinition.DecalLayerEnum;

namespace TelviVia.Experience.BloodFX
{
    public static class BloodFXBodyDecals
    {
        /// <summary>
        /// Shape of one region's decals: Radius pushes the surface point off the bone axis,
        /// MinWidth to MaxWidth bounds the random width, Depth and FrontMargin go to the projector
        /// scale, and HeavyScale multiplies the width of heavy or final decals.
        /// </summary>
        public readonly struct Profile
        {
            public readonly float Radius;
            public readonly float MinWidth;
            public readonly float MaxWidth;
            public readonly float Depth;
            public readonly float FrontMargin;
            public readonly float HeavyScale;

            public Profile(float radius, float minWidth, float maxWidth, float depth, float frontMargin, float heavyScale)
            {
                Radius = radius; MinWidth = minWidth; MaxWidth = maxWidth;
                Depth = depth; FrontMargin = frontMargin; HeavyScale = heavyScale;
            }
        }

        public static UnityEngine.GameObject PlaceAt(
            long channelKey, UnityEngine.Transform anchor, UnityEngine.Vector3 surface,
            UnityEngine.Vector3 direction, in Profile profile, bool final, int cap, string label,
            UnityEngine.GameObject prefabOverride = null)
        {
            // A negative cap counts as zero, so it and a missing anchor both return null before
            // anything is spawned.
            cap = UnityEngine.Mathf.Max(0, cap);
            if (cap == 0 || anchor == null) return null;

            var prefab = prefabOverride != null ? prefabOverride : BloodFXAssets.BodyPrefab;
            if (prefab == null) return null;

            // Contact decals always use the heavy width range, and the cap is handed to the
            // registry along with the decal.
            var decal = SpawnAt(anchor, surface, direction, in profile, final, true, prefab, DecalLayerEnum.Everything, out var size);
            BloodFXDecalRegistry.RegisterBodyDecal(channelKey, decal, cap);
            BloodFXBootstrap.Trace("body decal " + label + " bone='" + anchor.name + "' pos=" + BloodFXDirector.Format(surface) +
                " prefab='" + prefab.name + "' " + $"size={size:0.###}x{size:0.###}x{profile.Depth:0.###} frontMargin={profile.FrontMargin:0.###} " + $"decalLayer={DecalLayerEnum.Everything} path=creature-contact " + $"count={BloodFXDecalRegistry.BodyCount(channelKey)}/{cap} " +
                BloodFXDirector.DescribeProjector(decal) + ".");
            return decal;
        }

        internal static UnityEngine.GameObject SpawnAt(
            UnityEngine.Transform anchor, UnityEngine.Vector3 surface, UnityEngine.Vector3 direction, in Profile profile,
            bool final, bool heavy, UnityEngine.GameObject prefab, DecalLayerEnum layer, out float size)
        {
            // The axis falls back from the reversed direction, to anchor-to-surface, to the
            // anchor's forward, to world forward, so a zero direction at a point on the bone still
            // yields a unit vector.
            UnityEngine.Vector3 along = direction.sqrMagnitude > 0.0001f ? -direction.normalized : surface - anchor.position;
            if (along.sqrMagnitude <= 0.0001f) along = anchor.forward;
            if (along.sqrMagnitude <= 0.0001f) along = UnityEngine.Vector3.forward;
            along.Normalize();

            UnityEngine.Quaternion rotation = BloodFXDirector.ProjectAlong(-along) * UnityEngine.Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), UnityEngine.Vector3.forward);
            // Placed at the world surface point but parented to the anchor, so the decal moves
            // with the bone.
            var decal = UnityEngine.Object.Instantiate(prefab, surface, rotation, anchor);

            // A final decal takes the largest size: for the torso profile 0.42 × 1.15 = 0.483,
            // while a non-final heavy one lies between 0.322 and 0.483.
            size = final ? profile.MaxWidth * profile.HeavyScale : UnityEngine.Random.Range(profile.MinWidth, profile.MaxWidth) * (heavy ? profile.HeavyScale : 1f);
            BloodFXDirector.ApplyProjectorScale(decal, size, profile.Depth, profile.FrontMargin, layer);
            return decal;
        }

        // A point at fraction `along` of bone→segmentEnd, offset by radius perpendicular to the segment toward the hit.
        // Without a segment end the point is the bone itself and the axis is world up.
        internal static UnityEngine.Vector3 SegmentSurface(
            UnityEngine.Transform bone, UnityEngine.Transform segmentEnd, float along, UnityEngine.Vector3 hitDirection, float radius, out UnityEngine.Vector3 inward)
        {
            UnityEngine.Vector3 start = bone.position;
            UnityEngine.Vector3 axis = segmentEnd != null ? segmentEnd.position - start : UnityEngine.Vector3.zero;
            float length = axis.magnitude;
            UnityEngine.Vector3 origin = start;
            if (length > 0.0001f)
            {
                axis /= length;
                origin = start + axis * (length * UnityEngine.Mathf.Clamp01(along));
            }
            else
            {
                axis = UnityEngine.Vector3.up;
            }

            UnityEngine.Vector3 toward = hitDirection.sqrMagnitude > 0.0001f ? -hitDirection : UnityEngine.Vector3.zero;
            // Removing the part along the axis keeps the offset perpendicular to the limb; a hit
            // parallel to the bone leaves nothing, so a random perpendicular is used.
            toward -= axis * UnityEngine.Vector3.Dot(toward, axis);
            if (toward.sqrMagnitude <= 0.0001f) toward = RandomPerpendicular(axis);
            toward.Normalize();

            inward = -toward;
            // With the bone at the origin, the end at (0,1,0), along 0.5, hit direction (1,0,0)
            // and radius 0.12, origin is (0,0.5,0), toward (-1,0,0), the result (-0.12,0.5,0) and
            // inward (1,0,0).
            return origin + toward * radius;
        }

        /// <summary>
        /// With worldPositionStays false the decal keeps its local position, rotation and scale, so
        /// it sits at the same offset on the new bone.
        /// </summary>
        internal static void MoveToBone(UnityEngine.Transform decal, UnityEngine.Transform bone) => decal.SetParent(bone, false);

        /// <summary>
        /// The copy keeps the source decal's local transform under the new parent.
        /// </summary>
        internal static UnityEngine.GameObject MirrorOnto(UnityEngine.GameObject decal, UnityEngine.Transform bone) =>
            UnityEngine.Object.Instantiate(decal, bone, false);

        /// <summary>
        /// Candidates are returned unnormalized, and callers normalize them. After four
        /// near-parallel draws it crosses the axis with world up, or with world forward when the
        /// axis is nearly vertical.
        /// </summary>
        private static UnityEngine.Vector3 RandomPerpendicular(UnityEngine.Vector3 axis)
        {
            for (int i = 0; i < 4; i++)
            {
                UnityEngine.Vector3 candidate = UnityEngine.Random.onUnitSphere;
                candidate -= axis * UnityEngine.Vector3.Dot(candidate, axis);
                if (candidate.sqrMagnitude > 0.0001f) return candidate;
            }

            return UnityEngine.Vector3.Cross(axis, UnityEngine.Mathf.Abs(axis.y) < 0.9f ? UnityEngine.Vector3.up : UnityEngine.Vector3.forward);
        }
    }
}
