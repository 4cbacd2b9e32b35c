// Stand-in for Unity's Animator (parameters, a default state that plays the controller's first clip,
// bone lookup by name), RuntimeAnimatorController, AnimationClip, Avatar, AudioClip and AudioSource
// (engine stand-in; see README). Nothing is animated or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_clips = Array.Empty<AnimationClip>();

        public AnimationClip[] animationClips => (AnimationClip[])m_clips.Clone();
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; } = true;
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_fullPathHash;
        internal float m_length;
        internal float m_normalizedTime;
        internal float m_speed;

        public int fullPathHash => m_fullPathHash;
        public float length => m_length;
        public float normalizedTime => m_normalizedTime;
        public float speed => m_speed;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        [NonSerialized] private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        [NonSerialized] private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
        [NonSerialized] private float m_stateTime;

        internal float speed = 1f;

        /// <summary>The parameters this animator has been given values for.</summary>
        public int parameterCount => m_floats.Count + m_bools.Count;

        public int layerCount => runtimeAnimatorController != null ? 1 : 0;

        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>
        /// Any name is stored here, and GetFloat and GetBool give 0 or false for an unknown name
        /// without a message, whereas Unity warns that a parameter not defined in the controller
        /// does not exist.
        /// </summary>
        public void SetFloat(string name, float value) => m_floats[name] = value;

        public float GetFloat(string name) => m_floats.TryGetValue(name, out float value) ? value : 0f;

        public void SetBool(string name, bool value) => m_bools[name] = value;

        public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;

        /// <summary>The default state plays the controller's first clip, looping if the clip loops.</summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimationClip clip = runtimeAnimatorController != null && runtimeAnimatorController.m_clips.Length > 0 ? runtimeAnimatorController.m_clips[0] : null;
            if (clip == null || layerIndex != 0)
            {
                return new AnimatorStateInfo { m_speed = 1f };
            }

            float normalized = clip.length > 0f ? m_stateTime / clip.length : 0f;
            if (clip.isLooping)
            {
                // Looping clips wrap into 0 to 1 here, whereas Unity lets normalizedTime keep
                // growing on a looping state, its integer part counting the completed loops.
                normalized %= 1f;
            }

            return new AnimatorStateInfo
            {
                m_fullPathHash = StringToHash(clip.name),
                m_length = clip.length,
                m_normalizedTime = normalized,
                m_speed = speed
            };
        }

        /// <summary>The descendant named after the bone (e.g. "Chest"), or null.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string boneName = humanBoneId.ToString();
            // Bones are matched by object name alone, ignoring avatar and isHuman, whereas Unity
            // finds a bone through the humanoid avatar's mapping.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t != transform && t.name == boneName)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>A stable hash of a state or parameter name (FNV-1a).</summary>
        internal static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return (int)hash;
            }
        }

        internal static void AdvanceAll(float deltaTime)
        {
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (!go.Live)
                {
                    continue;
                }

                foreach (Component component in go.m_components)
                {
                    if (component is Animator animator && animator.m_enabled && !animator.m_destroyed && animator.runtimeAnimatorController != null)
                    {
                        animator.m_stateTime += deltaTime * animator.speed;
                    }
                }
            }
        }
    }

    public sealed class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
    }
}
