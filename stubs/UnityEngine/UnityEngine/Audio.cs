// Stand-in for Unity (UnityEngine): AudioSource, AudioClip, AudioListener, AudioSettings and the audio filters.
// Nothing is heard: a source keeps its settings and knows whether it plays (until Stop, or until a non-looping
// clip of known length has run out at its pitch, or its scheduled end); clips keep real sample arrays.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }
    public enum AudioReverbPreset { Off = 0, Generic = 1, PaddedCell = 2, Room = 3, Bathroom = 4, Livingroom = 5, Stoneroom = 6, Auditorium = 7, Concerthall = 8, Cave = 9, Arena = 10, Hangar = 11, Hallway = 14, Alley = 16, Forest = 17, City = 18, Mountains = 19, Quarry = 20, Plain = 21, ParkingLot = 22, SewerPipe = 23, Underwater = 24, Drugged = 25, Dizzy = 26, Psychotic = 27, User = 28 }

    public static class AudioSettings
    {
        // The audio clock, in seconds: real (unscaled) time.
        public static double dspTime => Time.unscaledTime;
        public static int outputSampleRate { get; set; } = 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
        public static event Action<bool> OnAudioConfigurationChanged;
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
        public bool ambisonic => false;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: samples, channels and frequency must be positive");
            var clip = new AudioClip { name = name ?? "", m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
            clip.data = new float[lengthSamples * channels];
            pcmreadercallback?.Invoke(clip.data);
            return clip;
        }
        float[] Data => data ??= new float[m_Samples * Math.Max(1, m_Channels)];
        public bool SetData(float[] values, int offsetSamples)
        {
            var d = Data; int start = offsetSamples * Math.Max(1, m_Channels);
            for (int i = 0; i < values.Length && d.Length > 0; i++) d[(start + i) % d.Length] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            var d = Data; int start = offsetSamples * Math.Max(1, m_Channels);
            for (int i = 0; i < values.Length; i++) values[i] = d.Length > 0 ? d[(start + i) % d.Length] : 0f;
            return true;
        }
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
        public bool mute { get; set; }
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
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : null;

        static double Now => AudioSettings.dspTime;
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
        public bool isVirtual => false;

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
        public int timeSamples
        {
            get => _clip ? (int)(time * _clip.frequency) : 0;
            set { if (_clip && _clip.frequency > 0) time = (float)value / _clip.frequency; }
        }

        void StartAt(double when)
        {
            if (!_clip) { playing = false; return; }
            playing = true; paused = false;
            start = when; offset = offsetWhenStopped; offsetWhenStopped = 0f;
            scheduledEnd = double.PositiveInfinity;
        }
        public void Play() => StartAt(Now);
        public void Play(ulong delay) => StartAt(Now + delay / 44100.0);
        public void PlayDelayed(float delay) => StartAt(Now + Math.Max(0f, delay));
        public void PlayScheduled(double time) => StartAt(Math.Max(Now, time));
        public void SetScheduledStartTime(double time) { if (playing) start = time; }
        public void SetScheduledEndTime(double time) { if (playing) scheduledEnd = time; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip) return;
            if (clip.length > 0f) oneShotEnds.Add(Now + clip.length / Math.Max(1e-3f, Rate));
        }
        public void Stop() { playing = false; paused = false; offsetWhenStopped = 0f; oneShotEnds.Clear(); scheduledEnd = double.PositiveInfinity; }
        public void Stop(bool stopOneShots) { bool keep = !stopOneShots; var shots = new List<double>(oneShotEnds); Stop(); if (keep) oneShotEnds.AddRange(shots); }
        public void Pause() { if (playing && !paused) { paused = true; pauseAt = Now; } }
        public void UnPause() { if (paused) { paused = false; start += Now - pauseAt; } }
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
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public sealed class AudioListener : Behaviour
    {
        static float _volume = 1f;
        public static float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public static bool pause { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public static void GetOutputData(float[] samples, int channel) => Array.Clear(samples, 0, samples.Length);
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
        public AnimationCurve customCutoffCurve { get; set; }
    }
    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }
    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = .5f;
    }
    public sealed class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = .5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }
    public sealed class AudioChorusFilter : Behaviour
    {
        public float dryMix { get; set; } = .5f;
        public float wetMix1 { get; set; } = .5f;
        public float wetMix2 { get; set; } = .5f;
        public float wetMix3 { get; set; } = .5f;
        public float delay { get; set; } = 40f;
        public float rate { get; set; } = .8f;
        public float depth { get; set; } = .03f;
    }
    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; }
        public float roomHF { get; set; }
        public float roomLF { get; set; }
        public float decayTime { get; set; } = 1f;
        public float decayHFRatio { get; set; } = .5f;
        public float reflectionsLevel { get; set; } = -10000f;
        public float reflectionsDelay { get; set; }
        public float reverbLevel { get; set; }
        public float reverbDelay { get; set; } = .04f;
        public float diffusion { get; set; } = 100f;
        public float density { get; set; } = 100f;
        public float hfReference { get; set; } = 5000f;
        public float lfReference { get; set; } = 250f;
    }
    public sealed class AudioReverbZone : Behaviour
    {
        public float minDistance { get; set; } = 10f;
        public float maxDistance { get; set; } = 15f;
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;
    }
}
