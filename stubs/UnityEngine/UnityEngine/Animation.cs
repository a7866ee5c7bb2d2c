// Stand-in for Unity (UnityEngine): Animator (states whose normalizedTime advances with time), AnimationClip,
// RuntimeAnimatorController and the legacy Animation component. No pose is sampled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public class AnimationClip : Motion
    {
        [SerializeField] float m_Length = 1f;
        [SerializeField] bool m_Loop;
        public AnimationClip() { name = ""; }
        public float length => m_Length;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => m_Loop;
        /// <summary>
        /// Always false in this stub; in Unity it is true for a clip that has no curves.
        /// </summary>
        public bool empty => false;
        public Bounds localBounds { get; set; }
        // No pose is sampled: the clip's curves are art.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Motion : Object { internal Motion() { } }

    public class RuntimeAnimatorController : Object
    {
        [SerializeField] AnimationClip[] m_AnimationClips = new AnimationClip[0];
        protected internal RuntimeAnimatorController() { name = ""; }
        public AnimationClip[] animationClips => m_AnimationClips != null ? (AnimationClip[])m_AnimationClips.Clone() : new AnimationClip[0];
        internal void SetClips(AnimationClip[] clips) => m_AnimationClips = clips ?? new AnimationClip[0];
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; if (controller) SetClips(controller.animationClips); }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int full, shortHash, tag; internal float time, len, spd, spdMul; internal bool looping;
        public int fullPathHash => full;
        public float normalizedTime => time;
        public float length => len;
        public float speed => spd;
        public bool loop => looping;
    }

    public class Animator : Behaviour
    {
        // Every animator made, for the host's AnimationStep.
        internal static readonly List<Animator> all = new List<Animator>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();

        sealed class LayerState { public int full, shortHash; public string shortName; public float time; public bool hasState; public int pendingFull; public float pendingTime; public bool pending; public float weight = 1f; }
        readonly List<LayerState> layers = new List<LayerState> { new LayerState() };
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();
        RuntimeAnimatorController controller;

        public Animator() { lock (all) all.Add(this); }

        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; Rebind(); } }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        /// <summary>
        /// Always identity in this stub; in Unity it is the root motion rotation of the last
        /// evaluated frame.
        /// </summary>
        public Quaternion deltaRotation => Quaternion.identity;

        // Unity's hash: CRC-32 of the UTF-8 string.
        public static int StringToHash(string name)
        {
            name ??= "";
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            int h = unchecked((int)~crc);
            lock (names) names[h] = name;
            return h;
        }

        static string LayerName(int layer) => layer == 0 ? "Base Layer" : "Layer " + layer;
        LayerState Layer(int layer)
        {
            if (layer < 0) layer = 0;
            while (layers.Count <= layer) layers.Add(new LayerState());
            return layers[layer];
        }

        float LengthOf(LayerState s)
        {
            if (controller && s.shortName != null)
                foreach (var clip in controller.animationClips)
                    if (clip && clip.name == s.shortName && clip.length > 0f) return clip.length;
            return 1f;
        }
        bool LoopOf(LayerState s)
        {
            if (controller && s.shortName != null)
                foreach (var clip in controller.animationClips)
                    if (clip && clip.name == s.shortName) return clip.isLooping;
            return false;
        }

        // A state named by its full path ("Base Layer.Take") or short name ("Take"), or by either hash.
        void Resolve(int layer, int hash, out int full, out int shortHash, out string shortName)
        {
            string name; lock (names) names.TryGetValue(hash, out name);
            if (name == null) { full = shortHash = hash; shortName = null; return; }
            int dot = name.LastIndexOf('.');
            if (dot >= 0) { full = hash; shortName = name.Substring(dot + 1); shortHash = StringToHash(shortName); }
            else { shortName = name; shortHash = hash; full = StringToHash(LayerName(layer) + "." + name); }
        }

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        // As Unity, the state changes at the animator's next update (Update(0) applies it at once).
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            var s = Layer(layer);
            s.pending = true; s.pendingFull = stateNameHash; s.pendingTime = normalizedTime;
        }
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => PlayInFixedTime(StringToHash(stateName), layer, fixedTime);
        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            var s = Layer(layer);
            Resolve(Math.Max(0, layer), stateNameHash, out _, out _, out string shortName);
            var probe = new LayerState { shortName = shortName };
            Play(stateNameHash, layer, float.IsNegativeInfinity(fixedTime) ? fixedTime : fixedTime / LengthOf(probe));
        }

        // Plain: every state that the code names exists once a controller is set.
        public bool HasState(int layerIndex, int stateID) => controller;

        public void Rebind()
        {
            layers.Clear(); layers.Add(new LayerState());
            floats.Clear(); ints.Clear(); bools.Clear(); triggers.Clear();
        }

        /// <summary>
        /// Only pending Play calls change a layer's state here, and then its time advances; the
        /// parameters set on this stub never drive transitions, unlike Unity, where Update
        /// evaluates the controller's state machine.
        /// </summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var s = layers[i];
                if (s.pending)
                {
                    Resolve(i, s.pendingFull, out int full, out int shortHash, out string shortName);
                    bool same = s.hasState && s.full == full;
                    s.full = full; s.shortHash = shortHash; s.shortName = shortName; s.hasState = true;
                    if (!float.IsNegativeInfinity(s.pendingTime)) s.time = s.pendingTime;
                    else if (!same) s.time = 0f;
                    s.pending = false;
                }
                if (s.hasState && deltaTime != 0f) s.time += deltaTime * speed / LengthOf(s);
            }
        }

        internal void Step(float deltaTime)
        {
            if (!controller) return;
            Update(deltaTime);
            triggers.Clear();
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var s = Layer(layerIndex);
            return new AnimatorStateInfo
            {
                full = s.full, shortHash = s.shortHash, time = s.time, len = s.hasState ? LengthOf(s) : 0f,
                spd = 1f, spdMul = 1f, looping = LoopOf(s)
            };
        }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// Damping is ignored in this stub and the value is set at once, while Unity moves it
        /// toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
    }

    /// <summary>
    /// Fixed values in this stub; in Unity both depend on the avatar asset.
    /// </summary>
    public sealed class Avatar : Object { internal Avatar() { } public bool isValid => true; public bool isHuman => false; }

    // The legacy Animation component: holds its clips and whether it plays.
    public sealed class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly List<AnimationClip> clips = new List<AnimationClip>();
        string playing; float started;
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public Bounds localBounds { get; set; }
        AnimationClip Find(string name) { foreach (var c in clips) if (c && c.name == name) return c; return clip && clip.name == name ? clip : null; }
        public bool isPlaying
        {
            get
            {
                if (playing == null) return false;
                var c = Find(playing);
                if (c && wrapMode != WrapMode.Loop && !c.isLooping && Time.time - started >= c.length) playing = null;
                return playing != null;
            }
        }
        public bool IsPlaying(string name) => isPlaying && playing == name;
        public bool Play() => clip ? Play(clip.name) : false;
        /// <summary>
        /// The mode is ignored in this stub; Unity uses it to choose which other playing animations
        /// are stopped.
        /// </summary>
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation) { if (!Find(animation)) return false; playing = animation; started = Time.time; return true; }
        public bool Play(string animation, PlayMode mode) => Play(animation);
        public void Stop() => playing = null;
        public void Stop(string name) { if (playing == name) playing = null; }
        /// <summary>
        /// Does nothing in this stub; Unity samples the animations at their current state onto the
        /// object.
        /// </summary>
        public void Sample() { }
        /// <summary>
        /// Enumerates AnimationClip objects in this stub, while Unity's Animation enumerates
        /// AnimationState objects.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator() => clips.GetEnumerator();
    }
}
