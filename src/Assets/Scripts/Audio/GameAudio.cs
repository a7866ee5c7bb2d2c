/*
 * Runs one persistent audio host that plays cues from a catalog asset loaded through Resources,
 * and updates looping ambience, rover and radio-filter state every frame. Static entry points go
 * through the lazily created instance, which exists only in play mode, and forward to private
 * helpers. Play takes a pooled one-shot source and rate-limits each cue, NetworkTone owns a
 * dedicated source for connection cues, and Register attaches filters to any source routed to it.
 * Update resets per-scene references when the active scene handle changes, rescans the scene every
 * half second, and sets filters, volumes and pitches from link, weather and rover state.
 */
using System.Collections;
using System.Collections.Generic;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Rendering;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Weather;
using MoonThemedGame.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace MoonThemedGame.Audio
{
    /// <summary>One persistent service for the shipped cue set; scenes stay silent unless they ask for a cue.</summary>
    public sealed class GameAudio : MonoBehaviour
    {
        /// <summary>
        /// The live service; Instance rebuilds it when it is missing or destroyed, and Reset clears
        /// it at subsystem registration.
        /// </summary>
        static GameAudio active;
        static GameAudioCatalog catalog;
        /// <summary>
        /// Loops that Update creates for the "Operator" scene; a scene change destroys and nulls
        /// them, while music, tool, networkTone, hacker and radioVoice survive.
        /// </summary>
        AudioSource music, inside, outside, roomAmbient, vent, engine, acceleration, ride, concreteRide, metalRide, radiation;
        AudioSource tool, networkTone, hacker, radioVoice;
        /// <summary>
        /// networkEnds is the unscaled time at which the network tone stops, networkFade is the
        /// length of the linear fade before that, and networkVolume is the level the fade scales
        /// down from.
        /// </summary>
        float networkEnds, networkFade, networkVolume;
        Sound networkCue;
        /// <summary>
        /// Loss state computed in Update: 0 means no loss, 1 means the uplink is out of range or
        /// has no satellite, and 2 means the link is unpowered.
        /// </summary>
        int lossKind;
        /// <summary>
        /// surfaceAt limits SampleSurface to one run every .12 s; toolUntil is the time after which
        /// the tool loop fades out unless ToolStroke extends it.
        /// </summary>
        float surfaceAt, toolUntil;
        AudioClip desiredMusic;
        ScavengerLink link;
        PcMonitorTerminal pc;
        MoonWeatherSystem weather;
        StationRoomLighting operatorRoom;
        /// <summary>
        /// resolveAt schedules the half-second scene scan, transmission blends from 0 to 1 toward
        /// radio filtering, and batteryAt is the earliest time the low-battery cue may repeat.
        /// </summary>
        float resolveAt, transmission, batteryAt;
        bool wasLow;
        /// <summary>
        /// Caches the Resources lookup; Unity's overloaded bool makes a missing asset trigger the
        /// load again on the next access.
        /// </summary>
        public static GameAudioCatalog Catalog => catalog ? catalog : catalog = Resources.Load<GameAudioCatalog>("GameAudioCatalog");
        /// <summary>
        /// Returns null outside play mode, so editor-time calls do nothing; on first use it builds
        /// a host object kept across scene loads with DontDestroyOnLoad.
        /// </summary>
        static GameAudio Instance
        {
            get
            {
                if (!Application.isPlaying) return null;
                if (!active)
                {
                    var host = new GameObject("Station / Audio");
                    active = host.AddComponent<GameAudio>();
                    DontDestroyOnLoad(host);
                }
                return active;
            }
        }
        public static int EventsPlayed { get; private set; }
        public static Sound LastEvent { get; private set; }
        /// <summary>
        /// Clears the instance, the catalog cache and the counter, so a new play session never
        /// reuses a destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset()
        {
            active = null; catalog = null; EventsPlayed = 0;
        }
        /// <summary>
        /// Reading Instance creates the service before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Install() => _ = Instance;
        /// <summary>
        /// Awake claims the instance slot too, so a GameAudio added by other means becomes the
        /// service; master volume comes from PlayerPrefs and defaults to .8.
        /// </summary>
        void Awake()
        {
            active = this;
            AudioListener.volume = PlayerPrefs.GetFloat("audio.master", 0.8f);
        }
        /// <summary>
        /// Makes a child source under the given parent, or under the service when there is none,
        /// with Doppler off and logarithmic rolloff, then registers it so radio filtering also
        /// applies to it.
        /// </summary>
        AudioSource Source(string label, Transform parent = null)
        {
            var host = new GameObject(label);
            host.transform.SetParent(parent ? parent : transform, false);
            var source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            Register(source);
            return source;
        }
        /// <summary>
        /// channels holds every routed source with its filters; voices is the one-shot pool, capped
        /// at 32 by Play; voicePlays counts the plays on each voice so fades can tell when a source
        /// was reused.
        /// </summary>
        readonly List<Channel> channels = new List<Channel>();
        readonly List<AudioSource> voices = new List<AudioSource>();
        readonly Dictionary<AudioSource, int> voicePlays = new Dictionary<AudioSource, int>();
        /// <summary>
        /// roomRadio marks sources heard through the room's CRT speaker; Update filters these
        /// differently from the robot radio.
        /// </summary>
        sealed class Channel { public AudioSource source; public AudioLowPassFilter low; public AudioHighPassFilter high; public AudioDistortionFilter distortion; public bool roomRadio; }
        /// <summary>
        /// A source that is already listed only gains the roomRadio flag and never loses it. A new
        /// source reuses its filters or gets new ones, and they start enabled only if a
        /// transmission is already fading in; Update sets them every frame after that.
        /// </summary>
        void Register(AudioSource source, bool roomRadio = false)
        {
            if (!source) return;
            var existing = channels.Find(c => c.source == source);
            if (existing != null) { existing.roomRadio |= roomRadio; return; }
            source.ignoreListenerVolume = false;
            var low = source.GetComponent<AudioLowPassFilter>(); if (!low) low = source.gameObject.AddComponent<AudioLowPassFilter>();
            var high = source.GetComponent<AudioHighPassFilter>(); if (!high) high = source.gameObject.AddComponent<AudioHighPassFilter>();
            var distortion = source.GetComponent<AudioDistortionFilter>(); if (!distortion) distortion = source.gameObject.AddComponent<AudioDistortionFilter>();
            channels.Add(new Channel { source = source, low = low, high = high, distortion = distortion, roomRadio = roomRadio });
            low.enabled = high.enabled = distortion.enabled = transmission > .001f;
        }
        public static void Route(AudioSource source) => Instance?.Register(source);
        public static void RouteRadio(AudioSource source) => Instance?.Register(source, true);
        /// <summary>
        /// Gives the operator camera under the same condition Update uses for transmitting:
        /// connected link, robot camera present and enabled.
        /// </summary>
        public static Camera RadioOperatorCamera => active && active.link
            && active.link.Connected && active.link.robotCamera && active.link.robotCamera.enabled
            ? active.link.OperatorCamera : null;
        /// <summary>
        /// Finds the clip in RadioTracks and scales radioVolume by the gain at the same index, or
        /// by 1 when there is no gain there. For example radioVolume .5 and gain .6 give .3. An
        /// unlisted clip gets plain radioVolume, and a missing catalog gives .3.
        /// </summary>
        public static float RadioVolume(AudioClip clip)
        {
            if (!Catalog) return .3f;
            var tracks = Catalog.RadioTracks;
            for (int i = 0; i < tracks.Length; i++) if (tracks[i] == clip)
                    return Catalog.radioVolume * (Catalog.radioTrackGains != null && i < Catalog.radioTrackGains.Length
                       ? Catalog.radioTrackGains[i] : 1f);
            return Catalog.radioVolume;
        }
        /// <summary>
        /// Picks the cue from the item type. Pistols draw or holster and parts are picked up or
        /// dropped. On drop, a RepairTool releases, a wrench driving screws plays Screwdriver and
        /// any other item plays Wrench. Any other pickup plays ToolEquip. Each cue plays at the
        /// renderer bounds centre.
        /// </summary>
        public static void Carried(RepairCarryable item, bool drop)
        {
            if (!item) return;
            Sound id = item is PlayerPistol ? (drop ? Sound.PistolHolster : Sound.PistolDraw)
                     : item is RepairPartProp ? (drop ? Sound.PartDrop : Sound.PartPickup)
                     : drop ? item is RepairTool ? Sound.ToolRelease
                        : item is RepairWrench wrench && wrench.drives == Fastener.Screw ? Sound.Screwdriver : Sound.Wrench
                     : Sound.ToolEquip;
            At(id, item.RendererBounds().center);
        }
        /// <summary>
        /// Keeps one looping tool source alive. Each stroke moves it, stores the gain and pushes
        /// toolUntil .14 s ahead; Update ramps the volume at 5 per second and stops the source once
        /// strokes cease. A new fastener kind swaps the clip after stopping it, and a fresh start
        /// begins at volume 0 so it ramps in.
        /// </summary>
        public static void ToolStroke(Fastener kind, Vector3 point, float gain = .5f)
        {
            var service = Instance; if (!service || !Catalog) return;
            Sound cue = kind == Fastener.Nut ? Sound.AltWrenchStroke : Sound.WrenchStroke;
            if (!service.tool) service.tool = service.Source("Working tool");
            var source = service.tool;
            var clip = Catalog.Clip(cue); if (!clip) return;
            if (source.clip != clip) { source.Stop(); source.clip = clip; }
            source.transform.position = point; source.spatialBlend = 1f;
            source.minDistance = 3f; source.maxDistance = 22f; source.loop = true;
            service.toolGain = Mathf.Clamp01(gain);
            if (!source.isPlaying) { source.volume = 0f; source.Play(); }
            service.toolUntil = Time.unscaledTime + .14f;
        }
        public static AudioSource At(Sound sound, Vector3 position, float gain = 1f) =>
            Instance?.Play(sound, position, true, gain);
        public static AudioSource Ui(Sound sound, float gain = 1f) => Instance?.Play(sound, Vector3.zero, false, gain);
        /// <summary>
        /// Plays the cue, then fades it out over at most `seconds`, keyed to the current play count
        /// so a reused voice is left alone. With .28 s the fade lasts min(.16, .126) = .126 s.
        /// </summary>
        public static AudioSource ShortAt(Sound sound, Vector3 point, float seconds = .28f, float gain = .65f)
        {
            var service = Instance; if (!service) return null;
            var source = service.Play(sound, point, true, gain);
            if (!source) return null;
            service.StartCoroutine(service.ShotTail(source, source.clip, source.volume, service.voicePlays[source], seconds));
            return source;
        }
        /// <summary>
        /// A custom clip replaces the catalog clip at .9 gain; it is still rate-limited as Gunshot
        /// and gets the gunshot tail.
        /// </summary>
        public static AudioSource PistolShot(AudioClip custom, Vector3 point) =>
            Instance?.Play(Sound.Gunshot, point, true, custom ? .9f : 1f, custom);
        /// <summary>
        /// Clears the loss state so Update treats the next loss as new and cues it, then plays
        /// Connection for up to 1.25 s.
        /// </summary>
        public static void RoverConnecting()
        {
            var service = Instance; if (!service) return;
            service.lossKind = 0;
            service.lossSatellite = -1;
            service.NetworkTone(Sound.Connection, 1.25f);
        }
        public static void RoverExiting() => Instance?.NetworkTone(Sound.ConnectionLost, .55f);
        /// <summary>
        /// Uses active rather than Instance, so the call never creates the service.
        /// </summary>
        public static void RoverReturned()
        {
            if (!active) return;
            active.StopNetwork();
            if (active.hacker) active.hacker.Stop();
            active.lossKind = 0;
            active.lossSatellite = -1;
        }
        /// <summary>
        /// Cuts all network cues, then plays the laugh unspatialized at priority 16, ahead of the
        /// network tone's 20. It counts as an event only when the clip exists.
        /// </summary>
        public static void RoverAttacked()
        {
            var service = Instance; if (!service || !Catalog) return;
            service.StopNetwork();
            if (!service.hacker) service.hacker = service.Source("Rover / hacker attack");
            service.hacker.Stop(); service.hacker.clip = Catalog.Clip(Sound.HackerLaugh);
            service.hacker.loop = false; service.hacker.spatialBlend = 0f;
            service.hacker.priority = 16; service.hacker.volume = Catalog.Volume(Sound.HackerLaugh);
            if (service.hacker.clip) { service.hacker.Play(); EventsPlayed++; LastEvent = Sound.HackerLaugh; }
        }
        /// <summary>
        /// Uses one dedicated source and cuts playback at the shorter of `seconds` and the clip
        /// length; Update fades the last .12 s linearly. With .6 s on a 2 s clip, the tone starts
        /// fading .48 s in and stops at .6 s.
        /// </summary>
        AudioSource NetworkTone(Sound cue, float seconds, float gain = 1f)
        {
            if (!Catalog || !Catalog.Clip(cue)) return null;
            StopNetwork();
            if (!networkTone) networkTone = Source("Rover / network tone");
            networkCue = cue; networkTone.clip = Catalog.Clip(cue); networkTone.loop = false;
            networkTone.spatialBlend = 0f; networkTone.priority = 20;
            networkVolume = Catalog.Volume(cue) * gain;
            networkTone.volume = networkVolume; networkTone.Play();
            networkEnds = Time.unscaledTime + Mathf.Min(seconds, networkTone.clip.length); networkFade = .12f;
            EventsPlayed++; LastEvent = cue;
            return networkTone;
        }
        /// <summary>
        /// Also stops any pooled voice holding either loss clip, so no loss cue keeps sounding from
        /// another source.
        /// </summary>
        void StopNetwork()
        {
            if (networkTone) networkTone.Stop();
            if (!Catalog) return;
            foreach (var source in voices)
                if (source && (source.clip == Catalog.Clip(Sound.LosingConnection)
                               || source.clip == Catalog.Clip(Sound.ConnectionLost))) source.Stop();
        }
        /// <summary>
        /// Loss cues go to NetworkTone instead. Other cues are rate-limited per Sound, using the
        /// `last` timestamps and the limits chosen below.
        /// </summary>
        AudioSource Play(Sound sound, Vector3 position, bool spatial, float gain, AudioClip custom = null)
        {
            if (sound == Sound.LosingConnection || sound == Sound.ConnectionLost)
                return NetworkTone(sound, sound == Sound.LosingConnection ? .6f : .55f, gain);
            if (!Catalog) return null;
            float limit = sound == Sound.Keyboard ? .065f
                : sound == Sound.Icon || sound == Sound.MenuHover || sound == Sound.BigHover ? .065f
                : sound == Sound.ZombieBang ? .35f : sound is Sound.MetalBang or Sound.DirtBang or Sound.FenceBang ? .25f
                : sound is Sound.Wrench or Sound.Screwdriver ? .22f : sound == Sound.ZombieRoar ? 3f : .025f;
            // Example: two Wrench calls .1 s apart; the second returns null because .1 < .22.
            if (last.TryGetValue(sound, out float previous) && Time.unscaledTime - previous < limit) return null;
            var clip = custom ? custom : Catalog.Clip(sound);
            if (!clip) return null;
            // The timestamp is stored only after a clip is found, so a missing clip does not block
            // later calls.
            last[sound] = Time.unscaledTime;
            AudioSource source = null;
            // An idle voice is reused first. Otherwise the pool grows to 32, and after that the
            // front voice is stolen, stopped and moved to the back.
            foreach (var candidate in voices) if (candidate && !candidate.isPlaying) { source = candidate; break; }
            if (!source)
            {
                if (voices.Count < 32) { source = Source("One shot"); voices.Add(source); }
                else { source = voices[0]; voices.RemoveAt(0); voices.Add(source); source.Stop(); }
            }
            source.transform.position = position; source.spatialBlend = spatial ? 1f : 0f;
            // LampDestroyed keeps full volume out to 8 units instead of 3.
            source.minDistance = sound == Sound.LampDestroyed ? 8f : 3f; source.maxDistance = 60f;
            source.pitch = sound == Sound.Keyboard ? Random.Range(.94f, 1.07f) : 1f;
            source.volume = Catalog.Volume(sound) * Mathf.Clamp01(gain); source.panStereo = 0f;
            source.loop = false; source.clip = clip; source.Play();
            // Each play raises this voice's count, so older tails and fades see a different value
            // and stop touching it.
            voicePlays.TryGetValue(source, out int generation); voicePlays[source] = ++generation;
            if (sound == Sound.GameShot || sound == Sound.Gunshot)
                StartCoroutine(ShotTail(source, clip, source.volume, generation));
            // Keyboard ticks are cut after 60 ms of DSP time, so fast typing gives short separate
            // clicks.
            if (sound == Sound.Keyboard) source.SetScheduledEndTime(AudioSettings.dspTime + .06f);
            EventsPlayed++; LastEvent = sound;
            return source;
        }
        /// <summary>
        /// Duration is the clip length, or `seconds` clamped between .02 and the clip length. The
        /// fade lasts min(.16, 45% of duration) and scales volume by a smoothstep of the time left.
        /// The loop ends when the source stops, changes clip or is played again.
        /// </summary>
        IEnumerator ShotTail(AudioSource source, AudioClip clip, float volume, int generation, float seconds = -1f)
        {
            float duration = seconds < 0f ? clip.length : Mathf.Min(clip.length, Mathf.Max(.02f, seconds));
            float fade = Mathf.Min(.16f, duration * .45f), start = Time.unscaledTime, end = start + duration;
            while (source && source.isPlaying && source.clip == clip
                   && voicePlays.TryGetValue(source, out int current) && current == generation)
            {
                source.volume = volume * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((end - Time.unscaledTime) / fade));
                if (Time.unscaledTime >= end) { source.Stop(); yield break; }
                yield return null;
            }
        }
        /// <summary>
        /// Not pooled: each call makes a new child source, spatial under an anchor or 2D under the
        /// service. It is registered for radio filtering and returned to the caller.
        /// </summary>
        public static AudioSource Loop(Sound cue, Transform anchor, float gain = 1f)
        {
            var service = Instance; if (!service || !Catalog || !Catalog.Clip(cue)) return null;
            var source = service.Source(cue.ToString(), anchor);
            source.clip = Catalog.Clip(cue); source.loop = true; source.spatialBlend = anchor ? 1f : 0f;
            source.minDistance = 3f; source.maxDistance = 55f; source.volume = Catalog.Volume(cue) * gain;
            source.Play();
            return source;
        }
        /// <summary>
        /// Stores each owner's last target and the frame of its last report. A sound plays when the
        /// target changes, or when the owner skipped at least one frame, so steady hovering stays
        /// silent. A null target is recorded without sound.
        /// </summary>
        public static void Hover(object owner, object target, Sound sound = Sound.Icon)
        {
            var service = Instance; if (!service || owner == null) return;
            service.hovered.TryGetValue(owner, out object previous);
            service.hovered[owner] = target;
            service.hoverFrames.TryGetValue(owner, out int frame);
            service.hoverFrames[owner] = Time.frameCount;
            if (target != null && (!Equals(previous, target) || Time.frameCount - frame > 1)) Ui(sound);
        }
        /// <summary>
        /// The wired set keeps callbacks from being added twice, since Update calls this for the
        /// settings menu every half second.
        /// </summary>
        public static void WireUi(VisualElement root)
        {
            var service = Instance; if (!service || root == null) return;
            root.Query<Button>().ForEach(button =>
            {
                if (!service.wired.Add(button)) return;
                button.RegisterCallback<PointerEnterEvent>(_ => { if (button.enabledInHierarchy) Ui(Sound.Icon); });
                button.RegisterCallback<ClickEvent>(_ => { if (button.enabledInHierarchy) Ui(Sound.Icon); });
            });
        }
        public static void CheckRobot(Transform robot) => Instance?.StartCoroutine(Instance.CheckSequence(robot));
        /// <summary>
        /// Waits for the scanner clip, or .1 s without one, then plays ScreenOn and fades it
        /// linearly over its last min(1, duration) seconds. A 3 s clip stays full until 2 s, then
        /// drops to 0 at 3 s. It stops early if the robot is destroyed.
        /// </summary>
        IEnumerator CheckSequence(Transform robot)
        {
            var scanner = robot ? At(Sound.RobotCheck, robot.position) : null;
            yield return new WaitForSecondsRealtime(scanner && scanner.clip ? scanner.clip.length : .1f);
            if (!robot) yield break;
            var screen = At(Sound.ScreenOn, robot.position);
            if (!screen) yield break;
            float duration = screen.clip.length, volume = screen.volume;
            for (float t = 0; t < duration; t += Time.unscaledDeltaTime)
            {
                if (!screen || !screen.isPlaying) yield break;
                screen.volume = volume * Mathf.Clamp01((duration - t) / Mathf.Min(1f, duration));
                yield return null;
            }
        }
        float radioVoiceAt;
        /// <summary>
        /// Each call cuts the previous syllable and plays a slightly randomized pitch; calls within
        /// .06 s of the last are dropped.
        /// </summary>
        public static void VoiceCharacter()
        {
            var service = Instance; if (!service || !Catalog || Time.unscaledTime < service.radioVoiceAt) return;
            var clip = Catalog.Clip(Sound.RadioVoice); if (!clip) return;
            if (!service.radioVoice) service.radioVoice = service.Source("Radio briefing / letter voice");
            var source = service.radioVoice;
            source.Stop(); source.clip = clip; source.loop = false; source.spatialBlend = 0f;
            source.pitch = Random.Range(.97f, 1.03f); source.volume = Catalog.Volume(Sound.RadioVoice);
            source.Play();
            // Voiced glyphs are sparse samples, while silence is zero-width; a tiny DSP cutoff prevents chatter speeding up the voice.
            source.SetScheduledEndTime(AudioSettings.dspTime + .055);
            service.radioVoiceAt = Time.unscaledTime + .06f;
            EventsPlayed++; LastEvent = Sound.RadioVoice;
        }
        public static void StopRadioVoice()
        {
            if (!active) return;
            if (active.radioVoice) active.radioVoice.Stop();
            active.radioVoiceAt = 0f;
        }
        /// <summary>
        /// When the zombie targets a player, the cue plays unspatialized. Gain falls linearly to
        /// zero at 40 units, so 20 units gives .5. Pan is the direction dotted with the player's
        /// right, scaled by .7. Other zombies play in world space.
        /// </summary>
        public static void Zombie(ZombieActor zombie, Sound sound)
        {
            if (!zombie) return;
            var player = zombie.targetOverride ? zombie.targetOverride.GetComponent<LanriRaPlayer>() : null;
            if (player)
            {
                var delta = zombie.transform.position - player.transform.position;
                float gain = Mathf.Clamp01(1f - delta.magnitude / 40f);
                var source = Ui(sound, gain);
                if (source) source.panStereo = Mathf.Clamp(Vector3.Dot(delta.normalized, player.transform.right) * .7f, -.7f, .7f);
            }
            else At(sound, zombie.transform.position);
        }
        /// <summary>
        /// Adds ZombieAudio only if the zombie lacks it, so repeated calls are harmless.
        /// </summary>
        public static void WatchZombie(ZombieActor zombie)
        { if (zombie && !zombie.GetComponent<ZombieAudio>()) zombie.gameObject.AddComponent<ZombieAudio>(); }
        /// <summary>
        /// The pcGame flag is set only when the component is first added.
        /// </summary>
        public static void Footsteps(GameObject owner, bool game = false)
        { if (owner && !owner.GetComponent<MovementAudio>()) owner.AddComponent<MovementAudio>().pcGame = game; }
        /// <summary>
        /// Impacts under 1.5 are ignored and gain is impact / 10, so 10 or more plays at full
        /// volume. The checks run in order: zombie, fence or gate, then metal by object name or
        /// material name. Any other surface makes no sound.
        /// </summary>
        public static void Collision(Collision collision, Vector3 point)
        {
            float impact = collision.relativeVelocity.magnitude; if (impact < 1.5f) return;
            if (collision.collider.GetComponentInParent<ZombieActor>()) { At(Sound.ZombieBang, point, Mathf.Clamp01(impact / 10f)); return; }
            string name = collision.collider.name.ToLowerInvariant();
            if (name.Contains("fence") || collision.collider.GetComponentInParent<LocationGate>()) { At(Sound.FenceBang, point, Mathf.Clamp01(impact / 10f)); return; }
            var surface = collision.collider.GetComponent<Renderer>(); if (!surface) surface = collision.collider.GetComponentInParent<Renderer>();
            // The charging building counts as a metal bounce surface.
            bool metal = LandscapeCollisions.IsChargeBuilding(collision.collider.gameObject) || name.Contains("station") || name.Contains("container") || name.Contains("ship");
            if (surface) foreach (var material in surface.sharedMaterials)
                {
                    if (!material) continue;
                    string text = material.name.ToLowerInvariant();
                    if (text.Contains("metal") || text.Contains("cargo") || text.Contains("excavator")
                        || text.Contains("moon_details") || text.Contains("modem")) metal = true;
                }
            if (metal) At(Sound.MetalBang, point, Mathf.Clamp01(impact / 10f));
        }
        void Update()
        {
            var scene = SceneManager.GetActiveScene();
            // A new scene handle drops cached scene objects, hover state and loss state, stops
            // every pooled voice, and destroys the scene loops.
            if (sceneHandle != scene.handle)
            {
                sceneHandle = scene.handle; link = null; pc = null; weather = null; operatorRoom = null;
                hovered.Clear(); hoverFrames.Clear(); resolveAt = 0f;
                foreach (var source in voices) if (source) source.Stop();
                StopNetwork();
                if (hacker) hacker.Stop(); lossKind = 0; lossSatellite = -1;
                foreach (var source in new[] { inside, outside, roomAmbient, vent, engine, acceleration, ride, concreteRide, metalRide, radiation })
                    if (source) Destroy(source.gameObject);
                inside = outside = roomAmbient = vent = engine = acceleration = ride = concreteRide = metalRide = radiation = null;
                wasLow = false;
            }
            // Music plays only on the menu scene or while story credits are visible; otherwise the
            // desired clip is null and the music fades to silence.
            bool menu = scene.name.Equals("MENU", System.StringComparison.OrdinalIgnoreCase);
            desiredMusic = Catalog ? (menu ? Catalog.Clip(Sound.MenuMusic)
                : StationStoryFlow.Active && StationStoryFlow.Active.CreditsVisible ? Catalog.Clip(Sound.CreditsMusic) : null) : null;
            if (!music) { music = Source("Menu / credits music"); music.volume = 0f; }
            float target = desiredMusic && Catalog ? Catalog.Volume(menu ? Sound.MenuMusic : Sound.CreditsMusic) : 0f;
            // A clip change fades the old music out at .7 per second before swapping. The same
            // clip then fades toward its target at .5 per second, so reaching .35 from silence
            // takes .7 s.
            if (music.clip != desiredMusic)
            {
                music.volume = Mathf.MoveTowards(music.volume, 0f, Time.unscaledDeltaTime * .7f);
                if (music.volume < .001f)
                {
                    music.Stop(); music.clip = desiredMusic; music.loop = true;
                    if (desiredMusic) music.Play();
                }
            }
            else music.volume = Mathf.MoveTowards(music.volume, target, Time.unscaledDeltaTime * .5f);
            // The half-second scan registers every scene AudioSource, finds Operator objects, and
            // builds loops that are missing.
            if (Time.unscaledTime >= resolveAt)
            {
                resolveAt = Time.unscaledTime + .5f;
                foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None)) Register(source);
                if (scene.name == "Operator")
                {
                    if (!link) link = FindFirstObjectByType<ScavengerLink>();
                    if (!weather) weather = MoonWeatherSystem.Active;
                    if (!pc) pc = FindFirstObjectByType<PcMonitorTerminal>();
                    if (!operatorRoom) operatorRoom = FindFirstObjectByType<StationRoomLighting>();
                    var player = FindFirstObjectByType<FirstPersonController>(); if (player) Footsteps(player.gameObject);
                    // Ambience loops are built once per scene, when weather exists, at volume 0;
                    // Fade brings them up from there.
                    if (weather && !inside)
                    {
                        inside = Loop(Sound.BaseAmbient, null, 0f);
                        outside = Loop(Sound.MoonAmbient, null, 0f);
                        roomAmbient = Loop(Sound.OperatorRoomAmbient, null, 0f);
                        var ventilation = new GameObject("Base / quiet spatial ventilation");
                        SceneManager.MoveGameObjectToScene(ventilation, scene);
                        // The vent sits at the shelter centre, raised by 30% of the shelter
                        // height.
                        ventilation.transform.position = weather.shelterCenter + Vector3.up * weather.shelterSize.y * .3f;
                        vent = Loop(Sound.Ventilation, ventilation.transform, .045f);
                        ventilation.AddComponent<EnvironmentalMotes>().Configure(null, PlayerBody.Scale);
                        if (vent) { vent.minDistance = 2f; vent.maxDistance = 30f; }
                    }
                    // Rover loops are parented to the robot at volume 0, and are built only when
                    // acceleration is missing.
                    if (link && link.robot && !acceleration)
                    {
                        engine = Loop(Sound.Engine, link.robot, 0f);
                        acceleration = Loop(Sound.Acceleration, link.robot, 0f);
                        ride = Loop(Sound.MoonRide, link.robot, 0f);
                        concreteRide = Loop(Sound.ConcreteRide, link.robot, 0f);
                        metalRide = Loop(Sound.MetalRide, link.robot, 0f);
                        radiation = Loop(Sound.Radiation, link.robot, 0f);
                    }
                }
                var settings = FindFirstObjectByType<GameSettingsMenu>(); if (settings && settings.Root != null) WireUi(settings.Root);
            }
            bool transmitting = link && link.Connected && link.robotCamera && link.robotCamera.enabled;
            // Linear fade across the network tone's last networkFade seconds, then a stop at
            // networkEnds.
            if (networkTone && networkTone.isPlaying)
            {
                if (Time.unscaledTime >= networkEnds) networkTone.Stop();
                else networkTone.volume = networkVolume * Mathf.Clamp01((networkEnds - Time.unscaledTime) / networkFade);
            }
            if (tool)
            {
                // The tool loop aims for the stroke gain until toolUntil, then for 0, and stops
                // once it is nearly silent.
                float targetGain = Time.unscaledTime < toolUntil ? toolGain : 0f;
                tool.volume = Mathf.MoveTowards(tool.volume, targetGain, Time.unscaledDeltaTime * 5f);
                if (targetGain == 0f && tool.volume < .001f) tool.Stop();
            }
            // Transmission ramps at 5 per second, so filters reach full effect .2 s after the
            // camera link starts.
            transmission = Mathf.MoveTowards(transmission, transmitting ? 1f : 0f, Time.unscaledDeltaTime * 5f);
            float noise = link ? link.Noise : 0f;
            // The loop runs backward so that entries whose source was destroyed can be removed in
            // place.
            for (int i = channels.Count - 1; i >= 0; i--)
            {
                var item = channels[i];
                if (!item.source) { channels.RemoveAt(i); continue; }
                bool active = transmission > .001f;
                item.low.enabled = item.high.enabled = item.distortion.enabled = active;
                if (item.roomRadio)
                {
                    item.distortion.enabled = false;
                    // Room: the CRT itself, filtered through its own loudspeaker — never mixed into the robot radio.
                    if (active)
                    {
                        // At full transmission the room radio is low-passed down to 1800 Hz and
                        // high-passed at 80 Hz, with no distortion.
                        item.low.cutoffFrequency = Mathf.Lerp(22000f, 1800f, transmission);
                        item.high.cutoffFrequency = 80f * transmission;
                    }
                    continue;
                }
                if (!active) continue;
                // Robot radio at full transmission: noise 0 gives a 4400 Hz cutoff and .13
                // distortion; noise 1 gives 900 Hz and .48.
                item.low.cutoffFrequency = Mathf.Lerp(22000f, Mathf.Lerp(4400f, 900f, noise), transmission);
                item.high.cutoffFrequency = 120f * transmission;
                item.distortion.distortionLevel = transmission * Mathf.Lerp(.13f, .48f, noise);
            }
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Ui(Sound.Escape);
            if (weather)
            {
                var viewCamera = weather.ViewCamera;
                // A missing view camera gives an infinite position, which OperatorRoomWeight maps
                // to 0.
                float room = OperatorRoomWeight(viewCamera ? viewCamera.transform.position : Vector3.positiveInfinity);
                float shelter = viewCamera && weather.IsSheltered(viewCamera.transform.position) ? 1f : 0f;
                Fade(roomAmbient, room * (Catalog ? Catalog.Volume(Sound.OperatorRoomAmbient) : .22f));
                // Room and shelter weights split the ambience. At room .5 inside the shelter, room
                // and base ambience each get half their volume and the moon ambience gets none.
                Fade(inside, (1f - room) * shelter * (Catalog ? Catalog.Volume(Sound.BaseAmbient) : .25f));
                Fade(outside, (1f - room) * (1f - shelter) * (Catalog ? Catalog.Volume(Sound.MoonAmbient) : .25f));
                Fade(vent, (1f - room) * .045f * (Catalog ? Catalog.Volume(Sound.Ventilation) : .65f));
            }
            if (link && link.state && link.Drive && Catalog)
            {
                // Horizontal speed as a fraction of maximum forward speed; dividing by at least 1
                // keeps it finite.
                float speed = Mathf.Clamp01(Vector3.ProjectOnPlane(link.Drive.Body.linearVelocity, Vector3.up).magnitude
                                            / Mathf.Max(1f, link.Drive.MaximumForwardSpeed));
                bool live = link.robot.gameObject.activeInHierarchy && link.state.HasSignal;
                // The engine idles at .09 of catalog volume and rises to .29 at full speed, while
                // pitch goes from .7 to 1.45.
                Fade(engine, live ? (.09f + .20f * speed) * Catalog.Volume(Sound.Engine) : 0f);
                if (engine) engine.pitch = .7f + speed * .75f;
                Fade(acceleration, live ? speed * .24f * Catalog.Volume(Sound.Acceleration) : 0f);
                if (acceleration) acceleration.pitch = .75f + speed * .7f;
                if (Time.unscaledTime >= surfaceAt) { surfaceAt = Time.unscaledTime + .12f; SampleSurface(); }
                // The wheels are silent while airborne or overturned, and only the loop matching
                // the sampled ground gets volume.
                float wheelGain = live && !link.Drive.Airborne && !link.Drive.IsOverturned ? speed * .3f : 0f;
                Fade(ride, groundRide == Sound.MoonRide ? wheelGain * Catalog.Volume(Sound.MoonRide) : 0f);
                if (ride) ride.pitch = .8f + speed * .5f;
                Fade(concreteRide, groundRide == Sound.ConcreteRide ? wheelGain * Catalog.Volume(Sound.ConcreteRide) : 0f);
                if (concreteRide) concreteRide.pitch = .8f + speed * .5f;
                Fade(metalRide, groundRide == Sound.MetalRide ? wheelGain * Catalog.Volume(Sound.MetalRide) : 0f);
                if (metalRide) metalRide.pitch = .8f + speed * .5f;
                Fade(radiation, live && link.state.Irradiated ? .2f * Catalog.Volume(Sound.Radiation) : 0f);
                bool low = link.state.LowCharge;
                // The battery cue plays on entering low charge and then at most every 18 s while
                // charge stays low and transmitting.
                if (transmitting && low && (!wasLow || Time.unscaledTime > batteryAt))
                { Ui(Sound.BatteryLow); batteryAt = Time.unscaledTime + 18f; }
                wasLow = low;
                // Powering-down / uplink loss. The PC being powered off is silence, never a failure cue.
                int kind = !transmitting || link.Phase != LinkPhase.Live ? 0
                    : link.Powered ? (link.Uplink == UplinkStatus.OutOfRange || link.Uplink == UplinkStatus.NoSatellite ? 1 : 0)
                    : 2; // unpowered: losing connection
                int satellite = link.UplinkSatelliteIndex;
                // A new losing-connection tone plays when the loss kind changes to nonzero, or
                // when the satellite changes while out of range. The unpowered tone lasts 2 s, and
                // a return to kind 0 cuts it.
                if (kind != 0 && (kind != lossKind || (kind == 1 && satellite != lossSatellite)))
                    NetworkTone(Sound.LosingConnection, kind == 2 ? 2f : .6f);
                if (kind == 0 && networkTone && networkCue == Sound.LosingConnection) networkTone.Stop();
                lossKind = kind; lossSatellite = satellite;
            }
        }
        readonly RaycastHit[] surfaceHits = new RaycastHit[48];
        Sound groundRide = Sound.MoonRide;
        // Downward ray sample: the ground the wheels are on right now picks the rolling cue.
        void SampleSurface()
        {
            // The ray starts .6 robot lengths above the robot and reaches 1.5 lengths + 2 down.
            // The nearest hit counts only if it is flat enough (normal.y ≥ .5) and not part of the
            // robot, a zombie, the player or a carryable. MoonRide is the default when nothing
            // qualifies.
            int n = Physics.RaycastNonAlloc(link.robot.position + Vector3.up * link.Drive.Length * .6f,
                Vector3.down, surfaceHits, link.Drive.Length * 1.5f + 2f, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue; groundRide = Sound.MoonRide;
            for (int i = 0; i < n; i++)
            {
                var hit = surfaceHits[i];
                if (hit.distance >= nearest || hit.normal.y < .5f || hit.transform.IsChildOf(link.robot)
                    || hit.collider.GetComponentInParent<ZombieActor>() || hit.collider.GetComponentInParent<FirstPersonController>()
                    || hit.collider.GetComponentInParent<RepairCarryable>()) continue;
                nearest = hit.distance;
                groundRide = RoverSurfaceAudio.Kind(hit);
            }
        }
        /// <summary>
        /// Unscaled time each Sound last played, used by Play's rate limit.
        /// </summary>
        readonly Dictionary<Sound, float> last = new Dictionary<Sound, float>();
        readonly Dictionary<object, object> hovered = new Dictionary<object, object>();
        readonly Dictionary<object, int> hoverFrames = new Dictionary<object, int>();
        readonly HashSet<VisualElement> wired = new HashSet<VisualElement>();
        int lossSatellite = -1;
        float toolGain = .5f;
        int sceneHandle = -1;
        /// <summary>
        /// Returns the depth inside the room's nearest face divided by edgeBlend, clamped to 0..1.
        /// With a half-size of 3 and a position at local x 2.5, centred on the other axes, edge is
        /// .5, so edgeBlend 1 gives .5. Points outside the room come out negative and clamp to 0.
        /// </summary>
        float OperatorRoomWeight(Vector3 position)
        {
            if (!operatorRoom || !operatorRoom.isActiveAndEnabled || float.IsInfinity(position.x)) return 0f;
            var local = operatorRoom.transform.InverseTransformPoint(position) - operatorRoom.roomCenter;
            var half = operatorRoom.roomSize * .5f;
            float edge = Mathf.Min(half.x - Mathf.Abs(local.x), half.y - Mathf.Abs(local.y), half.z - Mathf.Abs(local.z));
            return Mathf.Clamp01(edge / Mathf.Max(.01f, operatorRoom.edgeBlend));
        }
        /// <summary>
        /// Moves volume at .35 per second, so going from 0 to .2 takes about .57 s; null sources
        /// are skipped.
        /// </summary>
        static void Fade(AudioSource source, float target)
        {
            if (source) source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime * .35f);
        }
    }
}
