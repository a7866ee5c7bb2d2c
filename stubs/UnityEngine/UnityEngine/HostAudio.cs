// Stand-in for Unity (not Unity's API): the audio part of the host: the sounds that the AudioSources start, as the
// speakers would play them, for the Player and the tests to read; Boot forgets them.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Host
    {
        static readonly List<string> s_Sounds = new List<string>();

        /// <summary>Every sound started since Boot, as "clip (the object that plays it)".</summary>
        public static IReadOnlyList<string> Sounds => s_Sounds;

        static partial void ResetAudio() => s_Sounds.Clear();

        internal static void AddSound(AudioClip clip, AudioSource source) => s_Sounds.Add(clip.name + " (" + source.name + ")");
    }
}
