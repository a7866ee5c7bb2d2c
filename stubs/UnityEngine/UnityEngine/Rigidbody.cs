// Stand-in for Unity (UnityEngine): Rigidbody. The host's physics step integrates forces, gravity, damping and
// velocities of non-kinematic bodies at the fixed step, then pushes each awake body's colliders out of the others that
// they overlap, takes away the velocity into the surface and some of the sliding (friction; contacts do not turn the
// body, they only slow its turning), puts a body at rest to sleep and sends OnCollisionEnter/Stay/Exit.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        Vector3 m_Velocity, m_AngularVelocity, m_Force, m_Torque, m_CenterOfMass;
        bool m_CenterOfMassSet, m_Sleeping, m_InertiaSet;
        Vector3 m_Inertia = Vector3.one;
        float m_Mass = 1f;
        Dictionary<Collider, Collision> m_Touching = new Dictionary<Collider, Collision>();

        public float mass { get { return m_Mass; } set { m_Mass = Mathf.Max(1e-7f, value); } }
        public Vector3 linearVelocity { get { return m_Velocity; } set { m_Velocity = value; m_Sleeping = false; } }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get { return m_AngularVelocity; } set { m_AngularVelocity = value; m_Sleeping = false; } }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get { return linearDamping; } set { linearDamping = value; } }
        /// <summary>
        /// This stub only stores interpolation, collision detection mode and solver iterations.
        /// Step sets the transform directly, and Collide only tests overlaps after the move. Unity
        /// uses these settings to smooth rendering, sweep fast bodies and iterate its solver.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public int solverIterations { get; set; } = 6;
        public float maxAngularVelocity { get; set; } = 50f;
        public bool automaticCenterOfMass { get; set; } = true;
        public bool automaticInertiaTensor { get; set; } = true;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 inertiaTensor
        {
            get { return m_InertiaSet ? m_Inertia : ComputedInertia(); }
            set { m_Inertia = value; m_InertiaSet = true; automaticInertiaTensor = false; }
        }

        // Local centre of mass: as set, or the centre of the attached colliders' bounds.
        public Vector3 centerOfMass
        {
            get { return m_CenterOfMassSet ? m_CenterOfMass : ComputedCenterOfMass(); }
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; automaticCenterOfMass = false; }
        }

        public Vector3 worldCenterOfMass { get { return transform.position + transform.rotation * centerOfMass; } }

        /// <summary>
        /// This stub writes the transform at once. In Unity, setting Rigidbody.position or rotation
        /// moves the body, and the transform only follows after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void Move(Vector3 position, Quaternion rotation) { transform.SetPositionAndRotation(position, rotation); }

        public void Sleep() { m_Sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * m_Mass; break;
                case ForceMode.Impulse: m_Velocity += force / m_Mass; break;
                case ForceMode.VelocityChange: m_Velocity += force; break;
            }
        }

        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) { AddForce(new Vector3(x, y, z), mode); }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_Torque += ScaleByInertia(torque); break;
                case ForceMode.Impulse: m_AngularVelocity += DivideByInertia(torque); break;
                case ForceMode.VelocityChange: m_AngularVelocity += torque; break;
            }
        }

        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) { AddTorque(new Vector3(x, y, z), mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(PhysicsGeometry.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>
        /// This stub uses the bounds of the first attached collider it finds, and gives the body's
        /// position when there is none. Unity uses the bounds of all attached colliders.
        /// </summary>
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.attachedRigidbody == this) return c.ClosestPointOnBounds(position);
            return transform.position;
        }

        // ---- integration (the host's fixed step)
        internal void Step(float dt)
        {
            if (isKinematic) { m_Force = m_Torque = Vector3.zero; return; }
            if (m_Sleeping) { m_Force = m_Torque = Vector3.zero; return; }
            var t = transform;
            Vector3 v = m_Velocity + m_Force / m_Mass * dt;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + dt * Mathf.Max(0f, linearDamping));
            Vector3 w = m_AngularVelocity + DivideByInertia(m_Torque) * dt;
            w *= 1f / (1f + dt * Mathf.Max(0f, angularDamping));
            float wl = PhysicsGeometry.Len(w);
            if (wl > maxAngularVelocity && wl > 0f) w *= maxAngularVelocity / wl;
            var c = constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            m_Velocity = v; m_AngularVelocity = w; m_Force = m_Torque = Vector3.zero;

            Vector3 local = centerOfMass;
            Quaternion rot = t.rotation;
            Vector3 com = t.position + rot * local + v * dt;
            wl = PhysicsGeometry.Len(w);
            if (wl > 1e-9f) rot = Quaternion.AngleAxis(wl * dt * Mathf.Rad2Deg, w / wl) * rot;
            t.SetPositionAndRotation(com - rot * local, rot);
        }

        // ---- contacts (the host's fixed step, after every body has moved)
        internal void Collide()
        {
            if (isKinematic || m_Sleeping) return;
            var own = SolidColliders(out Vector3 mn, out Vector3 mx);
            var touching = new Dictionary<Collider, Collision>();
            if (own.Count > 0)
                foreach (var other in Physics.Candidates(Physics.AllLayers, QueryTriggerInteraction.Ignore, mn, mx, true))
                {
                    var theirs = other.collider.attachedRigidbody;
                    if (theirs == this) continue;
                    foreach (var col in own)
                    {
                        if (!Physics.Collides(col, other.collider)
                            || !PhysicsGeometry.Penetration(col.GetShape(), other.shape, out Vector3 n, out float depth, out Vector3 point)) continue;
                        // Only this body is pushed out and slowed, and the other body's position
                        // and velocity are left as they are. In Unity, contacts act on both
                        // bodies.
                        transform.position += n * depth;
                        Vector3 them = theirs && !theirs.isKinematic ? theirs.m_Velocity : Vector3.zero, relative = m_Velocity - them;
                        float into = PhysicsGeometry.Dot(relative, n);
                        // The velocity into the surface is removed with no bounce, whatever the
                        // materials' bounciness. In Unity, a bouncy material makes the body
                        // rebound.
                        if (into < 0f)
                        {
                            Vector3 slide = relative - n * into;
                            float speed = PhysicsGeometry.Len(slide), keep = speed > 0f ? Mathf.Max(0f, 1f - Friction(col, other.collider) * -into / speed) : 0f;
                            m_Velocity = them + slide * keep;
                            m_AngularVelocity *= keep;
                        }
                        touching[other.collider] = new Collision { m_Collider = other.collider, m_Body = theirs, m_RelativeVelocity = relative,
                            m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = n } } };
                    }
                }
            if (touching.Count > 0 && m_Velocity.sqrMagnitude < 1e-4f && m_AngularVelocity.sqrMagnitude < 1e-4f) Sleep();
            foreach (var hit in touching) Send(m_Touching.ContainsKey(hit.Key) ? "OnCollisionStay" : "OnCollisionEnter", hit.Value);
            foreach (var hit in m_Touching)
                if (!touching.ContainsKey(hit.Key)) Send("OnCollisionExit", new Collision { m_Collider = hit.Key, m_Body = hit.Value.m_Body });
            m_Touching = touching;
        }

        // Unity's combine of the two materials' dynamic friction: Maximum over Multiply over Minimum over Average.
        static float Friction(Collider a, Collider b)
        {
            PhysicsMaterial x = a.sharedMaterial, y = b.sharedMaterial;
            float fx = x ? x.dynamicFriction : 0.6f, fy = y ? y.dynamicFriction : 0.6f;
            int Rank(PhysicsMaterial m) => !m ? 0 : m.frictionCombine == PhysicsMaterialCombine.Maximum ? 3 : m.frictionCombine == PhysicsMaterialCombine.Multiply ? 2
                : m.frictionCombine == PhysicsMaterialCombine.Minimum ? 1 : 0;
            switch (Mathf.Max(Rank(x), Rank(y)))
            {
                case 3: return Mathf.Max(fx, fy);
                case 2: return fx * fy;
                case 1: return Mathf.Min(fx, fy);
                default: return (fx + fy) * 0.5f;
            }
        }

        // To the body's scripts (disabled ones too, as in Unity).
        void Send(string message, Collision collision)
        {
            foreach (var script in GetComponents<MonoBehaviour>())
                PlayerLoop.Call(script, PlayerLoop.FindMessage(script.GetType(), message, typeof(Collision)), new object[] { collision });
        }

        // The body's enabled non-trigger colliders that have a shape, and the world bounds round them (zero when none).
        List<Collider> SolidColliders(out Vector3 mn, out Vector3 mx)
        {
            var own = new List<Collider>();
            mn = mx = Vector3.zero;
            foreach (var col in GetComponentsInChildren<Collider>())
            {
                if (!col.enabled || col.isTrigger || col.attachedRigidbody != this) continue;
                var s = col.GetShape(); if (s == null || s.kind == ShapeKind.None) continue;
                if (own.Count == 0) { mn = s.min; mx = s.max; } else { mn = PhysicsGeometry.Min(mn, s.min); mx = PhysicsGeometry.Max(mx, s.max); }
                own.Add(col);
            }
            return own;
        }

        Vector3 ComputedCenterOfMass()
        {
            bool any = SolidColliders(out Vector3 mn, out Vector3 mx).Count > 0;
            if (!any) return Vector3.zero;
            return Quaternion.Inverse(transform.rotation) * ((mn + mx) * 0.5f - transform.position);
        }

        // Inertia of a solid box the size of the colliders' bounds (in the body's axes, roughly).
        Vector3 ComputedInertia()
        {
            bool any = SolidColliders(out Vector3 mn, out Vector3 mx).Count > 0;
            Vector3 e = any ? mx - mn : Vector3.one;
            float k = m_Mass / 12f;
            return new Vector3(Mathf.Max(1e-4f, k * (e.y * e.y + e.z * e.z)), Mathf.Max(1e-4f, k * (e.x * e.x + e.z * e.z)), Mathf.Max(1e-4f, k * (e.x * e.x + e.y * e.y)));
        }

        Vector3 DivideByInertia(Vector3 torque)
        {
            Vector3 i = inertiaTensor; Quaternion r = transform.rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * torque;
            return r * new Vector3(l.x / Mathf.Max(1e-7f, i.x), l.y / Mathf.Max(1e-7f, i.y), l.z / Mathf.Max(1e-7f, i.z));
        }

        Vector3 ScaleByInertia(Vector3 acceleration)
        {
            Vector3 i = inertiaTensor; Quaternion r = transform.rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * acceleration;
            return r * new Vector3(l.x * i.x, l.y * i.y, l.z * i.z);
        }
    }
}
