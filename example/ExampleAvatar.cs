// The model-replacement mod's part (its stand-in, stubs/ModelReplacement, holds only the fields the
// plugin reads): an avatar on a player, a humanoid Animator over a skinned mesh, with the player's own
// model hidden; once the player's corpse spawns, a copy of the avatar lies on it as its dead body.
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace BloodFX.Example
{
    public sealed class ExampleAvatar : BodyReplacementBase
    {
        // Each bone of the avatar: its parent (a bone listed before it), its offset from the parent and
        // the size of the box of skin around it. The first is the hips, under the avatar's root.
        private static readonly (HumanBodyBones Bone, HumanBodyBones Parent, Vector3 Offset, Vector3 Size)[] Bones =
        {
            (HumanBodyBones.Hips, HumanBodyBones.Hips, new Vector3(0f, 0.95f, 0f), new Vector3(0.34f, 0.2f, 0.2f)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 0.15f, 0f), new Vector3(0.32f, 0.2f, 0.2f)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 0.2f, 0f), new Vector3(0.38f, 0.25f, 0.22f)),
            (HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0f, 0.2f, 0f), new Vector3(0.1f, 0.1f, 0.1f)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 0.15f, 0f), new Vector3(0.24f, 0.26f, 0.26f)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.24f, 0.1f, 0f), new Vector3(0.1f, 0.28f, 0.1f)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(0f, -0.28f, 0f), new Vector3(0.09f, 0.26f, 0.09f)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(0f, -0.24f, 0f), new Vector3(0.08f, 0.12f, 0.05f)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.24f, 0.1f, 0f), new Vector3(0.1f, 0.28f, 0.1f)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0f, -0.28f, 0f), new Vector3(0.09f, 0.26f, 0.09f)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0f, -0.24f, 0f), new Vector3(0.08f, 0.12f, 0.05f)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.1f, 0f), new Vector3(0.14f, 0.4f, 0.14f)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.42f, 0f), new Vector3(0.12f, 0.4f, 0.12f)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.38f, 0.05f), new Vector3(0.1f, 0.06f, 0.22f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.1f, 0f), new Vector3(0.14f, 0.4f, 0.14f)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0f, -0.42f, 0f), new Vector3(0.12f, 0.4f, 0.12f)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.38f, 0.05f), new Vector3(0.1f, 0.06f, 0.22f)),
        };

        private static readonly int[] BoxTriangles =
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };

        private PlayerControllerB _player;

        /// <summary>Puts the avatar on the player, as the mod does when the player wears it.</summary>
        public static void Put(PlayerControllerB player)
        {
            ExampleAvatar avatar = player.gameObject.AddComponent<ExampleAvatar>();
            avatar._player = player;
            avatar.suitName = "ExampleAvatar";
            avatar.replacementModel = Model(player);
            avatar.IsActive = true;
        }

        private void LateUpdate()
        {
            // The player's own model stays hidden under the avatar, also after a revive.
            foreach (SkinnedMeshRenderer own in new[] { _player.thisPlayerModel, _player.thisPlayerModelLOD1, _player.thisPlayerModelLOD2 })
            {
                own.enabled = false;
            }
            if (_player.deadBody != null && replacementDeadBody == null)
            {
                deadBody = _player.deadBody.gameObject;
                replacementDeadBody = Instantiate(replacementModel, deadBody.transform);
            }
        }

        /// <summary>The avatar: bones under a humanoid Animator and one skinned mesh, a box of skin around
        /// each bone that moves with it alone.</summary>
        private static GameObject Model(PlayerControllerB player)
        {
            var root = new GameObject("ExampleAvatarModel");
            root.transform.SetParent(player.transform, false);
            var bones = new Dictionary<HumanBodyBones, Transform>();
            var skinBones = new List<Transform>();
            var human = new List<HumanBone>();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var weights = new List<BoneWeight>();
            for (int i = 0; i < Bones.Length; i++)
            {
                var bone = new GameObject(Bones[i].Bone.ToString());
                bone.transform.SetParent(i == 0 ? root.transform : bones[Bones[i].Parent], false);
                bone.transform.localPosition = Bones[i].Offset;
                bones[Bones[i].Bone] = bone.transform;
                skinBones.Add(bone.transform);
                human.Add(new HumanBone { humanName = Bones[i].Bone.ToString(), boneName = bone.name });
                foreach (int corner in BoxTriangles)
                {
                    triangles.Add(vertices.Count + corner);
                }
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 half = Bones[i].Size * 0.5f;
                    vertices.Add(root.transform.InverseTransformPoint(bone.transform.position) + new Vector3(
                        (corner & 1) != 0 ? half.x : -half.x, (corner & 2) != 0 ? half.y : -half.y, (corner & 4) != 0 ? half.z : -half.z));
                    weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
                }
            }

            var mesh = new Mesh { name = "ExampleAvatarBody" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.boneWeights = weights.ToArray();
            SkinnedMeshRenderer skin = root.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = skinBones.ToArray();
            skin.rootBone = bones[HumanBodyBones.Hips];
            skin.sharedMaterial = new Material(player.thisPlayerModel.sharedMaterial) { name = "ExampleAvatarSkin" };
            root.AddComponent<Animator>().avatar = AvatarBuilder.BuildHumanAvatar(root, new HumanDescription { human = human.ToArray() });
            return root;
        }
    }
}
