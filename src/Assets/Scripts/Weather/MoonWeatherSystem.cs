/*
 * Runs a single scene-wide weather cycle on a countdown and applies its effects to everything
 * outside the shelter boxes. Awake picks the starting weather, fills a two-slot forecast queue and
 * adds the horde component. Each Update then advances the countdown, eases fog density, tint and
 * opacity toward the current weather's targets, publishes shelter boxes and night strength as
 * global shader values, emits or culls exterior particles, and during Meteorite Rain schedules
 * strikes. Other code reads the static Active instance for energy and grip multipliers, camera
 * effects and forecasts. SetWeather resets the countdown and the queue, and AdvanceSchedule shifts
 * the queue forward as each weather ends.
 */
using System;
using System.Collections.Generic;
using MoonThemedGame.Computer;
using MoonThemedGame.Audio;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Weather
{
    /// <summary>
    /// One global weather state. It runs on a fixed schedule and affects everything outside the sealed base.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MoonWeatherSystem : MonoBehaviour
    {
        /// <summary>
        /// Provides the particle material and meteorite prefab. When it is missing, no exterior
        /// particles are created, meteor waves never start and ScheduleStrike returns null.
        /// </summary>
        public MoonWeatherAssets assets;

        [Header("Schedule (seconds)")]
        public WeatherKind startingWeather;
        /// <summary>
        /// Every duration below is read through Duration, which also enforces a floor of one second
        /// in code.
        /// </summary>
        [Min(10f)] public float sunnyDuration = 90f;
        [Min(10f)] public float dustDuration = 75f;
        [Min(10f)] public float toxicityDuration = 75f;
        [Min(10f)] public float meteorDuration = 90f;
        [Min(10f)] public float nightDuration = 100f;
        [Min(10f)] public float cryogenicDuration = 80f;
        [Min(10f)] public float ashDuration = 65f;
        /// <summary>True once LanriRa wave 2 has been cleared. Adds 'the Horde' to the schedule.</summary>
        public bool HordeUnlocked { get; private set; }
        [Header("The Horde (unlocked by clearing LanriRa wave 2)")]
        [Min(10f)] public float hordeDuration = 90f;
        [Range(1, 24)] public int maximumHordeZombies = 12;
        [Min(0.5f)] public float hordeSpawnInterval = 2.5f;
        [Min(0f)] public float hordeContactDamage = 8f;
        [Min(0.1f)] public float hordeRamSpeed = 5f;

        /// <summary>
        /// Set in Awake and OnEnable. Cleared in OnDisable and OnDestroy when it still points here.
        /// Reset to null at subsystem registration, and refilled after scene load by RestoreActive.
        /// </summary>
        public static MoonWeatherSystem Active { get; private set; }
        public WeatherKind Current { get; private set; }
        /// <summary>
        /// Counts down in AdvanceSchedule. It may dip below zero inside that method before the next
        /// duration is added back.
        /// </summary>
        public float Remaining { get; private set; }
        public float CurrentDuration { get; private set; }
        /// <summary>
        /// Seeds the System.Random that only PickAfter uses, so the same seed yields the same
        /// sequence of random forecast picks. Meteor and particle placement use UnityEngine.Random
        /// and do not follow this seed.
        /// </summary>
        public int forecastSeed = 415;

        [Header("Sealed base / world coordinates")]
        public Vector3 shelterCenter;
        [Tooltip("Map-wide impact area. Automatically uses the LAND collider when empty.")]
        public Collider meteorMapSurface;
        public Vector3 shelterSize = new Vector3(12f, 8f, 12f);
        public Bounds[] additionalShelters = Array.Empty<Bounds>();
        public Bounds Shelter => new Bounds(shelterCenter, shelterSize);
        /// <summary>
        /// Capped at four so it matches the four-slot shader arrays. With five additional shelters
        /// the count is 4: the main shelter plus the first three extra boxes. Later extra boxes are
        /// ignored by IsSheltered as well.
        /// </summary>
        public int ShelterCount => Mathf.Min(4, 1 + (additionalShelters?.Length ?? 0));
        /// <summary>
        /// Index 0 is the main shelter and index i is additionalShelters[i - 1]. Callers keep the
        /// index below ShelterCount.
        /// </summary>
        public Bounds GetShelter(int index) => index == 0 ? Shelter : additionalShelters[index - 1];

        [Header("Atmosphere outside the base")]
        [Min(0f)] public float dustDensity = 0.12f;
        [Min(0f)] public float toxicDensity = 0.025f;
        [Range(0f, 1f)] public float toxicOpacity = 0.38f;
        /// <summary>
        /// Time constant for the exponential easing in Update. A larger value makes fog, tint and
        /// opacity follow changes more slowly.
        /// </summary>
        [Min(0.1f)] public float atmosphereTransition = 3f;
        /// <summary>Seconds every weather takes to build up after it starts and to die down before it ends.</summary>
        [Tooltip("Seconds every weather takes to build up after it starts and to die down before it ends.")]
        [Min(0f)] public float atmosphereFadeIn = 8f;
        /// <summary>
        /// Applies to the end of a weather: Intensity scales down over the final atmosphereFadeOut
        /// seconds of Remaining.
        /// </summary>
        [Tooltip("Seconds every weather takes to build up after it starts and to die down before it ends.")]
        [Min(0f)] public float atmosphereFadeOut = 10f;
        /// <summary>
        /// Radiation and Cryogenic Front multipliers, reached only at full Intensity.
        /// EnergyMultiplier and GripMultiplier lerp toward them from 1.
        /// </summary>
        [Min(1f)] public float toxicEnergyMultiplier = 4f;
        [Min(1f)] public float coldEnergyMultiplier = 2f;
        [Range(.1f, 1f)] public float coldGripMultiplier = .45f;

        [Header("Camera frost (seconds)")]
        [Min(.1f)] public float frostBuildSeconds = 14f, frostMeltSeconds = 10f;

        [Header("Meteorites")]
        [Min(5f)] public float warningSeconds = 5f;
        [Min(.2f)] public float fallSeconds = 1.6f;
        /// <summary>Meteorite diameter in metres, chosen randomly for each impact.</summary>
        [Tooltip("Meteorite diameter in metres, chosen randomly for each impact.")]
        public Vector2 meteorDiameterRange = new Vector2(4f, 8f);
        /// <summary>
        /// The order of x and y does not matter, because MeteorInterval takes their min and max and
        /// clamps the low end to 0.4 seconds.
        /// </summary>
        public Vector2 meteorInterval = new Vector2(1.3f, 2.6f);
        /// <summary>
        /// Checked before each meteor in a wave, so a wave stops early once this many strikes are
        /// waiting to land.
        /// </summary>
        [Min(1)] public int maximumPendingStrikes = 8;
        [Range(1, 4)] public int meteorsPerWave = 2;
        /// <summary>
        /// Distance band, in metres, around the robot or camera used when TryFindStrike chooses a
        /// robot-centred strike.
        /// </summary>
        public Vector2 strikeDistance = new Vector2(14f, 45f);
        /// <summary>
        /// Rolled twice in TryFindStrike. The first roll picks robot-centred placement for the
        /// whole search. The second roll, on the first attempt only, picks a 0 to 2.5 m distance.
        /// </summary>
        [Range(0f, 1f)] public float nearbyRobotStrikeChance = .25f;
        /// <summary>
        /// Damage falls off linearly to zero at this radius. With 35 damage and radius 2.5, a robot
        /// 1.25 m away loses 17.5.
        /// </summary>
        [Min(1f)] public float strikeRadius = 2.5f;
        [Min(0f)] public float impactEnergyDamage = 35f;
        [Min(1f)] public float shakeDistance = 20f;
        public LayerMask groundLayers = ~0;

        /// <summary>
        /// Both are eased toward the current weather's targets in Update. SnapAtmosphere jumps them
        /// straight to their targets.
        /// </summary>
        public Color AtmosphereTint { get; private set; } = DustTint;
        public float OpacityLimit { get; private set; } = .96f;
        public float Density { get; private set; }
        /// <summary>
        /// Raised by ScheduleStrike and lowered by ResolveStrike, never below zero. It gates new
        /// waves in Update.
        /// </summary>
        public int PendingStrikes { get; private set; }
        public int Impacts { get; private set; }
        public event Action<WeatherKind> WeatherChanged;
        public event Action<Vector3> Impact;

        private HordeWeatherEvent horde;
        /// <summary>
        /// Two-slot forecast queue. nextOne follows Current, and nextTwo follows nextOne.
        /// </summary>
        private WeatherKind nextOne, nextTwo;
        /// <summary>
        /// While true, the next refill of nextTwo uses the fixed order from Following instead of a
        /// random pick. SetWeather sets it back to true, so the first three weathers after a manual
        /// set follow the fixed cycle.
        /// </summary>
        private bool firstTail = true;
        private static readonly Color DustTint = new Color(.22f, .235f, .25f);
        private static readonly Color RadiationTint = new Color(.17f, .43f, .08f);
        private static readonly Color HordeTint = new Color(.95f, .17f, .035f);
        /// <summary>
        /// Following and PickAfter treat underlying values 0 to cycle-1 as the rotation. Without
        /// the Horde, cycle is KindCount - 1, so the highest value drops out of rotation.
        /// </summary>
        private static readonly int KindCount = Enum.GetValues(typeof(WeatherKind)).Length;
        private System.Random random;
        /// <summary>
        /// Seconds until the next meteor wave. Update drains it more slowly while Intensity is low.
        /// </summary>
        private float nextMeteor;
        /// <summary>
        /// Carries the fractional part of the particle emission budget from one frame to the next.
        /// </summary>
        private float emissionRemainder;
        /// <summary>
        /// Added to elapsed time in Intensity. SetWeather with immediate sets it to
        /// atmosphereFadeIn so the build-up is skipped. Awake leaves it at 0, and AdvanceSchedule
        /// and non-immediate sets set it to 0.
        /// </summary>
        private float intensityLead;
        /// <summary>
        /// Four slots to match the cap in ShelterCount. PublishLighting refreshes only the first
        /// ShelterCount entries.
        /// </summary>
        private readonly Vector4[] lightingMins = new Vector4[4];
        private readonly Vector4[] lightingMaxs = new Vector4[4];
        /// <summary>
        /// Frost amount per robot camera. CameraEffects adds entries lazily, and UpdateFrost
        /// removes them once the camera no longer matches.
        /// </summary>
        private readonly List<FrostCamera> frostCameras = new List<FrostCamera>();
        private sealed class FrostCamera
        {
            public Camera camera;
            public float amount;
        }
        private ScavengerLink scavenger;
        private ParticleSystem particles;
        /// <summary>
        /// Reused buffer for culling particles. Its length also sets the system's maxParticles, so
        /// at most 1200 particles exist.
        /// </summary>
        private readonly ParticleSystem.Particle[] liveParticles = new ParticleSystem.Particle[1200];
        /// <summary>
        /// Per-ray hit buffer. A ray with more than 64 hits keeps only the hits that fit.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[64];

        /// <summary>
        /// Display label. The default branch covers Sunny and any value not listed.
        /// </summary>
        public static string Name(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.MoonDust: return "FOG [MOON DUST]";
                case WeatherKind.Radiation: return "RADIATION";
                case WeatherKind.MeteoriteRain: return "METEORITE RAIN";
                case WeatherKind.DeepNight: return "DEEP NIGHT";
                case WeatherKind.CryogenicFront: return "CRYOGENIC FRONT";
                case WeatherKind.AshenCalm: return "ASHEN CALM";
                case WeatherKind.Horde: return "THE HORDE";
                default: return "SUNNY";
            }
        }
        public static string Effect(WeatherKind kind)
        {
            switch (kind)
            {
                case WeatherKind.MoonDust: return "Low Visibility";
                case WeatherKind.Radiation: return "Drains your energy faster";
                case WeatherKind.MeteoriteRain: return "Meteorites drop from the sky,\nwhen hit - drains your energy";
                case WeatherKind.DeepNight: return "Almost total darkness. Use your headlights.";
                case WeatherKind.CryogenicFront: return "Faster battery drain. Reduced grip. Frost on the camera.";
                case WeatherKind.AshenCalm: return "Slowly falling ash. No penalties.";
                case WeatherKind.Horde: return "Zombies drain energy on contact. Ram them at high speed.";
                default: return "Perfect Weather";
            }
        }

        /// <summary>The connected robot's active camera, otherwise the active main camera.</summary>
        public Camera ViewCamera
        {
            get
            {
                // Cached lazily. While no ScavengerLink exists, each call repeats the scene
                // search.
                if (!scavenger) scavenger = FindFirstObjectByType<ScavengerLink>();
                if (scavenger && scavenger.Connected && scavenger.robotCamera && scavenger.robotCamera.isActiveAndEnabled) return scavenger.robotCamera;
                var main = Camera.main;
                // Returns null when no camera is usable. Callers then fall back to shelterCenter.
                return main && main.isActiveAndEnabled ? main : null;
            }
        }

        /// <summary>
        /// Order matters: Duration and Following must run before SnapAtmosphere, which reads
        /// Current and Remaining. HordeUnlocked starts false, so the initial queue never contains
        /// the Horde.
        /// </summary>
        private void Awake()
        {
            Active = this;
            random = new System.Random(forecastSeed);
            Current = startingWeather;
            // With intensityLead at 0, elapsed time starts at 0. Intensity is therefore 0 here and
            // the snap below starts with zero fog density that builds up over atmosphereFadeIn.
            CurrentDuration = Remaining = Duration(Current);
            nextOne = Following(Current); nextTwo = Following(nextOne);
            nextMeteor = MeteorInterval(); CreateParticles(); SnapAtmosphere();
            horde = gameObject.AddComponent<HordeWeatherEvent>();
            horde.Initialize(this);
        }

        /// <summary>
        /// The one-second floor keeps each loop in AdvanceSchedule adding positive time. A zero
        /// duration would otherwise make that loop run forever.
        /// </summary>
        public float Duration(WeatherKind kind)
        {
            float value;
            switch (kind)
            {
                case WeatherKind.MoonDust: value = dustDuration; break;
                case WeatherKind.Radiation: value = toxicityDuration; break;
                case WeatherKind.MeteoriteRain: value = meteorDuration; break;
                case WeatherKind.DeepNight: value = nightDuration; break;
                case WeatherKind.CryogenicFront: value = cryogenicDuration; break;
                case WeatherKind.AshenCalm: value = ashDuration; break;
                case WeatherKind.Horde: value = hordeDuration; break;
                default: value = sunnyDuration; break;
            }
            return Mathf.Max(1f, value);
        }
        /// <summary>
        /// Index 0 describes nextOne, which starts in Remaining seconds. Any other index describes
        /// nextTwo. Example: with 30 s remaining and a 75 s nextOne, nextTwo starts in 105 s.
        /// </summary>
        public WeatherForecast Forecast(int index) => index == 0
            ? new WeatherForecast(nextOne, Remaining, Duration(nextOne))
            : new WeatherForecast(nextTwo, Remaining + Duration(nextOne), Duration(nextTwo));
        /// <summary>
        /// Tests full 3D containment against each of the first ShelterCount boxes.
        /// </summary>
        public bool IsSheltered(Vector3 position)
        {
            for (int i = 0; i < ShelterCount; i++) if (GetShelter(i).Contains(position)) return true;
            return false;
        }

        /// <summary>True if a point lies under the horizontal footprint of any shelter, widened by the margin.</summary>
        public bool IsBaseFootprint(Vector3 position, float margin = 2f)
        {
            for (int i = 0; i < ShelterCount; i++)
            {
                // Expand adds to the total size, so margin * 2 widens each side by margin on x and
                // z only. A 12 m shelter centred at x 0 with margin 3 spans -9 to 9, and height is
                // never tested.
                var shelter = GetShelter(i); shelter.Expand(new Vector3(margin * 2f, 0f, margin * 2f));
                if (position.x >= shelter.min.x && position.x <= shelter.max.x
                    && position.z >= shelter.min.z && position.z <= shelter.max.z) return true;
            }
            return false;
        }

        public float Intensity
        {
            get
            {
                // Example with fade-in 8, fade-out 10 and duration 75. At 4 s elapsed, fadeIn is
                // 0.5, SmoothStep of that is 0.5, and fadeOut is 1, so Intensity is 0.5. It falls
                // to 0 as Remaining reaches 0. When intensityLead equals fadeIn, the build-up
                // factor is 1 from the start.
                float elapsed = CurrentDuration - Remaining + intensityLead;
                float fadeIn = atmosphereFadeIn > 0f ? Mathf.Clamp01(elapsed / atmosphereFadeIn) : 1f;
                float fadeOut = atmosphereFadeOut > 0f ? Mathf.Clamp01(Remaining / atmosphereFadeOut) : 1f;
                return Mathf.SmoothStep(0f, 1f, fadeIn)
                      * Mathf.SmoothStep(0f, 1f, fadeOut);
            }
        }

        public float NightIntensity => Current == WeatherKind.DeepNight ? Intensity : 0f;

        /// <summary>Scales energy drain outside shelter; Radiation and Cryogenic Front raise it.</summary>
        public float EnergyMultiplier(Vector3 position)
        {
            // Sheltered positions always get 1. Outside, Radiation at Intensity 0.5 with
            // multiplier 4 gives Lerp(1, 4, 0.5) = 2.5.
            if (IsSheltered(position)) return 1f;
            return Mathf.Lerp(1f, Current == WeatherKind.Radiation ? toxicEnergyMultiplier
                : Current == WeatherKind.CryogenicFront ? coldEnergyMultiplier : 1f, Intensity);
        }
        /// <summary>Cryogenic Front reduces wheel traction outside shelter.</summary>
        public float GripMultiplier(Vector3 position)
        {
            // At full Intensity outside shelter the grip factor equals coldGripMultiplier, 0.45 by
            // default.
            if (Current != WeatherKind.CryogenicFront || IsSheltered(position)) return 1f;
            return Mathf.Lerp(1f, coldGripMultiplier, Intensity);
        }

        private bool IsRobotCamera(Camera camera)
        {
            if (!scavenger) scavenger = FindFirstObjectByType<ScavengerLink>();
            return scavenger && camera && camera == scavenger.robotCamera;
        }
        /// <summary>x: night intensity, y: cryogenic frost, z: Unity time.</summary>
        public Vector4 CameraEffects(Camera camera)
        {
            // Cameras other than the robot camera get night intensity but always zero frost, and
            // they are not tracked.
            if (!IsRobotCamera(camera)) return new Vector4(NightIntensity, 0f, Time.time);
            var frost = frostCameras.Find(f => f.camera == camera);
            // A newly seen robot camera starts with no frost. UpdateFrost moves it from there on
            // later frames.
            if (frost == null) { frost = new FrostCamera { camera = camera }; frostCameras.Add(frost); }
            return new Vector4(NightIntensity, frost.amount, Time.time);
        }
        /// <summary>
        /// Iterates backwards so entries can be removed mid-loop. The target is the current
        /// Intensity, so frost can settle below 1 during fades. With a 14 s build time, frost rises
        /// by at most 1/14 per second.
        /// </summary>
        private void UpdateFrost(float dt)
        {
            for (int i = frostCameras.Count - 1; i >= 0; i--)
            {
                var frost = frostCameras[i];
                if (!IsRobotCamera(frost.camera)) { frostCameras.RemoveAt(i); continue; }
                float target = Current == WeatherKind.CryogenicFront && !IsSheltered(frost.camera.transform.position) ? Intensity : 0f;
                float seconds = target > frost.amount ? frostBuildSeconds : frostMeltSeconds;
                frost.amount = Mathf.MoveTowards(frost.amount, target, Mathf.Max(0f, dt) / Mathf.Max(.1f, seconds));
            }
        }
        /// <summary>
        /// Values at or above cycle map to Sunny, and the rest step up by one and wrap. For
        /// example, with KindCount 8 and the Horde locked, cycle is 7: value 6 wraps to 0 and value
        /// 7 maps to Sunny.
        /// </summary>
        private WeatherKind Following(WeatherKind kind)
        {
            int cycle = HordeUnlocked ? KindCount : KindCount - 1;
            return (int)kind >= cycle ? WeatherKind.Sunny : (WeatherKind)(((int)kind + 1) % cycle);
        }

        /// <summary>Called by the LanriRa invasion. Clearing wave 2 or later permanently unlocks The Horde and starts it.</summary>
        public void RecordCosmonautsWaveCleared(int wave)
        {
            // Acts only once, only for wave 2 or later, and only in the scene named Operator.
            // Passing immediate false lets the Horde fade in through Intensity and the easing in
            // Update rather than snapping.
            if (wave < 2 || HordeUnlocked || gameObject.scene.name != "Operator") return;
            HordeUnlocked = true;
            SetWeather(WeatherKind.Horde, immediate: false);
        }

        /// <summary>
        /// Slots past ShelterCount keep whatever they last held. The count is published alongside
        /// the arrays.
        /// </summary>
        private void PublishLighting()
        {
            Shader.SetGlobalFloat("_MoonDeepNight", NightIntensity);
            for (int i = 0; i < ShelterCount; i++)
            {
                lightingMins[i] = GetShelter(i).min;
                lightingMaxs[i] = GetShelter(i).max;
            }
            Shader.SetGlobalInt("_MoonWeatherShelterCount", ShelterCount);
            Shader.SetGlobalVectorArray("_MoonWeatherShelterMins", lightingMins);
            Shader.SetGlobalVectorArray("_MoonWeatherShelterMaxs", lightingMaxs);
        }
        /// <summary>
        /// A duration of zero or less falls back to Duration(kind). The random generator is created
        /// here if SetWeather runs before Awake. The queue is rebuilt in fixed order, and
        /// WeatherChanged fires after all state is set.
        /// </summary>
        public void SetWeather(WeatherKind kind, float duration = -1f, bool immediate = true)
        {
            if (random == null) random = new System.Random(forecastSeed);
            Current = kind; CurrentDuration = Remaining = duration > 0f ? duration : Duration(kind);
            nextOne = Following(kind); nextTwo = Following(nextOne); firstTail = true;
            intensityLead = immediate ? atmosphereFadeIn : 0f;
            nextMeteor = MeteorInterval(); if (immediate) SnapAtmosphere(); WeatherChanged?.Invoke(Current);
        }
        /// <summary>
        /// Density uses the current Intensity, so snapping at the start of a non-immediate weather
        /// still gives zero fog.
        /// </summary>
        public void SnapAtmosphere()
        {
            Density = TargetDensity * Intensity;
            AtmosphereTint = TargetTint;
            OpacityLimit = TargetOpacity;
            PublishLighting();
        }
        /// <summary>
        /// Negative steps are ignored. The overshoot carries into the next weather, so time is not
        /// lost. Example: 5 s remaining and a 20 s step leave -15; a 75 s next weather then leaves
        /// 60. A step spanning several weathers fires WeatherChanged once for each.
        /// </summary>
        public void AdvanceSchedule(float seconds)
        {
            Remaining -= Mathf.Max(0f, seconds);
            while (Remaining <= 0f)
            {
                Current = nextOne;
                nextOne = nextTwo;
                nextTwo = firstTail ? Following(nextOne) : PickAfter(nextOne);
                firstTail = false;
                CurrentDuration = Duration(Current);
                Remaining += CurrentDuration; intensityLead = 0f;
                nextMeteor = MeteorInterval(); WeatherChanged?.Invoke(Current);
            }
        }
        /// <summary>
        /// Examples: with (1.3, 2.6) the result lies between 1.3 and 2.6; with (3, 1) it lies
        /// between 1 and 3; with (0.1, 0.2) it is always 0.4.
        /// </summary>
        private float MeteorInterval()
        {
            float low = Mathf.Max(.4f, Mathf.Min(meteorInterval.x, meteorInterval.y));
            return UnityEngine.Random.Range(low, Mathf.Max(low, Mathf.Max(meteorInterval.x, meteorInterval.y)));
        }
        /// <summary>Map bounds used exclusively for choosing where a meteorite may fall.</summary>
        public Bounds MeteorMapBounds
        {
            // Walks every collider under this scene's roots and keeps the smallest enabled,
            // non-trigger collider named LAND (any case) or any TerrainCollider. Because the
            // result is cached in the field, the walk repeats on every call only while nothing
            // matches.
            get
            {
                if (!meteorMapSurface)
                {
                    foreach (var root in gameObject.scene.GetRootGameObjects())
                    foreach (var collider in root.GetComponentsInChildren<Collider>())
                    {
                        if (!collider.enabled || collider.isTrigger) continue;
                        if (!collider.name.Equals("LAND", StringComparison.OrdinalIgnoreCase) && !(collider is TerrainCollider)) continue;
                        // Prefer the smallest matching LAND/Terrain surface.
                        if (!meteorMapSurface || collider.bounds.size.sqrMagnitude <= meteorMapSurface.bounds.size.sqrMagnitude) meteorMapSurface = collider;
                    }
                }
                // Fallback only until a map surface has been found.
                if (!meteorMapSurface) return new Bounds(shelterCenter, new Vector3(600f, 300f, 600f));
                // Later calls return the cached surface's current bounds.
                return meteorMapSurface.bounds;
            }
        }
        /// <summary>
        /// random.Next(cycle - 1) yields 0 to cycle-2, so the offset is 1 to cycle-1 and the
        /// previous weather is never repeated straight away. With cycle 7 and previous 3, the
        /// result is one of 4, 5, 6, 0, 1 or 2.
        /// </summary>
        private WeatherKind PickAfter(WeatherKind previous)
        {
            int cycle = HordeUnlocked ? KindCount : KindCount - 1;
            return (WeatherKind)(((int)previous + 1 + random.Next(cycle - 1)) % cycle);
        }
        /// <summary>
        /// Only Moon Dust, Radiation and the Horde produce fog. Every other weather eases density
        /// toward zero.
        /// </summary>
        private float TargetDensity => Current == WeatherKind.MoonDust ? dustDensity
            : Current == WeatherKind.Radiation ? toxicDensity : Current == WeatherKind.Horde ? .012f : 0f;
        /// <summary>
        /// The dust tint is the fallback for every weather without its own tint. Since those
        /// weathers have zero density, the tint mostly matters while fog is fading.
        /// </summary>
        private Color TargetTint => Current == WeatherKind.Radiation ? RadiationTint
            : Current == WeatherKind.Horde ? HordeTint : DustTint;
        private float TargetOpacity => Current == WeatherKind.Radiation ? toxicOpacity : Current == WeatherKind.Horde ? .42f : .96f;

        /// <summary>
        /// The schedule advances first so that every later step this frame sees the new weather.
        /// The easing factor does not depend on frame rate: with a 3 s transition, about 1.8% of
        /// the gap remains after 3 s.
        /// </summary>
        private void Update()
        {
            AdvanceSchedule(Time.deltaTime); UpdateFrost(Time.deltaTime);
            float target = TargetDensity * Intensity;
            float t = 1f - Mathf.Exp(-Time.deltaTime * 4f / Mathf.Max(.1f, atmosphereTransition));
            Density = Mathf.Lerp(Density, target, t);
            AtmosphereTint = Color.Lerp(AtmosphereTint, TargetTint, t);
            OpacityLimit = Mathf.Lerp(OpacityLimit, TargetOpacity, t);
            PublishLighting();
            UpdateParticles();
            if (Current == WeatherKind.MeteoriteRain && assets && assets.meteoritePrefab)
            {
                // Intensity is floored at 0.4, so during fades the countdown still drains at 40%
                // speed and the gap between waves is at most 2.5 times longer.
                nextMeteor -= Time.deltaTime * Mathf.Max(.4f, Intensity);
                if (nextMeteor <= 0f)
                {
                    nextMeteor = MeteorInterval();
                    // A failed ground search skips that meteor without retrying. The pending cap
                    // is rechecked before each one.
                    for (int i = 0; i < meteorsPerWave && PendingStrikes < maximumPendingStrikes; i++)
                        if (TryFindStrike(out var point, out var normal)) ScheduleStrike(point, normal);
                }
            }
        }
        /// <summary>
        /// The system has no emission or shape module because UpdateParticles emits every particle
        /// by hand. World simulation space keeps emitted particles in place while the system's
        /// transform follows the camera.
        /// </summary>
        private void CreateParticles()
        {
            if (!assets || !assets.particleMaterial) return;
            var go = new GameObject("Exterior moon dust / haze"); go.transform.SetParent(transform, false);
            particles = go.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = true; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = liveParticles.Length;
            main.startLifetime = 7f; main.startSpeed = 0f;
            var emission = particles.emission; emission.enabled = false;
            var shape = particles.shape; shape.enabled = false;
            var color = particles.colorOverLifetime; color.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 15% of each particle's life and back to zero at its
            // end.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .15f), new GradientAlphaKey(0f, 1f) });
            color.color = g;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = assets.particleMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
        }
        /// <summary>
        /// Culling runs every frame whatever the weather, so particles left over from an earlier
        /// weather are still removed inside shelters. Emission runs only for dust, radiation and
        /// ash.
        /// </summary>
        private void UpdateParticles()
        {
            if (!particles) return;
            // Remove any particle that has drifted inside a shelter.
            int count = particles.GetParticles(liveParticles);
            for (int i = 0; i < count; i++) if (IsSheltered(liveParticles[i].position)) liveParticles[i].remainingLifetime = 0f;
            particles.SetParticles(liveParticles, count);
            bool dust = Current == WeatherKind.MoonDust, toxic = Current == WeatherKind.Radiation, ash = Current == WeatherKind.AshenCalm;
            if (!dust && !toxic && !ash) return;
            // Particles per second at full Intensity: 45 for dust, 18 for ash, 12 for radiation.
            // At 60 fps dust adds 0.75 per frame, so a particle is emitted on about three frames
            // out of four.
            emissionRemainder += Time.deltaTime * (dust ? 45f : ash ? 18f : 12f) * Intensity;
            var camera = ViewCamera;
            // Emission centres on the camera only while it is outside every shelter. Otherwise it
            // centres on the main shelter.
            Vector3 center = camera && !IsSheltered(camera.transform.position) ? camera.transform.position : shelterCenter;
            particles.transform.position = center;
            while (emissionRemainder >= 1f)
            {
                emissionRemainder -= 1f;
                var point = center + new Vector3(UnityEngine.Random.Range(-35f, 35f), UnityEngine.Random.Range(-4f, 7f), UnityEngine.Random.Range(-35f, 35f));
                // A point rejected inside a shelter still uses up one unit of the budget.
                if (IsSheltered(point)) continue;
                particles.Emit(new ParticleSystem.EmitParams { position = point, velocity = ash ? new Vector3(.025f, -.14f, .015f) : new Vector3(dust ? 1.3f : .3f, .04f, .3f),
                    startSize = dust || ash ? UnityEngine.Random.Range(.035f, ash ? .085f : .13f) : UnityEngine.Random.Range(1.3f, 3f),
                    startColor = ash ? new Color(.58f, .61f, .64f, .36f) : dust ? new Color(.7f, .65f, .55f, .3f) : new Color(.3f, .6f, .15f, .055f),
                    startLifetime = ash ? 12f : 7f }, 1);
            }
        }

        /// <summary>Finds ground outside the sealed base for a meteorite.</summary>
        public bool TryFindStrike(out Vector3 point, out Vector3 normal)
        {
            var camera = ViewCamera; var robot = scavenger && scavenger.Connected ? scavenger.state : null;
            var anchor = robot ? robot.transform.position : camera ? camera.transform.position : shelterCenter;
            Vector3 robotCenter = IsSheltered(anchor) ? shelterCenter : anchor;
            var map = MeteorMapBounds;
            bool preferRobot = UnityEngine.Random.value < nearbyRobotStrikeChance;
            for (int attempt = 0; attempt < 32; attempt++)
            {
                var direction = UnityEngine.Random.insideUnitCircle.normalized;
                float distance = attempt == 0 && robot && UnityEngine.Random.value < nearbyRobotStrikeChance
                    ? UnityEngine.Random.Range(0f, 2.5f)
                    : UnityEngine.Random.Range(strikeDistance.x, strikeDistance.y);
                Vector3 candidate = preferRobot ? robotCenter + new Vector3(direction.x, 0f, direction.y) * distance
                    : new Vector3(UnityEngine.Random.Range(map.min.x, map.max.x), map.center.y,
                        UnityEngine.Random.Range(map.min.z, map.max.z));
                // Candidates within 3 m of any shelter footprint are rejected. The ray starts 100
                // m above the higher of the map top and the candidate, and reaches at least 500 m
                // and at least 100 m below the map bottom.
                if (IsBaseFootprint(candidate, 3f)) continue; float top = Mathf.Max(map.max.y, candidate.y) + 100f;
                // RaycastNonAlloc does not sort its hits, so the loop below picks the smallest
                // distance, which is the highest surface.
                int count = Physics.RaycastNonAlloc(new Vector3(candidate.x, top, candidate.z), Vector3.down,
                    groundHits, Mathf.Max(500f, top - map.min.y + 100f), groundLayers, QueryTriggerInteraction.Ignore);
                float nearestDistance = float.MaxValue; int selected = -1;
                for (int i = 0; i < count; i++)
                {
                    var hit = groundHits[i];
                    // Take the highest walkable surface, ignoring robots and the player.
                    if (hit.normal.y < .65f || hit.collider.GetComponentInParent<ScavengerRobotState>()
                        || hit.collider.GetComponentInParent<FirstPersonController>() || hit.distance >= nearestDistance) continue;
                    nearestDistance = hit.distance; selected = i;
                }
                if (selected >= 0) { point = groundHits[selected].point; normal = groundHits[selected].normal; return true; }
            }
            // After 32 failed attempts both outputs are zero vectors.
            point = normal = default; return false;
        }

        public MeteorStrike ScheduleStrike(Vector3 point, Vector3 normal)
        {
            // The shelter test is made 1 m above the ground point, so ground just under a shelter
            // floor is also refused.
            if (!assets || IsSheltered(point + Vector3.up)) return null;
            var go = new GameObject("Meteorite / 5 second impact warning"); go.transform.SetParent(transform, false);
            // Each scheduled strike raises PendingStrikes, and only ResolveStrike lowers it again.
            var strike = go.AddComponent<MeteorStrike>(); strike.Initialize(this, point, normal); PendingStrikes++;
            return strike;
        }
        /// <summary>
        /// Damages every robot in range, not only the connected one. The HUD notice goes only to
        /// the robot owned by the scene's ScavengerLink. Sound, visual effects, camera shake and
        /// the Impact event follow in that order.
        /// </summary>
        internal void ResolveStrike(Vector3 point, Vector3 normal, float diameter = 3f)
        {
            PendingStrikes = Mathf.Max(0, PendingStrikes - 1); Impacts++;
            foreach (var robot in FindObjectsByType<ScavengerRobotState>(FindObjectsSortMode.None))
            {
                float distance = Vector3.Distance(robot.transform.position, point);
                if (distance >= strikeRadius || IsSheltered(robot.transform.position)) continue;
                robot.ApplyEnergyDamage(impactEnergyDamage * (1f - distance / strikeRadius));
                var link = FindAnyObjectByType<ScavengerLink>();
                if (link && link.state == robot) link.GetComponent<ScavengerFeedHud>()?.Notify(Loc.T("METEOR IMPACT - ENERGY LOST"));
            }
            GameAudio.At(Sound.Meteor, point, 1f);
            WeatherImpactFx.Spawn(this, point, normal, diameter);
            MeteorCameraShake.Kick(point, shakeDistance);
            Impact?.Invoke(point);
        }
        private void OnEnable()
        {
            // In menu scenes Active is left as it is, so a menu instance never becomes the active
            // one.
            if (Application.isPlaying && !MainMenuController.IsMenuScene) Active = this;
        }
        private void OnDisable()
        {
            frostCameras.Clear();
            // Shader globals are cleared only when this instance was the active one, so disabling
            // a second instance leaves them alone.
            if (Active == this) { Active = null; Shader.SetGlobalFloat("_MoonDeepNight", 0f); Shader.SetGlobalVector("_MoonWeatherCamera", Vector4.zero); }
        }
        private void OnDestroy() { if (Active == this) Active = null; }
        /// <summary>
        /// Inspector context-menu shortcuts. Each one switches immediately at the full default
        /// duration.
        /// </summary>
        [ContextMenu("Weather / Sunny")] private void Sunny() => SetWeather(WeatherKind.Sunny);
        [ContextMenu("Weather / Moon Dust")] private void Dust() => SetWeather(WeatherKind.MoonDust);
        [ContextMenu("Weather / Radiation")] private void Toxic() => SetWeather(WeatherKind.Radiation);
        [ContextMenu("Weather / Meteorite Rain")] private void Meteors() => SetWeather(WeatherKind.MeteoriteRain);
        [ContextMenu("Weather / Deep Night")] private void Night() => SetWeather(WeatherKind.DeepNight);
        [ContextMenu("Weather / Cryogenic Front")] private void Cold() => SetWeather(WeatherKind.CryogenicFront);
        [ContextMenu("Weather / Ashen Calm")] private void Ash() => SetWeather(WeatherKind.AshenCalm);
        [ContextMenu("Weather / The Horde")] private void Horde() => SetWeather(WeatherKind.Horde);
        /// <summary>
        /// Runs before any scene loads, so the static reference and shader globals start empty even
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { Active = null; Shader.SetGlobalFloat("_MoonDeepNight", 0f); Shader.SetGlobalVector("_MoonWeatherCamera", Vector4.zero); }
        /// <summary>
        /// Runs after the first scene loads. Outside menu scenes it adopts the first enabled
        /// instance if Active is still empty.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]

        private static void RestoreActive()
        {
            if (MainMenuController.IsMenuScene) { Active = null; return; }
            if (!Active)
            {
                var weather = FindFirstObjectByType<MoonWeatherSystem>(); if (weather && weather.isActiveAndEnabled) Active = weather;
            }
        }
    }
}
