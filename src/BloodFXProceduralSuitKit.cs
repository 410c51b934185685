/*
 * Cuts a custom avatar's posed skinned meshes into one piece per body region and caches the
 * result. EnsureCachedForPlayer resolves the avatar through the external avatar bridge, reuses a
 * kit already built for its cache key or builds one, and files it under a key packing the player's
 * slot and suit; TryGetKit and TryGetPiece read that table later. Build merges every enabled
 * skinned mesh into root space, gives each vertex per-region weights from its bones, and hands
 * each region to CutPiece, which slices it out, adds wound and bone caps and makes a centred mesh.
 * Both caches are static and keep a kit until its entry is replaced or removed.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace TelviVia.Experience.BloodFX
{
    /// <summary>
    /// Gib pieces cut from a custom avatar, so a player who wears a model replacement instead of a
    /// game suit bursts into pieces of that avatar rather than the authored pieces dressed in a suit
    /// material. The kit is built when the player dies, from the avatar's skinned meshes posed as
    /// they are, and kept per avatar and per slot and suit.
    /// </summary>
    internal static class BloodFXProceduralSuitKit
    {
        /// <summary>
        /// Covers HumanBodyBones ids 0 through 54, each of which Build asks the animator for.
        /// </summary>
        private const int HumanBoneCount = 55;

        // Kits by the bridge's avatar cache key, and the kit each slot and suit last resolved to.
        private static readonly Dictionary<string, ProceduralAvatarGibKit> KitsByAvatar =
            new Dictionary<string, ProceduralAvatarGibKit>();
        /// <summary>
        /// Keyed by Key(slot, suit). Several entries may share one kit when players wear the same
        /// avatar.
        /// </summary>
        private static readonly Dictionary<long, ProceduralAvatarGibKit> KitsBySlotSuit =
            new Dictionary<long, ProceduralAvatarGibKit>();

        /// <summary>One piece's look: its mesh and materials, and the size of its centred bounds.</summary>
        internal readonly struct PieceVisual
        {
            internal readonly Mesh Mesh;
            internal readonly Material[] Materials;
            internal readonly Vector3 BoundsSize;

            internal PieceVisual(Mesh mesh, Material[] materials, Vector3 boundsSize)
            {
                Mesh = mesh;
                Materials = materials;
                BoundsSize = boundsSize;
            }

            /// <summary>
            /// A piece needs a mesh and at least one material. default(PieceVisual) is invalid,
            /// which marks a region without a piece.
            /// </summary>
            internal bool IsValid => Mesh != null && Materials != null && Materials.Length > 0;
        }

        /// <summary>The pieces cut from one avatar, one per body region; Chunk has none.</summary>
        internal sealed class ProceduralAvatarGibKit
        {
            private readonly PieceVisual[] _pieces;

            internal ProceduralAvatarGibKit(PieceVisual[] pieces)
            {
                _pieces = pieces;
            }

            internal bool TryGetPiece(BloodFXGibCategory category, out PieceVisual piece)
            {
                // The unsigned compare rejects both negative and too-large categories in one test,
                // giving the invalid default piece.
                piece = (uint)category < (uint)_pieces.Length ? _pieces[(int)category] : default(PieceVisual);
                return piece.IsValid;
            }
        }

        /// <summary>
        /// Builds (or finds) the kit of the avatar the player wears and files it under the player's
        /// slot and suit. A player without a custom avatar leaves no kit, so their pieces wear the suit.
        /// </summary>
        internal static void EnsureCachedForPlayer(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            int slot = (int)player.playerClientId;
            long key = Key(slot, player.currentSuitID);
            // The bridge also matches other players by suit, so a player without an avatar is ruled out first.
            if (!BloodFXExternalAvatarBridge.HasActiveExternalBody(player)
                || !BloodFXExternalAvatarBridge.TryResolveAvatarForSlotOrSuit(slot, player.currentSuitID,
                    out GameObject root, out Animator animator, out string cacheKey) || root == null)
            {
                // Dropping the entry makes later lookups for this slot and suit fail, so a kit
                // from an earlier avatar is not reused.
                KitsBySlotSuit.Remove(key);
                return;
            }

            // A null cache key always builds a fresh kit and never stores it in KitsByAvatar. A
            // known key reuses the kit already built.
            if (cacheKey == null || !KitsByAvatar.TryGetValue(cacheKey, out ProceduralAvatarGibKit kit))
            {
                kit = Build(root, animator);
                if (kit == null)
                {
                    KitsBySlotSuit.Remove(key);
                    return;
                }

                if (cacheKey != null)
                {
                    KitsByAvatar[cacheKey] = kit;
                }
            }

            // Filed under the slot and suit even when the kit came from the avatar cache.
            KitsBySlotSuit[key] = kit;
        }

        /// <summary>The kit for a slot and suit; a negative slot takes any kit filed for the suit.</summary>
        internal static bool TryGetKit(int playerSlot, int suitId, out ProceduralAvatarGibKit kit)
        {
            if (playerSlot >= 0)
            {
                return KitsBySlotSuit.TryGetValue(Key(playerSlot, suitId), out kit);
            }

            // The low 32 bits of each key are the suit id, so this returns whichever entry with
            // that suit the enumeration reaches first.
            foreach (KeyValuePair<long, ProceduralAvatarGibKit> entry in KitsBySlotSuit)
            {
                if ((int)entry.Key == suitId)
                {
                    kit = entry.Value;
                    return true;
                }
            }

            kit = null;
            return false;
        }

        internal static bool TryGetPiece(int playerSlot, int suitId, BloodFXGibCategory category, out PieceVisual piece)
        {
            piece = default(PieceVisual);
            return TryGetKit(playerSlot, suitId, out ProceduralAvatarGibKit kit) && kit.TryGetPiece(category, out piece);
        }

        private static long Key(int slot, int suitId)
        {
            // The slot fills the high 32 bits and the suit id the low 32. The uint cast keeps a
            // negative suit from sign-extending over the slot. Slot 2 with suit 5 gives
            // 0x0000000200000005.
            return ((long)slot << 32) | (uint)suitId;
        }

        // Everything is taken into the avatar root's space: x to the right, y up.
        private static ProceduralAvatarGibKit Build(GameObject root, Animator animator)
        {
            Transform rootTransform = root.transform;
            var boneCategories = new Dictionary<Transform, BloodFXGibCategory>();
            AvatarJointPose pose = default(AvatarJointPose);
            // Without a humanoid animator no bone is classified and every pose flag stays false,
            // so regions come only from bone names and vertex positions.
            if (animator != null && animator.isHuman)
            {
                for (int bone = 0; bone < HumanBoneCount; bone++)
                {
                    Transform boneTransform = animator.GetBoneTransform((HumanBodyBones)bone);
                    if (boneTransform != null)
                    {
                        boneCategories[boneTransform] = BloodFXProceduralGibGeometry.ClassifyHumanBoneId(bone);
                    }
                }

                // Each joint is stored in root space, with a flag saying whether it was found.
                pose.HasNeck = TryJoint(animator, HumanBodyBones.Neck, rootTransform, out pose.Neck);
                pose.HasLeftUpperArm = TryJoint(animator, HumanBodyBones.LeftUpperArm, rootTransform, out pose.LeftUpperArm);
                pose.HasLeftHand = TryJoint(animator, HumanBodyBones.LeftHand, rootTransform, out pose.LeftHand);
                pose.HasRightUpperArm = TryJoint(animator, HumanBodyBones.RightUpperArm, rootTransform, out pose.RightUpperArm);
                pose.HasRightHand = TryJoint(animator, HumanBodyBones.RightHand, rootTransform, out pose.RightHand);
                pose.HasLeftUpperLeg = TryJoint(animator, HumanBodyBones.LeftUpperLeg, rootTransform, out pose.LeftUpperLeg);
                pose.HasRightUpperLeg = TryJoint(animator, HumanBodyBones.RightUpperLeg, rootTransform, out pose.RightUpperLeg);
                pose.HasSpine = TryJoint(animator, HumanBodyBones.Spine, rootTransform, out pose.Spine);
                pose.HasHips = TryJoint(animator, HumanBodyBones.Hips, rootTransform, out pose.Hips);
            }

            // All skinned meshes are merged into one source: positions, normals, uvs, region
            // weights, and one triangle list per material.
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<ProceduralUv2>();
            var weights = new List<float>();
            var sourceTriangles = new List<int[]>();
            var sourceMaterials = new List<Material>();
            foreach (SkinnedMeshRenderer skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin == null || !skin.enabled || skin.sharedMesh == null)
                {
                    continue;
                }

                AddSkin(skin, rootTransform, boneCategories, positions, normals, uvs, weights, sourceTriangles, sourceMaterials);
            }

            // With no enabled skinned mesh there are no vertices, and so no kit.
            if (positions.Count == 0)
            {
                return null;
            }

            Vector3[] srcPositions = positions.ToArray();
            // min and max become the root-space bounds of every merged vertex, and are handed with
            // the positions to NormalizeCategoryWeights.
            Vector3 min = srcPositions[0];
            Vector3 max = srcPositions[0];
            foreach (Vector3 position in srcPositions)
            {
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
            }

            float[] srcWeights = weights.ToArray();
            BloodFXProceduralGibGeometry.NormalizeCategoryWeights(srcWeights, srcPositions.Length, srcPositions, min, max);
            Vector3[] srcNormals = normals.ToArray();
            ProceduralUv2[] srcUvs = uvs.ToArray();

            // There is a slot for every category, but only body regions are cut. The rest stay
            // default and invalid.
            var pieces = new PieceVisual[BloodFXGibLayout.CategoryCount];
            bool any = false;
            foreach (BloodFXGibCategory category in BloodFXProceduralGibGeometry.BodyRegions)
            {
                pieces[(int)category] = CutPiece(category, in pose, srcPositions, srcNormals, srcUvs, srcWeights,
                    sourceTriangles, sourceMaterials);
                any |= pieces[(int)category].IsValid;
            }

            // A kit is made only when at least one region produced a valid piece.
            return any ? new ProceduralAvatarGibKit(pieces) : null;
        }

        private static bool TryJoint(Animator animator, HumanBodyBones bone, Transform root, out Vector3 position)
        {
            Transform joint = animator.GetBoneTransform(bone);
            // The joint is taken into root space, so pose values share the merged vertices' space.
            position = joint != null ? root.InverseTransformPoint(joint.position) : Vector3.zero;
            return joint != null;
        }

        private static void AddSkin(SkinnedMeshRenderer skin, Transform root, Dictionary<Transform, BloodFXGibCategory> boneCategories,
            List<Vector3> positions, List<Vector3> normals, List<ProceduralUv2> uvs, List<float> weights,
            List<int[]> sourceTriangles, List<Material> sourceMaterials)
        {
            // The baked mesh is the skin as it is posed now, in the renderer's space.
            var baked = new Mesh();
            skin.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            Vector3[] bakedNormals = baked.normals;
            Vector2[] bakedUvs = baked.uv;
            BoneWeight[] boneWeights = skin.sharedMesh.boneWeights;
            Transform[] bones = skin.bones;
            // first is where this skin's vertices start in the merged lists. It offsets both its
            // weight block and its triangle indices.
            int first = positions.Count;
            for (int v = 0; v < vertices.Length; v++)
            {
                positions.Add(root.InverseTransformPoint(skin.transform.TransformPoint(vertices[v])));
                normals.Add(v < bakedNormals.Length
                    ? root.InverseTransformDirection(skin.transform.TransformDirection(bakedNormals[v])).normalized
                    : Vector3.up);
                uvs.Add(v < bakedUvs.Length ? new ProceduralUv2(bakedUvs[v].x, bakedUvs[v].y) : default(ProceduralUv2));
                // Every vertex gets CategoryStride weight slots, so vertex i's weights start at i
                // * CategoryStride.
                for (int slot = 0; slot < BloodFXProceduralGibGeometry.CategoryStride; slot++)
                {
                    weights.Add(0f);
                }

                // A vertex with no known bone keeps zero weights, and the normalisation then
                // places it by its position.
                if (v < boneWeights.Length)
                {
                    // For example, with first = 1000 and v = 3, the block starts at 1003 *
                    // CategoryStride.
                    int o = (first + v) * BloodFXProceduralGibGeometry.CategoryStride;
                    BoneWeight w = boneWeights[v];
                    // Each of the four influences adds its weight to its bone's region. Empty
                    // influences are skipped in AddWeight.
                    AddWeight(weights, o, bones, boneCategories, w.boneIndex0, w.weight0);
                    AddWeight(weights, o, bones, boneCategories, w.boneIndex1, w.weight1);
                    AddWeight(weights, o, bones, boneCategories, w.boneIndex2, w.weight2);
                    AddWeight(weights, o, bones, boneCategories, w.boneIndex3, w.weight3);
                }
            }

            Material[] materials = skin.sharedMaterials;
            for (int sub = 0; sub < baked.subMeshCount; sub++)
            {
                // GetTriangles returns indices local to this mesh. Adding first makes them point
                // into the merged lists.
                int[] triangles = baked.GetTriangles(sub);
                for (int i = 0; i < triangles.Length; i++)
                {
                    triangles[i] += first;
                }

                sourceTriangles.Add(triangles);
                // A submesh past the last material reuses the last one: three submeshes with two
                // materials give material 1 to submesh 2. With no materials the entry is null, and
                // CutPiece drops those triangles.
                sourceMaterials.Add(materials != null && materials.Length > 0 ? materials[Mathf.Min(sub, materials.Length - 1)] : null);
            }

            // Only the copied arrays are kept, so the temporary baked mesh is destroyed.
            Object.Destroy(baked);
        }

        // A bone counts for the region of the nearest classified bone above it, else for the region its name suggests.
        private static void AddWeight(List<float> weights, int offset, Transform[] bones,
            Dictionary<Transform, BloodFXGibCategory> boneCategories, int boneIndex, float weight)
        {
            // A zero or negative weight, a missing bone or an out-of-range index adds nothing. The
            // unsigned compare also rejects a negative index.
            if (weight <= 0f || bones == null || (uint)boneIndex >= (uint)bones.Length || bones[boneIndex] == null)
            {
                return;
            }

            // At each step up the hierarchy, the humanoid map is checked before the bone name. A
            // bone with no classified ancestor adds no weight at all.
            for (Transform bone = bones[boneIndex]; bone != null; bone = bone.parent)
            {
                if (boneCategories.TryGetValue(bone, out BloodFXGibCategory category)
                    || BloodFXProceduralGibGeometry.TryClassifyBoneName(bone.name, out category))
                {
                    weights[offset + (int)category] += weight;
                    return;
                }
            }
        }

        private static PieceVisual CutPiece(BloodFXGibCategory category, in AvatarJointPose pose, Vector3[] srcPositions,
            Vector3[] srcNormals, ProceduralUv2[] srcUvs, float[] srcWeights, List<int[]> sourceTriangles,
            List<Material> sourceMaterials)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<ProceduralUv2>();
            var edges = new List<SeveranceEdge>();
            // remap starts at -1 for every source vertex and is shared by all submesh slices of
            // this piece.
            var remap = new int[srcPositions.Length];
            for (int i = 0; i < remap.Length; i++)
            {
                remap[i] = -1;
            }

            var submeshes = new List<List<int>>();
            var materials = new List<Material>();
            for (int s = 0; s < sourceTriangles.Count; s++)
            {
                var triangles = new List<int>();
                BloodFXProceduralGibGeometry.SliceRegionSubmesh(srcPositions, srcNormals, srcUvs, srcWeights,
                    sourceTriangles[s], category, positions, normals, uvs, triangles, edges, remap);
                // A slice with no triangles, or with a null material, is dropped.
                if (triangles.Count > 0 && sourceMaterials[s] != null)
                {
                    submeshes.Add(triangles);
                    materials.Add(sourceMaterials[s]);
                }
            }

            // A region that no slice reached gives the invalid default piece.
            if (submeshes.Count == 0)
            {
                return default(PieceVisual);
            }

            // Arms hang from the shoulder, the way their cut caps expect.
            if (category == BloodFXGibCategory.ArmLeft && pose.HasLeftUpperArm && pose.HasLeftHand)
            {
                BloodFXProceduralGibGeometry.RotateArmToVerticalHang(pose.LeftUpperArm, pose.LeftHand, positions, normals, edges);
            }
            else if (category == BloodFXGibCategory.ArmRight && pose.HasRightUpperArm && pose.HasRightHand)
            {
                BloodFXProceduralGibGeometry.RotateArmToVerticalHang(pose.RightUpperArm, pose.RightHand, positions, normals, edges);
            }

            var woundCaps = new List<int>();
            var boneNubs = new List<int>();
            // Caps are built from the severance edges gathered while slicing. Wound caps and bone
            // nubs come back as separate triangle lists.
            BloodFXProceduralGibGeometry.BuildCategoryGoreCaps(category, in pose, edges, positions, normals, uvs,
                woundCaps, boneNubs, (uint)category);
            AddCapSubmesh(woundCaps, BloodFXAssets.WoundFreshBloodMaterial, submeshes, materials);
            AddCapSubmesh(boneNubs, BloodFXAssets.BoneWetIvoryMaterial, submeshes, materials);
            // The triangle cap applies to every submesh, caps included. The vertices are then
            // recentred, and the size of the centred bounds is kept for the PieceVisual.
            BloodFXProceduralGibGeometry.EnforceTriangleCap(submeshes);
            BloodFXProceduralGibGeometry.CenterVerticesToBoundsOrigin(positions, out Vector3 boundsSize, out _);

            var mesh = new Mesh { name = "BloodFXSuitKit_" + category };
            // 16-bit indices reach only 65535, so a larger piece switches to 32-bit indices.
            if (positions.Count > ushort.MaxValue)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            var meshUvs = new List<Vector2>(uvs.Count);
            // ProceduralUv2 values are converted to Vector2 for Mesh.SetUVs.
            foreach (ProceduralUv2 uv in uvs)
            {
                meshUvs.Add(new Vector2(uv.U, uv.V));
            }

            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, meshUvs);
            // Each submesh keeps its material at the same index in materials.
            mesh.subMeshCount = submeshes.Count;
            for (int s = 0; s < submeshes.Count; s++)
            {
                mesh.SetTriangles(submeshes[s], s);
            }

            mesh.RecalculateBounds();
            return new PieceVisual(mesh, materials.ToArray(), boundsSize);
        }

        private static void AddCapSubmesh(List<int> triangles, Material material, List<List<int>> submeshes, List<Material> materials)
        {
            // A cap list is added only when it has triangles and its material is loaded, so
            // submeshes and materials stay the same length.
            if (triangles.Count > 0 && material != null)
            {
                submeshes.Add(triangles);
                materials.Add(material);
            }
        }
    }
}
