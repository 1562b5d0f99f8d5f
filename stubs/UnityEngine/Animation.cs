/*
 * Stand-in for the Unity engine's animation types (UnityEngine.AnimationModule). Nothing is
 * animated: the animator holds the state the host plays (no transitions), its states stand in for
 * an animator controller's one layer, "Base Layer", and a humanoid avatar maps bones to the names
 * of transforms under the animator. Curves are Hermite splines through their keys, as the engine's.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        private readonly List<Transform> descendants = new List<Transform>();
        private string[] states = new string[0];
        private AnimatorStateInfo current;

        public Avatar avatar { get; set; }
        public bool isInitialized => states.Length > 0;
        public int layerCount => isInitialized ? 1 : 0;

        /// <summary>The state names of the layer, set by the host in place of a controller.</summary>
        public string[] controllerStates
        {
            get => states;
            set
            {
                states = value;
                Play(value[0]);
            }
        }

        /// <summary>
        /// The state switches at once and normalizedTime defaults to 0. Unity applies Play at the
        /// next animator update, and its default is negative infinity.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) =>
            current = new AnimatorStateInfo { shortNameHash = StringToHash(stateName), normalizedTime = normalizedTime };

        /// <summary>
        /// Any layer index gives the one held state here.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;
        /// <summary>
        /// These are fixed results, as nothing transitions in this stub; Unity reports the layer's
        /// actual transition.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => default;
        public bool HasState(int layerIndex, int stateID) =>
            Array.Exists(states, state => StringToHash("Base Layer." + state) == stateID);

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!avatar || !avatar.isHuman || !avatar.bones.TryGetValue(humanBoneId, out string bone))
            {
                return null;
            }
            gameObject.GetComponentsInChildren(true, descendants);
            return descendants.Find(transform => transform.name == bone);
        }

        /// <summary>FNV-1a: a stable hash of the name.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }

    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> bones;

        /// <summary>A humanoid avatar from each human bone's transform name.</summary>
        public Avatar(Dictionary<HumanBodyBones, string> humanBones)
        {
            bones = humanBones;
        }

        /// <summary>
        /// Always true here; Unity reports whether it is a valid avatar.
        /// </summary>
        public bool isValid => true;
        public bool isHuman => bones.Count > 0;
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorTransitionInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public enum HumanBodyBones
    {
        Hips,
        LeftFoot,
        RightFoot,
        Spine,
        Chest,
        Neck,
        Head,
        LeftLowerArm,
        LeftHand,
        LeftEye,
        RightEye,
        LeftIndexProximal,
        LeftMiddleProximal,
        LeftMiddleIntermediate,
        LeftLittleProximal
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; }
        public float value { get; }
        public float inTangent { get; }
        public float outTangent { get; }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time > b.time)
                {
                    continue;
                }
                float span = b.time - a.time, t = (time - a.time) / span, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * span * a.outTangent
                    + (3f * t2 - 2f * t3) * b.value + (t3 - t2) * span * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }
}
