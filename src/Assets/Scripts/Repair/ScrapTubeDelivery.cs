/*
 * Moves queued part prefabs one at a time through a pipe along a smoothed waypoint path and
 * releases each at the outlet. Enqueue only stores prefabs; Update feeds frame time into Advance,
 * which, once the tube is empty and the cooldown has run out, calls Begin to build a collider-less
 * carrier for the next prefab and a path sized to that part. Each later Advance moves the carrier
 * along the sampled path via Pose until it reaches the end, then restores its colliders, attaches
 * a RepairPartProp and starts the cooldown. EnsureInScene and ConfigureDefaultRoute supply a route
 * when a scene has none.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using MoonThemedGame.Audio;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Kinematic transport for the scrap tube (Tube_For_Scrap).  A part slides
    /// along a smooth path through the bends of the pipe, leaves at the outlet
    /// and then becomes a normal physical prop.  Items queue strictly behind the
    /// current part, so one part never collides with the next.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ScrapTubeDelivery : MonoBehaviour
    {
        public Transform[] waypoints = Array.Empty<Transform>();
        [Min(.1f)] public float transportSpeed = 7;
        [Min(.1f)] public float exitSpeed = .8f;
        [Min(0)] public float partInterval = .6f;
        /// <summary>
        /// Holds prefabs, not instances; nothing is instantiated until Begin takes one off the
        /// queue.
        /// </summary>
        readonly Queue<GameObject> pending = new();
        GameObject current, currentPrefab;
        Collider[] colliders;
        /// <summary>
        /// Parallel to colliders: the enabled flag each collider had before Begin switched it off,
        /// restored on release.
        /// </summary>
        bool[] colliderStates;
        /// <summary>
        /// Path points stored in this tube's local space, so the path follows the tube if it moves;
        /// lengths holds the cumulative world distance to each sample, total the last of these, and
        /// distance how far the current part has travelled.
        /// </summary>
        readonly List<Vector3> samples = new();
        readonly List<float> lengths = new();
        float distance, total, cooldown;
        /// <summary>
        /// Counts the travelling part as well as the queued ones.
        /// </summary>
        public int PendingCount => pending.Count + (current ? 1 : 0);
        public int DeliveredCount { get; private set; }
        /// <summary>Queued or travelling copies of a prefab.</summary>
        internal int CountPrefab(GameObject prefab)
        {
            var n = current && currentPrefab == prefab ? 1 : 0;
            foreach (var p in pending) if (p == prefab) n++;
            return n;
        }
        public GameObject InTransit => current;
        public Transform Outlet => waypoints.Length == 0 ? null : waypoints[^1];
        /// <summary>
        /// A route needs at least two waypoints and none of them null or destroyed.
        /// </summary>
        public bool HasRoute => waypoints.Length >= 2 && Array.TrueForAll(waypoints, w => w);

        public bool Enqueue(GameObject prefab)
        {
            // Rejected in edit mode, while disabled, for a null prefab or without a usable route,
            // so the caller can tell the part was not queued.
            if (!Application.isPlaying || !isActiveAndEnabled || !prefab || !HasRoute) return false;
            pending.Enqueue(prefab); return true;
        }
        void Update() => Advance(Time.deltaTime);
        public void Advance(float dt)
        {
            if (!Application.isPlaying || !isActiveAndEnabled || dt <= 0 || !HasRoute) return;
            if (!current)
            {
                // The cooldown only runs down while the tube is empty, so partInterval is the gap
                // between one release and the next start.
                cooldown = Mathf.Max(0, cooldown - dt);
                if (cooldown > 0 || pending.Count == 0) return;
                // Begin already poses the new carrier, so this frame adds no movement.
                Begin(pending.Dequeue());
                return;
            }
            // Speed depends on the distance left: at 2 or more it is transportSpeed, and it eases
            // down to exitSpeed at the end; with 1 left, SmoothStep gives 0.5 and the speed is
            // (0.8 + 7) / 2 = 3.9.
            var speed = Mathf.Lerp(exitSpeed, transportSpeed, Mathf.SmoothStep(0, 1, (total - distance) / 2));
            distance = Mathf.Min(total, distance + speed * dt);
            Pose(distance);
            if (distance < total) return;
            // current is cleared before the release, so the next Advance falls into the cooldown
            // branch.
            var released = current;
            current = null;
            released.name = "Part / " + currentPrefab.name;
            for (int i = 0; i < colliders.Length; i++) if (colliders[i]) colliders[i].enabled = colliderStates[i];
            var prop = released.AddComponent<RepairPartProp>();
            prop.prefab = currentPrefab;
            prop.ReleaseFromDelivery(Outlet.forward * exitSpeed + Vector3.down * .15f);
            GameAudio.At(Sound.Pipe, Outlet.position, 1f);
            DeliveredCount++;
            // Starts the gap before the next queued part may begin.
            cooldown = partInterval;
        }
        void Begin(GameObject prefab)
        {
            if (!prefab || !HasRoute) return;
            currentPrefab = prefab;
            current = new GameObject("Tube delivery / " + prefab.name);
            // The carrier is moved into the tube's scene but not parented to the tube, which is
            // why OnDestroy removes it separately.
            SceneManager.MoveGameObjectToScene(current, gameObject.scene);
            var model = Instantiate(prefab, current.transform, false);
            model.name = prefab.name;
            model.transform.localPosition = Vector3.zero;
            // Without rigidbodies the part follows the path purely through Pose.
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            colliders = model.GetComponentsInChildren<Collider>(true);
            colliderStates = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++) { colliderStates[i] = colliders[i].enabled; colliders[i].enabled = false; }
            var bounds = VisualBounds(current);
            var size = bounds.size;
            // The carrier still sits at the origin unrotated, so its world bounds match its local
            // frame; the longest side is chosen, e.g. size (0.2, 0.5, 0.1) picks up, which the
            // next line turns onto forward.
            var axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
            model.transform.localRotation = Quaternion.FromToRotation(axis, Vector3.forward) * model.transform.localRotation;
            // Re-measures after rotating and shifts the model so its visual centre sits on the
            // carrier's pivot.
            bounds = VisualBounds(current); model.transform.localPosition -= bounds.center;
            bounds = VisualBounds(current); var half = bounds.extents.z;
            // The last sample lies beyond the outlet by half the part's length plus a margin, so
            // the whole part is out of the pipe when it is released.
            BuildPath(half + .15f);
            // Starts with the part just inside the inlet, capped at a quarter of the path for
            // short routes: half 0.3 and total 4 give min(0.5, 1) = 0.5.
            distance = Mathf.Min(half + .2f, total * .25f);
            Pose(distance);
        }
        static Bounds VisualBounds(GameObject target)
        {
            var renderers = target.GetComponentsInChildren<Renderer>();
            // With no renderers the bounds fall back to a 0.1 cube at the target's position.
            var b = renderers.Length > 0 ? renderers[0].bounds : new Bounds(target.transform.position, Vector3.one * .1f);
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            return b;
        }

        void BuildPath(float clearance)
        {
            samples.Clear(); lengths.Clear(); total = 0;
            for (int s = 0; s < waypoints.Length - 1; s++)
            {
                var p0 = waypoints[s].position; var p1 = waypoints[s + 1].position;
                // For the first segment the missing previous point is p1 mirrored through p0.
                var prev = s > 0 ? waypoints[s - 1].position : p0 + (p0 - p1);
                // For the last segment the missing next point lies along the outlet's forward, so
                // the curve bends toward the exit direction.
                var next = s + 2 < waypoints.Length ? waypoints[s + 2].position : p1 + Outlet.forward * Vector3.Distance(p0, p1);
                // Segments after the first skip t = 0 because it repeats the previous segment's
                // last point; 10 waypoints give 9 × 16 + 1 curve samples plus the exit sample.
                for (int i = s == 0 ? 0 : 1; i <= 16; i++)
                {
                    float t = i / 16f, t2 = t * t, t3 = t2 * t;
                    // Uniform Catmull-Rom interpolation, which passes through every waypoint.
                    AddSample(0.5f * (2 * p0 + (-prev + p1) * t + (2 * prev - 5 * p0 + 4 * p1 - next) * t2 + (-prev + 3 * p0 - 3 * p1 + next) * t3));
                }
            }
            AddSample(Outlet.position + Outlet.forward * clearance);
        }
        void AddSample(Vector3 world)
        {
            // Lengths are measured in world space at build time.
            if (samples.Count > 0) total += Vector3.Distance(transform.TransformPoint(samples[^1]), world);
            samples.Add(transform.InverseTransformPoint(world)); lengths.Add(total);
        }
        void Pose(float along)
        {
            // Finds the first sample whose cumulative length reaches along, stopping at the last
            // sample.
            int i = 1; while (i < lengths.Count - 1 && lengths[i] < along) i++;
            float t = Mathf.InverseLerp(lengths[i - 1], lengths[i], along);
            var from = transform.TransformPoint(samples[i - 1]); var to = transform.TransformPoint(samples[i]);
            var direction = (to - from).normalized;
            // The part faces along the current sample segment, with the tube's up as its up.
            current.transform.SetPositionAndRotation(Vector3.Lerp(from, to, t), Quaternion.LookRotation(direction, transform.TransformDirection(Vector3.up)));
        }

        public void ConfigureDefaultRoute()
        {
            // An existing valid route is kept untouched.
            if (HasRoute) return;
            var local = new[]
            {
                new Vector3(.07009197f, .00052367f,  .03887662f), new Vector3(.02980617f, .00052367f,  .04141581f), new Vector3(.01923409f, .00052367f,  .04039532f),
                new Vector3(.01140457f, .00052367f,  .02838001f), new Vector3(.01140457f, .00052368f, -.00249739f), new Vector3(.01101658f, .00052368f, -.01162229f),
                new Vector3(.00547098f, .00052368f, -.01887909f), new Vector3(-.00323162f, .00052368f, -.02164999f), new Vector3(-.02365162f, .00406808f, -.02164999f),
                new Vector3(-.03370142f, -.00238892f, -.02164999f)
            };
            var root = new GameObject("Scrap tube route").transform;
            root.SetParent(transform, false);
            waypoints = new Transform[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                var waypoint = new GameObject(i == 0 ? "Scrap inlet" : i == local.Length - 1 ? "Scrap outlet" : "Pipe bend " + i).transform;
                waypoint.SetParent(root, false); waypoint.localPosition = local[i]; waypoints[i] = waypoint;
            }
            // Sets which way the outlet faces, which steers both the path's final bend and the
            // release direction.
            Outlet.localRotation = Quaternion.LookRotation(new Vector3(-.766044f, -.6427879f, 0), Vector3.forward);
        }

        public static ScrapTubeDelivery EnsureInScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return null;
            foreach (var root in scene.GetRootGameObjects())
            {
                // An existing component wins, including one on an inactive object.
                var existing = root.GetComponentInChildren<ScrapTubeDelivery>(true);
                if (existing) { existing.ConfigureDefaultRoute(); return existing; }
            }
            // Otherwise the component is added to the first object named Tube_For_Scrap, ignoring
            // case; null if none exists.
            foreach (var root in scene.GetRootGameObjects())
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                    if (transform.name.Equals("Tube_For_Scrap", StringComparison.OrdinalIgnoreCase))
                    {
                        var delivery = transform.gameObject.AddComponent<ScrapTubeDelivery>();
                        delivery.ConfigureDefaultRoute();
                        return delivery;
                    }
            return null;
        }

        void OnDrawGizmosSelected()
        {
            if (!HasRoute) return;
            Gizmos.color = new Color(.8f, .7f, .2f);
            for (int i = 0; i < waypoints.Length; i++)
            {
                Gizmos.DrawWireSphere(waypoints[i].position, .1f);
                if (i > 0) Gizmos.DrawLine(waypoints[i - 1].position, waypoints[i].position);
            }
            Gizmos.DrawRay(Outlet.position, Outlet.forward);
        }
        /// <summary>
        /// The carrier is not a child of the tube, so it would otherwise outlive it.
        /// </summary>
        void OnDestroy() { if (current) Destroy(current); }
    }
}
