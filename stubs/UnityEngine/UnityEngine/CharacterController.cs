// Stand-in for Unity (UnityEngine): CharacterController, a Y capsule that Move()s against the other colliders:
// it lifts by stepOffset, moves sideways sliding along what it hits, then comes down, sets isGrounded and
// collisionFlags, and sends OnControllerColliderHit to the scripts on its GameObject.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool enableOverlapRecovery { get; set; } = true;

        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        internal override Shape GetShape() { return PhysicsGeometry.CapsuleFromLocal(transform, center, radius, height, 1); }

        struct Target { public Collider collider; public Shape shape; }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!this || !enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            if (float.IsNaN(motion.x) || float.IsNaN(motion.y) || float.IsNaN(motion.z)) return CollisionFlags.None;
            if (PhysicsGeometry.Len(motion) < minMoveDistance) { velocity = Vector3.zero; return collisionFlags; }
            var t = transform;
            Shape cap = GetShape();
            float radiusScale = radius > 1e-6f ? cap.radius / radius : 1f;
            float skin = Mathf.Max(0f, skinWidth) * radiusScale;
            float r = cap.radius + skin, gap = Mathf.Max(1e-5f, skin * 0.1f), touch = gap * 2f;
            float lift = 0f;
            Vector3 side = new Vector3(motion.x, 0f, motion.z);
            if (isGrounded && motion.y <= 0f && side.sqrMagnitude > 1e-12f) lift = Mathf.Max(0f, stepOffset) * Mathf.Abs(t.lossyScale.y);

            // what can be hit: the other enabled solid colliders near the path, not our own children
            float reach = PhysicsGeometry.Len(motion) + lift + r + 0.1f;
            Vector3 e = new Vector3(reach, reach, reach), mn = cap.min - e, mx = cap.max + e;
            var targets = new List<Target>();
            foreach (var c in Physics.AllColliders())
            {
                if (c == this || c.transform.IsChildOf(t) || !Physics.Collides(this, c)) continue;
                Shape s = c.GetShape();
                if (s == null || s.kind == ShapeKind.None || !PhysicsGeometry.AabbOverlap(mn, mx, s.min, s.max)) continue;
                targets.Add(new Target { collider = c, shape = s });
            }

            var hits = new List<ControllerColliderHit>();
            CollisionFlags flags = CollisionFlags.None;
            Vector3 disp = Vector3.zero;
            Vector3 moveDir = PhysicsGeometry.Norm(motion); float moveLen = PhysicsGeometry.Len(motion);
            // slopeLimit is read only through walkable, and only the down pass uses walkable, to
            // stop on ground. The sideways pass slides along any surface it hits, so it is not
            // blocked by a slope steeper than slopeLimit, as Unity would block it.
            float walkable = Mathf.Cos(Mathf.Clamp(slopeLimit, 0f, 90f) * Mathf.Deg2Rad) - 1e-4f;

            // 0. overlap recovery: step out of what the capsule already sinks into
            if (enableOverlapRecovery)
                foreach (var target in targets)
                {
                    float d = PhysicsGeometry.SegDist(target.shape, cap.a + disp, cap.b + disp, out _, out _, out Vector3 n);
                    if (d < r - touch && n != Vector3.zero) disp += n * (r - d);
                }

            // 1. up: the rise of the motion, or the step lift
            float up = Mathf.Max(0f, motion.y) + lift;
            if (up > 0f)
            {
                float before = disp.y;
                if (Slide(Vector3.up * up, 1, false, cap, r, gap, touch, targets, hits, moveDir, moveLen, walkable, ref disp) && motion.y > 0f)
                    flags |= CollisionFlags.Above;
                lift = Mathf.Min(lift, disp.y - before);
            }
            // 2. sideways, sliding along what is hit
            if (side.sqrMagnitude > 1e-12f)
            {
                if (Slide(side, 4, false, cap, r, gap, touch, targets, hits, moveDir, moveLen, walkable, ref disp))
                    flags |= CollisionFlags.Sides;
            }
            // 3. down: the fall of the motion plus the lift
            float down = Mathf.Max(0f, -motion.y) + Mathf.Max(0f, lift);
            if (down > 0f)
            {
                if (Slide(Vector3.down * down, 3, true, cap, r, gap, touch, targets, hits, moveDir, moveLen, walkable, ref disp))
                    flags |= CollisionFlags.Below;
            }

            if (disp != Vector3.zero) t.position = t.position + disp;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? disp / dt : Vector3.zero;
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (var h in hits) SendHit(h);
            return flags;
        }

        // Moves the capsule by motion, stopping at the first hit and sliding along it up to `iterations` times.
        // down: stop on walkable ground instead of sliding down it. True when something was hit.
        bool Slide(Vector3 motion, int iterations, bool down, Shape cap, float r, float gap, float touch, List<Target> targets,
                   List<ControllerColliderHit> hits, Vector3 moveDir, float moveLen, float walkable, ref Vector3 disp)
        {
            bool any = false;
            Vector3 rem = motion;
            for (int iter = 0; iter < iterations; iter++)
            {
                float dist = PhysicsGeometry.Len(rem);
                if (dist < 1e-7f) break;
                Vector3 dir = rem / dist;
                float bestT = float.MaxValue; Vector3 bestN = Vector3.zero, bestP = Vector3.zero; Collider bestC = null;
                foreach (var target in targets)
                {
                    int res = PhysicsGeometry.Sweep(target.shape, cap.a + disp, cap.b + disp, r, dir, dist, touch, out float th, out Vector3 p, out Vector3 n);
                    if (res == 0) continue;
                    if (res == 2)
                    {
                        if (n == Vector3.zero || PhysicsGeometry.Dot(dir, n) >= -1e-3f) continue; // touching but moving away or along
                        th = 0f;
                    }
                    if (th < bestT) { bestT = th; bestN = n; bestP = p; bestC = target.collider; }
                }
                if (bestC == null) { disp += rem; break; }
                any = true;
                float advance = Mathf.Max(0f, bestT - gap);
                disp += dir * advance;
                bool known = false;
                foreach (var h in hits) if (h.m_Collider == bestC) { known = true; break; }
                if (!known)
                    hits.Add(new ControllerColliderHit { m_Controller = this, m_Collider = bestC, m_Point = bestP, m_Normal = bestN, m_MoveDirection = moveDir, m_MoveLength = moveLen });
                if (down && bestN.y >= walkable) break; // landed
                rem = dir * (dist - advance);
                rem -= bestN * PhysicsGeometry.Dot(rem, bestN);
                if (down && rem.y > 0f) rem.y = 0f;
            }
            return any;
        }

        static readonly Dictionary<System.Type, MethodInfo> hitMethods = new Dictionary<System.Type, MethodInfo>();

        static MethodInfo HitMethod(System.Type type)
        {
            if (hitMethods.TryGetValue(type, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod("OnControllerColliderHit", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, new[] { typeof(ControllerColliderHit) }, null);
            hitMethods[type] = m;
            return m;
        }

        void SendHit(ControllerColliderHit hit)
        {
            if (!this) return;
            foreach (var b in GetComponents<MonoBehaviour>())
            {
                if (!b) continue;
                var m = HitMethod(b.GetType());
                if (m == null) continue;
                try { m.Invoke(b, new object[] { hit }); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, b); }
                catch (System.Exception ex) { Debug.LogException(ex, b); }
            }
        }
    }
}
