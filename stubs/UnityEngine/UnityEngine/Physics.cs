// Stand-in for Unity (UnityEngine): Physics queries (rays, sphere and capsule casts, checks, overlaps) computed against
// the world-space shapes of the enabled colliders on active objects, with layer masks and trigger rules.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity-style physics queries (rays, sphere and capsule casts, box and capsule checks
    /// and overlaps, penetration and closest points) by testing world-space shapes directly, with
    /// no physics scene behind them. Every query first collects candidates: colliders that are
    /// enabled on active objects, pass the layer mask and trigger rule, have a shape and, for
    /// sweeps and overlaps, have bounds meeting the query's bounds. PhysicsGeometry then tests each
    /// candidate's Shape, and the hits are sorted by distance and returned as a bool, an array or a
    /// count copied into the caller's buffer. The ignore rules are shared static state that only
    /// Collides reads, for contacts. Reset restores that state, gravity and the query flags to
    /// their defaults.
    /// </summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// This flag is stored and reset but no query here reads it: mesh raycasts always skip back
        /// faces, even when it is true, whereas Unity reports back-face hits when it is set.
        /// </summary>
        public static bool queriesHitBackfaces { get; set; }

        // ---- ignore rules (collisions only; queries are not affected, as in Unity)
        internal static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        internal static readonly int[] layerIgnore = new int[32];

        static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { long t = x; x = y; y = t; }
            return (x << 32) ^ (y & 0xffffffffL);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) ignoredPairs.Add(PairKey(collider1, collider2)); else ignoredPairs.Remove(PairKey(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            if (!collider1 || !collider2) return false;
            return ignoredPairs.Contains(PairKey(collider1, collider2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31) return false;
            return (layerIgnore[layer1] & (1 << layer2)) != 0;
        }

        // Whether two colliders collide with each other (used by CharacterController.Move).
        internal static bool Collides(Collider a, Collider b)
        {
            if (a.isTrigger || b.isTrigger) return false;
            if (GetIgnoreLayerCollision(a.gameObject.layer, b.gameObject.layer)) return false;
            return !GetIgnoreCollision(a, b);
        }

        // Transforms are read directly at each query: nothing to sync.
        public static void SyncTransforms()
        {
            foreach (var m in Object.FindObjectsByType<MeshCollider>(FindObjectsInactive.Include, FindObjectsSortMode.None)) m.ClearCache();
        }

        // Runs one physics step by hand.
        public static void Simulate(float step) { Host.StepPhysics(step); }

        // ---- candidates
        internal struct Candidate { public Collider collider; public Shape shape; }

        internal static List<Collider> AllColliders()
        {
            var list = new List<Collider>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c && c.enabled && c.gameObject.activeInHierarchy) list.Add(c);
            return list;
        }

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return true;
        }

        internal static List<Candidate> Candidates(int layerMask, QueryTriggerInteraction q, Vector3 min, Vector3 max, bool useBounds)
        {
            var list = new List<Candidate>();
            foreach (var c in AllColliders())
            {
                if (!Passes(c, layerMask, q)) continue;
                Shape s = c.GetShape();
                if (s == null || s.kind == ShapeKind.None) continue;
                if (useBounds && !PhysicsGeometry.AabbOverlap(min, max, s.min, s.max)) continue;
                list.Add(new Candidate { collider = c, shape = s });
            }
            return list;
        }

        static List<Candidate> Candidates(int layerMask, QueryTriggerInteraction q) { return Candidates(layerMask, q, Vector3.zero, Vector3.zero, false); }

        // ---- rays
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q))
                if (PhysicsGeometry.RaycastShape(c.shape, c.collider, origin, direction, maxDistance, out RaycastHit h)) hits.Add(h);
            // Sorting nearest first makes hits[0] the closest hit for the single Raycast.
            // RaycastAll and RaycastNonAlloc return this order here too, while Unity does not
            // promise any order for them.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        static int Fill<T>(List<T> list, T[] results)
        {
            if (results == null) return 0;
            int n = Mathf.Min(list.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = list[i];
            return n;
        }

        // ---- sweeps (sphere and capsule casts)
        // all: colliders already overlapping at the start are reported with distance 0, point zero and normal -direction
        // (as Unity's *CastAll/NonAlloc do); otherwise they are skipped, as Unity's single casts do.
        static List<RaycastHit> SweepHits(Vector3 p0, Vector3 p1, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q, bool all)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = PhysicsGeometry.Norm(direction);
            if (dir == Vector3.zero || maxDistance < 0f || float.IsNaN(maxDistance)) return hits;
            // An infinite cast has its search box cut to a reach of one million units, so
            // colliders farther along the direction are never swept here, while Unity's unbounded
            // casts can still hit them.
            float reach = float.IsInfinity(maxDistance) ? 1e6f : maxDistance;
            Vector3 e = new Vector3(radius, radius, radius);
            Vector3 mn = PhysicsGeometry.Min(PhysicsGeometry.Min(p0, p1), PhysicsGeometry.Min(p0, p1) + dir * reach) - e;
            Vector3 mx = PhysicsGeometry.Max(PhysicsGeometry.Max(p0, p1), PhysicsGeometry.Max(p0, p1) + dir * reach) + e;
            foreach (var c in Candidates(layerMask, q, mn, mx, true))
            {
                int r = PhysicsGeometry.Sweep(c.shape, p0, p1, radius, dir, maxDistance, 0f, out float t, out Vector3 point, out Vector3 normal);
                if (r == 0 || (r == 2 && !all)) continue;
                var h = new RaycastHit { m_Collider = c.collider, m_Distance = t, m_Triangle = -1 };
                if (r == 2) { h.m_Point = Vector3.zero; h.m_Normal = -dir; }
                else { h.m_Point = point; h.m_Normal = normal == Vector3.zero ? -dir : normal; }
                hits.Add(h);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(SweepHits(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastNonAlloc(ray.origin, radius, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = SweepHits(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        // ---- overlaps
        static List<Collider> Overlapping(Shape query, int layerMask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, q, query.min, query.max, true))
                if (PhysicsGeometry.Overlap(query, c.shape)) list.Add(c.collider);
            return list;
        }

        static Shape Box(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            return Shape.Box(center, orientation, PhysicsGeometry.AbsV(halfExtents));
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction).Count > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents)
        {
            return CheckBox(center, halfExtents, Quaternion.identity);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Overlapping(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            return OverlapBox(center, halfExtents, Quaternion.identity);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Fill(Overlapping(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results)
        {
            return OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        }

        // ---- pairs
        // The collider's shape as if its transform were at position/rotation (scale kept).
        static Shape ShapeAt(Collider c, Vector3 position, Quaternion rotation)
        {
            Shape s = c.GetShape();
            if (s == null) return null;
            var t = c.transform;
            Quaternion delta = rotation * Quaternion.Inverse(t.rotation);
            Vector3 origin = t.position;
            if (position == origin && delta.x == 0f && delta.y == 0f && delta.z == 0f) return s;
            System.Func<Vector3, Vector3> map = p => position + delta * (p - origin);
            switch (s.kind)
            {
                case ShapeKind.Capsule: return Shape.Capsule(map(s.a), map(s.b), s.radius);
                case ShapeKind.Box: return Shape.Box(map(s.center), delta * s.rotation, s.half);
                case ShapeKind.Mesh:
                {
                    var v = new Vector3[s.verts.Length];
                    for (int i = 0; i < v.Length; i++) v[i] = map(s.verts[i]);
                    return Shape.Mesh(v, s.tris, s.uv, s.convex);
                }
            }
            return s;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA || !colliderB) return false;
            Shape a = ShapeAt(colliderA, positionA, rotationA), b = ShapeAt(colliderB, positionB, rotationB);
            if (!PhysicsGeometry.Overlap(a, b)) return false;
            // a plain estimate: push A out of B along the line between their closest points
            Vector3 ca = (a.min + a.max) * 0.5f;
            // Unlike Unity's minimal separating translation, this push is only an estimate. A
            // capsule A is pushed out along the line from B's nearest point to A's core segment.
            // Any other A is pushed along the line between the two bounds centres, with the
            // distance measured against A's bounds.
            if (a.kind == ShapeKind.Capsule)
            {
                float d = PhysicsGeometry.SegDist(b, a.a, a.b, out _, out _, out Vector3 n);
                direction = n; distance = Mathf.Max(0f, a.radius - d);
            }
            else
            {
                Vector3 cb = PhysicsGeometry.ClosestPoint(b, ca);
                Vector3 n = PhysicsGeometry.Norm(ca - (b.min + b.max) * 0.5f);
                direction = n == Vector3.zero ? Vector3.up : n;
                Vector3 ext = (a.max - a.min) * 0.5f;
                float reach = Mathf.Abs(direction.x) * ext.x + Mathf.Abs(direction.y) * ext.y + Mathf.Abs(direction.z) * ext.z;
                distance = Mathf.Max(0f, reach - PhysicsGeometry.Dot(ca - cb, direction));
            }
            return true;
        }

        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            if (!collider) return point;
            Shape s = ShapeAt(collider, position, rotation);
            return s == null ? point : PhysicsGeometry.ClosestPoint(s, point);
        }

        internal static void Reset()
        {
            ignoredPairs.Clear();
            for (int i = 0; i < 32; i++) layerIgnore[i] = 0;
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true; queriesHitBackfaces = false;
        }
    }

    // ---- the geometry behind the queries (not Unity's API): world-space shapes, closest points, ray intersections,
    // overlaps (separating axes) and sweeps (conservative advancement)
    internal enum ShapeKind { None, Capsule, Box, Mesh } // a sphere is a capsule whose segment is a point

    internal sealed class Shape
    {
        public ShapeKind kind;
        public Vector3 a, b; public float radius;                     // capsule: core segment and radius
        public Vector3 center; public Quaternion rotation; public Vector3 half; // box
        public Vector3[] verts; public int[] tris; public Vector2[] uv; public bool convex; // mesh, world space
        public Vector3 min, max;                                      // world AABB
        Vector3[] corners; Vector3[] axes;

        public static Shape Capsule(Vector3 a, Vector3 b, float r)
        {
            var s = new Shape { kind = ShapeKind.Capsule, a = a, b = b, radius = r };
            Vector3 e = new Vector3(r, r, r);
            s.min = PhysicsGeometry.Min(a, b) - e; s.max = PhysicsGeometry.Max(a, b) + e;
            return s;
        }

        public static Shape Box(Vector3 c, Quaternion rot, Vector3 half)
        {
            var s = new Shape { kind = ShapeKind.Box, center = c, rotation = rot, half = half };
            Vector3[] ax = s.Axes();
            Vector3 ext = PhysicsGeometry.AbsV(ax[0]) * half.x + PhysicsGeometry.AbsV(ax[1]) * half.y + PhysicsGeometry.AbsV(ax[2]) * half.z;
            s.min = c - ext; s.max = c + ext;
            return s;
        }

        public static Shape Mesh(Vector3[] worldVerts, int[] tris, Vector2[] uv, bool convex)
        {
            var s = new Shape { kind = ShapeKind.Mesh, verts = worldVerts, tris = tris, uv = uv, convex = convex };
            Vector3 mn = worldVerts[0], mx = worldVerts[0];
            foreach (var v in worldVerts) { mn = PhysicsGeometry.Min(mn, v); mx = PhysicsGeometry.Max(mx, v); }
            s.min = mn; s.max = mx;
            return s;
        }

        public Vector3[] Axes()
        {
            if (axes == null) axes = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            return axes;
        }

        public Vector3[] Corners()
        {
            if (corners == null)
            {
                Vector3[] ax = Axes(); corners = new Vector3[8]; int i = 0;
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                    corners[i++] = center + ax[0] * (half.x * x) + ax[1] * (half.y * y) + ax[2] * (half.z * z);
            }
            return corners;
        }

        public int TriangleCount { get { return tris == null ? 0 : tris.Length / 3; } }

        // The triangles of a concave mesh whose bounds meet the box [mn, mx] (a convex mesh stays whole).
        public Shape Near(Vector3 mn, Vector3 mx)
        {
            if (kind != ShapeKind.Mesh || convex) return this;
            var keep = new List<int>();
            for (int i = 0; i < TriangleCount; i++)
            {
                if (!TriangleValid(i)) continue;
                Vector3 a = verts[tris[i * 3]], b = verts[tris[i * 3 + 1]], c = verts[tris[i * 3 + 2]];
                if (!PhysicsGeometry.AabbOverlap(mn, mx, PhysicsGeometry.Min(PhysicsGeometry.Min(a, b), c), PhysicsGeometry.Max(PhysicsGeometry.Max(a, b), c))) continue;
                keep.Add(tris[i * 3]); keep.Add(tris[i * 3 + 1]); keep.Add(tris[i * 3 + 2]);
            }
            if (keep.Count == tris.Length) return this;
            return new Shape { kind = ShapeKind.Mesh, verts = verts, tris = keep.ToArray(), uv = uv, convex = false, min = min, max = max };
        }

        public bool TriangleValid(int i)
        {
            int n = verts.Length;
            return tris[i * 3] < n && tris[i * 3 + 1] < n && tris[i * 3 + 2] < n && tris[i * 3] >= 0 && tris[i * 3 + 1] >= 0 && tris[i * 3 + 2] >= 0;
        }
    }

    internal static class PhysicsGeometry
    {
        // ---- small vector helpers
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static float Len(Vector3 v) { return Mathf.Sqrt(Dot(v, v)); }
        public static Vector3 Norm(Vector3 v) { float l = Len(v); return l > 1e-12f ? v / l : Vector3.zero; }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z)); }
        public static Vector3 AbsV(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
        public static Vector3 ClampToBox(Vector3 p, Vector3 mn, Vector3 mx)
        { return new Vector3(Mathf.Clamp(p.x, mn.x, mx.x), Mathf.Clamp(p.y, mn.y, mx.y), Mathf.Clamp(p.z, mn.z, mx.z)); }
        static float Comp(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }
        static Vector3 Unit(int i) { return i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward; }

        public static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
        {
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        // The capsule of a CapsuleCollider/CharacterController given in the local space of t.
        public static Shape CapsuleFromLocal(Transform t, Vector3 center, float radius, float height, int direction)
        {
            Vector3 scale = AbsV(t.lossyScale);
            float axisScale = Comp(scale, direction);
            float sideScale = direction == 0 ? Mathf.Max(scale.y, scale.z) : direction == 1 ? Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
            float r = Mathf.Abs(radius) * sideScale;
            float halfLine = Mathf.Max(0f, Mathf.Abs(height) * axisScale * 0.5f - r);
            Vector3 c = t.TransformPoint(center);
            Vector3 axis = t.rotation * Unit(direction);
            return Shape.Capsule(c - axis * halfLine, c + axis * halfLine, r);
        }

        // ---- closest points
        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a; float l2 = Dot(ab, ab);
            t = l2 > 1e-12f ? Mathf.Clamp01(Dot(p - a, ab) / l2) : 0f;
            return a + ab * t;
        }

        public static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r), s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) { s = t = 0f; }
            else if (a <= eps) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Dot(d1, r);
                if (e <= eps) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float bb = Dot(d1, d2), denom = a * e - bb * bb;
                    s = denom > eps ? Mathf.Clamp01((bb * f - c * e) / denom) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((bb - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        static Vector3 ClosestOnBox(Shape s, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(s.rotation) * (p - s.center);
            Vector3 cl = new Vector3(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
            return s.center + s.rotation * cl;
        }

        // Inside a convex mesh: behind every face plane (faces wound clockwise seen from outside, as in Unity).
        public static bool InsideHull(Shape s, Vector3 p)
        {
            int n = s.TriangleCount; if (n < 4) return false;
            for (int i = 0; i < n; i++)
            {
                if (!s.TriangleValid(i)) continue;
                Vector3 a = s.verts[s.tris[i * 3]], b = s.verts[s.tris[i * 3 + 1]], c = s.verts[s.tris[i * 3 + 2]];
                Vector3 fn = Cross(b - a, c - a);
                if (Dot(p - a, fn) > 1e-7f * Len(fn)) return false;
            }
            return true;
        }

        public static Vector3 ClosestPoint(Shape s, Vector3 p)
        {
            switch (s.kind)
            {
                case ShapeKind.Capsule:
                {
                    Vector3 q = ClosestOnSegment(p, s.a, s.b, out _); Vector3 d = p - q; float l = Len(d);
                    return l <= s.radius ? p : q + d * (s.radius / l);
                }
                case ShapeKind.Box: return ClosestOnBox(s, p);
                case ShapeKind.Mesh:
                {
                    if (s.convex && InsideHull(s, p)) return p;
                    Vector3 best = p; float bd = float.MaxValue;
                    for (int i = 0; i < s.TriangleCount; i++)
                    {
                        if (!s.TriangleValid(i)) continue;
                        Vector3 c = ClosestOnTriangle(p, s.verts[s.tris[i * 3]], s.verts[s.tris[i * 3 + 1]], s.verts[s.tris[i * 3 + 2]]);
                        float d = Dot(c - p, c - p); if (d < bd) { bd = d; best = c; }
                    }
                    return best;
                }
            }
            return p;
        }

        // Minimises a convex function of t in [0,1] (golden section).
        static float MinimizeConvex(System.Func<float, float> f, out float best)
        {
            const float g = 0.618034f;
            float lo = 0f, hi = 1f, x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 36; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            float t = (lo + hi) * 0.5f, ft = f(t), f0 = f(0f), fend = f(1f);
            if (f0 < ft) { t = 0f; ft = f0; }
            if (fend < ft) { t = 1f; ft = fend; }
            best = ft; return t;
        }

        // Distance from the segment [a,b] to the solid shape (0 when they touch or overlap).
        // q: closest point on the segment, c: closest point on the shape, n: unit direction from the shape towards q.
        public static float SegDist(Shape s, Vector3 a, Vector3 b, out Vector3 q, out Vector3 c, out Vector3 n)
        {
            q = a; c = a; n = Vector3.zero;
            switch (s.kind)
            {
                case ShapeKind.Capsule:
                {
                    SegSeg(a, b, s.a, s.b, out Vector3 c1, out Vector3 c2);
                    Vector3 d = c1 - c2; float l = Len(d);
                    q = c1; n = l > 1e-9f ? d / l : Vector3.zero;
                    if (n == Vector3.zero) { Vector3 axis = Norm(s.b - s.a); n = axis == Vector3.zero ? Vector3.up : Norm(Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right)); }
                    c = c2 + n * s.radius;
                    return Mathf.Max(0f, l - s.radius);
                }
                case ShapeKind.Box:
                {
                    float t = a == b ? 0f : MinimizeConvex(x => { Vector3 p = a + (b - a) * x; return Len(p - ClosestOnBox(s, p)); }, out _);
                    q = a + (b - a) * t; c = ClosestOnBox(s, q);
                    float dist = Len(q - c);
                    if (dist > 1e-9f) n = (q - c) / dist;
                    else
                    {
                        // inside: push out through the face of least penetration
                        Vector3 l = Quaternion.Inverse(s.rotation) * (q - s.center);
                        int axis = 0; float pen = float.MaxValue;
                        for (int i = 0; i < 3; i++) { float pi = Comp(s.half, i) - Mathf.Abs(Comp(l, i)); if (pi < pen) { pen = pi; axis = i; } }
                        n = s.rotation * (Unit(axis) * (Comp(l, axis) >= 0f ? 1f : -1f));
                    }
                    return dist;
                }
                case ShapeKind.Mesh:
                {
                    if (s.convex && (InsideHull(s, a) || InsideHull(s, b)))
                    {
                        q = InsideHull(s, a) ? a : b; c = q;
                        Vector3 centre = (s.min + s.max) * 0.5f; n = Norm(q - centre); if (n == Vector3.zero) n = Vector3.up;
                        return 0f;
                    }
                    float best = float.MaxValue;
                    Vector3 smin = Min(a, b), smax = Max(a, b), mid = (a + b) * 0.5f;
                    // an upper bound first (the segment's middle to each triangle), to skip far triangles
                    float bound = float.MaxValue;
                    for (int i = 0; i < s.TriangleCount; i++)
                    {
                        if (!s.TriangleValid(i)) continue;
                        Vector3 cp = ClosestOnTriangle(mid, s.verts[s.tris[i * 3]], s.verts[s.tris[i * 3 + 1]], s.verts[s.tris[i * 3 + 2]]);
                        bound = Mathf.Min(bound, Len(cp - mid));
                    }
                    for (int i = 0; i < s.TriangleCount; i++)
                    {
                        if (!s.TriangleValid(i)) continue;
                        Vector3 v0 = s.verts[s.tris[i * 3]], v1 = s.verts[s.tris[i * 3 + 1]], v2 = s.verts[s.tris[i * 3 + 2]];
                        float limit = Mathf.Min(best, bound) + 1e-6f;
                        Vector3 e = new Vector3(limit, limit, limit);
                        if (!AabbOverlap(smin - e, smax + e, Min(Min(v0, v1), v2), Max(Max(v0, v1), v2))) continue;
                        float t = a == b ? 0f : MinimizeConvex(x => { Vector3 p = a + (b - a) * x; return Len(p - ClosestOnTriangle(p, v0, v1, v2)); }, out _);
                        Vector3 qp = a + (b - a) * t, cp = ClosestOnTriangle(qp, v0, v1, v2);
                        float d = Len(qp - cp);
                        if (d < best)
                        {
                            best = d; q = qp; c = cp;
                            if (d > 1e-9f) n = (qp - cp) / d;
                            else { Vector3 fn = Norm(Cross(v1 - v0, v2 - v0)); n = Dot(a - v0, fn) >= 0f ? fn : -fn; if (n == Vector3.zero) n = Vector3.up; }
                        }
                    }
                    return best;
                }
            }
            return float.MaxValue;
        }

        // ---- overlaps
        static bool Separated(Vector3 axis, Vector3[] A, Vector3[] B)
        {
            if (Dot(axis, axis) < 1e-14f) return false;
            float amin = float.MaxValue, amax = float.MinValue, bmin = float.MaxValue, bmax = float.MinValue;
            foreach (var v in A) { float d = Dot(v, axis); if (d < amin) amin = d; if (d > amax) amax = d; }
            foreach (var v in B) { float d = Dot(v, axis); if (d < bmin) bmin = d; if (d > bmax) bmax = d; }
            return amax < bmin || bmax < amin;
        }

        static bool BoxBox(Shape x, Shape y)
        {
            Vector3[] ax = x.Axes(), ay = y.Axes(), cx = x.Corners(), cy = y.Corners();
            for (int i = 0; i < 3; i++) { if (Separated(ax[i], cx, cy) || Separated(ay[i], cx, cy)) return false; }
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Separated(Cross(ax[i], ay[j]), cx, cy)) return false;
            return true;
        }

        static bool BoxMesh(Shape box, Shape mesh)
        {
            if (mesh.convex && InsideHull(mesh, box.center)) return true;
            Vector3[] ax = box.Axes(), cb = box.Corners(); var tri = new Vector3[3];
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                if (!mesh.TriangleValid(t)) continue;
                tri[0] = mesh.verts[mesh.tris[t * 3]]; tri[1] = mesh.verts[mesh.tris[t * 3 + 1]]; tri[2] = mesh.verts[mesh.tris[t * 3 + 2]];
                if (BoxTriangle(box, ax, cb, tri)) return true;
            }
            return false;
        }

        static bool BoxTriangle(Shape box, Vector3[] ax, Vector3[] cb, Vector3[] tri)
        {
            if (!AabbOverlap(box.min, box.max, Min(Min(tri[0], tri[1]), tri[2]), Max(Max(tri[0], tri[1]), tri[2]))) return false;
            bool sep = Separated(Cross(tri[1] - tri[0], tri[2] - tri[0]), cb, tri);
            for (int i = 0; i < 3 && !sep; i++) sep = Separated(ax[i], cb, tri);
            for (int i = 0; i < 3 && !sep; i++) for (int e = 0; e < 3 && !sep; e++) sep = Separated(Cross(ax[i], tri[(e + 1) % 3] - tri[e]), cb, tri);
            return !sep;
        }

        public static bool Overlap(Shape x, Shape y)
        {
            if (x == null || y == null || x.kind == ShapeKind.None || y.kind == ShapeKind.None) return false;
            if (!AabbOverlap(x.min, x.max, y.min, y.max)) return false;
            if (x.kind == ShapeKind.Capsule) return SegDist(y, x.a, x.b, out _, out _, out _) <= x.radius;
            if (y.kind == ShapeKind.Capsule) return SegDist(x, y.a, y.b, out _, out _, out _) <= y.radius;
            if (x.kind == ShapeKind.Box && y.kind == ShapeKind.Box) return BoxBox(x, y);
            if (x.kind == ShapeKind.Box) return BoxMesh(x, y);
            if (y.kind == ShapeKind.Box) return BoxMesh(y, x);
            // Two meshes count as overlapping whenever their world bounds meet, so
            // ComputePenetration can report contact for meshes whose surfaces do not touch, where
            // Unity tests the shapes themselves.
            return true; // mesh against mesh: their bounds overlap
        }

        // ---- contacts (the host's fixed step)
        // How far a has to move along n (unit, from b towards a) to leave b, and a point of the contact. A mesh a and a
        // convex mesh b count as their bounds; a concave mesh b pushes a out along the normal of the triangle that a
        // sinks deepest into from its front.
        public static bool Penetration(Shape a, Shape b, out Vector3 n, out float depth, out Vector3 point)
        {
            n = point = Vector3.zero; depth = 0f;
            if (a == null || b == null || a.kind == ShapeKind.None || b.kind == ShapeKind.None || !AabbOverlap(a.min, a.max, b.min, b.max)) return false;
            if (a.kind == ShapeKind.Mesh) a = Shape.Box((a.min + a.max) * 0.5f, Quaternion.identity, (a.max - a.min) * 0.5f);
            if (b.kind == ShapeKind.Mesh && b.convex) b = Shape.Box((b.min + b.max) * 0.5f, Quaternion.identity, (b.max - b.min) * 0.5f);
            if (a.kind == ShapeKind.Capsule)
            {
                float d = SegDist(b, a.a, a.b, out Vector3 q, out point, out n);
                depth = a.radius - d;
                if (d <= 1e-9f && b.kind == ShapeKind.Box) depth += Support(b.Corners(), n) - Dot(q, n); // the core is inside b
                return depth > 0f;
            }
            Vector3[] ca = a.Corners(), ax = a.Axes();
            if (b.kind == ShapeKind.Capsule)
            {
                float d = SegDist(a, b.a, b.b, out Vector3 q, out point, out Vector3 m);
                n = -m; depth = b.radius - d;
                if (d <= 1e-9f) depth += Support(ca, m) - Dot(q, m);
                return depth > 0f;
            }
            if (b.kind == ShapeKind.Box)
            {
                Vector3[] cb = b.Corners(), bx = b.Axes();
                depth = float.MaxValue;
                for (int i = 0; i < 3; i++) { Deepen(ax[i], ca, cb, ref n, ref depth); Deepen(bx[i], ca, cb, ref n, ref depth); }
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) Deepen(Cross(ax[i], bx[j]), ca, cb, ref n, ref depth);
            }
            else
            {
                var tri = new Vector3[3];
                for (int t = 0; t < b.TriangleCount; t++)
                {
                    if (!b.TriangleValid(t)) continue;
                    tri[0] = b.verts[b.tris[t * 3]]; tri[1] = b.verts[b.tris[t * 3 + 1]]; tri[2] = b.verts[b.tris[t * 3 + 2]];
                    Vector3 fn = Norm(Cross(tri[1] - tri[0], tri[2] - tri[0]));
                    if (fn == Vector3.zero || Dot(a.center - tri[0], fn) < 0f || !BoxTriangle(a, ax, ca, tri)) continue;
                    float dt = Dot(tri[0], fn) + Support(ca, -fn);
                    if (dt > depth) { depth = dt; n = fn; }
                }
            }
            if (depth <= 0f) return false;
            point = ca[0];
            foreach (var c in ca) if (Dot(c, n) < Dot(point, n)) point = c;
            return true;
        }

        static float Support(Vector3[] points, Vector3 n)
        {
            float s = float.MinValue;
            foreach (var p in points) s = Mathf.Max(s, Dot(p, n));
            return s;
        }

        // The least push of the points A out of the points B along +-axis.
        static void Deepen(Vector3 axis, Vector3[] A, Vector3[] B, ref Vector3 n, ref float depth)
        {
            axis = Norm(axis); if (axis == Vector3.zero) return;
            float up = Support(B, axis) + Support(A, -axis), down = Support(A, axis) + Support(B, -axis);
            if (up < depth) { depth = up; n = axis; }
            if (down < depth) { depth = down; n = -axis; }
        }

        // ---- rays
        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f; Vector3 m = o - c; float b = Dot(m, d), cc = Dot(m, m) - r * r;
            if (cc <= 0f) return false; // starts inside
            float disc = b * b - cc; if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc); return t >= 0f;
        }

        static bool RayCapsule(Shape s, Vector3 o, Vector3 d, out float t)
        {
            t = float.MaxValue; bool hit = false;
            Vector3 q0 = ClosestOnSegment(o, s.a, s.b, out _);
            if (Dot(o - q0, o - q0) <= s.radius * s.radius) return false; // starts inside
            if (RaySphere(o, d, s.a, s.radius, out float ta) && ta < t) { t = ta; hit = true; }
            if (RaySphere(o, d, s.b, s.radius, out float tb) && tb < t) { t = tb; hit = true; }
            Vector3 u = s.b - s.a; float len = Len(u);
            if (len > 1e-9f)
            {
                u /= len; Vector3 m = o - s.a, md = m - u * Dot(m, u), dd = d - u * Dot(d, u);
                float A = Dot(dd, dd), B = Dot(md, dd), C = Dot(md, md) - s.radius * s.radius;
                if (A > 1e-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tc = (-B - Mathf.Sqrt(disc)) / A;
                        float h = Dot(o + d * tc - s.a, u);
                        if (tc >= 0f && h >= 0f && h <= len && tc < t) { t = tc; hit = true; }
                    }
                }
            }
            return hit;
        }

        static bool RayBox(Shape s, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            Quaternion inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = inv * (o - s.center), ld = inv * d;
            if (Mathf.Abs(lo.x) <= s.half.x && Mathf.Abs(lo.y) <= s.half.y && Mathf.Abs(lo.z) <= s.half.z) return false; // starts inside
            float tmin = float.MinValue, tmax = float.MaxValue; int axis = -1; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Comp(lo, i), di = Comp(ld, i), h = Comp(s.half, i);
                if (Mathf.Abs(di) < 1e-12f) { if (Mathf.Abs(oi) > h) return false; continue; }
                float t1 = (-h - oi) / di, t2 = (h - oi) / di;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = di > 0f ? -1f : 1f; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;
            t = tmin; normal = s.rotation * (Unit(axis) * sign);
            return true;
        }

        static bool RayAabb(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, float maxDist)
        {
            float tmin = 0f, tmax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                float oi = Comp(o, i), di = Comp(d, i), lo = Comp(mn, i), hi = Comp(mx, i);
                if (Mathf.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return true;
        }

        // Ray against one shape (front faces of mesh triangles only, as Unity's queriesHitBackfaces = false).
        public static bool RaycastShape(Shape s, Collider col, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (s == null || s.kind == ShapeKind.None) return false;
            Vector3 d = Norm(direction); if (d == Vector3.zero) return false;
            if (float.IsNaN(maxDistance) || maxDistance < 0f) return false;
            float t; Vector3 normal = Vector3.zero;
            switch (s.kind)
            {
                case ShapeKind.Capsule:
                    if (!RayCapsule(s, origin, d, out t)) return false;
                    { Vector3 p = origin + d * t; normal = Norm(p - ClosestOnSegment(p, s.a, s.b, out _)); }
                    break;
                case ShapeKind.Box:
                    if (!RayBox(s, origin, d, out t, out normal)) return false;
                    break;
                case ShapeKind.Mesh:
                {
                    if (!RayAabb(origin, d, s.min - Vector3.one * 1e-4f, s.max + Vector3.one * 1e-4f, maxDistance)) return false;
                    t = float.MaxValue; int tri = -1; float bu = 0f, bv = 0f;
                    for (int i = 0; i < s.TriangleCount; i++)
                    {
                        if (!s.TriangleValid(i)) continue;
                        Vector3 v0 = s.verts[s.tris[i * 3]], e1 = s.verts[s.tris[i * 3 + 1]] - v0, e2 = s.verts[s.tris[i * 3 + 2]] - v0;
                        Vector3 pvec = Cross(d, e2); float det = Dot(e1, pvec);
                        if (det < 1e-12f) continue; // back face or parallel
                        float inv = 1f / det; Vector3 tvec = origin - v0;
                        float u = Dot(tvec, pvec) * inv; if (u < 0f || u > 1f) continue;
                        Vector3 qvec = Cross(tvec, e1);
                        float v = Dot(d, qvec) * inv; if (v < 0f || u + v > 1f) continue;
                        float tt = Dot(e2, qvec) * inv;
                        if (tt >= 0f && tt < t) { t = tt; tri = i; bu = u; bv = v; normal = Norm(Cross(e1, e2)); }
                    }
                    if (tri < 0) return false;
                    hit.m_Triangle = tri; hit.m_Bary = new Vector3(1f - bu - bv, bu, bv);
                    if (s.uv != null)
                    {
                        Vector2 uv0 = s.uv[s.tris[tri * 3]], uv1 = s.uv[s.tris[tri * 3 + 1]], uv2 = s.uv[s.tris[tri * 3 + 2]];
                        hit.m_UV = new Vector2(uv0.x * (1f - bu - bv) + uv1.x * bu + uv2.x * bv, uv0.y * (1f - bu - bv) + uv1.y * bu + uv2.y * bv);
                    }
                    break;
                }
                default: return false;
            }
            if (t > maxDistance) return false;
            hit.m_Point = origin + d * t; hit.m_Normal = normal; hit.m_Distance = t; hit.m_Collider = col;
            return true;
        }

        // ---- sweeps
        // Sweeps the segment [a,b] inflated by r along dir (unit) for up to maxDist against the shape.
        // 0: no hit; 1: hit at t; 2: already within touch of the shape at the start (t = 0).
        public static int Sweep(Shape s, Vector3 a, Vector3 b, float r, Vector3 dir, float maxDist, float touch,
                                out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = Vector3.zero; normal = Vector3.zero;
            if (s == null || s.kind == ShapeKind.None) return 0;
            float eps = Mathf.Max(1e-6f, r * 1e-4f);
            if (s.kind == ShapeKind.Mesh && !float.IsInfinity(maxDist))
            {
                float pad = r + touch + 1e-4f; Vector3 e = new Vector3(pad, pad, pad);
                s = s.Near(Min(Min(a, b), Min(a, b) + dir * maxDist) - e, Max(Max(a, b), Max(a, b) + dir * maxDist) + e);
                if (s.TriangleCount == 0) return 0;
            }
            float d = SegDist(s, a, b, out _, out Vector3 c, out Vector3 n) - r;
            if (d <= Mathf.Max(eps, touch)) { point = c; normal = n; return 2; }
            for (int i = 0; i < 200; i++)
            {
                t += d;
                if (t > maxDist) return 0;
                d = SegDist(s, a + dir * t, b + dir * t, out _, out c, out n) - r;
                if (d <= eps) { point = c; normal = n; return 1; }
            }
            return 0; // grazing without converging: no hit
        }
    }
}
