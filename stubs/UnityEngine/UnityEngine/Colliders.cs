// Stand-in for Unity (UnityEngine): colliders with world-space shapes (box, sphere, capsule, mesh triangles),
// PhysicsMaterial, RaycastHit, Collision, ContactPoint, ControllerColliderHit.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;
        PhysicsMaterial m_Material;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody { get { return this ? GetComponentInParent<Rigidbody>() : null; } }

        public PhysicsMaterial sharedMaterial { get { return m_Material; } set { m_Material = value; } }
        public PhysicsMaterial material
        {
            // Unlike Unity, which gives the collider its own copy of a shared material when this
            // is first read, this stub returns the shared material itself. It creates a new one
            // only when none is set, so changes made through it reach every collider that shares
            // that material.
            get
            {
                if (m_Material == null) m_Material = new PhysicsMaterial("Default (Instance)");
                return m_Material;
            }
            set { m_Material = value; }
        }

        // World AABB of the shape.
        public Bounds bounds
        {
            get
            {
                // Neither the enabled state nor the object's activity is checked here, so a
                // disabled collider still reports its shape's box. Unity gives an empty box for a
                // disabled collider or an inactive object.
                var s = GetShape();
                if (s == null || s.kind == ShapeKind.None) return new Bounds(transform.position, Vector3.zero);
                return new Bounds((s.min + s.max) * 0.5f, s.max - s.min);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!this || !enabled || !gameObject.activeInHierarchy) return false;
            var s = GetShape();
            return PhysicsGeometry.RaycastShape(s, this, ray.origin, ray.direction, maxDistance, out hitInfo);
        }

        // The point on (or inside) the collider closest to position; position itself when inside.
        public Vector3 ClosestPoint(Vector3 position)
        {
            var s = GetShape();
            if (s == null || s.kind == ShapeKind.None) return position;
            return PhysicsGeometry.ClosestPoint(s, position);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var b = bounds;
            return PhysicsGeometry.ClampToBox(position, b.min, b.max);
        }

        // The collider's shape in world space, or null when it has none.
        internal virtual Shape GetShape() { return null; }

        internal static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape GetShape()
        {
            var t = transform;
            Vector3 scale = Abs(t.lossyScale);
            Vector3 half = new Vector3(Mathf.Abs(size.x) * scale.x, Mathf.Abs(size.y) * scale.y, Mathf.Abs(size.z) * scale.z) * 0.5f;
            return Shape.Box(t.TransformPoint(center), t.rotation, half);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Shape GetShape()
        {
            var t = transform;
            Vector3 scale = Abs(t.lossyScale);
            float r = Mathf.Abs(radius) * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
            Vector3 c = t.TransformPoint(center);
            return Shape.Capsule(c, c, r);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z

        internal override Shape GetShape()
        {
            var t = transform;
            return PhysicsGeometry.CapsuleFromLocal(t, center, radius, height, direction);
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        internal Shape cache; internal Vector3 cachePos, cacheScale; internal Quaternion cacheRot; internal int cacheFrame = -1; internal Mesh cacheMesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; cache = null; } }
        public bool convex { get; set; }

        internal override Shape GetShape()
        {
            if (m_Mesh == null) return null;
            var t = transform;
            Vector3 pos = t.position, scale = t.lossyScale; Quaternion rot = t.rotation;
            if (cache != null && cacheMesh == m_Mesh && cacheFrame == Time.frameCount && cache.convex == convex && pos == cachePos && scale == cacheScale
                && rot.x == cacheRot.x && rot.y == cacheRot.y && rot.z == cacheRot.z && rot.w == cacheRot.w) return cache;
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3[] local = m_Mesh.vertices; int[] tris = m_Mesh.triangles; Vector2[] uv = m_Mesh.uv;
            if (local == null || tris == null || local.Length == 0 || tris.Length < 3) return null;
            var world = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) world[i] = m.MultiplyPoint3x4(local[i]);
            cache = Shape.Mesh(world, tris, uv != null && uv.Length == local.Length ? uv : null, convex);
            cacheMesh = m_Mesh; cacheFrame = Time.frameCount; cachePos = pos; cacheScale = scale; cacheRot = rot;
            return cache;
        }

        internal void ClearCache() { cache = null; }
    }

    // No terrain data in the stand-in: a terrain collider has no shape.
    public class TerrainCollider : Collider
    {
    }

    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [System.Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal, m_Bary;
        internal float m_Distance;
        internal Vector2 m_UV;
        internal int m_Triangle;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Collider ? m_Collider.attachedRigidbody : null; } }
        public Transform transform
        {
            get
            {
                if (!m_Collider) return null;
                var body = m_Collider.attachedRigidbody;
                return body ? body.transform : m_Collider.transform;
            }
        }
        // Only mesh colliders give a triangle and texture coordinates; elsewhere -1 and zero.
        public int triangleIndex { get { return m_Collider is MeshCollider ? m_Triangle : -1; } }
        public Vector2 textureCoord { get { return m_UV; } }
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal, m_Impulse;

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Body;
        internal Vector3 m_RelativeVelocity, m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collision() { }

        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Body; } }
        public Rigidbody body { get { return m_Body; } }
        public Transform transform { get { return m_Body ? m_Body.transform : m_Collider ? m_Collider.transform : null; } }
        public GameObject gameObject { get { return m_Body ? m_Body.gameObject : m_Collider ? m_Collider.gameObject : null; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint[] contacts { get { return (ContactPoint[])m_Contacts.Clone(); } }
        public ContactPoint GetContact(int index) { return m_Contacts[index]; }
    }

    public class ControllerColliderHit
    {
        internal CharacterController m_Controller;
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal, m_MoveDirection;
        internal float m_MoveLength;

        public CharacterController controller { get { return m_Controller; } }
        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Collider ? m_Collider.attachedRigidbody : null; } }
        public GameObject gameObject { get { return m_Collider ? m_Collider.gameObject : null; } }
        public Transform transform { get { return m_Collider ? m_Collider.transform : null; } }
        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public Vector3 moveDirection { get { return m_MoveDirection; } }
    }
}
