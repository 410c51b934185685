using System;
using HDProjector = UnityEngine.Rendering.HighDefinition.DecalProjector;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Projector lifecycle for decals riding a skinned rig. A decal is spawned as a child of a rig
    /// bone, so the animation carries it along.
    /// </summary>
    public static class BloodFXBodyDecals
    {
        /// <summary>
        /// One gib profile: projector radius, uniform w×h range (world units, perpendicular to the
        /// projection axis), and depth along it.
        /// </summary>
        public readonly struct Profile
        {
            /// <summary>
            /// How far the wound point is pushed out from the bone's centerline toward the hit
            /// source.
            /// </summary>
            public readonly float Radius;
            public readonly float MinWidth;
            public readonly float MaxWidth;
            public readonly float Depth;
            /// <summary>
            /// Passed through to the projector scaling together with size and depth.
            /// </summary>
            public readonly float FrontMargin;
            /// <summary>
            /// Multiplies the width for heavy and final wounds.
            /// </summary>
            public readonly float HeavyScale;

            public Profile(float radius, float minWidth, float maxWidth, float depth, float frontMargin, float heavyScale)
            {
                Radius = radius;
                MinWidth = minWidth;
                MaxWidth = maxWidth;
                Depth = depth;
                FrontMargin = frontMargin;
                HeavyScale = heavyScale;
            }
        }

        /// <summary>
        /// Places a heavy body decal under <paramref name="anchor"/> and registers it under the channel
        /// key with the given cap. A cap of zero or a missing anchor or prefab places nothing.
        /// </summary>
        public static UnityEngine.GameObject PlaceAt(
            long channelKey,
            UnityEngine.Transform anchor,
            UnityEngine.Vector3 surface,
            UnityEngine.Vector3 direction,
            in Profile profile,
            bool final,
            int cap,
            string label,
            UnityEngine.GameObject prefabOverride = null)
        {
            // A negative cap counts as zero, so it places nothing.
            cap = UnityEngine.Mathf.Max(0, cap);
            if (cap == 0 || anchor == null)
            {
                return null;
            }
            UnityEngine.GameObject prefab = prefabOverride != null ? prefabOverride : BloodFXAssets.BodyPrefab;
            if (prefab == null)
            {
                return null;
            }

            // Decals placed here are always sized as heavy.
            UnityEngine.GameObject decal = SpawnAt(anchor, surface, direction, in profile, final, heavy: true, prefab, out float size);
            BloodFXDecalRegistry.RegisterBodyDecal(channelKey, decal, cap);
            // The decal is square, so size is reported as both width and height.
            BloodFXBootstrap.Trace("body decal " + label
                + " bone='" + anchor.name + "' pos=" + BloodFXDirector.Format(surface)
                + " prefab='" + prefab.name + "' "
                + string.Format("size={0:0.###}x{1:0.###}x{2:0.###} frontMargin={3:0.###} ", size, size, profile.Depth, profile.FrontMargin)
                + "path=creature-contact "
                + string.Format("count={0}/{1} ", BloodFXDecalRegistry.BodyCount(channelKey), cap)
                + BloodFXDirector.DescribeProjector(decal) + ".");
            return decal;
        }

        /// <summary>
        /// Spawns one unregistered body decal under <paramref name="anchor"/> at the surface point,
        /// projecting along the hit direction with a random roll, and sizes it from the profile.
        /// </summary>
        internal static UnityEngine.GameObject SpawnAt(
            UnityEngine.Transform anchor,
            UnityEngine.Vector3 surface,
            UnityEngine.Vector3 direction,
            in Profile profile,
            bool final,
            bool heavy,
            UnityEngine.GameObject prefab,
            out float size)
        {
            // The projection axis points out of the surface, from the bone toward the viewer. It
            // comes from the reversed hit direction if there is one, otherwise from the anchor
            // toward the surface point, then from the anchor's forward, then from world forward,
            // so it is never zero. The 0.0001 limit on squared length is a length of 0.01.
            UnityEngine.Vector3 projectionAxis = direction.sqrMagnitude > 0.0001f
                ? -direction.normalized
                : surface - anchor.position;
            if (projectionAxis.sqrMagnitude <= 0.0001f)
            {
                projectionAxis = anchor.forward;
            }
            if (projectionAxis.sqrMagnitude <= 0.0001f)
            {
                projectionAxis = UnityEngine.Vector3.forward;
            }
            projectionAxis.Normalize();

            // The decal projects back along the negated axis, into the body. The random roll
            // around the projection axis keeps repeated wounds from looking the same.
            UnityEngine.Quaternion rotation = BloodFXDirector.ProjectAlong(-projectionAxis)
                * UnityEngine.Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), UnityEngine.Vector3.forward);
            // The world pose is passed with the parent, so the decal keeps this placement and then
            // follows the bone as it animates.
            UnityEngine.GameObject decal = UnityEngine.Object.Instantiate(prefab, surface, rotation, anchor);
            // A final wound is always the largest size. For the torso that is 0.42 × 1.15 = 0.483.
            // Other heavy wounds fall between 0.322 and 0.483, and light ones between 0.28 and
            // 0.42.
            size = final
                ? profile.MaxWidth * profile.HeavyScale
                : UnityEngine.Random.Range(profile.MinWidth, profile.MaxWidth) * (heavy ? profile.HeavyScale : 1f);
            // The same size is used for width and height.
            BloodFXDirector.ApplyProjectorScale(decal, size, profile.Depth, profile.FrontMargin);
            return decal;
        }

        // ---- wound placement ---------------------------------------------------------------------

        /// <summary>
        /// A surface point for a wound: a point on the bone's pivot→segment-end segment at
        /// <paramref name="along"/>, pushed out by <paramref name="radius"/> toward the hit source,
        /// perpendicular to the segment. <paramref name="inward"/> is the decal's projection axis.
        /// </summary>
        internal static UnityEngine.Vector3 SegmentSurface(
            UnityEngine.Transform bone,
            UnityEngine.Transform segmentEnd,
            float along,
            UnityEngine.Vector3 hitDirection,
            float radius,
            out UnityEngine.Vector3 inward)
        {
            // If the segment end is missing or its length is under 0.0001, the point stays on the
            // pivot and world up stands in as the segment axis.
            UnityEngine.Vector3 pivot = bone.position;
            UnityEngine.Vector3 segment = segmentEnd != null ? segmentEnd.position - pivot : UnityEngine.Vector3.zero;
            float length = segment.magnitude;
            UnityEngine.Vector3 centerlinePoint = pivot;
            if (length > 0.0001f)
            {
                segment /= length;
                // The along value is clamped to 0..1. For example, a 0.5 segment with along 0.4
                // puts the point 0.2 from the pivot.
                centerlinePoint = pivot + segment * (length * UnityEngine.Mathf.Clamp01(along));
            }
            else
            {
                segment = UnityEngine.Vector3.up;
            }

            UnityEngine.Vector3 shot = hitDirection.sqrMagnitude > 0.0001f ? -hitDirection : UnityEngine.Vector3.zero;
            // This removes the part of the hit direction that runs along the segment, so the push
            // out is perpendicular to the bone.
            shot -= segment * UnityEngine.Vector3.Dot(shot, segment);
            // A hit with no direction, or one that runs along the bone, leaves nothing after that
            // removal. A random perpendicular is used instead.
            if (shot.sqrMagnitude <= 0.0001f)
            {
                shot = RandomPerpendicular(segment);
            }
            shot.Normalize();
            // The decal projects against the push, back toward the centerline.
            inward = -shot;
            return centerlinePoint + shot * radius;
        }

        /// <summary>
        /// Re-parents a decal onto a rig bone, keeping its local placement.
        /// </summary>
        internal static void MoveToBone(UnityEngine.Transform decal, UnityEngine.Transform bone)
        {
            // The local position, rotation and scale carry over unchanged. This only lands on the
            // matching spot if the new bone is laid out like the old one.
            decal.SetParent(bone, worldPositionStays: false);
        }

        /// <summary>
        /// Copies a decal onto another bone, keeping its local placement; used to show an arm wound
        /// on the first-person arms model.
        /// </summary>
        internal static UnityEngine.GameObject MirrorOnto(UnityEngine.GameObject decal, UnityEngine.Transform bone)
        {
            // The whole decal, including its children, is copied under the new bone with the same
            // local placement.
            return UnityEngine.Object.Instantiate(decal, bone, worldPositionStays: false);
        }

        /// <summary>
        /// Turns the decal's projector on or off, looking on the decal first and then in its children.
        /// </summary>
        internal static void SetProjectorEnabled(UnityEngine.GameObject decal, bool enabled)
        {
            if (decal == null)
            {
                return;
            }
            HDProjector projector = decal.GetComponent<HDProjector>();
            if (projector == null)
            {
                projector = decal.GetComponentInChildren<HDProjector>(true);
            }
            // The enabled flag is only written when it actually changes.
            if (projector != null && projector.enabled != enabled)
            {
                projector.enabled = enabled;
            }
        }

        private static UnityEngine.Vector3 RandomPerpendicular(UnityEngine.Vector3 axis)
        {
            // Up to four random directions are tried, and a candidate that lies almost along the
            // axis is rejected. The result is not normalized, so callers must normalize it.
            for (int i = 0; i < 4; i++)
            {
                UnityEngine.Vector3 candidate = UnityEngine.Random.onUnitSphere;
                candidate -= axis * UnityEngine.Vector3.Dot(candidate, axis);
                if (candidate.sqrMagnitude > 0.0001f)
                {
                    return candidate;
                }
            }
            // Crossing with up fails when the axis is near vertical, so forward is used once |y|
            // reaches 0.9. This assumes a unit axis, which gives a length of at least about 0.43.
            return UnityEngine.Vector3.Cross(axis, UnityEngine.Mathf.Abs(axis.y) < 0.9f ? UnityEngine.Vector3.up : UnityEngine.Vector3.forward);
        }
    }
}
