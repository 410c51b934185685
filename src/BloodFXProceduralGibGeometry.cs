/*
 * Splits a body mesh into per-region gib pieces and closes each cut opening with a procedural
 * wound cap and a bone stub. Vertices are first assigned to body regions by bone id, bone name or
 * position in the bounds, stored as per-vertex rows of CategoryStride weights, which
 * NormalizeCategoryWeights forces into a valid distribution. SliceRegionSubmesh then keeps the
 * triangles a region dominates, clips the mixed ones along weight boundaries into caller-owned
 * lists, and records the cut edges as SeveranceEdge values. Those edges, rotated with the geometry
 * by RotateArmToVerticalHang if needed, feed BuildCategoryGoreCaps, which builds one cap per
 * expected joint either around the recorded seam or from a slab of the region's own vertices.
 * Every vertex is added through AppendVertex, which keeps positions, normals and UVs
 * index-aligned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    internal static class BloodFXProceduralGibGeometry
    {
        /// <summary>
        /// Weight slots reserved per vertex in a category weight buffer; vertex v's weight for
        /// category c sits at v * CategoryStride + (int)c, so category values must stay below 8.
        /// </summary>
        internal const int CategoryStride = 8;
        /// <summary>
        /// Angular sectors used by the cap rings and polar histograms; 12 bins make each sector 30
        /// degrees wide.
        /// </summary>
        internal const int PolarBinCount = 12;
        internal const int BonePrismSides = 6;
        /// <summary>
        /// Six side quads of two triangles plus two fan caps of BonePrismSides - 2 triangles each:
        /// 12 + 8 = 20 triangles per bone stub.
        /// </summary>
        internal const int BonePrismTriangles = BonePrismSides * 2 + (BonePrismSides - 2) * 2;
        /// <summary>
        /// Default total-triangle budget used by EnforceTriangleCap.
        /// </summary>
        internal const int MaxPieceTriangles = 45000;

        private const float TwoPi = 6.28318548f;
        /// <summary>
        /// Squared minimum shoulder-to-hand distance; arms shorter than 0.02 units are not rotated.
        /// </summary>
        private const float MinArmSpanSqr = 0.0004f;
        /// <summary>
        /// A squared length of 1e-10 is 1e-5 units; shorter severance edges and smaller normals are
        /// treated as degenerate.
        /// </summary>
        private const float MinEdgeLengthSqr = 1e-10f;
        /// <summary>
        /// Per-index step added by BiasedWeight so that equal raw weights resolve the same way
        /// every time.
        /// </summary>
        private const float CategoryTieBiasStep = 1e-05f;

        /// <summary>
        /// The seven categories that carry vertex weight. Chunk is absent, so its slot is never
        /// summed, clipped against or counted as a competing region. SliceRegionSubmesh clips
        /// against them in this order.
        /// </summary>
        internal static readonly BloodFXGibCategory[] BodyRegions =
        {
            BloodFXGibCategory.Head,
            BloodFXGibCategory.ArmLeft,
            BloodFXGibCategory.ArmRight,
            BloodFXGibCategory.LegLeft,
            BloodFXGibCategory.LegRight,
            BloodFXGibCategory.Torso,
            BloodFXGibCategory.Pelvis,
        };

        /// <summary>
        /// Relative heights of the stub's six top corners, one per prism side, scaled by the stub
        /// height to make a ragged top; the length must equal BonePrismSides because
        /// EmitSplinteredBoneNub indexes it by side.
        /// </summary>
        private static readonly float[] JaggedTopHeights =
        {
            1.02f,
            0.72f,
            1.12f,
            0.68f,
            0.96f,
            0.78f,
        };

        /// <summary>
        /// Relative radii of the six top corners, all below 1, so the stub narrows toward its top;
        /// indexed per side like JaggedTopHeights.
        /// </summary>
        private static readonly float[] JaggedTopRadii =
        {
            0.74f,
            0.66f,
            0.78f,
            0.62f,
            0.72f,
            0.68f,
        };

        /// <summary>
        /// Maps a bone id onto a region through a fixed table plus two ranges, 24–38 to the left
        /// arm and 39–53 to the right arm. Unmapped ids set Torso and return false, so callers can
        /// tell a real Torso match from a miss.
        /// </summary>
        internal static bool TryClassifyHumanBoneId(int humanBodyBoneInt, out BloodFXGibCategory category)
        {
            switch (humanBodyBoneInt)
            {
                case 0:
                    category = BloodFXGibCategory.Pelvis;
                    return true;
                case 1:
                case 3:
                case 5:
                case 19:
                    category = BloodFXGibCategory.LegLeft;
                    return true;
                case 2:
                case 4:
                case 6:
                case 20:
                    category = BloodFXGibCategory.LegRight;
                    return true;
                case 7:
                case 8:
                case 54:
                    category = BloodFXGibCategory.Torso;
                    return true;
                case 9:
                case 10:
                case 21:
                case 22:
                case 23:
                    category = BloodFXGibCategory.Head;
                    return true;
                case 11:
                case 13:
                case 15:
                case 17:
                    category = BloodFXGibCategory.ArmLeft;
                    return true;
                case 12:
                case 14:
                case 16:
                case 18:
                    category = BloodFXGibCategory.ArmRight;
                    return true;
                default:
                    // Ids not listed in the explicit cases are tested against the two contiguous
                    // arm ranges.
                    if (humanBodyBoneInt >= 24 && humanBodyBoneInt <= 38)
                    {
                        category = BloodFXGibCategory.ArmLeft;
                        return true;
                    }

                    if (humanBodyBoneInt >= 39 && humanBodyBoneInt <= 53)
                    {
                        category = BloodFXGibCategory.ArmRight;
                        return true;
                    }

                    // Torso is the out value only so that it is defined; the false result marks
                    // the miss.
                    category = BloodFXGibCategory.Torso;
                    return false;
            }
        }

        /// <summary>
        /// Same lookup, but a miss becomes Torso with no way to tell it apart.
        /// </summary>
        internal static BloodFXGibCategory ClassifyHumanBoneId(int humanBodyBoneInt)
        {
            return TryClassifyHumanBoneId(humanBodyBoneInt, out BloodFXGibCategory category)
                ? category
                : BloodFXGibCategory.Torso;
        }

        /// <summary>
        /// Classifies a bone by keyword substrings of its trimmed lower-case name, tested in a
        /// fixed order: head, then sided legs, then sided arms, then pelvis, then torso. Because
        /// keywords overlap, order decides the result; for example "LeftForeArm" passes the head
        /// test only after "forearm" is stripped, contains no leg word, contains "arm" with side
        /// -1, and becomes ArmLeft.
        /// </summary>
        internal static bool TryClassifyBoneName(string boneName, out BloodFXGibCategory category)
        {
            // Default out value for every false return.
            category = BloodFXGibCategory.Torso;
            if (string.IsNullOrWhiteSpace(boneName))
            {
                return false;
            }

            // Trimmed before side detection, so the prefix and suffix tests see the real ends of
            // the name.
            string lower = boneName.Trim().ToLowerInvariant();
            int side = DetectBoneSide(lower);
            // "forearm" contains "ear", so it is stripped before the head keywords are tested;
            // without this every forearm bone would be classified as Head.
            if (ContainsAny(lower.Replace("forearm", string.Empty),
                    "head", "neck", "jaw", "snout", "muzzle", "ear", "eye", "brow",
                    "skull", "helmet", "hat", "mask", "hair"))
            {
                category = BloodFXGibCategory.Head;
                return true;
            }

            // Leg keywords only count when a side is detected; an unsided leg name falls through
            // to the arm, pelvis and torso tests.
            if (ContainsAny(lower,
                    "thigh", "upleg", "upperleg", "lowleg", "lowerleg", "calf", "shin",
                    "knee", "ankle", "foot", "toe", "leg"))
            {
                if (side < 0)
                {
                    category = BloodFXGibCategory.LegLeft;
                    return true;
                }

                if (side > 0)
                {
                    category = BloodFXGibCategory.LegRight;
                    return true;
                }
            }

            // Arms also need a side; unsided shoulder or finger names continue to the later tests.
            // "index", "middle", "ring" and "little" are here as finger words.
            if (ContainsAny(lower,
                    "shoulder", "clavicle", "collar", "arm", "forearm", "elbow",
                    "wrist", "hand", "palm", "thumb", "index", "middle", "ring",
                    "pinky", "little", "finger"))
            {
                if (side < 0)
                {
                    category = BloodFXGibCategory.ArmLeft;
                    return true;
                }

                if (side > 0)
                {
                    category = BloodFXGibCategory.ArmRight;
                    return true;
                }
            }

            // Pelvis is tested before torso, so a name such as "spine_hips" holding words of both
            // resolves to Pelvis.
            if (ContainsAny(lower, "pelvis", "hips", "hip", "groin", "butt", "waist"))
            {
                category = BloodFXGibCategory.Pelvis;
                return true;
            }

            if (ContainsAny(lower, "spine", "chest", "torso", "rib", "bust", "belly", "stomach", "abdomen", "back"))
            {
                category = BloodFXGibCategory.Torso;
                return true;
            }

            // Unmatched names, including unsided limb names without pelvis or torso words, end
            // here with Torso and false.
            return false;
        }

        /// <summary>
        /// Splits an upright figure by position inside axis-aligned bounds: the top 22 percent of
        /// the height is Head, the bottom 45 percent is split left/right into legs, points more
        /// than 22 percent of the width from the centre line are arms, and the remaining middle
        /// column is Pelvis below 54 percent and Torso above. Example: y bounds 0..2, x bounds
        /// -0.5..0.5, point (0.05, 1.0) gives normalizedY 0.5 and offset 0.05 under 0.22, so
        /// Pelvis.
        /// </summary>
        internal static BloodFXGibCategory ClassifyPositionInBounds(
            Vector3 pos,
            Vector3 boundsMin,
            Vector3 boundsMax)
        {
            // Height and width are floored at 0.0001 so flat bounds cannot divide by zero.
            float height = Math.Max(boundsMax.y - boundsMin.y, 0.0001f);
            float width = Math.Max(boundsMax.x - boundsMin.x, 0.0001f);
            float centerX = 0.5f * (boundsMin.x + boundsMax.x);
            float normalizedY = (pos.y - boundsMin.y) / height;

            if (normalizedY >= 0.78f)
            {
                return BloodFXGibCategory.Head;
            }

            if (normalizedY < 0.45f)
            {
                // Left means smaller x than the centre; a point exactly on the centre counts as
                // right.
                return pos.x < centerX ? BloodFXGibCategory.LegLeft : BloodFXGibCategory.LegRight;
            }

            float offsetFromAxis = Math.Abs(pos.x - centerX);
            // Tested before the pelvis/torso split, so anywhere in the 0.45–0.78 band a wide point
            // is an arm.
            if (offsetFromAxis > 0.22f * width)
            {
                return pos.x < centerX ? BloodFXGibCategory.ArmLeft : BloodFXGibCategory.ArmRight;
            }

            if (normalizedY < 0.54f)
            {
                return BloodFXGibCategory.Pelvis;
            }

            return BloodFXGibCategory.Torso;
        }

        /// <summary>
        /// Rewrites each vertex row in place so the seven region weights are non-negative, finite
        /// and sum to 1, with the Chunk slot zeroed. Rows with no usable weight get a one-hot vote
        /// from ClassifyPositionInBounds, or Torso when positions is null or too short for that
        /// vertex. Throws when the buffer holds fewer than vertexCount rows.
        /// </summary>
        internal static void NormalizeCategoryWeights(
            float[] categoryWeights,
            int vertexCount,
            Vector3[] positions,
            Vector3 boundsMin,
            Vector3 boundsMax)
        {
            if (categoryWeights == null || categoryWeights.Length < vertexCount * CategoryStride)
            {
                throw new ArgumentException("Category weight buffer is too small.", nameof(categoryWeights));
            }

            for (int v = 0; v < vertexCount; v++)
            {
                // Rows are consecutive blocks of CategoryStride floats.
                int o = v * CategoryStride;
                // Slot 5 is cleared; it is also the slot ClipVertex leaves out.
                categoryWeights[o + 5] = 0f;

                float sum = 0f;
                for (int i = 0; i < BodyRegions.Length; i++)
                {
                    int idx = o + (int)BodyRegions[i];
                    float w = categoryWeights[idx];
                    // Negative, NaN and infinite weights are zeroed in the buffer as well as left
                    // out of the sum, so later passes never read them.
                    if (w < 0f || float.IsNaN(w) || float.IsInfinity(w))
                    {
                        w = 0f;
                        categoryWeights[idx] = 0f;
                    }

                    sum += w;
                }

                // A near-zero total would blow up when inverted, so such rows take the position
                // fallback instead of being scaled.
                if (sum <= 1e-6f)
                {
                    BloodFXGibCategory fallback = positions != null && v < positions.Length
                        ? ClassifyPositionInBounds(positions[v], boundsMin, boundsMax)
                        : BloodFXGibCategory.Torso;
                    // Only the fallback slot is written; the other slots keep whatever values
                    // under the threshold they held.
                    categoryWeights[o + (int)fallback] = 1f;
                    continue;
                }

                // Scales by the inverse sum; weights 0.2 and 0.6 become 0.25 and 0.75.
                float inv = 1f / sum;
                for (int i = 0; i < BodyRegions.Length; i++)
                {
                    categoryWeights[o + (int)BodyRegions[i]] *= inv;
                }
            }
        }

        /// <summary>
        /// Two-region form: builds a full weight buffer from one per-vertex weight for
        /// targetCategory, gives the remainder to the neighbour, then runs the general slicer. A
        /// vertex with target weight 0.7 gets 0.7 target and 0.3 neighbour and is kept; one at 0.4
        /// is cut away, and the cut falls near where the two weights are equal.
        /// </summary>
        internal static void SliceRegionSubmesh(
            Vector3[] srcPositions,
            Vector3[] srcNormals,
            ProceduralUv2[] srcUvs,
            float[] targetRegionWeights,
            int[] submeshTriangles,
            BloodFXGibCategory targetCategory,
            BloodFXGibCategory neighborCategory,
            List<Vector3> dstPositions,
            List<Vector3> dstNormals,
            List<ProceduralUv2> dstUvs,
            List<int> dstTriangles,
            List<SeveranceEdge> outSeveranceEdges,
            int[] vertexRemap = null)
        {
            if (srcPositions == null || targetRegionWeights == null || submeshTriangles == null)
            {
                return;
            }

            // The expanded buffer is zero except in the target and neighbour slots, so only those
            // two regions compete in the clip.
            int sourceVertexCount = srcPositions.Length;
            float[] expanded = new float[sourceVertexCount * CategoryStride];
            int targetIdx = (int)targetCategory;
            // The neighbour must be a different weighted region or the target would compete with
            // itself; when it equals the target or is Chunk, Torso is used, or Pelvis when the
            // target is Torso.
            int neighborIdx = neighborCategory == targetCategory || neighborCategory == BloodFXGibCategory.Chunk
                ? (targetCategory == BloodFXGibCategory.Torso ? (int)BloodFXGibCategory.Pelvis : (int)BloodFXGibCategory.Torso)
                : (int)neighborCategory;

            for (int v = 0; v < sourceVertexCount; v++)
            {
                // Weights past the end of targetRegionWeights count as 0, and values are clamped
                // to 0..1 so each pair sums to 1.
                float targetWeight = v < targetRegionWeights.Length ? Clamp(targetRegionWeights[v], 0f, 1f) : 0f;
                expanded[v * CategoryStride + targetIdx] = targetWeight;
                expanded[v * CategoryStride + neighborIdx] = 1f - targetWeight;
            }

            SliceRegionSubmesh(
                srcPositions,
                srcNormals,
                srcUvs,
                expanded,
                submeshTriangles,
                targetCategory,
                dstPositions,
                dstNormals,
                dstUvs,
                dstTriangles,
                outSeveranceEdges,
                vertexRemap);
        }

        /// <summary>
        /// Appends to the destination lists the part of a submesh that belongs to targetCategory.
        /// Triangles the target dominates at all three corners are copied with shared vertices
        /// through vertexRemap. Other triangles are clipped against each other region in turn,
        /// cutting where the two biased weights are equal, and the surviving polygon is
        /// fan-triangulated with fresh vertices. Cut edges go to outSeveranceEdges tagged with the
        /// region on the far side. dstNormals, dstUvs and dstTriangles must be non-null once any
        /// triangle survives.
        /// </summary>
        internal static void SliceRegionSubmesh(
            Vector3[] srcPositions,
            Vector3[] srcNormals,
            ProceduralUv2[] srcUvs,
            float[] vertexCategoryWeights,
            int[] submeshTriangles,
            BloodFXGibCategory targetCategory,
            List<Vector3> dstPositions,
            List<Vector3> dstNormals,
            List<ProceduralUv2> dstUvs,
            List<int> dstTriangles,
            List<SeveranceEdge> outSeveranceEdges,
            int[] vertexRemap = null)
        {
            if (srcPositions == null || vertexCategoryWeights == null || submeshTriangles == null)
            {
                return;
            }

            // Chunk has no weight slot, so it can never be a target.
            if (targetCategory == BloodFXGibCategory.Chunk)
            {
                return;
            }

            int sourceVertexCount = srcPositions.Length;
            if (sourceVertexCount == 0 || submeshTriangles.Length < 3)
            {
                return;
            }

            int targetIdx = (int)targetCategory;
            bool allocatedRemap = false;
            // A supplied remap is used as is and never cleared: its entries must be -1 or indices
            // already valid in the destination lists, which lets several submeshes sliced into the
            // same lists share vertices. A missing or too-short one is replaced by a fresh table
            // of -1.
            if (vertexRemap == null || vertexRemap.Length < sourceVertexCount)
            {
                vertexRemap = new int[sourceVertexCount];
                allocatedRemap = true;
            }

            if (allocatedRemap)
            {
                for (int i = 0; i < sourceVertexCount; i++)
                {
                    vertexRemap[i] = -1;
                }
            }

            // One clip pass adds at most one corner to a convex polygon, so a triangle clipped
            // against the six other regions has at most nine corners and 16 slots suffice.
            // distList holds each corner's signed distance for the current pass.
            var clipA = new ClipVertex[16];
            var clipB = new ClipVertex[16];
            var distList = new float[16];
            int triangleLength = submeshTriangles.Length;
            // Trailing indices that do not make a whole triangle are ignored.
            int completeTriangles = triangleLength - (triangleLength % 3);
            for (int t = 0; t < completeTriangles; t += 3)
            {
                int ai = submeshTriangles[t];
                int bi = submeshTriangles[t + 1];
                int ci = submeshTriangles[t + 2];

                // The unsigned cast rejects negative and too-large indices with one comparison
                // each; such triangles are skipped.
                if ((uint)ai >= (uint)sourceVertexCount
                    || (uint)bi >= (uint)sourceVertexCount
                    || (uint)ci >= (uint)sourceVertexCount)
                {
                    continue;
                }

                float wA = vertexCategoryWeights[ai * CategoryStride + targetIdx];
                float wB = vertexCategoryWeights[bi * CategoryStride + targetIdx];
                float wC = vertexCategoryWeights[ci * CategoryStride + targetIdx];
                // With no target weight at any corner, the interpolated target weight is zero
                // across the triangle, so nothing of it can belong to the target.
                if (wA <= 0f && wB <= 0f && wC <= 0f)
                {
                    continue;
                }

                // Dominance uses biased weights, so on an exact raw tie only the region with the
                // lower index keeps the vertex, and two neighbouring pieces do not both claim it.
                bool keepA = IsTargetStrictlyDominant(vertexCategoryWeights, ai, targetIdx);
                bool keepB = IsTargetStrictlyDominant(vertexCategoryWeights, bi, targetIdx);
                bool keepC = IsTargetStrictlyDominant(vertexCategoryWeights, ci, targetIdx);

                if (keepA && keepB && keepC)
                {
                    // Whole triangles go through the shared remap, so a vertex used by many kept
                    // triangles is appended only once.
                    int remappedA = MapOriginalVertex(
                        ai,
                        srcPositions,
                        srcNormals,
                        srcUvs,
                        dstPositions,
                        dstNormals,
                        dstUvs,
                        vertexRemap);
                    int remappedB = MapOriginalVertex(
                        bi,
                        srcPositions,
                        srcNormals,
                        srcUvs,
                        dstPositions,
                        dstNormals,
                        dstUvs,
                        vertexRemap);
                    int remappedC = MapOriginalVertex(
                        ci,
                        srcPositions,
                        srcNormals,
                        srcUvs,
                        dstPositions,
                        dstNormals,
                        dstUvs,
                        vertexRemap);

                    dstTriangles.Add(remappedA);
                    dstTriangles.Add(remappedB);
                    dstTriangles.Add(remappedC);
                    continue;
                }

                // Corners start tagged Chunk, marking the triangle's own edges as uncut.
                clipA[0] = CreateClipVertex(ai, srcPositions, srcNormals, srcUvs, vertexCategoryWeights);
                clipA[1] = CreateClipVertex(bi, srcPositions, srcNormals, srcUvs, vertexCategoryWeights);
                clipA[2] = CreateClipVertex(ci, srcPositions, srcNormals, srcUvs, vertexCategoryWeights);

                int polyLength = 3;
                ClipVertex[] bufferA = clipA;
                ClipVertex[] bufferB = clipB;

                // Each pass is a Sutherland–Hodgman clip in weight space, keeping the side where
                // the target outweighs the current region; the loop stops once fewer than three
                // corners remain.
                for (int region = 0; region < BodyRegions.Length && polyLength >= 3; region++)
                {
                    BloodFXGibCategory category = BodyRegions[region];
                    if ((int)category == targetIdx)
                    {
                        continue;
                    }

                    int otherIdx = (int)category;
                    float wa = vertexCategoryWeights[ai * CategoryStride + otherIdx];
                    float wb = vertexCategoryWeights[bi * CategoryStride + otherIdx];
                    float wc = vertexCategoryWeights[ci * CategoryStride + otherIdx];
                    // A region with no weight at the three original corners has none anywhere
                    // inside, since clipped weights interpolate linearly, so it cannot cut the
                    // polygon.
                    if (wa <= 0f && wb <= 0f && wc <= 0f)
                    {
                        continue;
                    }

                    bool hasTarget = false;
                    bool hasOther = false;
                    for (int i = 0; i < polyLength; i++)
                    {
                        // Signed distance is the biased target weight minus the biased other
                        // weight; zero lies on the boundary and dist >= 0 keeps the corner. Target
                        // 0.6 against other 0.4 gives about 0.2.
                        float dist = BiasedWeight(bufferA[i].GetWeight(targetIdx), targetIdx)
                            - BiasedWeight(bufferA[i].GetWeight(otherIdx), otherIdx);
                        distList[i] = dist;
                        if (dist >= 0f)
                        {
                            hasTarget = true;
                        }
                        else
                        {
                            hasOther = true;
                        }
                    }

                    // No corner on the target side means the polygon belongs wholly to the other
                    // region, so it is dropped.
                    if (!hasTarget)
                    {
                        polyLength = 0;
                        break;
                    }

                    // Every corner on the target side: nothing to clip, and the buffers are not
                    // swapped.
                    if (!hasOther)
                    {
                        continue;
                    }

                    int outLength = 0;
                    int prevIndex = polyLength - 1;
                    float prevDist = distList[prevIndex];
                    for (int currentIndex = 0; currentIndex < polyLength; currentIndex++)
                    {
                        float dist = distList[currentIndex];
                        ClipVertex prev = bufferA[prevIndex];
                        ClipVertex current = bufferA[currentIndex];

                        // Both ends on the kept side: the current corner is kept unchanged.
                        if (prevDist >= 0f && dist >= 0f)
                        {
                            bufferB[outLength++] = current;
                        }
                        else if (prevDist >= 0f && dist < 0f)
                        {
                            // Leaving the kept side: the crossing lies on the edge from prev to
                            // current, so it inherits current's incoming-edge tag.
                            float fraction = SafeClipFraction(prevDist, dist);
                            bufferB[outLength++] = ClipVertex.Interpolate(
                                prev,
                                current,
                                fraction,
                                current.IncomingEdgeNeighbor);
                        }
                        else if (prevDist < 0f && dist >= 0f)
                        {
                            // Entering the kept side: the edge arriving at this crossing runs
                            // along the cut against category, so the crossing is tagged with it;
                            // the current corner follows with its own tag.
                            float fraction = SafeClipFraction(prevDist, dist);
                            bufferB[outLength++] = ClipVertex.Interpolate(
                                prev,
                                current,
                                fraction,
                                category);
                            bufferB[outLength++] = current;
                        }

                        prevIndex = currentIndex;
                        prevDist = dist;
                    }

                    // Ping-pong buffers; after the swap bufferA holds this pass's output.
                    ClipVertex[] swap = bufferA;
                    bufferA = bufferB;
                    bufferB = swap;
                    polyLength = outLength;
                }

                if (polyLength < 3)
                {
                    continue;
                }

                // The polygon stays convex through every pass, so a fan from corner 0 triangulates
                // it. These vertices are not shared, so cut polygons always get their own copies
                // even of original corners.
                int anchorRemapped = AppendClipVertex(
                    bufferA[0],
                    dstPositions,
                    dstNormals,
                    dstUvs);
                int previousRemapped = AppendClipVertex(
                    bufferA[1],
                    dstPositions,
                    dstNormals,
                    dstUvs);
                for (int i = 2; i < polyLength; i++)
                {
                    int nextRemapped = AppendClipVertex(
                        bufferA[i],
                        dstPositions,
                        dstNormals,
                        dstUvs);
                    dstTriangles.Add(anchorRemapped);
                    dstTriangles.Add(previousRemapped);
                    dstTriangles.Add(nextRemapped);
                    previousRemapped = nextRemapped;
                }

                // Each corner's tag describes the edge from the previous corner to it, so an edge
                // is a cut exactly when its end corner is tagged with something other than Chunk.
                // In a polygon P, X, Y where X exits against an arm and Y re-enters, Y carries the
                // arm tag and edge X→Y is reported.
                if (outSeveranceEdges != null)
                {
                    int priorIndex = polyLength - 1;
                    for (int currentIndex = 0; currentIndex < polyLength; currentIndex++)
                    {
                        BloodFXGibCategory neighbor = bufferA[currentIndex].IncomingEdgeNeighbor;
                        if (neighbor != BloodFXGibCategory.Chunk)
                        {
                            Vector3 edgeA = bufferA[priorIndex].Pos;
                            Vector3 edgeB = bufferA[currentIndex].Pos;
                            // Edges shorter than 1e-5 units are dropped as degenerate.
                            if ((edgeB - edgeA).sqrMagnitude > MinEdgeLengthSqr)
                            {
                                outSeveranceEdges.Add(new SeveranceEdge(edgeA, edgeB, targetCategory, neighbor));
                            }
                        }

                        priorIndex = currentIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Turns an arm piece about upperArmPos so the shoulder-to-hand direction points straight
        /// down, applying the same rotation to positions, normals and any severance edges so caps
        /// built afterwards still fit the mesh. Returns false with nothing changed when the arm is
        /// shorter than 0.02 units or already points down.
        /// </summary>
        internal static bool RotateArmToVerticalHang(
            Vector3 upperArmPos,
            Vector3 handPos,
            List<Vector3> positions,
            List<Vector3> normals,
            List<SeveranceEdge> severanceEdges = null)
        {
            Vector3 arm = handPos - upperArmPos;
            if (arm.sqrMagnitude <= MinArmSpanSqr)
            {
                return false;
            }

            Vector3 fromDir = arm.normalized;
            Vector3 toDir = Vector3.down;
            // Already hanging down within about 1e-4 in direction, so no rotation is needed.
            if ((fromDir - toDir).sqrMagnitude < 1e-8f)
            {
                return false;
            }

            if (positions != null)
            {
                for (int i = 0; i < positions.Count; i++)
                {
                    positions[i] = upperArmPos + RotateShortestArc(positions[i] - upperArmPos, fromDir, toDir);
                }
            }

            if (normals != null)
            {
                for (int i = 0; i < normals.Count; i++)
                {
                    Vector3 rotated = RotateShortestArc(normals[i], fromDir, toDir);
                    // Renormalizing removes float drift from the rotation; a collapsed normal
                    // becomes up.
                    normals[i] = rotated.sqrMagnitude > MinEdgeLengthSqr ? rotated.normalized : Vector3.up;
                }
            }

            if (severanceEdges != null)
            {
                for (int i = 0; i < severanceEdges.Count; i++)
                {
                    SeveranceEdge edge = severanceEdges[i];
                    Vector3 a = upperArmPos + RotateShortestArc(edge.A - upperArmPos, fromDir, toDir);
                    Vector3 b = upperArmPos + RotateShortestArc(edge.B - upperArmPos, fromDir, toDir);
                    // Each SeveranceEdge is rebuilt with both category tags kept, since the list
                    // holds copies.
                    severanceEdges[i] = new SeveranceEdge(a, b, edge.TargetCategory, edge.NeighborCategory);
                }
            }

            return true;
        }

        /// <summary>
        /// Rotates vector by the turn that carries fromUnit onto toUnit about their common
        /// perpendicular. With axis = from × to, whose length is sin θ, the sum v cos θ + axis × v
        /// + axis (axis·v)/(1 + cos θ) is Rodrigues' formula without trigonometric calls. Both
        /// directions must be unit length.
        /// </summary>
        internal static Vector3 RotateShortestArc(Vector3 vector, Vector3 fromUnit, Vector3 toUnit)
        {
            float cosTheta = Vector3.Dot(fromUnit, toUnit);
            // Nearly parallel directions: the identity.
            if (cosTheta > 0.99999f)
            {
                return vector;
            }

            // Nearly opposite directions: the cross product vanishes, so the result is a half turn
            // about a fixed axis a perpendicular to fromUnit, computed as 2a(a·v) - v. From up to
            // down, a = up × forward = right, and up maps to down.
            if (cosTheta < -0.99999f)
            {
                // Forward is crossed unless fromUnit lies nearly along z, where right is used so
                // the cross product does not vanish.
                Vector3 fallbackAxis = Math.Abs(fromUnit.z) < 0.9f
                    ? Vector3.Cross(fromUnit, Vector3.forward).normalized
                    : Vector3.Cross(fromUnit, Vector3.right).normalized;
                return fallbackAxis * (2f * Vector3.Dot(fallbackAxis, vector)) - vector;
            }

            Vector3 axis = Vector3.Cross(fromUnit, toUnit);
            // 1 + cos θ is at least 1e-5 here, because the opposite case returned above.
            float invOnePlusCos = 1f / (1f + cosTheta);
            return vector * cosTheta
                + Vector3.Cross(axis, vector)
                + axis * (Vector3.Dot(axis, vector) * invOnePlusCos);
        }

        /// <summary>
        /// Writes the joint cuts expected on a region's piece into the caller's buffer and returns
        /// how many: one for the head, each arm and each leg, four for the torso, three for the
        /// pelvis, none for any other category. Each spec pairs a pose anchor and its presence flag
        /// with a cut direction and the neighbouring regions whose severance edges belong to that
        /// cut. The buffer must hold four specs whatever the category.
        /// </summary>
        internal static int GetExpectedJointCuts(
            BloodFXGibCategory category,
            in AvatarJointPose pose,
            JointCutSpec[] into)
        {
            if (into == null || into.Length < 4)
            {
                throw new ArgumentException("Buffer must hold at least 4 JointCutSpecs.", nameof(into));
            }

            switch (category)
            {
                case BloodFXGibCategory.Head:
                    into[0] = new JointCutSpec(
                        pose.Neck,
                        pose.HasNeck,
                        Vector3.down,
                        BloodFXGibCategory.Torso,
                        BloodFXGibCategory.Pelvis);
                    return 1;

                case BloodFXGibCategory.ArmLeft:
                    into[0] = new JointCutSpec(
                        pose.LeftUpperArm,
                        pose.HasLeftUpperArm,
                        Vector3.up,
                        BloodFXGibCategory.Torso,
                        BloodFXGibCategory.Head);
                    return 1;

                case BloodFXGibCategory.ArmRight:
                    into[0] = new JointCutSpec(
                        pose.RightUpperArm,
                        pose.HasRightUpperArm,
                        Vector3.up,
                        BloodFXGibCategory.Torso,
                        BloodFXGibCategory.Head);
                    return 1;

                case BloodFXGibCategory.LegLeft:
                    // The two legs use direction vectors mirrored in x, and the pelvis's two leg
                    // cuts use the same vectors negated.
                    into[0] = new JointCutSpec(
                        pose.LeftUpperLeg,
                        pose.HasLeftUpperLeg,
                        new Vector3(0.25f, 0.97f, 0f).normalized,
                        BloodFXGibCategory.Pelvis,
                        BloodFXGibCategory.Torso);
                    return 1;

                case BloodFXGibCategory.LegRight:
                    into[0] = new JointCutSpec(
                        pose.RightUpperLeg,
                        pose.HasRightUpperLeg,
                        new Vector3(-0.25f, 0.97f, 0f).normalized,
                        BloodFXGibCategory.Pelvis,
                        BloodFXGibCategory.Torso);
                    return 1;

                case BloodFXGibCategory.Torso:
                    into[0] = new JointCutSpec(
                        pose.Neck,
                        pose.HasNeck,
                        Vector3.up,
                        BloodFXGibCategory.Head,
                        BloodFXGibCategory.Chunk);
                    into[1] = new JointCutSpec(
                        pose.LeftUpperArm,
                        pose.HasLeftUpperArm,
                        Vector3.left,
                        BloodFXGibCategory.ArmLeft,
                        BloodFXGibCategory.Chunk);
                    into[2] = new JointCutSpec(
                        pose.RightUpperArm,
                        pose.HasRightUpperArm,
                        Vector3.right,
                        BloodFXGibCategory.ArmRight,
                        BloodFXGibCategory.Chunk);
                    into[3] = new JointCutSpec(
                        pose.WaistAnchor,
                        pose.HasWaistAnchor,
                        Vector3.down,
                        BloodFXGibCategory.Pelvis,
                        BloodFXGibCategory.Chunk);
                    return 4;

                case BloodFXGibCategory.Pelvis:
                    into[0] = new JointCutSpec(
                        pose.WaistAnchor,
                        pose.HasWaistAnchor,
                        Vector3.up,
                        BloodFXGibCategory.Torso,
                        BloodFXGibCategory.Chunk);
                    into[1] = new JointCutSpec(
                        pose.LeftUpperLeg,
                        pose.HasLeftUpperLeg,
                        new Vector3(-0.25f, -0.97f, 0f).normalized,
                        BloodFXGibCategory.LegLeft,
                        BloodFXGibCategory.Chunk);
                    into[2] = new JointCutSpec(
                        pose.RightUpperLeg,
                        pose.HasRightUpperLeg,
                        new Vector3(0.25f, -0.97f, 0f).normalized,
                        BloodFXGibCategory.LegRight,
                        BloodFXGibCategory.Chunk);
                    return 3;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Builds the caps for every expected joint of one region piece, appending cap vertices to
        /// the piece's lists and splitting triangles between the wound and bone submeshes. Returns
        /// how many caps were built; 0 when a list is null or holds fewer than three vertices.
        /// </summary>
        internal static int BuildCategoryGoreCaps(
            BloodFXGibCategory category,
            in AvatarJointPose pose,
            IReadOnlyList<SeveranceEdge> severanceEdges,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> woundCapTriangles,
            List<int> boneNubTriangles,
            uint seed = 0)
        {
            if (positions == null || normals == null || uvs == null || positions.Count < 3)
            {
                return 0;
            }

            // Taken before any cap is appended, so each later cap analyses only the region's own
            // vertices and not caps built for earlier joints.
            int regionVertexCount = positions.Count;
            JointCutSpec[] joints = new JointCutSpec[4];
            int jointCount = GetExpectedJointCuts(category, in pose, joints);
            int capped = 0;
            for (int i = 0; i < jointCount; i++)
            {
                // Each joint gets its own hash of seed, category and joint index, so caps on one
                // piece vary while the same seed repeats them exactly.
                uint jointSeed = MixHash(seed ^ ((uint)category * 73856093u ^ (uint)(i * 19349663)));
                if (BuildJointGoreCap(
                        category,
                        in joints[i],
                        severanceEdges,
                        regionVertexCount,
                        positions,
                        normals,
                        uvs,
                        woundCapTriangles,
                        boneNubTriangles,
                        jointSeed))
                {
                    capped++;
                }
            }

            return capped;
        }

        /// <summary>
        /// Builds one cap: around the joint's recorded cut seam when severance edges match it,
        /// otherwise as a shell cap placed from the region's own vertices near the anchor. Only the
        /// first regionVertexCount vertices count as region geometry. Returns false when nothing
        /// was built; the seam path always reports true.
        /// </summary>
        internal static bool BuildJointGoreCap(
            BloodFXGibCategory category,
            in JointCutSpec joint,
            IReadOnlyList<SeveranceEdge> severanceEdges,
            int regionVertexCount,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> woundCapTriangles,
            List<int> boneNubTriangles,
            uint seed = 0)
        {
            if (positions == null || normals == null || uvs == null)
            {
                return false;
            }

            int effectiveRegionCount = Math.Min(regionVertexCount, positions.Count);
            if (effectiveRegionCount < 3)
            {
                return false;
            }

            // A zero direction falls back to up so the tangent basis stays defined.
            Vector3 normal = joint.OutwardNormal.sqrMagnitude > 1e-8f
                ? joint.OutwardNormal.normalized
                : Vector3.up;
            BuildTangentBasis(normal, out Vector3 tangentU, out Vector3 tangentV);

            List<SeveranceEdge> edges = CollectJointSeveranceEdges(category, in joint, severanceEdges);
            if (edges != null && edges.Count > 0)
            {
                BuildOpenSeamGoreCap(
                    edges,
                    normal,
                    tangentU,
                    tangentV,
                    positions,
                    normals,
                    uvs,
                    woundCapTriangles,
                    boneNubTriangles,
                    seed);
                return true;
            }

            return BuildWatertightShellGoreCap(
                in joint,
                normal,
                tangentU,
                tangentV,
                effectiveRegionCount,
                positions,
                normals,
                uvs,
                woundCapTriangles,
                boneNubTriangles,
                seed);
        }

        /// <summary>
        /// Moves all positions so their axis-aligned bounds centre sits at the origin, and reports
        /// the bounds size and the offset removed; adding the offset back restores the old
        /// placement. Bounds (0,0,0)–(2,4,0) give offset (1,2,0) and size (2,4,0). A null or empty
        /// list reports zeros and changes nothing.
        /// </summary>
        internal static void CenterVerticesToBoundsOrigin(
            List<Vector3> positions,
            out Vector3 boundsSize,
            out Vector3 centerOffset)
        {
            if (positions == null || positions.Count == 0)
            {
                boundsSize = Vector3.zero;
                centerOffset = Vector3.zero;
                return;
            }

            Vector3 min = positions[0];
            Vector3 max = positions[0];
            for (int i = 1; i < positions.Count; i++)
            {
                Vector3 p = positions[i];
                if (p.x < min.x) { min.x = p.x; }
                if (p.y < min.y) { min.y = p.y; }
                if (p.z < min.z) { min.z = p.z; }
                if (p.x > max.x) { max.x = p.x; }
                if (p.y > max.y) { max.y = p.y; }
                if (p.z > max.z) { max.z = p.z; }
            }

            centerOffset = (min + max) * 0.5f;
            boundsSize = max - min;

            for (int i = 0; i < positions.Count; i++)
            {
                positions[i] = positions[i] - centerOffset;
            }
        }

        /// <summary>
        /// Thins submeshes in place to fit a triangle budget by keeping every stride-th triangle,
        /// where stride = ceil(total / max). With 100,000 triangles and a 45,000 cap the stride is
        /// 3, keeping about a third. Triangles are simply dropped and vertices left in place, and
        /// submeshes with fewer than two triangles are not touched.
        /// </summary>
        internal static void EnforceTriangleCap(
            IList<List<int>> submeshes,
            int maxTotalTriangles = MaxPieceTriangles)
        {
            if (submeshes == null || maxTotalTriangles <= 0)
            {
                return;
            }

            int total = 0;
            for (int i = 0; i < submeshes.Count; i++)
            {
                if (submeshes[i] != null)
                {
                    total += submeshes[i].Count / 3;
                }
            }

            if (total <= maxTotalTriangles)
            {
                return;
            }

            // Integer ceiling division.
            int stride = (total + maxTotalTriangles - 1) / maxTotalTriangles;
            for (int s = 0; s < submeshes.Count; s++)
            {
                List<int> list = submeshes[s];
                if (list == null || list.Count < 6)
                {
                    continue;
                }

                int triCount = list.Count / 3;
                int write = 0;
                // In-place compaction works because the write position never passes the read
                // position.
                for (int t = 0; t < triCount; t += stride)
                {
                    int src = t * 3;
                    list[write++] = list[src];
                    list[write++] = list[src + 1];
                    list[write++] = list[src + 2];
                }

                if (write < list.Count)
                {
                    list.RemoveRange(write, list.Count - write);
                }
            }
        }

        /// <summary>
        /// Picks this region's severance edges that belong to one joint: first by each edge's
        /// neighbour category, then, if none match and the joint has an anchor, by edge midpoints
        /// within 0.22 units of the anchor. Returns null when nothing matches, which sends the
        /// caller to the shell cap.
        /// </summary>
        private static List<SeveranceEdge> CollectJointSeveranceEdges(
            BloodFXGibCategory category,
            in JointCutSpec joint,
            IReadOnlyList<SeveranceEdge> severanceEdges)
        {
            if (severanceEdges == null || severanceEdges.Count == 0)
            {
                return null;
            }

            List<SeveranceEdge> matched = null;
            for (int i = 0; i < severanceEdges.Count; i++)
            {
                SeveranceEdge edge = severanceEdges[i];
                if (edge.TargetCategory != category)
                {
                    continue;
                }

                // A Chunk secondary neighbour means the joint has no second match category.
                bool neighborMatch = edge.NeighborCategory == joint.PrimaryNeighbor
                    || (joint.SecondaryNeighbor != BloodFXGibCategory.Chunk
                        && edge.NeighborCategory == joint.SecondaryNeighbor);
                if (neighborMatch)
                {
                    (matched ??= new List<SeveranceEdge>(16)).Add(edge);
                }
            }

            if (matched != null && matched.Count > 0)
            {
                return matched;
            }

            if (!joint.HasAnchor)
            {
                return null;
            }

            // 0.22 units, squared to compare against squared distances.
            const float anchorMatchRadiusSqr = 0.22f * 0.22f;
            for (int i = 0; i < severanceEdges.Count; i++)
            {
                SeveranceEdge edge = severanceEdges[i];
                if (edge.TargetCategory != category)
                {
                    continue;
                }

                Vector3 mid = (edge.A + edge.B) * 0.5f;
                if ((mid - joint.AnchorPos).sqrMagnitude <= anchorMatchRadiusSqr)
                {
                    (matched ??= new List<SeveranceEdge>(8)).Add(edge);
                }
            }

            return matched;
        }

        /// <summary>
        /// Builds a cap over an open cut seam: a ring of PolarBinCount vertices around the endpoint
        /// centroid traces the seam outline in the joint plane, each seam edge is stitched to the
        /// ring sector it falls in, and a muscle dome and bone stub fill the middle. edges must be
        /// non-empty, because the centroid divides by the endpoint count.
        /// </summary>
        private static void BuildOpenSeamGoreCap(
            List<SeveranceEdge> edges,
            Vector3 normal,
            Vector3 tangentU,
            Vector3 tangentV,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> woundCapTriangles,
            List<int> boneNubTriangles,
            uint seed)
        {
            // Endpoints shared by adjacent edges are counted once per edge, so the centroid is
            // weighted by edges rather than by distinct points.
            Vector3 centroid = Vector3.zero;
            int totalEndpoints = edges.Count * 2;
            for (int i = 0; i < edges.Count; i++)
            {
                centroid += edges[i].A + edges[i].B;
            }

            centroid /= totalEndpoints;

            const float minRadius = 0.01f;
            const float maxRadius = 0.35f;
            float[] binMaxR = new float[PolarBinCount];
            float[] binSumH = new float[PolarBinCount];
            int[] binCounts = new int[PolarBinCount];

            // Each endpoint updates its bin's largest in-plane radius and its sum of heights along
            // the normal.
            for (int i = 0; i < edges.Count; i++)
            {
                AccumulatePolarSample(edges[i].A - centroid, normal, tangentU, tangentV, binMaxR, binSumH, binCounts);
                AccumulatePolarSample(edges[i].B - centroid, normal, tangentU, tangentV, binMaxR, binSumH, binCounts);
            }

            // Afterwards every bin holds a smoothed radius in 0.01–0.35 and a smoothed mean
            // height.
            SmoothPolarEnvelope(binMaxR, binSumH, binCounts, minRadius, maxRadius, out float rMean, out float rMax);

            int[] ring = new int[PolarBinCount];
            Vector3[] ringPos = new Vector3[PolarBinCount];
            for (int k = 0; k < PolarBinCount; k++)
            {
                float theta = BinCenterAngle(k);
                Vector3 dir = tangentU * (float)Math.Cos(theta) + tangentV * (float)Math.Sin(theta);
                // Jitter in 0.96–1.04, fixed per bin by the seed.
                float radiusJitter = 0.96f + 0.08f * HashUnit01(seed, (uint)(k + 11));
                // The ring sits at 92 percent of the smoothed outline radius, just inside the
                // seam.
                float radial = 0.92f * binMaxR[k] * radiusJitter;
                // Lifted to the bin's mean seam height plus 0.4 percent of the mean radius along
                // the normal.
                float normalOffset = binSumH[k] + 0.004f * rMean;
                Vector3 p = centroid + normal * normalOffset + dir * radial;
                // Normals lean outward by 0.22 of the radial direction, bevelling the rim's
                // shading.
                Vector3 n = (normal + dir * 0.22f).normalized;
                ProceduralUv2 uv = PolarUv(theta, radial / Math.Max(rMax, 0.0001f));
                ringPos[k] = p;
                ring[k] = AppendVertex(p, n, uv, positions, normals, uvs);
            }

            // Seam endpoints are appended as new vertices per edge, with the joint normal and
            // polar UVs, rather than reusing the piece's own seam vertices.
            if (woundCapTriangles != null)
            {
                for (int i = 0; i < edges.Count; i++)
                {
                    Vector3 a = edges[i].A;
                    Vector3 b = edges[i].B;
                    int sectorA = PolarBinOf(a - centroid, tangentU, tangentV);
                    int sectorB = PolarBinOf(b - centroid, tangentU, tangentV);
                    ProceduralUv2 uvA = PolarUvFromOffset(a - centroid, tangentU, tangentV, rMax);
                    ProceduralUv2 uvB = PolarUvFromOffset(b - centroid, tangentU, tangentV, rMax);
                    int endpointA = AppendVertex(a, normal, uvA, positions, normals, uvs);
                    int endpointB = AppendVertex(b, normal, uvB, positions, normals, uvs);
                    // Joins each seam edge to the ring vertex of its first endpoint's sector;
                    // EmitOutwardTriangle winds it to face along the joint normal and drops
                    // degenerate triangles.
                    EmitOutwardTriangle(endpointA, endpointB, ring[sectorA], a, b, ringPos[sectorA], normal, woundCapTriangles);
                    // An edge whose endpoints fall in different sectors gets a second triangle
                    // reaching the second sector's ring vertex.
                    if (sectorA != sectorB)
                    {
                        EmitOutwardTriangle(endpointB, ring[sectorB], ring[sectorA], b, ringPos[sectorB], ringPos[sectorA], normal, woundCapTriangles);
                    }
                }
            }

            // The mean of the smoothed heights puts the dome base at the seam's average height
            // along the normal.
            float bfMean = 0f;
            for (int k = 0; k < PolarBinCount; k++)
            {
                bfMean += binSumH[k];
            }

            bfMean /= PolarBinCount;
            // Dome height is 28 percent of the mean radius, clamped to 0.008–0.032 units.
            float domeProtrusion = Clamp(0.28f * rMean, 0.008f, 0.032f);
            Vector3 domeBase = centroid + normal * bfMean;

            EmitInnerMuscleDome(ring, domeBase, normal, tangentU, tangentV, binMaxR, rMax, domeProtrusion, positions, normals, uvs, woundCapTriangles, seed);
            // The stub starts a quarter of the way up the dome, so its base sits inside the
            // muscle.
            EmitSplinteredBoneNub(domeBase + normal * (0.25f * domeProtrusion), normal, tangentU, tangentV, rMean, positions, normals, uvs, boneNubTriangles, seed);
        }

        /// <summary>
        /// Builds a cap when no seam edges match: measures the region's extent along the joint
        /// normal, gathers a cutline of vertices in a slab around the anchor plane, or in the
        /// farthest slab when the anchor gives too few, and closes a ring, dome and stub at that
        /// level. Returns false when the region spans less than 0.008 along the normal or fewer
        /// than three cutline vertices are found.
        /// </summary>
        private static bool BuildWatertightShellGoreCap(
            in JointCutSpec joint,
            Vector3 normal,
            Vector3 tangentU,
            Vector3 tangentV,
            int regionVertexCount,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> woundCapTriangles,
            List<int> boneNubTriangles,
            uint seed)
        {
            // One pass gathers the extent along the normal and the axis-aligned bounds; positions
            // must hold at least one vertex.
            float minS = float.PositiveInfinity;
            float maxS = float.NegativeInfinity;
            Vector3 bbMin = positions[0];
            Vector3 bbMax = positions[0];
            for (int i = 0; i < regionVertexCount; i++)
            {
                Vector3 p = positions[i];
                float s = Vector3.Dot(p, normal);
                if (s < minS) { minS = s; }
                if (s > maxS) { maxS = s; }
                if (p.x < bbMin.x) { bbMin.x = p.x; }
                if (p.y < bbMin.y) { bbMin.y = p.y; }
                if (p.z < bbMin.z) { bbMin.z = p.z; }
                if (p.x > bbMax.x) { bbMax.x = p.x; }
                if (p.y > bbMax.y) { bbMax.y = p.y; }
                if (p.z > bbMax.z) { bbMax.z = p.z; }
            }

            float range = maxS - minS;
            if (range < 0.008f)
            {
                return false;
            }

            // Slab half-thickness is 18 percent of the extent, at least 0.015; the lateral limit
            // is the larger of 0.28 and 55 percent of the bounds diagonal.
            float slabThickness = Math.Max(0.18f * range, 0.015f);
            float bbDiag = (bbMax - bbMin).magnitude;
            float lateralRadius = Math.Max(0.28f, 0.55f * bbDiag);
            float lateralRadiusSqr = lateralRadius * lateralRadius;

            List<Vector3> cutline = new List<Vector3>(32);
            float jointMaxS = float.NegativeInfinity;
            if (joint.HasAnchor)
            {
                float anchorS = Vector3.Dot(joint.AnchorPos, normal);
                // The anchor plane is used only when it lies within the region's extent widened by
                // 30 percent at each end.
                if (anchorS >= minS - 0.3f * range && anchorS <= maxS + 0.3f * range)
                {
                    for (int i = 0; i < regionVertexCount; i++)
                    {
                        Vector3 p = positions[i];
                        float s = Vector3.Dot(p, normal);
                        if (Math.Abs(s - anchorS) > slabThickness)
                        {
                            continue;
                        }

                        // Lateral distance is measured in the joint plane from the anchor, so
                        // vertices far to the side of the joint are left out.
                        Vector3 lat = Vector3.ProjectOnPlane(p - joint.AnchorPos, normal);
                        if (lat.sqrMagnitude > lateralRadiusSqr)
                        {
                            continue;
                        }

                        cutline.Add(p);
                        if (s > jointMaxS) { jointMaxS = s; }
                    }
                }
            }

            // Fewer than four anchor-slab vertices: fall back to the vertices within one slab of
            // the region's far end along the normal.
            if (cutline.Count < 4)
            {
                cutline.Clear();
                jointMaxS = maxS;
                float distalThreshold = maxS - slabThickness;
                for (int i = 0; i < regionVertexCount; i++)
                {
                    Vector3 p = positions[i];
                    float s = Vector3.Dot(p, normal);
                    if (s >= distalThreshold)
                    {
                        cutline.Add(p);
                    }
                }
            }

            if (cutline.Count < 3)
            {
                return false;
            }

            Vector3 latSum = Vector3.zero;
            for (int i = 0; i < cutline.Count; i++)
            {
                latSum += Vector3.ProjectOnPlane(cutline[i], normal);
            }

            // latCenter is the in-plane mean of the cutline measured from the world origin; adding
            // normal * capS below restores its height.
            Vector3 latCenter = latSum / cutline.Count;
            float capS = jointMaxS;
            if (joint.HasAnchor)
            {
                float anchorS = Vector3.Dot(joint.AnchorPos, normal);
                // With an anchor, the cap height is the anchor's height clamped to at most 4
                // percent of the extent below the highest cutline vertex, and snaps to that vertex
                // when less than 0.03 below it. With jointMaxS 1.0, range 0.5 and anchorS 0.9,
                // max(0.9, 0.98) = 0.98 sits 0.02 below, so capS becomes 1.0.
                capS = Math.Min(jointMaxS, Math.Max(anchorS, jointMaxS - 0.04f * range));
                if (jointMaxS - capS < 0.03f)
                {
                    capS = jointMaxS;
                }
            }

            Vector3 shellCenter = latCenter + normal * capS;
            float[] radialMax = new float[PolarBinCount];
            float[] radialBfSum = new float[PolarBinCount];
            int[] radialCounts = new int[PolarBinCount];
            for (int i = 0; i < cutline.Count; i++)
            {
                Vector3 offset = cutline[i] - shellCenter;
                float su = Vector3.Dot(offset, tangentU);
                float sv = Vector3.Dot(offset, tangentV);
                // Each bin's radius is 68 percent of its farthest cutline vertex's in-plane
                // distance, pulling the ring inside the surface.
                float inwardTrim = 0.68f * (float)Math.Sqrt(su * su + sv * sv);
                int bin = AngleToBin((float)Math.Atan2(sv, su));
                if (inwardTrim > radialMax[bin])
                {
                    radialMax[bin] = inwardTrim;
                }

                radialCounts[bin]++;
            }

            // radialBfSum is never filled, so heights stay zero and the ring lies flat; radii end
            // up in 0.025–0.22.
            SmoothPolarEnvelope(radialMax, radialBfSum, radialCounts, 0.025f, 0.22f, out float meanRadius, out float cutRadius);

            int[] ring = new int[PolarBinCount];
            for (int i = 0; i < PolarBinCount; i++)
            {
                float theta = BinCenterAngle(i);
                Vector3 dir = tangentU * (float)Math.Cos(theta) + tangentV * (float)Math.Sin(theta);
                // Jitter in 0.94–1.06, clamped again so the radius stays within the envelope
                // limits.
                float radiusJitter = 0.94f + 0.12f * HashUnit01(seed, (uint)(i + 31));
                float rad = Clamp(radialMax[i] * radiusJitter, 0.025f, 0.22f);
                // Sunk 0.002 along the normal below the cap plane.
                Vector3 p = shellCenter - normal * 0.002f + dir * rad;
                // These rim normals lean more outward than on the open-seam ring.
                Vector3 n = (normal * 0.65f + dir * 0.75f).normalized;
                ProceduralUv2 uv = PolarUv(theta, rad / Math.Max(cutRadius, 0.0001f));
                ring[i] = AppendVertex(p, n, uv, positions, normals, uvs);
            }

            const float domeRise = 0.24f;
            // Dome height is 24 percent of the mean radius, clamped to 0.008–0.028.
            float domeProtrusion = Clamp(domeRise * meanRadius, 0.008f, 0.028f);
            Vector3 domeBase = shellCenter;

            EmitInnerMuscleDome(ring, domeBase, normal, tangentU, tangentV, radialMax, cutRadius, domeProtrusion, positions, normals, uvs, woundCapTriangles, seed);
            EmitSplinteredBoneNub(domeBase + normal * (0.30f * domeProtrusion), normal, tangentU, tangentV, meanRadius, positions, normals, uvs, boneNubTriangles, seed);
            return true;
        }

        /// <summary>
        /// Fills ring0 with a three-level dome: two jittered inner rings at 62 and 30 percent of
        /// each bin's radius, raised to about half and then most of domeProtrusion, and an apex at
        /// full height. Appends nothing when woundCapTriangles is null. binRadius must hold
        /// PolarBinCount radii in the same bin order as ring0.
        /// </summary>
        private static void EmitInnerMuscleDome(
            int[] ring0,
            Vector3 domeBase,
            Vector3 normal,
            Vector3 tangentU,
            Vector3 tangentV,
            float[] binRadius,
            float rMax,
            float domeProtrusion,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> woundCapTriangles,
            uint seed)
        {
            if (woundCapTriangles == null)
            {
                return;
            }

            int[] ring1 = new int[PolarBinCount];
            int[] ring2 = new int[PolarBinCount];
            // Guards the UV radius division against a zero rMax.
            float safeRMax = Math.Max(rMax, 0.0001f);

            for (int i = 0; i < PolarBinCount; i++)
            {
                float theta = BinCenterAngle(i);
                Vector3 dir = tangentU * (float)Math.Cos(theta) + tangentV * (float)Math.Sin(theta);

                float t1 = 0.62f;
                float jitter1 = 0.88f + 0.22f * HashUnit01(seed, (uint)(i + 101));
                float r1 = t1 * binRadius[i] * jitter1;
                float norm1 = domeProtrusion * (0.48f + 0.16f * HashUnit01(seed, (uint)(i + 151)));
                Vector3 p1 = domeBase + normal * norm1 + dir * r1;
                Vector3 n1 = (normal + dir * 0.38f).normalized;
                ring1[i] = AppendVertex(p1, n1, PolarUv(theta, r1 / safeRMax), positions, normals, uvs);

                float t2 = 0.30f;
                float jitter2 = 0.86f + 0.24f * HashUnit01(seed, (uint)(i + 211));
                float r2 = t2 * binRadius[i] * jitter2;
                float norm2 = domeProtrusion * (0.82f + 0.14f * HashUnit01(seed, (uint)(i + 263)));
                Vector3 p2 = domeBase + normal * norm2 + dir * r2;
                Vector3 n2 = (normal + dir * 0.2f).normalized;
                ring2[i] = AppendVertex(p2, n2, PolarUv(theta, r2 / safeRMax), positions, normals, uvs);
            }

            // The apex takes the centre of the polar UV disc.
            int apex = AppendVertex(domeBase + normal * domeProtrusion, normal, new ProceduralUv2(0.5f, 0.5f), positions, normals, uvs);

            EmitRingStrip(ring0, ring1, woundCapTriangles);
            EmitRingStrip(ring1, ring2, woundCapTriangles);

            // Closing fan from the innermost ring to the apex, wrapping from the last bin to the
            // first.
            for (int i = 0; i < PolarBinCount; i++)
            {
                int next = (i + 1) % PolarBinCount;
                woundCapTriangles.Add(ring2[i]);
                woundCapTriangles.Add(ring2[next]);
                woundCapTriangles.Add(apex);
            }
        }

        /// <summary>
        /// Joins two rings of PolarBinCount indices with two triangles per bin, wrapping the last
        /// bin to the first; both rings must run the same way around the axis.
        /// </summary>
        private static void EmitRingStrip(int[] outerRing, int[] innerRing, List<int> triangles)
        {
            for (int i = 0; i < PolarBinCount; i++)
            {
                int next = (i + 1) % PolarBinCount;
                triangles.Add(outerRing[i]);
                triangles.Add(outerRing[next]);
                triangles.Add(innerRing[next]);

                triangles.Add(outerRing[i]);
                triangles.Add(innerRing[next]);
                triangles.Add(innerRing[i]);
            }
        }

        /// <summary>
        /// Appends a six-sided frustum standing on baseCenter along the normal, its top corners at
        /// the ragged heights and radii of the jagged tables, its bottom radii jittered, and the
        /// whole rotated by a seeded angle. It emits 20 flat-shaded triangles with 60 unshared
        /// vertices, or nothing when boneNubTriangles is null.
        /// </summary>
        private static void EmitSplinteredBoneNub(
            Vector3 baseCenter,
            Vector3 normal,
            Vector3 tangentU,
            Vector3 tangentV,
            float rMean,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> boneNubTriangles,
            uint seed)
        {
            if (boneNubTriangles == null)
            {
                return;
            }

            // Size follows the cap radius: base radius 22 percent of rMean clamped to 0.008–0.032,
            // height 55 percent clamped to 0.024–0.062.
            float boneBaseRadius = Clamp(0.22f * rMean, 0.008f, 0.032f);
            float boneHeight = Clamp(0.55f * rMean, 0.024f, 0.062f);
            ProceduralUv2 uv = new ProceduralUv2(0.5f, 0.5f);

            Vector3[] bottom = new Vector3[BonePrismSides];
            Vector3[] top = new Vector3[BonePrismSides];
            // A seeded start angle keeps stub corners from lining up with the tangent axes.
            float sectorOffset = HashUnit01(seed, 45134u) * TwoPi;
            for (int i = 0; i < BonePrismSides; i++)
            {
                float phi = sectorOffset + i * (TwoPi / BonePrismSides);
                Vector3 dir = tangentU * (float)Math.Cos(phi) + tangentV * (float)Math.Sin(phi);
                float bottomJitter = 0.94f + 0.12f * HashUnit01(seed, (uint)(i + 401));
                float bottomRadius = boneBaseRadius * bottomJitter;
                float topRadius = boneBaseRadius * JaggedTopRadii[i];
                float topHeight = boneHeight * JaggedTopHeights[i];
                bottom[i] = baseCenter + dir * bottomRadius;
                top[i] = baseCenter + normal * topHeight + dir * topRadius;
            }

            // Each side quad is split along the diagonal bottom[i]–top[next].
            for (int i = 0; i < BonePrismSides; i++)
            {
                int next = (i + 1) % BonePrismSides;
                EmitFlatTriangle(bottom[i], bottom[next], top[next], uv, positions, normals, uvs, boneNubTriangles);
                EmitFlatTriangle(bottom[i], top[next], top[i], uv, positions, normals, uvs, boneNubTriangles);
            }

            // Top cap as a fan from top[0].
            for (int i = 1; i < BonePrismSides - 1; i++)
            {
                EmitFlatTriangle(top[0], top[i], top[i + 1], uv, positions, normals, uvs, boneNubTriangles);
            }

            for (int i = 1; i < BonePrismSides - 1; i++)
            {
                // The bottom fan lists corners in the reverse order of the top, so its face normal
                // points the other way.
                EmitFlatTriangle(bottom[0], bottom[i + 1], bottom[i], uv, positions, normals, uvs, boneNubTriangles);
            }
        }

        /// <summary>
        /// Appends a triangle with its own three vertices sharing the face normal, giving hard
        /// edges.
        /// </summary>
        private static void EmitFlatTriangle(
            Vector3 p0,
            Vector3 p1,
            Vector3 p2,
            ProceduralUv2 uv,
            List<Vector3> positions,
            List<Vector3> normals,
            List<ProceduralUv2> uvs,
            List<int> triangles)
        {
            // Unity's normalized returns zero for a degenerate cross product, which the check
            // below turns into up.
            Vector3 faceNormal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
            if (faceNormal.sqrMagnitude < MinEdgeLengthSqr)
            {
                faceNormal = Vector3.up;
            }

            int i0 = AppendVertex(p0, faceNormal, uv, positions, normals, uvs);
            int i1 = AppendVertex(p1, faceNormal, uv, positions, normals, uvs);
            int i2 = AppendVertex(p2, faceNormal, uv, positions, normals, uvs);
            triangles.Add(i0);
            triangles.Add(i1);
            triangles.Add(i2);
        }

        /// <summary>
        /// Appends indices wound so the face normal of the given positions points along
        /// outwardNormal, swapping the first two when it points against it. Triangles whose squared
        /// cross length is at most 1e-12 are skipped.
        /// </summary>
        private static void EmitOutwardTriangle(
            int iA,
            int iB,
            int iC,
            Vector3 pA,
            Vector3 pB,
            Vector3 pC,
            Vector3 outwardNormal,
            List<int> triangles)
        {
            Vector3 faceNormal = Vector3.Cross(pB - pA, pC - pA);
            if (faceNormal.sqrMagnitude <= 1e-12f)
            {
                return;
            }

            if (Vector3.Dot(faceNormal, outwardNormal) >= 0f)
            {
                triangles.Add(iA);
                triangles.Add(iB);
                triangles.Add(iC);
            }
            else
            {
                triangles.Add(iB);
                triangles.Add(iA);
                triangles.Add(iC);
            }
        }

        /// <summary>
        /// Builds two unit tangents perpendicular to normal and to each other. Up is crossed with
        /// the normal unless the normal is within about 26 degrees of vertical, where right is used
        /// so the cross product cannot vanish. A normal of up gives tangentU forward and tangentV
        /// right.
        /// </summary>
        internal static void BuildTangentBasis(Vector3 normal, out Vector3 tangentU, out Vector3 tangentV)
        {
            Vector3 seed = Math.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right;
            tangentU = Vector3.Cross(seed, normal).normalized;
            tangentV = Vector3.Cross(normal, tangentU).normalized;
        }

        /// <summary>
        /// Projects one sample into the tangent plane, keeps the largest radius seen in its angular
        /// bin, and adds its height along the normal to the bin's sum.
        /// </summary>
        private static void AccumulatePolarSample(
            Vector3 rel,
            Vector3 normal,
            Vector3 tangentU,
            Vector3 tangentV,
            float[] binMaxR,
            float[] binSumH,
            int[] binCounts)
        {
            float u = Vector3.Dot(rel, tangentU);
            float v = Vector3.Dot(rel, tangentV);
            float h = Vector3.Dot(rel, normal);
            float r = (float)Math.Sqrt(u * u + v * v);
            int k = AngleToBin((float)Math.Atan2(v, u));
            if (r > binMaxR[k])
            {
                binMaxR[k] = r;
            }

            binSumH[k] += h;
            binCounts[k]++;
        }

        /// <summary>
        /// Turns raw polar bins into a closed outline: height sums become means, empty bins take
        /// values interpolated between the nearest populated bins on each side around the circle,
        /// radii get a 0.2/0.6/0.2 circular blur clamped to minRadius..maxRadius, and heights a
        /// 0.25/0.5/0.25 blur. Results overwrite binMaxR and binSumH; rMean is the mean smoothed
        /// radius and rMax the largest, never below minRadius.
        /// </summary>
        private static void SmoothPolarEnvelope(
            float[] binMaxR,
            float[] binSumH,
            int[] binCounts,
            float minRadius,
            float maxRadius,
            out float rMean,
            out float rMax)
        {
            float rawMean = 0f;
            int populated = 0;
            for (int k = 0; k < PolarBinCount; k++)
            {
                if (binCounts[k] > 0)
                {
                    binSumH[k] /= binCounts[k];
                    rawMean += binMaxR[k];
                    populated++;
                }
            }

            // With no samples at all, every bin falls back to minRadius and zero height.
            rawMean = populated > 0 ? rawMean / populated : minRadius;

            float[] filledR = new float[PolarBinCount];
            float[] filledH = new float[PolarBinCount];
            for (int k = 0; k < PolarBinCount; k++)
            {
                if (binCounts[k] > 0)
                {
                    filledR[k] = binMaxR[k];
                    filledH[k] = binSumH[k];
                    continue;
                }

                int prev = k;
                int next = k;
                int prevDist = 0;
                int nextDist = 0;
                while (prevDist < PolarBinCount && binCounts[prev] == 0)
                {
                    prev = (prev + PolarBinCount - 1) % PolarBinCount;
                    prevDist++;
                }

                while (nextDist < PolarBinCount && binCounts[next] == 0)
                {
                    next = (next + 1) % PolarBinCount;
                    nextDist++;
                }

                if (prevDist < PolarBinCount && nextDist < PolarBinCount && prevDist + nextDist > 0)
                {
                    // Populated bins 3 and 6 with radii 0.1 and 0.2: bin 4 is one step from 3 and
                    // two from 6, so weightNext is 1/3 and its radius 0.133. A single populated
                    // bin is found in both directions and copied into every empty bin.
                    float weightNext = (float)prevDist / (prevDist + nextDist);
                    filledR[k] = binMaxR[prev] + (binMaxR[next] - binMaxR[prev]) * weightNext;
                    filledH[k] = binSumH[prev] + (binSumH[next] - binSumH[prev]) * weightNext;
                }
                else
                {
                    filledR[k] = rawMean;
                    filledH[k] = 0f;
                }
            }

            rMean = 0f;
            rMax = minRadius;
            // The blur reads the filled copies, so writing binMaxR in this loop does not disturb
            // neighbouring bins.
            for (int k = 0; k < PolarBinCount; k++)
            {
                int prev = (k + PolarBinCount - 1) % PolarBinCount;
                int next = (k + 1) % PolarBinCount;
                float radius = 0.2f * filledR[prev] + 0.6f * filledR[k] + 0.2f * filledR[next];
                radius = Clamp(radius, minRadius, maxRadius);
                binMaxR[k] = radius;
                binSumH[k] = 0.25f * filledH[prev] + 0.5f * filledH[k] + 0.25f * filledH[next];
                rMean += radius;
                if (radius > rMax)
                {
                    rMax = radius;
                }
            }

            rMean /= PolarBinCount;
        }

        private static int PolarBinOf(Vector3 rel, Vector3 tangentU, Vector3 tangentV)
        {
            float u = Vector3.Dot(rel, tangentU);
            float v = Vector3.Dot(rel, tangentV);
            return AngleToBin((float)Math.Atan2(v, u));
        }

        /// <summary>
        /// Maps an Atan2 angle to a bin by shifting negative angles up a full turn and scaling by
        /// 12/2π; -π/2 becomes 3π/2, which is bin 9. The clamp absorbs rounding at exactly 2π.
        /// </summary>
        private static int AngleToBin(float atan2Radians)
        {
            if (atan2Radians < 0f)
            {
                atan2Radians += TwoPi;
            }

            int bin = (int)(atan2Radians * (PolarBinCount / TwoPi));
            if (bin < 0)
            {
                return 0;
            }

            return bin >= PolarBinCount ? PolarBinCount - 1 : bin;
        }

        /// <summary>
        /// Bin centre angle; bin 0 is centred at 15 degrees.
        /// </summary>
        private static float BinCenterAngle(int bin)
        {
            return (bin + 0.5f) * (TwoPi / PolarBinCount);
        }

        /// <summary>
        /// Places polar coordinates on a disc of radius 0.42 centred at (0.5, 0.5), then clamps
        /// each coordinate to 0.08–0.92.
        /// </summary>
        private static ProceduralUv2 PolarUv(float theta, float normalizedRadius)
        {
            float r01 = Clamp(normalizedRadius, 0f, 1f);
            float u = Clamp(0.5f + 0.42f * r01 * (float)Math.Cos(theta), 0.08f, 0.92f);
            float v = Clamp(0.5f + 0.42f * r01 * (float)Math.Sin(theta), 0.08f, 0.92f);
            return new ProceduralUv2(u, v);
        }

        /// <summary>
        /// Polar UV for an offset in the tangent plane, with the radius divided by rMax.
        /// </summary>
        private static ProceduralUv2 PolarUvFromOffset(
            Vector3 rel,
            Vector3 tangentU,
            Vector3 tangentV,
            float rMax)
        {
            float u = Vector3.Dot(rel, tangentU);
            float v = Vector3.Dot(rel, tangentV);
            float r = (float)Math.Sqrt(u * u + v * v);
            return PolarUv((float)Math.Atan2(v, u), r / Math.Max(rMax, 0.0001f));
        }

        /// <summary>
        /// True only when the target's biased weight is strictly greater than every other region's;
        /// equality after biasing counts as not dominant.
        /// </summary>
        private static bool IsTargetStrictlyDominant(
            float[] categoryWeights,
            int vertexIndex,
            int targetIdx)
        {
            int o = vertexIndex * CategoryStride;
            float targetWeight = BiasedWeight(categoryWeights[o + targetIdx], targetIdx);
            for (int i = 0; i < BodyRegions.Length; i++)
            {
                int otherIdx = (int)BodyRegions[i];
                if (otherIdx == targetIdx)
                {
                    continue;
                }

                if (targetWeight <= BiasedWeight(categoryWeights[o + otherIdx], otherIdx))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds (8 − index) × 1e-5, so of two equal raw weights the lower category index wins: at
        /// 0.5 each, index 1 scores 0.50007 and index 3 scores 0.50005.
        /// </summary>
        private static float BiasedWeight(float rawWeight, int categoryIdx)
        {
            return rawWeight + ((8 - categoryIdx) * CategoryTieBiasStep);
        }

        /// <summary>
        /// Fraction along an edge where a linearly varying distance crosses zero; going from 0.2 to
        /// -0.6 gives 0.25. A near-zero difference returns the midpoint, and the result is clamped
        /// to 0..1.
        /// </summary>
        private static float SafeClipFraction(float sA, float sB)
        {
            float denom = sA - sB;
            if (Math.Abs(denom) <= 1e-12f)
            {
                return 0.5f;
            }

            return Clamp(sA / denom, 0f, 1f);
        }

        /// <summary>
        /// Returns the destination index for a source vertex, appending it on first use and
        /// recording it in vertexRemap. Missing normals default to up and missing UVs to (0, 0).
        /// </summary>
        private static int MapOriginalVertex(
            int srcIdx,
            Vector3[] srcPositions,
            Vector3[] srcNormals,
            ProceduralUv2[] srcUvs,
            List<Vector3> dstPositions,
            List<Vector3> dstNormals,
            List<ProceduralUv2> dstUvs,
            int[] vertexRemap)
        {
            int existing = vertexRemap[srcIdx];
            if (existing >= 0)
            {
                return existing;
            }

            Vector3 pos = srcPositions[srcIdx];
            Vector3 norm = srcNormals != null && srcIdx < srcNormals.Length ? srcNormals[srcIdx] : Vector3.up;
            ProceduralUv2 uv = srcUvs != null && srcIdx < srcUvs.Length ? srcUvs[srcIdx] : new ProceduralUv2(0f, 0f);
            int remapped = AppendVertex(pos, norm, uv, dstPositions, dstNormals, dstUvs);
            vertexRemap[srcIdx] = remapped;
            return remapped;
        }

        /// <summary>
        /// Copies a source vertex and its seven region weights, skipping slot 5, into a clip
        /// vertex; the Chunk tag marks its incoming edge as an original, uncut edge.
        /// </summary>
        private static ClipVertex CreateClipVertex(
            int srcIdx,
            Vector3[] srcPositions,
            Vector3[] srcNormals,
            ProceduralUv2[] srcUvs,
            float[] categoryWeights)
        {
            Vector3 pos = srcPositions[srcIdx];
            Vector3 norm = srcNormals != null && srcIdx < srcNormals.Length ? srcNormals[srcIdx] : Vector3.up;
            ProceduralUv2 uv = srcUvs != null && srcIdx < srcUvs.Length ? srcUvs[srcIdx] : new ProceduralUv2(0f, 0f);
            int o = srcIdx * CategoryStride;
            return new ClipVertex(
                pos, norm, uv,
                categoryWeights[o + 0],
                categoryWeights[o + 1],
                categoryWeights[o + 2],
                categoryWeights[o + 3],
                categoryWeights[o + 4],
                categoryWeights[o + 6],
                categoryWeights[o + 7],
                BloodFXGibCategory.Chunk);
        }

        /// <summary>
        /// Interpolated normals come out shorter than unit length, so they are renormalized;
        /// near-zero ones become up.
        /// </summary>
        private static int AppendClipVertex(
            in ClipVertex v,
            List<Vector3> dstPositions,
            List<Vector3> dstNormals,
            List<ProceduralUv2> dstUvs)
        {
            Vector3 normal = v.Normal.sqrMagnitude > MinEdgeLengthSqr ? v.Normal.normalized : Vector3.up;
            return AppendVertex(v.Pos, normal, v.Uv, dstPositions, dstNormals, dstUvs);
        }

        /// <summary>
        /// Appends to the three parallel lists and returns the new index; the index comes from
        /// positions alone, so all three lists must have the same count.
        /// </summary>
        private static int AppendVertex(
            Vector3 pos,
            Vector3 norm,
            ProceduralUv2 uv,
            List<Vector3> dstPositions,
            List<Vector3> dstNormals,
            List<ProceduralUv2> dstUvs)
        {
            int newIdx = dstPositions.Count;
            dstPositions.Add(pos);
            dstNormals.Add(norm);
            dstUvs.Add(uv);
            return newIdx;
        }

        // -1 = Left, 0 = not a paired bone, +1 = Right. Accepts .l/.r, _l/_r and -l/-r suffixes, and l_/r_ prefixes.
        private static int DetectBoneSide(string lower)
        {
            // Left patterns are tested first, so a name matching both sides counts as left; "left"
            // and "right" match anywhere in the name.
            if (lower.Contains("left") ||
                lower.EndsWith(".l", StringComparison.Ordinal) ||
                lower.EndsWith("_l", StringComparison.Ordinal) ||
                lower.EndsWith("-l", StringComparison.Ordinal) ||
                lower.StartsWith("l_", StringComparison.Ordinal) ||
                lower.StartsWith("l.", StringComparison.Ordinal) ||
                lower.Contains(".l.") ||
                lower.Contains("_l_"))
            {
                return -1;
            }

            if (lower.Contains("right") ||
                lower.EndsWith(".r", StringComparison.Ordinal) ||
                lower.EndsWith("_r", StringComparison.Ordinal) ||
                lower.EndsWith("-r", StringComparison.Ordinal) ||
                lower.StartsWith("r_", StringComparison.Ordinal) ||
                lower.StartsWith("r.", StringComparison.Ordinal) ||
                lower.Contains(".r.") ||
                lower.Contains("_r_"))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Ordinal substring test; callers pass lower-case text and lower-case keywords.
        /// </summary>
        private static bool ContainsAny(string haystack, params string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                if (haystack.IndexOf(needles[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// NaN comes back unchanged, since both comparisons are false for it.
        /// </summary>
        private static float Clamp(float v, float min, float max)
        {
            if (v < min)
            {
                return min;
            }

            return v > max ? max : v;
        }

        // Integer avalanche (lowbias32) for reproducible per-joint vertex jitter without a live System.Random.
        private static uint MixHash(uint x)
        {
            x ^= x >> 16;
            x *= 0x7feb352du;
            x ^= x >> 15;
            x *= 0x846ca68bu;
            x ^= x >> 16;
            return x;
        }

        // Deterministic value in [0,1) from the top 24 bits of the mixed hash.
        private static float HashUnit01(uint seed, uint salt)
        {
            // The salt is multiplied before mixing, so different salts under one seed give
            // different values.
            uint h = MixHash(seed ^ (salt * 0x9E3779B9u));
            return (h >> 8) * (1f / (1 << 24));
        }

        // Per-category weights for a clipped vertex; Chunk (index 5) carries no weight.
        private readonly struct ClipVertex
        {
            internal readonly Vector3 Pos;
            internal readonly Vector3 Normal;
            internal readonly ProceduralUv2 Uv;
            internal readonly float W0;
            internal readonly float W1;
            internal readonly float W2;
            internal readonly float W3;
            internal readonly float W4;
            internal readonly float W6;
            internal readonly float W7;
            /// <summary>
            /// Category across the edge arriving at this vertex from the previous polygon corner;
            /// Chunk means that edge is part of the original triangle, not a cut.
            /// </summary>
            internal readonly BloodFXGibCategory IncomingEdgeNeighbor;

            internal ClipVertex(
                Vector3 pos,
                Vector3 normal,
                ProceduralUv2 uv,
                float w0,
                float w1,
                float w2,
                float w3,
                float w4,
                float w6,
                float w7,
                BloodFXGibCategory incomingEdgeNeighbor)
            {
                Pos = pos;
                Normal = normal;
                Uv = uv;
                W0 = w0;
                W1 = w1;
                W2 = w2;
                W3 = w3;
                W4 = w4;
                W6 = w6;
                W7 = w7;
                IncomingEdgeNeighbor = incomingEdgeNeighbor;
            }

            /// <summary>
            /// Slot 5 and any index outside 0..7 read as zero.
            /// </summary>
            internal float GetWeight(int categoryIdx)
            {
                switch (categoryIdx)
                {
                    case 0:
                        return W0;
                    case 1:
                        return W1;
                    case 2:
                        return W2;
                    case 3:
                        return W3;
                    case 4:
                        return W4;
                    case 6:
                        return W6;
                    case 7:
                        return W7;
                    default:
                        return 0f;
                }
            }

            /// <summary>
            /// Blends every attribute linearly; the tag is supplied by the caller because it
            /// depends on which side of the cut the new vertex is entering.
            /// </summary>
            internal static ClipVertex Interpolate(
                in ClipVertex a,
                in ClipVertex b,
                float t,
                BloodFXGibCategory incomingEdgeNeighbor)
            {
                return new ClipVertex(
                    Vector3.Lerp(a.Pos, b.Pos, t),
                    Vector3.Lerp(a.Normal, b.Normal, t),
                    ProceduralUv2.Lerp(a.Uv, b.Uv, t),
                    a.W0 + (b.W0 - a.W0) * t,
                    a.W1 + (b.W1 - a.W1) * t,
                    a.W2 + (b.W2 - a.W2) * t,
                    a.W3 + (b.W3 - a.W3) * t,
                    a.W4 + (b.W4 - a.W4) * t,
                    a.W6 + (b.W6 - a.W6) * t,
                    a.W7 + (b.W7 - a.W7) * t,
                    incomingEdgeNeighbor);
            }
        }
    }
}
