// Stand-in for UnityEngine's Animator and humanoid avatar (engine stand-in): an Animator is
// humanoid when its avatar is, and GetBoneTransform finds the transform the avatar maps a human
// bone to, below the Animator's object. Nothing is animated.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only the first nineteen bones are listed. Their numbers match Unity's enum, which goes on
    /// with the toes, eyes, jaw and finger bones.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18
    }

    public struct HumanBone
    {
        public string humanName;
        public string boneName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
    }

    public partial class Avatar : Object
    {
        internal HumanBone[] Human = new HumanBone[0];

        public bool isHuman => Human.Length > 0;
    }

    public static partial class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            return new Avatar
            {
                name = go != null ? go.name : string.Empty,
                Human = humanDescription.human != null ? (HumanBone[])humanDescription.human.Clone() : new HumanBone[0]
            };
        }
    }

    public partial class Animator : Behaviour
    {
        public Avatar avatar { get; set; }

        public bool isHuman => avatar != null && avatar.isHuman;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string wanted = humanBoneId.ToString();
            foreach (HumanBone bone in avatar.Human)
            {
                if (string.Equals((bone.humanName ?? string.Empty).Replace(" ", string.Empty), wanted, StringComparison.Ordinal))
                {
                    return FindBelow(transform, bone.boneName);
                }
            }
            return null;
        }

        private static Transform FindBelow(Transform root, string boneName)
        {
            if (root == null || string.IsNullOrEmpty(boneName)) return null;
            if (root.name == boneName) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindBelow(root.GetChild(i), boneName);
                if (found != null) return found;
            }
            return null;
        }
    }
}
