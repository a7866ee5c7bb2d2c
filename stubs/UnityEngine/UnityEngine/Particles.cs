// Stand-in for Unity (UnityEngine): ParticleSystem with its modules (structs that write through to the system), real
// particles (emitted, moved by velocity and gravity, aged out by their lifetime as time passes) and ParticleSystemRenderer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Customized = 2 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // ---------------- values ----------------
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : curveMultiplier;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }
            internal float Sample(float time) => Evaluate(time, Random.value);
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0, 0, value); }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get => angularVelocity3D.z; set => angularVelocity3D = new Vector3(0, 0, value); }
            public Vector3 angularVelocity3D { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor, hasRotation;
            Vector3 _position, _velocity, _size3D, _rotation3D, _angular3D; float _lifetime; Color32 _color;
            public Vector3 position { get => _position; set { _position = value; hasPosition = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; hasVelocity = true; } }
            public float startLifetime { get => _lifetime; set { _lifetime = value; hasLifetime = true; } }
            public float startSize { get => _size3D.x; set { _size3D = new Vector3(value, value, value); hasSize = true; } }
            public Vector3 startSize3D { get => _size3D; set { _size3D = value; hasSize = true; } }
            public Color32 startColor { get => _color; set { _color = value; hasColor = true; } }
            public float rotation { get => _rotation3D.z; set { _rotation3D = new Vector3(0, 0, value); hasRotation = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; hasRotation = true; } }
            public float angularVelocity { get => _angular3D.z; set => _angular3D = new Vector3(0, 0, value); }
            public Vector3 angularVelocity3D { get => _angular3D; set => _angular3D = value; }
            /// <summary>
            /// Add never reads this seed and gives each particle a seed from Random. Unity uses a
            /// seed that was set on EmitParams.
            /// </summary>
            public uint randomSeed { get; set; }
        }

        // ---------------- module data ----------------
        internal sealed class MainData : ModuleData
        {
            public float duration = 5f, simulationSpeed = 1f, startDelay, flipRotation;
            public bool loop = true, prewarm, playOnAwake = true, startSize3D, startRotation3D, useUnscaledTime;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
            public MinMaxCurve startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f, startDelayCurve = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
            public Transform customSimulationSpace;
            public int maxParticles = 1000;
        }
        internal sealed class EmissionData : ModuleData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public int burstCount; }
        internal sealed class ShapeData : ModuleData
        {
            public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f, randomDirectionAmount, sphericalDirectionAmount, donutRadius = .2f;
            public Vector3 position, rotation, scale = Vector3.one, boxThickness; public Mesh mesh; public MeshRenderer meshRenderer; public bool alignToDirection;
        }
        internal sealed class OverLifetimeData : ModuleData
        {
            public bool enabled, separateAxes; public ParticleSystemSimulationSpace space;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, size = 1f, speedModifier = 1f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f;
            public float multiplier = 1f; public MinMaxGradient color = Color.white;
        }
        internal sealed class CollisionData : ModuleData
        {
            public bool enabled, enableDynamicColliders = true, sendCollisionMessages; public ParticleSystemCollisionType type; public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality; public MinMaxCurve dampen = 0f, bounce = 1f, lifetimeLoss = 0f;
            public float radiusScale = 1f, minKillSpeed, maxKillSpeed = 10000f; public LayerMask collidesWith = -1;
        }
        internal sealed class NoiseData : ModuleData { public bool enabled, separateAxes, damping = true; public MinMaxCurve strength = 1f, scrollSpeed = 0f; public float frequency = .5f; public int octaveCount = 1; public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High; }
        internal sealed class TrailData : ModuleData { public bool enabled, worldSpace, dieWithParticles = true, inheritParticleColor = true, sizeAffectsWidth = true; public float ratio = 1f, minVertexDistance = .2f; public MinMaxCurve lifetime = 1f, widthOverTrail = 1f; public MinMaxGradient colorOverLifetime = Color.white, colorOverTrail = Color.white; }

        internal abstract class ModuleData { public T Copy<T>() where T : ModuleData => (T)MemberwiseClone(); }

        // The settings live in these objects. Instantiate copies only plain fields of engine components, so a copy
        // keeps the key of the system it was made from and takes a copy of that system's settings on first use.
        MainData _m = new MainData();
        EmissionData _em = new EmissionData();
        ShapeData _sh = new ShapeData();
        OverLifetimeData _col = new OverLifetimeData(), _sol = new OverLifetimeData(), _rol = new OverLifetimeData(), _vol = new OverLifetimeData(),
            _fol = new OverLifetimeData(), _lvol = new OverLifetimeData();
        CollisionData _co = new CollisionData();
        NoiseData _no = new NoiseData();
        TrailData _tr = new TrailData();
        int settingsKey;
        static int lastKey;
        static readonly Dictionary<int, WeakReference<ParticleSystem>> byKey = new Dictionary<int, WeakReference<ParticleSystem>>();

        public ParticleSystem() { TakeKey(); }
        void TakeKey() { lock (byKey) { settingsKey = ++lastKey; byKey[settingsKey] = new WeakReference<ParticleSystem>(this); } }
        void Sync()
        {
            ParticleSystem src = null;
            lock (byKey) if (byKey.TryGetValue(settingsKey, out var w) && w.TryGetTarget(out var t) && ReferenceEquals(t, this)) return;
                else if (w != null) w.TryGetTarget(out src);
            if (src != null)
            {
                _m = src._m.Copy<MainData>(); _em = src._em.Copy<EmissionData>(); _sh = src._sh.Copy<ShapeData>();
                _col = src._col.Copy<OverLifetimeData>(); _sol = src._sol.Copy<OverLifetimeData>(); _rol = src._rol.Copy<OverLifetimeData>();
                _vol = src._vol.Copy<OverLifetimeData>(); _fol = src._fol.Copy<OverLifetimeData>(); _lvol = src._lvol.Copy<OverLifetimeData>();
                _co = src._co.Copy<CollisionData>(); _no = src._no.Copy<NoiseData>(); _tr = src._tr.Copy<TrailData>();
            }
            TakeKey();
        }
        internal MainData m { get { Sync(); return _m; } }
        internal EmissionData em { get { Sync(); return _em; } }
        internal ShapeData sh { get { Sync(); return _sh; } }
        internal OverLifetimeData col { get { Sync(); return _col; } }
        internal OverLifetimeData sol { get { Sync(); return _sol; } }
        internal OverLifetimeData rol { get { Sync(); return _rol; } }
        internal OverLifetimeData vol { get { Sync(); return _vol; } }
        internal CollisionData co { get { Sync(); return _co; } }
        internal NoiseData no { get { Sync(); return _no; } }
        internal TrailData tr { get { Sync(); return _tr; } }

        // Messages (the player loop sends them to every component): a fresh system plays on awake, as in Unity.
        void Awake() { Sync(); live.Clear(); playing = false; paused = false; emitting = true; playTime = 0f; emitDebt = 0f; lastStep = float.NaN; }
        void OnEnable() { if (m.playOnAwake) Play(false); }
        void OnDisable() { live.Clear(); playing = false; paused = false; playTime = 0f; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m.duration; set => s.m.duration = value; }
            public bool loop { get => s.m.loop; set => s.m.loop = value; }
            public bool prewarm { get => s.m.prewarm; set => s.m.prewarm = value; }
            public bool playOnAwake { get => s.m.playOnAwake; set => s.m.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m.startLifetime; set => s.m.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m.startSpeed; set => s.m.startSpeed = value; }
            public bool startSize3D { get => s.m.startSize3D; set => s.m.startSize3D = value; }
            public MinMaxCurve startSize { get => s.m.startSize; set => s.m.startSize = value; }
            public MinMaxCurve startSizeX { get => s.m.startSizeX; set => s.m.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.m.startSizeY; set => s.m.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.m.startSizeZ; set => s.m.startSizeZ = value; }
            public bool startRotation3D { get => s.m.startRotation3D; set => s.m.startRotation3D = value; }
            public MinMaxCurve startRotation { get => s.m.startRotation; set => s.m.startRotation = value; }
            public MinMaxCurve startRotationX { get => s.m.startRotationX; set => s.m.startRotationX = value; }
            public MinMaxCurve startRotationY { get => s.m.startRotationY; set => s.m.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => s.m.startRotationZ; set => s.m.startRotationZ = value; }
            public float flipRotation { get => s.m.flipRotation; set => s.m.flipRotation = value; }
            public MinMaxGradient startColor { get => s.m.startColor; set => s.m.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.m.gravityModifier; set => s.m.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m.simulationSpace; set => s.m.simulationSpace = value; }
            public Transform customSimulationSpace { get => s.m.customSimulationSpace; set => s.m.customSimulationSpace = value; }
            public float simulationSpeed { get => s.m.simulationSpeed; set => s.m.simulationSpeed = value; }
            public bool useUnscaledTime { get => s.m.useUnscaledTime; set => s.m.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m.scalingMode; set => s.m.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.m.cullingMode; set => s.m.cullingMode = value; }
            public ParticleSystemStopAction stopAction { get => s.m.stopAction; set => s.m.stopAction = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => s.m.emitterVelocityMode; set => s.m.emitterVelocityMode = value; }
            public int maxParticles { get => s.m.maxParticles; set => s.m.maxParticles = Math.Max(0, value); }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.em.enabled; set => s.em.enabled = value; }
            public MinMaxCurve rateOverTime { get => s.em.rateOverTime; set => s.em.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.em.rateOverDistance; set => s.em.rateOverDistance = value; }
            public int burstCount { get => s.em.burstCount; set => s.em.burstCount = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sh.enabled; set => s.sh.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.sh.shapeType; set => s.sh.shapeType = value; }
            public float angle { get => s.sh.angle; set => s.sh.angle = value; }
            public float radius { get => s.sh.radius; set => s.sh.radius = value; }
            public float radiusThickness { get => s.sh.radiusThickness; set => s.sh.radiusThickness = value; }
            public float arc { get => s.sh.arc; set => s.sh.arc = value; }
            public float length { get => s.sh.length; set => s.sh.length = value; }
            public float donutRadius { get => s.sh.donutRadius; set => s.sh.donutRadius = value; }
            public float randomDirectionAmount { get => s.sh.randomDirectionAmount; set => s.sh.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => s.sh.sphericalDirectionAmount; set => s.sh.sphericalDirectionAmount = value; }
            public bool alignToDirection { get => s.sh.alignToDirection; set => s.sh.alignToDirection = value; }
            public Vector3 position { get => s.sh.position; set => s.sh.position = value; }
            public Vector3 rotation { get => s.sh.rotation; set => s.sh.rotation = value; }
            public Vector3 scale { get => s.sh.scale; set => s.sh.scale = value; }
            public Vector3 boxThickness { get => s.sh.boxThickness; set => s.sh.boxThickness = value; }
            public Mesh mesh { get => s.sh.mesh; set => s.sh.mesh = value; }
            public MeshRenderer meshRenderer { get => s.sh.meshRenderer; set => s.sh.meshRenderer = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.col.enabled; set => s.col.enabled = value; }
            public MinMaxGradient color { get => s.col.color; set => s.col.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sol.enabled; set => s.sol.enabled = value; }
            public bool separateAxes { get => s.sol.separateAxes; set => s.sol.separateAxes = value; }
            public MinMaxCurve size { get => s.sol.size; set => s.sol.size = value; }
            public MinMaxCurve x { get => s.sol.x; set => s.sol.x = value; }
            public MinMaxCurve y { get => s.sol.y; set => s.sol.y = value; }
            public MinMaxCurve z { get => s.sol.z; set => s.sol.z = value; }
        }
        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s; internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rol.enabled; set => s.rol.enabled = value; }
            public bool separateAxes { get => s.rol.separateAxes; set => s.rol.separateAxes = value; }
            public MinMaxCurve x { get => s.rol.x; set => s.rol.x = value; }
            public MinMaxCurve y { get => s.rol.y; set => s.rol.y = value; }
            public MinMaxCurve z { get => s.rol.z; set => s.rol.z = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.vol.enabled; set => s.vol.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s.vol.space; set => s.vol.space = value; }
            public MinMaxCurve x { get => s.vol.x; set => s.vol.x = value; }
            public MinMaxCurve y { get => s.vol.y; set => s.vol.y = value; }
            public MinMaxCurve z { get => s.vol.z; set => s.vol.z = value; }
            public MinMaxCurve orbitalX { get => s.vol.orbitalX; set => s.vol.orbitalX = value; }
            public MinMaxCurve orbitalY { get => s.vol.orbitalY; set => s.vol.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => s.vol.orbitalZ; set => s.vol.orbitalZ = value; }
            public MinMaxCurve radial { get => s.vol.radial; set => s.vol.radial = value; }
            public MinMaxCurve speedModifier { get => s.vol.speedModifier; set => s.vol.speedModifier = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.co.enabled; set => s.co.enabled = value; }
            public ParticleSystemCollisionType type { get => s.co.type; set => s.co.type = value; }
            public ParticleSystemCollisionMode mode { get => s.co.mode; set => s.co.mode = value; }
            public ParticleSystemCollisionQuality quality { get => s.co.quality; set => s.co.quality = value; }
            public MinMaxCurve dampen { get => s.co.dampen; set => s.co.dampen = value; }
            public MinMaxCurve bounce { get => s.co.bounce; set => s.co.bounce = value; }
            public MinMaxCurve lifetimeLoss { get => s.co.lifetimeLoss; set => s.co.lifetimeLoss = value; }
            public float radiusScale { get => s.co.radiusScale; set => s.co.radiusScale = value; }
            public float minKillSpeed { get => s.co.minKillSpeed; set => s.co.minKillSpeed = value; }
            public float maxKillSpeed { get => s.co.maxKillSpeed; set => s.co.maxKillSpeed = value; }
            public LayerMask collidesWith { get => s.co.collidesWith; set => s.co.collidesWith = value; }
            public bool enableDynamicColliders { get => s.co.enableDynamicColliders; set => s.co.enableDynamicColliders = value; }
            public bool sendCollisionMessages { get => s.co.sendCollisionMessages; set => s.co.sendCollisionMessages = value; }
        }
        public struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.no.enabled; set => s.no.enabled = value; }
            public bool separateAxes { get => s.no.separateAxes; set => s.no.separateAxes = value; }
            public MinMaxCurve strength { get => s.no.strength; set => s.no.strength = value; }
            public float frequency { get => s.no.frequency; set => s.no.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.no.scrollSpeed; set => s.no.scrollSpeed = value; }
            public bool damping { get => s.no.damping; set => s.no.damping = value; }
            public int octaveCount { get => s.no.octaveCount; set => s.no.octaveCount = value; }
            public ParticleSystemNoiseQuality quality { get => s.no.quality; set => s.no.quality = value; }
        }

        // ---------------- state and simulation ----------------
        readonly List<Particle> live = new List<Particle>();
        bool playing, paused, emitting = true, started;
        float playTime, emitDebt, lastStep = float.NaN;

        public bool isPlaying { get { Step(); return playing && !paused; } }
        public float time { get { Step(); return playTime; } set => playTime = value; }
        /// <summary>
        /// This seed is stored but never read. All sampling in this stub draws from
        /// UnityEngine.Random, so a fixed seed does not repeat a run. In Unity it can, when
        /// automatic seeding is off.
        /// </summary>
        public uint randomSeed { get; set; }

        float Now => m.useUnscaledTime ? Time.unscaledTime : Time.time;

        // Brings the particles up to the current time: ages and moves them, emits by rate while playing.
        void Step()
        {
            // The simulation runs lazily. Particles catch up in one step of the whole elapsed time
            // when a member calls Step, not every frame as in Unity. A long gap between queries
            // therefore becomes one large Euler step.
            float now = Now;
            if (float.IsNaN(lastStep)) { lastStep = now; return; }
            float dt = (now - lastStep) * m.simulationSpeed;
            lastStep = now;
            if (dt <= 0f || paused) return;
            Advance(dt);
        }

        void Advance(float dt)
        {
            // Only the y part of Physics.gravity is used, and the modifier curve is evaluated at
            // time 0. Unity applies the full gravity vector scaled by gravityModifier.
            float g = m.gravityModifier.Evaluate(0f) * Physics.gravity.y;
            // Particles move only by their velocity and this gravity. The over-lifetime, noise and
            // collision settings are stored but never applied, and positions stay in world space
            // whatever simulationSpace says. In Unity those modules all change the particles.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.velocity += new Vector3(0f, g * dt, 0f);
                p.position += p.velocity * dt;
                live[i] = p;
            }
            if (!playing) return;
            // startDelay and prewarm are never read, so emission starts at once from playTime 0.
            // Unity waits out startDelay, and a looping system with prewarm starts as if one full
            // cycle had already run.
            float before = playTime;
            playTime += dt;
            bool inDuration = m.loop || before < m.duration;
            if (emitting && em.enabled && inDuration)
            {
                float active = m.loop ? dt : Mathf.Min(dt, m.duration - before);
                // The rate curve is always sampled at time 0, where Unity evaluates it across the
                // system's duration. Bursts and rateOverDistance never emit here, although Unity
                // emits both.
                emitDebt += em.rateOverTime.Sample(0f) * active;
                int n = (int)emitDebt; emitDebt -= n;
                if (n > 0) EmitDefault(n);
            }
            if (m.loop && m.duration > 0f) playTime %= m.duration;
            // When a non-looping system finishes, stopAction is never carried out. Unity would
            // disable or destroy the object, or send the callback message, as that setting says.
            if (!m.loop && playTime >= m.duration)
            {
                emitting = false;
                if (live.Count == 0) { playing = false; playTime = 0f; }
            }
            if (!emitting && live.Count == 0) { playing = false; }
        }

        Vector3 EmitOrigin => (bool)this ? transform.position + transform.rotation * sh.position : Vector3.zero;
        Vector3 EmitDirection()
        {
            var forward = (bool)this ? transform.forward : Vector3.forward;
            if (!sh.enabled) return forward;
            switch (sh.shapeType)
            {
                case ParticleSystemShapeType.Sphere: return Random.onUnitSphere;
                case ParticleSystemShapeType.Hemisphere: { var d = Random.onUnitSphere; return Vector3.Dot(d, forward) < 0 ? -d : d; }
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.ConeVolume:
                    return (Quaternion.AngleAxis(Random.Range(0f, sh.angle), Random.onUnitSphere) * forward).normalized;
                default: return forward;
            }
        }

        void EmitDefault(int count)
        {
            for (int i = 0; i < count; i++) Add(new EmitParams(), false);
        }

        void Add(EmitParams e, bool useParams)
        {
            if (live.Count >= m.maxParticles) return;
            float t = m.duration > 0f ? Mathf.Clamp01(playTime / m.duration) : 0f;
            var p = new Particle();
            var dir = EmitDirection();
            // Cone shapes spawn every particle at the shape's centre here. In Unity a cone spawns
            // across its base circle of the given radius. Shape rotation, scale and
            // radiusThickness are also ignored.
            p.position = e.hasPosition ? e.position : EmitOrigin + (sh.enabled ? dir * (sh.radius * Random.value * (sh.shapeType == ParticleSystemShapeType.Cone ? 0f : 1f)) : Vector3.zero);
            p.velocity = e.hasVelocity ? e.velocity : dir * m.startSpeed.Sample(t);
            float life = e.hasLifetime ? e.startLifetime : m.startLifetime.Sample(t);
            p.startLifetime = life; p.remainingLifetime = life;
            // startSize3D and startSizeX/Y/Z are ignored, and the uniform startSize curve always
            // sets all three axes. Unity samples each axis separately when startSize3D is on.
            p.startSize3D = e.hasSize ? e.startSize3D : Vector3.one * m.startSize.Sample(t);
            p.startColor = e.hasColor ? e.startColor : (Color32)m.startColor.Evaluate(t, Random.value);
            p.rotation3D = e.hasRotation ? e.rotation3D : (m.startRotation3D
                ? new Vector3(m.startRotationX.Sample(t), m.startRotationY.Sample(t), m.startRotationZ.Sample(t)) * Mathf.Rad2Deg
                : new Vector3(0f, 0f, m.startRotation.Sample(t) * Mathf.Rad2Deg));
            p.angularVelocity3D = e.angularVelocity3D;
            p.randomSeed = (uint)Random.Range(0, int.MaxValue);
            live.Add(p);
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var s in Family(withChildren))
            {
                s.Step();
                if (!s.playing) { s.playTime = 0f; s.emitDebt = 0f; }
                s.playing = true; s.paused = false; s.emitting = true; s.started = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Family(withChildren))
            {
                s.Step();
                s.emitting = false; s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.live.Clear();
                if (s.live.Count == 0) { s.playing = false; s.playTime = 0f; }
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var s in Family(withChildren)) { s.Step(); s.paused = true; } }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var s in Family(withChildren)) { s.Step(); s.live.Clear(); } }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var s in Family(withChildren)) { s.Step(); if (s.playing || s.live.Count > 0) return true; } return false; }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// fixedTimeStep is ignored, and the whole span t runs as one Advance call. In Unity, true
        /// makes Simulate step in increments of Time.fixedDeltaTime.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var s in Family(withChildren))
            {
                if (restart) { s.live.Clear(); s.playTime = 0f; }
                s.playing = true; s.paused = true; s.lastStep = s.Now;
                s.paused = false; s.Advance(t); s.paused = true;
            }
        }

        public void Emit(int count)
        {
            Step();
            EmitDefault(Math.Max(0, count));
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Step();
            for (int i = 0; i < count; i++) Add(emitParams, true);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            Step();
            int n = Math.Min(Math.Min(size, particles.Length), live.Count - offset);
            for (int i = 0; i < n; i++) particles[i] = live[offset + i];
            return Math.Max(0, n);
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            Step();
            live.RemoveRange(Math.Min(offset, live.Count), live.Count - Math.Min(offset, live.Count));
            for (int i = 0; i < size && i < particles.Length && live.Count < m.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || !(bool)this) { yield return this; yield break; }
            foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) yield return s;
        }
    }

    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }

    [RequireComponent(typeof(Transform))]
    public sealed class ParticleSystemRenderer : Renderer
    {
        Mesh[] meshes = new Mesh[0];
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = value ? new[] { value } : new Mesh[0]; }
        public Vector3 pivot { get; set; }
        /// <summary>
        /// This renderer reports no bounds. Unity's particle renderer bounds enclose the live
        /// particles.
        /// </summary>
        internal override Bounds MeshLocalBounds(out bool has) { has = false; return default; }
    }
}
