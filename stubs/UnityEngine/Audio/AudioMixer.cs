// Stand-in for Unity (UnityEngine.Audio): AudioMixer, its groups and snapshots hold exposed parameter values.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        [SerializeField] string[] m_Groups = { "Master" };
        [SerializeField] string[] m_Snapshots = { "Snapshot" };
        readonly Dictionary<string, AudioMixerGroup> groups = new Dictionary<string, AudioMixerGroup>();
        readonly Dictionary<string, AudioMixerSnapshot> snapshots = new Dictionary<string, AudioMixerSnapshot>();
        internal AudioMixer() { name = ""; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public bool ClearFloat(string name) => values.Remove(name);

        AudioMixerGroup Group(string n)
        {
            if (!groups.TryGetValue(n, out var g) || !g) groups[n] = g = new AudioMixerGroup { name = n, audioMixer = this };
            return g;
        }
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var r = new List<AudioMixerGroup>();
            foreach (var n in m_Groups ?? new string[0])
                if (string.IsNullOrEmpty(subPath) || n.IndexOf(subPath, System.StringComparison.OrdinalIgnoreCase) >= 0) r.Add(Group(n));
            return r.ToArray();
        }
        public AudioMixerSnapshot FindSnapshot(string name)
        {
            if (System.Array.IndexOf(m_Snapshots ?? new string[0], name) < 0) return null;
            if (!snapshots.TryGetValue(name, out var s) || !s) snapshots[name] = s = new AudioMixerSnapshot { name = name, audioMixer = this };
            return s;
        }
        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach) { }
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { name = ""; }
        public AudioMixer audioMixer { get; internal set; }
    }

    public class AudioMixerSnapshot : Object
    {
        internal AudioMixerSnapshot() { name = ""; }
        public AudioMixer audioMixer { get; internal set; }
        public void TransitionTo(float timeToReach) { }
    }
}
