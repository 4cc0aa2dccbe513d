// Stand-in for Unity's Animator, RuntimeAnimatorController and AnimationClip: the animator records the state each
// layer plays, its parameters and layer weights on simulated time; no pose is computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 30f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool isLooping { get; set; }
        public bool empty => length <= 0;
    }
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        /// Layer names of the controller (the base layer first).
        public string[] layers { get; set; } = { "Base Layer" };
    }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
    public class Avatar : Object { public bool isValid => true; public bool isHuman { get; set; } }

    public struct AnimatorStateInfo
    {
        internal string stateName;
        public int shortNameHash => Animator.StringToHash(stateName);
        /// <summary>
        /// The prefix is always "Base Layer.", whichever layer played the state, whereas Unity uses
        /// that layer's own name.
        /// </summary>
        public int fullPathHash => Animator.StringToHash("Base Layer." + stateName);
        public int nameHash => fullPathHash;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public bool IsName(string name) => name == stateName || name.EndsWith("." + stateName);
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public bool isInitialized => runtimeAnimatorController;
        public bool hasBoundPlayables => runtimeAnimatorController;
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layers.Length : 0;
        public int parameterCount => parms.Count;
        readonly Dictionary<string, object> parms = new();
        readonly Dictionary<int, (string state, float start, float offset)> playing = new();
        readonly Dictionary<int, float> weights = new();
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (char c in name ?? "") h = h * 31 + c; return h; } }

        public void SetFloat(string n, float v) => parms[n] = v;
        /// <summary>
        /// The damp and delta times are ignored and the value is set at once, whereas Unity eases
        /// the parameter toward it.
        /// </summary>
        public void SetFloat(string n, float v, float dampTime, float deltaTime) => parms[n] = v;
        public float GetFloat(string n) => parms.TryGetValue(n, out var o) && o is float f ? f : 0;
        public void SetBool(string n, bool v) => parms[n] = v;
        public bool GetBool(string n) => parms.TryGetValue(n, out var o) && o is bool b && b;
        public void SetInteger(string n, int v) => parms[n] = v;
        public int GetInteger(string n) => parms.TryGetValue(n, out var o) && o is int i ? i : 0;
        /// <summary>
        /// A trigger is stored as a plain true and stays set until ResetTrigger, since no
        /// transition here consumes it as Unity's does.
        /// </summary>
        public void SetTrigger(string n) => parms[n] = true;
        public void ResetTrigger(string n) => parms[n] = false;
        public void SetLayerWeight(int layer, float w) => weights[layer] = w;
        public float GetLayerWeight(int layer) => weights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1 : 0;
        public int GetLayerIndex(string name) => runtimeAnimatorController ? Array.IndexOf(runtimeAnimatorController.layers, name) : -1;
        public string GetLayerName(int layer) => runtimeAnimatorController ? runtimeAnimatorController.layers[layer] : null;

        void Start(string state, int layer, float offsetSeconds) => playing[layer < 0 ? 0 : layer] = (state, Time.time, offsetSeconds);
        AnimationClip Clip(string n) { if (runtimeAnimatorController) foreach (var c in runtimeAnimatorController.animationClips) if (c && c.name == n) return c; return null; }
        public void Play(string state, int layer = -1, float normalizedTime = 0) => Start(state, layer, normalizedTime * (Clip(state)?.length ?? 1));
        public void PlayInFixedTime(string state, int layer = -1, float fixedTime = 0) => Start(state, layer, fixedTime);
        /// <summary>
        /// The transition duration is ignored and the state starts at once, with no blend, so
        /// nothing is ever reported as in transition.
        /// </summary>
        public void CrossFade(string state, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0) => Play(state, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string state, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0, float normalizedTransitionTime = 0) => Start(state, layer, fixedTimeOffset);
        /// The state last played on the layer, with its time on the simulated clock.
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (!playing.TryGetValue(layer, out var p)) return default;
            var c = Clip(p.state); float len = c ? c.length : 1f;
            return new AnimatorStateInfo { stateName = p.state, length = len, speed = speed, loop = c && c.isLooping, normalizedTime = (p.offset + (Time.time - p.start) * speed) / Math.Max(1e-4f, len) };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public bool IsInTransition(int layer) => false;
        public bool HasState(int layer, int stateId) => runtimeAnimatorController && Array.Exists(runtimeAnimatorController.animationClips, c => c && StringToHash(c.name) == stateId);
        /// <summary>
        /// This is always null, even for a humanoid avatar, whereas Unity returns the transform
        /// mapped to that bone.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        public void Rebind() => playing.Clear();
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
    }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }
}
