// Stand-in for the Unity engine (not the engine): animators and clips, holding parameters and the state last played (no pose is evaluated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed partial class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        /// <summary>What a loaded controller declares; nothing builds controllers here, so these start empty.</summary>
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();
        internal readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        internal readonly HashSet<int> states = new HashSet<int>();

        public AnimationClip[] animationClips => clips.ToArray();
    }

    public sealed partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial struct AnimatorStateInfo
    {
        internal int shortHash;
        internal int fullHash;
        internal float normalized;

        public int fullPathHash => fullHash;
        public float normalizedTime => normalized;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortHash || h == fullHash; }
    }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    /// <summary>
    /// Parameters are stored by hash; Play and CrossFade set the layer's current state at once
    /// (no transitions); Update(dt) advances its normalized time by dt over its clip-less length of 1 s.
    /// </summary>
    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly HashSet<int> triggers = new HashSet<int>();
        readonly Dictionary<int, AnimatorStateInfo> layers = new Dictionary<int, AnimatorStateInfo>();
        bool bound;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => bound || (runtimeAnimatorController != null && isActiveAndEnabled);

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null ? runtimeAnimatorController.declared.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>CRC-32 of the name, the engine's hash.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// The damp time and delta time are ignored here, so the value is set at once, while Unity
        /// moves it toward the target over the damp time.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => floats[StringToHash(name)] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);

        /// <summary>
        /// The layer index is ignored in this stub, and any state hash the controller declares
        /// counts on every layer, while Unity checks only the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null && runtimeAnimatorController.states.Contains(stateID);

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Play(StringToHash(stateName), layer, normalizedTime, StringToHash("Base Layer." + stateName));
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(stateNameHash, layer, normalizedTime, stateNameHash);

        void Play(int hash, int layer, float normalizedTime, int fullHash)
        {
            int l = layer < 0 ? 0 : layer;
            layers[l] = new AnimatorStateInfo { shortHash = hash, fullHash = fullHash, normalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
        }

        /// <summary>
        /// This switches state at once, like Play at time 0, while Unity blends over the transition
        /// duration; for the same reason IsInTransition is always false here.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1) => Play(stateName, layer, 0f);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1) => Play(stateHashName, layer, 0f);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layers.TryGetValue(layerIndex, out var s) ? s : default;
        /// <summary>
        /// This always gives an empty array, while Unity gives the clips playing on the layer with
        /// their weights.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// Here Rebind only marks the animator initialized and keeps every parameter and current
        /// state, while Unity rebinds the animated properties.
        /// </summary>
        public void Rebind() { bound = true; }

        public void Update(float deltaTime)
        {
            var keys = new List<int>(layers.Keys);
            foreach (int k in keys)
            {
                var s = layers[k];
                s.normalized += deltaTime * speed;
                layers[k] = s;
            }
        }
    }

    /// <summary>The legacy animation component: found on imported pieces, never played here.</summary>
    public sealed partial class Animation : Behaviour { }
}

namespace UnityEngine.Animations
{
    /// <summary>The constraint axes; the namespace holds no other type that the client calls.</summary>
    [Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}
