// Stand-in for Unity (UnityEngine.Audio): AudioMixer, its groups and snapshots hold exposed parameter values.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        readonly Dictionary<string, AudioMixerGroup> groups = new Dictionary<string, AudioMixerGroup>();
        internal AudioMixer() { name = ""; }

        public AudioMixerUpdateMode updateMode { get; set; }
        /// <summary>
        /// Stores any name and returns true; Unity returns false when no exposed parameter has that
        /// name.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);

        AudioMixerGroup Group(string n)
        {
            if (!groups.TryGetValue(n, out var g) || !g) groups[n] = g = new AudioMixerGroup { name = n, audioMixer = this };
            return g;
        }
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup() { name = ""; }
        public AudioMixer audioMixer { get; internal set; }
    }
}
