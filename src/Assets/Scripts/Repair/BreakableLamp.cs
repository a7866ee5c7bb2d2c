using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using MoonThemedGame.Rendering;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// A lamp whose emissive glass can be shot out. Breaking it hides the glass, disables its
    /// collider and switches off the scene lights bound to it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BreakableLamp : MonoBehaviour
    {
        public Renderer glass;
        public Light[] lights = System.Array.Empty<Light>();
        [SerializeField] bool authored;
        public bool IsBroken { get; private set; }
        Collider glassCollider;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallOnLoad()
        {
            // Unsubscribing first keeps repeated runs from adding a second handler.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            Install();
        }
        static void SceneLoaded(Scene scene, LoadSceneMode mode) { Install(); }

        public static void Install()
        {
            Install(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None), Object.FindObjectsByType<Light>(FindObjectsSortMode.None));
        }

        public static void Install(IEnumerable<MeshRenderer> renderers, IEnumerable<Light> sceneLights)
        {
            var lamps = new List<BreakableLamp>();
            foreach (var renderer in renderers)
            {
                // Strips Unity's copy suffixes, so "Lamp.001" and "Lamp (2)" both match "lamp".
                var meshName = renderer.name.Split('.')[0].Split('(')[0].Trim();
                if (!System.String.Equals(meshName, "lamp", System.StringComparison.OrdinalIgnoreCase)) continue;
                var emissive = false;
                // Only a lamp mesh with a noticeably emissive material counts as glass.
                foreach (var material in renderer.sharedMaterials)
                    if (material && material.HasProperty("_EmissionColor") && material.GetColor("_EmissionColor").maxColorComponent > 0.1f)
                        emissive = true;
                if (!emissive) continue;
                // A lamp with several glass renderers is listed once and gets no second component.
                var existing = renderer.GetComponentInParent<BreakableLamp>();
                if (existing)
                {
                    if (!lamps.Contains(existing)) lamps.Add(existing);
                }
                else
                {
                    // When the glass is nested under a parent lamp mesh, the component goes on that parent.
                    var target = renderer.transform;
                    // Only the "(n)" suffix is stripped from the parent name here.
                    if (target.parent && target.parent.TryGetComponent<MeshRenderer>(out var parent) &&
                        System.String.Equals(parent.name.Split('(')[0].Trim(), "lamp", System.StringComparison.OrdinalIgnoreCase))
                        target = target.parent;
                    var lamp = target.gameObject.AddComponent<BreakableLamp>(); lamp.glass = renderer; lamp.Configure(); lamps.Add(lamp);
                }
            }
            var mapping = new Dictionary<BreakableLamp, List<Light>>();
            foreach (var lamp in lamps) mapping[lamp] = new List<Light>();
            foreach (var light in sceneLights)
            {
                // Lights with an authored source link bind to that glass directly.
                if (light.TryGetComponent<StationLampSource>(out var source))
                {
                    // A linked light never falls through to the nearest-lamp match, even when no
                    // lamp has its glass.
                    foreach (var lamp in lamps) if (source.glass && lamp.glass == source.glass) mapping[lamp].Add(light);
                    continue;
                }
                // Unlinked point lights bind to the nearest lamp glass in the same scene, if close enough.
                if (light.type != LightType.Point) continue; BreakableLamp best = null; var bestDistance = float.PositiveInfinity;
                foreach (var lamp in lamps)
                {
                    if (!lamp.glass || lamp.gameObject.scene != light.gameObject.scene) continue;
                    var distance = Vector3.Distance(lamp.glass.bounds.center, light.transform.position);
                    // The radius is the larger of 0.5 m and twice the glass diagonal: a 0.1 m
                    // diagonal gives 0.5 m, a 0.4 m one gives 0.8 m. Each light binds to at most
                    // one lamp.
                    if (distance < bestDistance && distance < System.Math.Max(.5f, lamp.glass.bounds.size.magnitude * 2f)) { best = lamp; bestDistance = distance; }
                }
                if (best) mapping[best].Add(light);
            }
            foreach (var lamp in lamps)
            {
                // Outside play mode every lamp is marked authored and gets the computed lights
                // written. In play mode, authored lamps keep their serialized lights and only
                // runtime-added lamps take the mapping.
                if (!Application.isPlaying) lamp.authored = true; if (!Application.isPlaying || !lamp.authored)
                lamp.lights = mapping[lamp].ToArray();
            }
        }

        void Start() { Configure(); }
        /// <summary>
        /// Runs from Install, Start and TryBreak. Once a collider exists it is found again, so
        /// repeated calls add no second box.
        /// </summary>
        void Configure() {
            if (!glass) return;
            glassCollider = glass.GetComponent<Collider>();
            if (!glassCollider && glass.TryGetComponent<MeshFilter>(out var filter) && filter.sharedMesh) {
                var box = glass.gameObject.AddComponent<BoxCollider>(); var bounds = filter.sharedMesh.bounds;
                // Example: an axis scaled 0.5 gets a local minimum of .05, which is 2.5 cm in
                // world space.
                var scale = glass.transform.lossyScale; box.center = bounds.center;
                // Flat glass can bound as a zero-thickness slab. Always keep a minimum
                // shootable thickness, compensating for per-axis scale.
                box.size = new Vector3(Mathf.Max(bounds.size.x, .025f / Mathf.Max(.001f, Mathf.Abs(scale.x))),
                    Mathf.Max(bounds.size.y, .025f / Mathf.Max(.001f, Mathf.Abs(scale.y))),
                    Mathf.Max(bounds.size.z, .025f / Mathf.Max(.001f, Mathf.Abs(scale.z))));
                glassCollider = box;
            }
        }

        public bool TryBreak(RaycastHit hit, Ray shot, float scale, Material particles)
        {
            // A lamp breaks at most once.
            if (IsBroken || !glass) return false;
            if (!glassCollider) Configure();
            if (hit.collider != glassCollider)
            {
                // A box collider around the whole lamp may be hit first. Only count the shot
                // if the same ray also reaches the glass collider itself.
                if (hit.collider is not BoxCollider || !glassCollider ||
                    !glassCollider.Raycast(shot, out var direct, hit.distance + glass.bounds.size.magnitude)) return false;
                // The glass hit replaces the outer one, so sound and particles start on the glass
                // surface.
                hit = direct;
            }
            IsBroken = true; GameAudio.At(Sound.LampDestroyed, hit.point, 1f);
            foreach (var light in lights) if (light) light.enabled = false;
            // The particle scale is at least half the glass diagonal, so large lamps get a
            // matching burst.
            ZombieImpact.Emit(hit.point, hit.normal, Mathf.Max(scale, glass.bounds.size.magnitude * .5f), particles, true);
            glass.enabled = false; if (glassCollider) glassCollider.enabled = false;
            return true;
        }
    }
}
