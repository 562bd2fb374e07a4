// Stand-in for the Unity engine (UnityEngine.dll): Animator, Avatar, AvatarBuilder, AvatarMask, AnimationClip (data holders; the avatar keeps its human map so bones can be looked up).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AvatarMaskBodyPart { Root, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers, LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public sealed class AnimationClip : Object
    {
        /// <summary>
        /// A writable field in this stub; Unity's length is a read-only property that comes from
        /// the clip's data.
        /// </summary>
        public float length;
    }
    public class RuntimeAnimatorController : Object { }

    public struct HumanLimit { public bool useDefaultValues; public Vector3 min, max, center; public float axisLength; }
    public struct HumanBone { public string humanName, boneName; public HumanLimit limit; }
    public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }
    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float armStretch, legStretch, upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, feetSpacing;
        public bool hasTranslationDoF;
    }

    public sealed class Avatar : Object
    {
        internal Avatar() { }
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        static readonly string[] Required = { "Hips", "Spine", "Head", "LeftUpperArm", "LeftLowerArm", "LeftHand", "RightUpperArm", "RightLowerArm", "RightHand", "LeftUpperLeg", "LeftLowerLeg", "LeftFoot", "RightUpperLeg", "RightLowerLeg", "RightFoot" };

        // Valid and human when every required human bone maps to a bone of the skeleton.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription desc)
        {
            var bones = new HashSet<string>((desc.skeleton ?? new SkeletonBone[0]).Select(s => s.name));
            var human = (desc.human ?? new HumanBone[0]).Where(h => bones.Contains(h.boneName)).Select(h => h.humanName);
            bool ok = !Required.Except(human).Any();
            return new Avatar { name = go != null ? go.name : "", isValid = ok, isHuman = ok, humanDescription = desc };
        }
    }

    /// <summary>
    /// Only holds its settings here: no clip is evaluated and no bone is moved, unlike Unity's
    /// Animator, which poses the hierarchy each update.
    /// </summary>
    public class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;

        // Finds the transform the avatar maps the human bone to (finger bones are named with spaces, "Left Index Distal").
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (avatar == null || !avatar.isHuman || avatar.humanDescription.human == null) return null;
            string n = bone.ToString();
            foreach (var f in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                if (n.Contains(f)) n = n.Replace(f, " " + f + " ").Replace("  ", " ");
            foreach (var hb in avatar.humanDescription.human)
                if (hb.humanName == n) return Find(transform, hb.boneName);
            return null;
        }
        static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { var r = Find(t.GetChild(i), name); if (r != null) return r; }
            return null;
        }
    }

    public sealed class AvatarMask : Object
    {
        readonly bool[] _parts = Enumerable.Repeat(true, (int)AvatarMaskBodyPart.LastBodyPart).ToArray();
        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart part, bool active) => _parts[(int)part] = active;
    }
}
