// Stand-in for UnityEngine's Animator: a humanoid avatar found by the rig's bone names, bools, and one layer's current state.
using System.Collections.Generic;

namespace UnityEngine {
    // Unity's numbering.
    public enum HumanBodyBones {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public enum AnimatorUpdateMode { AnimatePhysics = 1 }

    public struct AnimatorStateInfo {
        public int shortNameHash { get; internal set; }
        public bool loop { get; internal set; }
    }

    public class Animator : Behaviour {
        // The avatar: each humanoid bone's name in the rig.
        static readonly Dictionary<HumanBodyBones, string> rig = new Dictionary<HumanBodyBones, string> {
            [HumanBodyBones.Hips] = "Hips", [HumanBodyBones.Spine] = "Spine", [HumanBodyBones.Chest] = "Spine1",
            [HumanBodyBones.UpperChest] = "Spine2", [HumanBodyBones.Neck] = "Neck", [HumanBodyBones.Head] = "Head",
            [HumanBodyBones.LeftShoulder] = "LeftShoulder", [HumanBodyBones.RightShoulder] = "RightShoulder",
            [HumanBodyBones.LeftUpperArm] = "LeftArm", [HumanBodyBones.RightUpperArm] = "RightArm",
            [HumanBodyBones.LeftLowerArm] = "LeftForeArm", [HumanBodyBones.RightLowerArm] = "RightForeArm",
            [HumanBodyBones.LeftHand] = "LeftHand", [HumanBodyBones.RightHand] = "RightHand",
            [HumanBodyBones.LeftUpperLeg] = "LeftUpLeg", [HumanBodyBones.RightUpperLeg] = "RightUpLeg",
            [HumanBodyBones.LeftLowerLeg] = "LeftLeg", [HumanBodyBones.RightLowerLeg] = "RightLeg",
            [HumanBodyBones.LeftFoot] = "LeftFoot", [HumanBodyBones.RightFoot] = "RightFoot",
            [HumanBodyBones.LeftToes] = "LeftToeBase", [HumanBodyBones.RightToes] = "RightToeBase",
            [HumanBodyBones.LeftIndexProximal] = "LeftHandIndex1", [HumanBodyBones.RightIndexProximal] = "RightHandIndex1",
            [HumanBodyBones.LeftMiddleProximal] = "LeftHandMiddle1", [HumanBodyBones.RightMiddleProximal] = "RightHandMiddle1",
            [HumanBodyBones.LeftLittleProximal] = "LeftHandPinky1", [HumanBodyBones.RightLittleProximal] = "RightHandPinky1",
        };

        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly Dictionary<int, bool> loops = new Dictionary<int, bool>();
        AnimatorStateInfo state;
        float transitionEnd = float.NegativeInfinity;

        /// <summary>
        /// speed and updateMode are plain fields that nothing here reads, so unlike in Unity they
        /// do not change playback.
        /// </summary>
        public float speed = 1f;
        public AnimatorUpdateMode updateMode;

        Transform Bone(string boneName) {
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == boneName) return t;
            return null;
        }
        public bool isHuman => Bone("Hips");
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            rig.TryGetValue(humanBoneId, out string n) && isHuman ? Bone(n) : null;

        // Any stable hash (FNV-1a).
        public static int StringToHash(string name) {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        public bool GetBool(int id) => bools.TryGetValue(id, out bool v) && v;
        /// <summary>
        /// Any id is stored and later read back; Unity only sets parameters the controller defines
        /// and warns about others.
        /// </summary>
        public void SetBool(int id, bool value) => bools[id] = value;

        /// <summary>
        /// layerIndex is ignored: one state is shared by all layers, whereas Unity keeps one per
        /// layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => state;
        public bool IsInTransition(int layerIndex) => Time.time < transitionEnd;

        // The state becomes current at once; the transition lasts the duration in seconds of Time.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) {
            // The target becomes the current state immediately, unlike Unity, where the current
            // state info keeps reporting the source state until the transition ends.
            state = new AnimatorStateInfo { shortNameHash = stateHashName, loop = loops.TryGetValue(stateHashName, out bool l) && l };
            transitionEnd = Time.time + fixedTransitionDuration;
        }

        // Stand-in only: puts the animator in a state at once (no transition) and remembers whether it loops.
        public void SetState(int shortNameHash, bool loop) {
            loops[shortNameHash] = loop;
            state = new AnimatorStateInfo { shortNameHash = shortNameHash, loop = loop };
            transitionEnd = float.NegativeInfinity;
        }
    }
}
