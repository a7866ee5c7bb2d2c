using System;
using System.Collections;
using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// A shambling cosmonaut. Once its target (the operator unless another is set) comes within detectionRange it walks
    /// to it, and once the target's surface is within attackReach of its centre it strikes every attackInterval (a reach
    /// shorter than its body keeps it pressing against the target). Shots reach it through its ZombieHitZones; killed
    /// or run over, it drops as a corpse that stays for corpseLifetime. Ranges and speed are in the zombie's own scale.
    /// Disabling the component pauses it.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(CharacterController))]
    public sealed class ZombieActor : MonoBehaviour
    {
        /// <summary>What it chases. Empty: the operator.</summary>
        public Transform targetOverride;
        [Min(0f)] public float detectionRange = 14f;
        [Min(0f)] public float walkSpeed = 1.1f;
        [Min(0f)] public float attackReach = 0.55f;
        [Min(0.1f)] public float attackInterval = 1.4f;
        [Min(0f)] public float corpseLifetime = 20f;
        [SerializeField, Min(1f)] private float health = 100f;

        /// <summary>Replaces the default strike; receives the target that was hit.</summary>
        public Action<Transform> ContactAttack;
        /// <summary>The next point on the way to the target (a path corner). Empty: straight at the target.</summary>
        public Func<Vector3> NavigationTarget;

        public bool IsDead { get; private set; }
        public int ShotsReceived { get; private set; }

        private CharacterController motor;
        private Animator animator;
        private Rigidbody[] limbs;
        private FirstPersonController operatorBody;
        private Transform target;
        private Collider targetBody;
        private float fall, nextAttack, stagger;

        private float Unit => Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.y));

        private void Awake()
        {
            motor = GetComponent<CharacterController>();
            animator = GetComponentInChildren<Animator>();
            // The limbs are a ragdoll that only takes over when the zombie dies.
            limbs = GetComponentsInChildren<Rigidbody>(true);
            foreach (Rigidbody limb in limbs) { limb.isKinematic = true; limb.useGravity = false; }
            foreach (Collider part in GetComponentsInChildren<Collider>(true))
                if (part != motor) Physics.IgnoreCollision(motor, part);
        }

        private void Start() => GameAudio.WatchZombie(this);

        private void Update()
        {
            if (IsDead || !motor.enabled || Time.deltaTime <= 0f) return;
            float dt = Time.deltaTime, unit = Unit;
            fall = motor.isGrounded ? -0.5f : fall + Physics.gravity.y * dt;
            stagger = Mathf.Max(0f, stagger - dt);
            Vector3 step = Vector3.zero;
            Transform goal = Target();
            if (goal)
            {
                Vector3 center = transform.TransformPoint(motor.center);
                Vector3 contact = targetBody && targetBody.enabled ? targetBody.ClosestPoint(center) : goal.position;
                float gap = Vector3.ProjectOnPlane(contact - center, Vector3.up).magnitude;
                if (gap <= detectionRange * unit)
                {
                    Vector3 waypoint = NavigationTarget != null ? NavigationTarget() : contact;
                    Vector3 heading = Vector3.ProjectOnPlane(waypoint - transform.position, Vector3.up);
                    if (heading.sqrMagnitude > 0.0001f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(heading), 240f * dt);
                    if (gap > attackReach * unit)
                        step = heading.normalized * (walkSpeed * unit * (stagger > 0f ? 0.3f : 1f));
                    else if (Time.time >= nextAttack)
                        Strike(goal, contact);
                }
            }
            motor.Move((step + Vector3.up * fall) * dt);
        }

        private Transform Target()
        {
            Transform goal = targetOverride;
            if (!goal)
            {
                if (!operatorBody) operatorBody = FindFirstObjectByType<FirstPersonController>();
                goal = operatorBody && operatorBody.gameObject.activeInHierarchy ? operatorBody.transform : null;
            }
            if (goal != target) { target = goal; targetBody = goal ? goal.GetComponentInChildren<Collider>() : null; }
            return goal;
        }

        /// <summary>The default strike jolts the operator's view; other targets are hurt by whoever set them.</summary>
        private void Strike(Transform goal, Vector3 contact)
        {
            nextAttack = Time.time + attackInterval;
            if (ContactAttack != null) { ContactAttack(goal); return; }
            var player = goal.GetComponent<FirstPersonController>();
            if (!player) return;
            GameAudio.At(Sound.ZombieBang, contact, 0.8f);
            player.AddViewKick(UnityEngine.Random.Range(3f, 6f), UnityEngine.Random.Range(-6f, 6f));
            player.GetComponentInChildren<FirstPersonCameraEffects>()?.AddWeaponImpulse(UnityEngine.Random.Range(-2f, 2f), 0.03f * Unit);
        }

        /// <summary>A shot through a hit zone. False once the zombie is dead.</summary>
        internal bool Damage(float amount, Vector3 direction)
        {
            if (IsDead) return false;
            ShotsReceived++;
            health -= amount;
            stagger = 0.35f;
            if (health <= 0f) Die(direction.normalized * (3f * Unit));
            return true;
        }

        /// <summary>A vehicle hits it at speed: it dies and is thrown along. True if it was alive.</summary>
        public bool RunOver(Vector3 contactPoint, Vector3 direction, Vector3 velocity)
        {
            if (IsDead) return false;
            health = 0f;
            Die(direction * velocity.magnitude + Vector3.up * (velocity.magnitude * 0.3f));
            return true;
        }

        /// <summary>A slow vehicle shoves it aside. Returns the distance it actually moved.</summary>
        public float PushByVehicle(Vector3 direction, float distance)
        {
            if (IsDead || !motor.enabled) return 0f;
            Vector3 before = transform.position;
            motor.Move(Vector3.ProjectOnPlane(direction, Vector3.up).normalized * distance);
            return Vector3.ProjectOnPlane(transform.position - before, Vector3.up).magnitude;
        }

        private void Die(Vector3 velocity)
        {
            IsDead = true;
            motor.enabled = false;
            if (animator) animator.enabled = false;
            foreach (Rigidbody limb in limbs)
            {
                limb.isKinematic = false;
                limb.useGravity = true;
                limb.linearVelocity = velocity;
            }
            if (limbs.Length == 0) StartCoroutine(Topple(velocity));
            Destroy(gameObject, corpseLifetime);
        }

        /// <summary>Without a ragdoll the body tips over away from the blow.</summary>
        private IEnumerator Topple(Vector3 velocity)
        {
            Vector3 away = Vector3.ProjectOnPlane(velocity, Vector3.up);
            if (away.sqrMagnitude < 0.0001f) away = -transform.forward;
            Vector3 axis = Vector3.Cross(Vector3.up, away.normalized);
            Quaternion start = transform.rotation, end = Quaternion.AngleAxis(90f, axis) * start;
            for (float t = 0f; t < 1f; t += Time.deltaTime / 0.6f)
            {
                transform.rotation = Quaternion.Slerp(start, end, t * t);
                yield return null;
            }
            transform.rotation = end;
        }
    }
}
