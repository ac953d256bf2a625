// Stand-in for the Unity engine's animation types (UnityEngine): Animator and its controllers, clips,
// avatars. Plain holders: parameter values and played states are kept, nothing animates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.Hash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool loop { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        public virtual AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> replaced = new();
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public override AnimationClip[] animationClips
        {
            get => runtimeAnimatorController.animationClips.Select(c => replaced.TryGetValue(c, out var r) && r ? r : c).ToArray();
            set { }
        }
        public override AnimatorControllerParameter[] parameters { get => runtimeAnimatorController.parameters; set { } }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in runtimeAnimatorController.animationClips) overrides.Add(new(c, replaced.GetValueOrDefault(c)));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var pair in overrides) replaced[pair.Key] = pair.Value;
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        /// <summary>
        /// Does nothing in this stub, whereas Unity's SampleAnimation poses the GameObject as the
        /// clip stands at the given time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Avatar : Object { }
    public class Animation : Behaviour { }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> values = new();
        readonly Dictionary<int, AnimatorStateInfo> states = new();
        readonly Dictionary<int, float> weights = new();

        internal static int Hash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : Array.Empty<AnimatorControllerParameter>();
        /// <summary>
        /// Gives one layer whenever a controller is set, whereas Unity reports the controller's own
        /// number of layers.
        /// </summary>
        public int layerCount => runtimeAnimatorController ? 1 : 0;

        T Get<T>(int hash) => values.TryGetValue(hash, out var v) ? (T)v : default;
        public float GetFloat(int hash) => Get<float>(hash);
        public int GetInteger(int hash) => Get<int>(hash);
        public bool GetBool(int hash) => Get<bool>(hash);
        public void SetFloat(int hash, float value) => values[hash] = value;
        public void SetInteger(int hash, int value) => values[hash] = value;
        public void SetBool(int hash, bool value) => values[hash] = value;
        public void SetBool(string name, bool value) => SetBool(Hash(name), value);

        public float GetLayerWeight(int layer) => weights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1 : 0;
        public void SetLayerWeight(int layer, float weight) => weights[layer] = weight;
        /// <summary>
        /// Treats every state as existing on any layer below layerCount, whereas Unity checks the
        /// state hash against the controller.
        /// </summary>
        public bool HasState(int layer, int stateHash) => layer < layerCount;
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => states.GetValueOrDefault(layer);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public void Play(int stateHash, int layer, float normalizedTime) =>
            states[layer] = new AnimatorStateInfo { fullPathHash = stateHash, normalizedTime = normalizedTime };
        /// <summary>
        /// Jumps straight to the state with no blend, so IsInTransition stays false, unlike Unity's
        /// timed cross-fade.
        /// </summary>
        public void CrossFade(int stateHash, float duration, int layer, float normalizedTime) => Play(stateHash, layer, normalizedTime);
        public void Rebind() { values.Clear(); states.Clear(); }
        /// <summary>
        /// The body is empty, so normalizedTime never advances, whereas Unity's Update evaluates
        /// the animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
