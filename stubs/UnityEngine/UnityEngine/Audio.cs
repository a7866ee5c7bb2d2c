// Stand-in for Unity (UnityEngine): AudioSource, AudioClip, AudioListener, AudioSettings and the audio filters.
// Nothing is heard: a source keeps its settings and knows whether it plays (until Stop, or until a non-looping
// clip of known length has run out at its pitch, or its scheduled end); clips keep real sample arrays. The host
// records each sound started (Host.Sounds).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public static class AudioSettings
    {
        // The audio clock, in seconds: real (unscaled) time.
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioClip : Object
    {
        [SerializeField] int m_Samples;
        [SerializeField] int m_Channels = 1;
        [SerializeField] int m_Frequency = 44100;
        float[] data;
        internal AudioClip() { name = ""; }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        /// <summary>
        /// This stub always reports DecompressOnLoad; Unity reports the clip's actual load type.
        /// </summary>
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        /// <summary>
        /// The stream flag and the position callback are ignored here: the reader callback runs
        /// once, at creation, over the whole buffer. Unity may call it in several chunks, keeps
        /// calling it while a streamed clip plays, and calls the position callback when the play
        /// position changes.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: samples, channels and frequency must be positive");
            var clip = new AudioClip { name = name ?? "", m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
            clip.data = new float[lengthSamples * channels];
            pcmreadercallback?.Invoke(clip.data);
            return clip;
        }
        float[] Data => data ??= new float[m_Samples * Math.Max(1, m_Channels)];
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool playing, paused;
        double start;          // dsp time at which the clip position was `offset`
        double pauseAt;
        float offset;          // clip position (seconds) at `start`
        double scheduledEnd = double.PositiveInfinity;
        readonly List<double> oneShotEnds = new List<double>();

        // Messages (the player loop sends them to every component): a copy does not inherit the original's playback;
        // playOnAwake plays when enabled, disabling stops, as in Unity.
        void Awake() { playing = false; paused = false; oneShotEnds.Clear(); scheduledEnd = double.PositiveInfinity; offsetWhenStopped = 0f; }
        void OnEnable() { if (playOnAwake && _clip) Play(); }
        void OnDisable() => Stop();

        public AudioClip clip { get => _clip; set { if (_clip != value && playing) Stop(); _clip = value; } }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        float _volume = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        float _spatialBlend;
        public float panStereo { get => _pan; set => _pan = Mathf.Clamp(value, -1f, 1f); }
        float _pan;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get => _priority; set => _priority = Math.Clamp(value, 0, 256); }
        int _priority = 128;
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }

        static double Now => AudioSettings.dspTime;
        /// <summary>
        /// Rate takes the absolute pitch, so a negative pitch still moves the position forward,
        /// whereas Unity plays the clip in reverse.
        /// </summary>
        float Rate => Mathf.Abs(pitch);
        bool KnownLength => _clip && _clip.length > 0f;
        bool Frozen => paused || (AudioListener.pause && !ignoreListenerPause);

        // Seconds into the clip (before wrapping) at the current time.
        float Position
        {
            get
            {
                double now = Frozen ? pauseAtOrNow : Now;
                return offset + (float)Math.Max(0, now - start) * Rate;
            }
        }
        double pauseAtOrNow => paused ? pauseAt : Now;

        bool MainPlaying
        {
            get
            {
                if (!playing) return false;
                if (!Frozen && Now >= scheduledEnd) { playing = false; return false; }
                if (!loop && KnownLength && !Frozen && Now >= start && Position >= _clip.length) { playing = false; return false; }
                return true;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!(bool)this || !isActiveAndEnabled) return false;
                if (Frozen) return false;
                oneShotEnds.RemoveAll(e => Now >= e);
                return MainPlaying || oneShotEnds.Count > 0;
            }
        }

        public float time
        {
            get
            {
                if (!MainPlaying && !paused) return offsetWhenStopped;
                float p = Position;
                if (KnownLength) p = loop ? p % _clip.length : Mathf.Min(p, _clip.length);
                return Mathf.Max(0f, p);
            }
            set
            {
                offsetWhenStopped = Mathf.Max(0f, value);
                if (playing) { offset = offsetWhenStopped; start = paused ? pauseAt : Now; }
            }
        }
        float offsetWhenStopped;

        void StartAt(double when)
        {
            if (!_clip) { playing = false; return; }
            Host.AddSound(_clip, this);
            playing = true; paused = false;
            start = when; offset = offsetWhenStopped; offsetWhenStopped = 0f;
            scheduledEnd = double.PositiveInfinity;
        }
        public void Play() => StartAt(Now);
        public void Play(ulong delay) => StartAt(Now + delay / 44100.0);
        public void SetScheduledEndTime(double time) { if (playing) scheduledEnd = time; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// This stub ignores volumeScale; in Unity it scales the volume of that one shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip) return;
            Host.AddSound(clip, this);
            if (clip.length > 0f) oneShotEnds.Add(Now + clip.length / Math.Max(1e-3f, Rate));
        }
        public void Stop() { playing = false; paused = false; offsetWhenStopped = 0f; oneShotEnds.Clear(); scheduledEnd = double.PositiveInfinity; }
        public void Stop(bool stopOneShots) { bool keep = !stopOneShots; var shots = new List<double>(oneShotEnds); Stop(); if (keep) oneShotEnds.AddRange(shots); }
        public void Pause() { if (playing && !paused) { paused = true; pauseAt = Now; } }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (!clip) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip; source.spatialBlend = 1f; source.volume = volume; source.Play();
            Destroy(go, clip.length * Mathf.Max(1f, Time.timeScale));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float _volume = 1f;
        public static float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = .5f;
    }
}
