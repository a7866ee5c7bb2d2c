/*
 * Drives a physics vehicle built on one Rigidbody. Setup measures the renderers, treats child
 * transforms whose names start with "Wheel" as raycast wheels, fits a zero-friction box hull above
 * them and sets spring stiffness from mass and gravity. Each FixedUpdate reads keyboard and
 * gamepad input and passes it to SimulateStep, which applies custom gravity, per-wheel sphere-cast
 * springs, landing and air control, and then traction, lateral grip, handbrake drift and
 * bicycle-model yaw whenever a wheel touches ground. Distances and speeds scale with the measured
 * length. LateUpdate poses the wheel meshes from the suspension state, while PlaceAt and
 * RecoverUpright teleport the rover and clear the state carried between steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Weather;

namespace MoonThemedGame.Scavenger
{
    /// <summary>Arcade drive for the Robot scavenger vehicle: wheel anchors found by name and a fitted box hull
    /// sharing one Rigidbody, with stiff springs and lateral grip.</summary>
    [DisallowMultipleComponent]
    public sealed class ScavengerDrive : MonoBehaviour
    {
        /// <summary>
        /// Speeds and rates here are in robot lengths: MaximumForwardSpeed and the drive clamps
        /// multiply them by the measured length, so maxSpeed 4.2 on a rover 2 units long gives 8.4
        /// units per second.
        /// </summary>
        [Header("Drive (robot lengths)")]
        public float maxSpeed = 4.2f, reverseFactor = 0.5f, acceleration = 4.1f;
        /// <summary>Maximum yaw speed in degrees per second; steering follows a car-like arc.</summary>
        [Tooltip("Maximum yaw speed in degrees per second; steering follows a car-like arc.")]
        public float turnSpeed = 165f;
        /// <summary>How fast throttle follows the keys, per second.</summary>
        [Tooltip("How fast throttle follows the keys, per second.")]
        public float throttleResponse = 12f, steerResponse = 16f;
        /// <summary>
        /// Share of sideways velocity removed per 0.02 s at full grip. Traction turns it into a
        /// per-second rate for any step length, so 0.14 at dt 0.02 removes 7 per second.
        /// </summary>
        [Range(0f, 1f)] public float lateralGrip = 0.14f;
        /// <summary>
        /// Multiplies forward speed to give the coasting deceleration when no throttle is held: at
        /// 5 units/s, 0.6 gives 3 units/s² before rolling resistance is added.
        /// </summary>
        public float coastDrag = 0.6f;
        /// <summary>
        /// Constant coasting deceleration in lengths per s², applied against the direction of
        /// travel.
        /// </summary>
        [Min(0f)] public float rollingResistance = 0.18f;
        /// <summary>
        /// Cap on drive deceleration in lengths per s². It is used when input pushes against motion
        /// or the rover is not controllable; otherwise acceleration is the cap.
        /// </summary>
        [Min(0.1f)] public float braking = 8.5f;
        /// <summary>
        /// Full-lock angle in degrees. Through CurrentSteeringAngle it feeds both the bicycle yaw
        /// and the front wheel visuals.
        /// </summary>
        [Range(5f, 55f)] public float steeringAngle = 35f;
        /// <summary>
        /// Share of the steering angle removed at MaximumForwardSpeed, scaled linearly with speed:
        /// .5 halves the lock at top speed and takes a quarter off at half speed.
        /// </summary>
        [Range(0f, .8f)] public float highSpeedSteeringReduction = .5f;
        /// <summary>
        /// Gain that turns the gap between the target and current yaw rate into yaw acceleration.
        /// </summary>
        [Min(1f)] public float yawResponse = 16f;
        [Header("Rally / handbrake")]
        [Range(.05f, 1f)] public float driftRearGrip = .07f;
        /// <summary>
        /// Per-second rate at which drift falls back toward zero once the handbrake is released;
        /// drift builds at a fixed 7 per second.
        /// </summary>
        [Min(.1f)] public float gripRecovery = 2.1f;
        /// <summary>
        /// Handbrake deceleration in lengths per s² against planar velocity, scaled by traction
        /// capacity.
        /// </summary>
        [Min(0f)] public float handbrakeDeceleration = .7f;
        /// <summary>
        /// Extra share of bicycle yaw at full drift: .9 raises the target yaw rate by 90 percent
        /// before the turnSpeed clamp.
        /// </summary>
        [Range(0f, 2f)] public float handbrakeYawBoost = .9f;
        /// <summary>
        /// Extra downforce at MaximumForwardSpeed as a multiple of gravity, falling with the square
        /// of the speed ratio.
        /// </summary>
        [Range(0, 2)] public float speedDownforce = 1.25f;
        /// <summary>
        /// Forward push in lengths per s² while airborne, along the held heading and scaled by
        /// throttle input.
        /// </summary>
        [Header("Air control")] [Min(0f)] public float airAcceleration = 2f;
        [Min(0f)] public float airPitchSpeed = 300f;
        [Min(0f)] public float airYawSpeed = 150f;
        /// <summary>
        /// Gain that turns the gap between the target and current air pitch and yaw rates into
        /// angular acceleration.
        /// </summary>
        [Min(.1f)] public float airRotationResponse = 8f;
        /// <summary>
        /// Filled once by Setup. Each wheel stores its cast results here every step for Traction,
        /// landing and the visuals.
        /// </summary>
        readonly List<Wheel> wheels = new List<Wheel>();
        /// <summary>
        /// length is the larger horizontal size of the rendered bounds, stiffness and damper are
        /// per-wheel spring constants from Setup, and overturnedFor counts seconds spent
        /// overturned.
        /// </summary>
        float throttle, steer, length, wheelBase, stiffness, damper, overturnedFor;
        /// <summary>
        /// Direction of travel when the handbrake was pressed, +1 forward or -1 reverse; it sets
        /// the sign of drift steering.
        /// </summary>
        float driftSign = 1f;
        /// <summary>
        /// Drift blend from 0, normal grip, to 1, a full handbrake slide.
        /// </summary>
        float drift;
        /// <summary>
        /// Height of the transform above the lowest rendered point at Setup; recovery places the
        /// rover this far above the ground.
        /// </summary>
        float restClearance;
        bool wasHandbrake;
        /// <summary>
        /// Hit buffer shared by the wheel sphere casts and the recovery ray. Each use reads its
        /// results before the next query overwrites them.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];
        /// <summary>
        /// Seconds and signed degrees of pitch accumulated since take-off, used to count flips.
        /// </summary>
        float airTime, airPitch;
        /// <summary>
        /// Rotation at the previous step, compared with the current one to measure the pitch turned
        /// in the air.
        /// </summary>
        Quaternion previousAirRotation;
        /// <summary>
        /// Planar heading captured at take-off and turned by air yaw; Heading returns it while
        /// airborne.
        /// </summary>
        Vector3 airHeading;
        /// <summary>
        /// Time of the last hull collision. Air control treats the rover as supported for 0.12 s
        /// after it, so scraping along a wall or ledge does not count as flight.
        /// </summary>
        float lastHullContact = float.NegativeInfinity;
        /// <summary>
        /// Raised on an upright landing with the number of full pitch rotations made in the air.
        /// </summary>
        public event System.Action<int> SuccessfulFlip;
        /// <summary>
        /// Assigned references are used only when they sit on this GameObject; otherwise Setup
        /// finds or adds the components here.
        /// </summary>
        [SerializeField] BoxCollider chassisCollider;
        [SerializeField] Rigidbody chassisBody;
        /// <summary>
        /// When false, SimulateStep zeroes input, handbrake and air pitch, the drive brakes instead
        /// of coasting, and air control, flip scoring and recovery are off.
        /// </summary>
        public bool controllable;
        bool initialized;
        Rigidbody body;
        BoxCollider hull;
        Collider[] own;
        /// <summary>
        /// Earliest time for the next hull dust burst, which spaces bursts 0.3 s apart.
        /// </summary>
        float nextHullDust;
        public bool Airborne { get; private set; }
        /// <summary>
        /// Raised on a qualifying landing with an impact strength from 0 to 1.
        /// </summary>
        public event System.Action<float> Landed;
        /// <summary>
        /// Incremented by each PlaceAt, so comparing values tells a teleport apart from normal
        /// motion.
        /// </summary>
        public int PoseVersion { get; private set; }
        /// <summary>
        /// Time spent with no grounded wheel, and the fastest downward speed reached in that time;
        /// UpdateLanding clears both on touchdown.
        /// </summary>
        float unsupportedTime, fallSpeed;
        [Header("Stability")]
        [Tooltip("Wheel contacts whose normal points up less than this (world Y) are ignored as walls.")]
        [Range(0f, 1f)] public float maxGroundSteepness = .3f;
        [Tooltip("Body tilt (up.y) where traction starts to fade and where it is gone.")]
        public Vector2 tractionTilt = new Vector2(0.80f, 0.55f);
        [Tooltip("How far drive and brake forces are raised from the tyre contact toward the centre of mass; 1 = no pitching.")]
        [Range(0f, 1f)] public float pitchFreeDrive = .9f;
        /// <summary>
        /// Lifts sideways grip forces toward the centre of mass in the same way, so .6 keeps 40
        /// percent of their rolling torque.
        /// </summary>
        [Range(0f, 1f)] public float rollFreeGrip = .6f;
        [Header("Landing presentation")]
        [Tooltip("Responsive visual springs for the driven rover. Does not change suspension forces or repair deliveries.")]
        public bool responsiveWheelVisuals;
        [Header("Body")]
        public float mass = 400f, gravity = 4f;
        /// <summary>Suspension travel as a share of the wheel radius.</summary>
        [Tooltip("Suspension travel as a share of the wheel radius.")]
        public float travel = 0.6f;
        /// <summary>
        /// Damping as a ratio of critical damping per wheel; above 1 the springs settle without
        /// bouncing.
        /// </summary>
        [Range(0f, 2f)] public float dampingRatio = 1.1f;
        /// <summary>
        /// Model-space direction treated as forward; Setup overwrites it.
        /// </summary>
        public Vector3 localForward = Vector3.forward;
        public float Length => length;
        internal float NavigationPivotHeight => restClearance;
        /// <summary>World-space forward direction of the chassis.</summary>
        public Vector3 Forward => transform.TransformDirection(localForward);
        /// <summary>Forward in the ground plane; while airborne, uses the heading held since take-off.</summary>
        public Vector3 Heading
        {
            get
            {
                // The .5 threshold skips a held heading that was never set.
                if (Airborne && airHeading.sqrMagnitude > .5f) return airHeading;
                Vector3 heading = Forward; heading.y = 0f;
                // A vertical forward, as on a nose-down or overturned rover, has no planar part,
                // so world forward is returned instead.
                return heading.sqrMagnitude > .0001f ? heading.normalized : Vector3.forward;
            }
        }
        public float ForwardSpeed => body ? Vector3.Dot(body.linearVelocity, Forward) : 0f;
        public Rigidbody Body => body;
        [Min(.1f)] public float recoveryDelay = .6f;
        /// <summary>Debug-only top-speed/acceleration/deceleration multiplier.</summary>
        public float DebugSpeedMultiplier { get; set; } = 1f;
        /// <summary>
        /// Top speed in world units: maxSpeed lengths per second times the measured length and the
        /// debug multiplier.
        /// </summary>
        public float MaximumForwardSpeed => maxSpeed * length * DebugSpeedMultiplier;
        /// <summary>
        /// Overturned once body up is more than about 75.5 degrees from world up.
        /// </summary>
        public bool IsOverturned => body && Vector3.Dot(transform.up, Vector3.up) < .25f;
        public float DriftAmount => drift;
        /// <summary>
        /// True while drift is above .1 after a handbrake press made while moving forward.
        /// </summary>
        public bool IsForwardDrift => drift > .1f && driftSign > 0f;
        /// <summary>Signed planar angle between the heading and velocity, in degrees.</summary>
        public float SlipAngle
        {
            get
            {
                if (!body) return 0f;
                Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
                // Below a tenth of a length per second of planar speed, 0 is returned instead of
                // an angle.
                return velocity.sqrMagnitude > length * length * .01f ? Vector3.SignedAngle(Heading, velocity, Vector3.up) : 0f;
            }
        }

        public bool CanRecover
        {
            get
            {
                // Recovery needs the rover overturned for recoveryDelay, moving slower than one
                // length per second, spinning under 2.5 rad/s, and a free spot beneath it.
                if (!controllable || !IsOverturned || overturnedFor < recoveryDelay || body.linearVelocity.sqrMagnitude >= length * length ||
                    body.angularVelocity.sqrMagnitude >= 2.5f * 2.5f) return false;
                return TryRecoveryPose(out _, out _);
            }
        }
        /// <summary>
        /// Speed-scaled lock: at full steer and half of top speed with the defaults, 35 × lerp(1,
        /// .5, .5) = 26.25 degrees.
        /// </summary>
        public float CurrentSteeringAngle => steer * steeringAngle *
            Mathf.Lerp(1f, 1f - highSpeedSteeringReduction, Mathf.Clamp01(Mathf.Abs(ForwardSpeed) / Mathf.Max(.01f, MaximumForwardSpeed)));

        public void Setup(Vector3 forward)
        {
            // Runs only once; later calls keep the first forward and wheel set.
            if (initialized) return;
            localForward = forward;
            var renderers = GetComponentsInChildren<Renderer>();
            // Local bounds enclose the eight corners of every renderer box in this transform's
            // axes and size the hull. World bounds give length, clearance and the centre of mass.
            var local = LocalBounds(renderers);
            var world = WorldBounds(renderers);
            length = Mathf.Max(world.size.x, world.size.z);
            restClearance = transform.position.y - world.min.y;
            // Disables every collider under the rover, this object's own included, so only the
            // hull enabled below takes part in collisions.
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            // Axle direction to the right of forward, stored per wheel in parent space for spin.
            Vector3 axle = Vector3.Cross(transform.up, Forward).normalized;
            foreach (var t in GetComponentsInChildren<Transform>())
            {
                // Wheels are descendants with this name prefix that have a renderer. The mesh
                // bounds centre becomes the suspension anchor, and the half-height becomes the
                // radius.
                if (!t.name.StartsWith("Wheel")) continue;
                var mesh = t.GetComponentInChildren<Renderer>();
                if (!mesh) continue;
                var pivotParent = t.parent;
                Vector3 centre = mesh.bounds.center;
                // pivotInParent is the transform's offset from the mesh centre, so AnimateWheels
                // can spin and steer the wheel about its visible centre even when the pivot sits
                // elsewhere.
                wheels.Add(new Wheel
                {
                    transform = t, anchor = transform.InverseTransformPoint(centre),
                    centerInParent = pivotParent.InverseTransformPoint(centre),
                    pivotInParent = t.localPosition - pivotParent.InverseTransformPoint(centre),
                    axleInParent = pivotParent.InverseTransformDirection(axle), restRotation = t.localRotation,
                    radius = mesh.bounds.extents.y
                });
            }
            // The first wheel's radius stands for all of them in hull, centre-of-mass and
            // stiffness setup; with no wheels a quarter of the model height is used.
            float radius = wheels.Count > 0 ? wheels[0].radius : world.size.y * .25f;
            float maxForward = float.MinValue, minForward = float.MaxValue;
            foreach (var wheel in wheels)
            {
                Vector3 offset = transform.TransformPoint(wheel.anchor) - world.center;
                float along = Vector3.Dot(offset, Forward.normalized);
                maxForward = Mathf.Max(maxForward, along); minForward = Mathf.Min(minForward, along);
            }
            // wheelBase is the forward span between the outermost wheels, at least .35 of the
            // length; with one wheel or none it falls back to .6 of the length.
            wheelBase = wheels.Count > 1 ? Mathf.Max(length * .35f, maxForward - minForward) : length * .6f;
            foreach (var wheel in wheels)
            {
                // Wheels within a fifth of the wheelBase of the frontmost or rearmost position
                // join that axle, so a single wheel counts as both.
                wheel.frontAxle = Vector3.Dot(transform.TransformPoint(wheel.anchor) - world.center, Forward.normalized) >= maxForward - wheelBase * .2f;
                wheel.rearAxle = Vector3.Dot(transform.TransformPoint(wheel.anchor) - world.center, Forward.normalized) <= minForward + wheelBase * .2f;
            }
            // Starting at rest length, where compression gives exactly the wheel's share of
            // weight, means the first spring velocity is measured from rest.
            foreach (var wheel in wheels) wheel.length = wheel.radius * travel;

            hull = chassisCollider && chassisCollider.gameObject == gameObject ? chassisCollider : GetComponent<BoxCollider>();
            if (!hull) hull = gameObject.AddComponent<BoxCollider>();
            chassisCollider = hull;
            hull.enabled = true; hull.isTrigger = false;
            // The hull bottom sits 1.5 wheel radii above the lowest point, converted to local
            // units by the vertical scale, which leaves the wheels below it to the suspension;
            // width and depth shrink to 85 percent.
            float bottom = local.min.y + (wheels.Count > 0 ? radius * 1.5f / Mathf.Max(.001f, transform.lossyScale.y) : 0f);
            hull.center = new Vector3(local.center.x, (bottom + local.max.y) * .5f, local.center.z);
            hull.size = new Vector3(local.size.x * .85f, Mathf.Max(.01f, local.max.y - bottom), local.size.z * .85f);
            // Zero friction combined by Minimum means hull scrapes never add grip; all traction
            // comes from Traction.
            hull.sharedMaterial = new PhysicsMaterial("Scavenger hull")
                { dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicsMaterialCombine.Minimum,
                  bounceCombine = PhysicsMaterialCombine.Minimum };
            hull.enabled = true;
            own = new Collider[] { hull };

            body = chassisBody && chassisBody.gameObject == gameObject ? chassisBody : GetComponent<Rigidbody>();
            if (!body) body = gameObject.AddComponent<Rigidbody>();
            chassisBody = body;
            // Built-in gravity is off, because SimulateStep adds its own gravity acceleration
            // every step.
            body.isKinematic = false; body.mass = mass; body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.linearDamping = .05f; body.angularDamping = 1.5f; body.solverIterations = 12;
            // The centre of mass sits .65 wheel radii above the lowest rendered point, centred
            // horizontally on the world bounds.
            body.centerOfMass = transform.InverseTransformPoint(new Vector3(world.center.x, world.min.y + radius * .65f, world.center.z));
            int wheelCount = Mathf.Max(1, wheels.Count);
            float suspensionTravel = travel * radius * .5f;
            // Each wheel holds its share of weight at a compression of half the suspension range:
            // mass 400, gravity 4, four wheels, radius .5 and travel .6 give 400 / .15 ≈ 2667.
            stiffness = mass * gravity / wheelCount / Mathf.Max(.001f, suspensionTravel);
            // Damping is set against the per-wheel mass share: with those numbers 2 × 1.1 × √(2667
            // × 100) ≈ 1136.
            damper = 2f * dampingRatio * Mathf.Sqrt(stiffness * mass / wheelCount);
            initialized = true;
            if (!GetComponent<RoverDriveDust>()) gameObject.AddComponent<RoverDriveDust>();
        }

        internal void CopyGroundContacts(List<RaycastHit> target)
        {
            target.Clear();
            // The target is cleared first, and only grounded wheels whose hit has a collider are
            // added.
            foreach (var wheel in wheels) if (wheel.grounded && wheel.groundHit.collider) target.Add(wheel.groundHit);
        }

        Bounds LocalBounds(Renderer[] renderers)
        {
            bool first = true; Bounds result = new Bounds();
            foreach (var renderer in renderers)
            {
                var world = renderer.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The low three bits of i pick one of the eight corners.
                    Vector3 point = world.center + Vector3.Scale(world.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    point = transform.InverseTransformPoint(point);
                    if (first) { result = new Bounds(point, Vector3.zero); first = false; }
                    else result.Encapsulate(point);
                }
            }
            return result;
        }

        static Bounds WorldBounds(Renderer[] renderers)
        {
            // With no renderers, a zero-size bounds at the origin is returned.
            if (renderers.Length == 0) return new Bounds();
            var world = renderers[0].bounds;
            foreach (var renderer in renderers) world.Encapsulate(renderer.bounds);
            return world;
        }

        /// <summary>Restores a recovered rover without leaving it frozen after the old pose was overlapping.</summary>
        public void PlaceAt(Vector3 position, Quaternion rotation)
        {
            // Clears every carried state that would act on the next step: the input ramps, drift,
            // the overturn timer, air tracking and the landing measurement.
            throttle = steer = drift = overturnedFor = 0f; wasHandbrake = false; driftSign = 1f; Airborne = false; airTime = airPitch = 0f;
            lastHullContact = float.NegativeInfinity;
            unsupportedTime = fallSpeed = 0f; PoseVersion++;
            // Visual spring velocity is cleared so the wheels do not keep bouncing from the old
            // pose.
            foreach (var wheel in wheels) wheel.visualVelocity = 0f;
            body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            // Body and transform are both set so the new pose applies at once.
            body.position = position; body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// FixedUpdate always reads live input, while SimulateStep also accepts explicit input.
        /// </summary>
        void FixedUpdate() => SimulateStep(ReadInput(), Time.fixedDeltaTime, ReadHandbrake(), ReadAirPitch());

        /// <summary>Advances one fixed step with an explicit input vector: x is left/right (-1..1),
        /// y is throttle/brake (-1..1).</summary>
        public void SimulateStep(Vector2 input, float dt, bool handbrake = false, float airPitchInput = 0f)
        {
            // Returns when Setup has not yet created the body, or for a zero or negative step.
            if (!body || dt <= 0f) return;
            // Lost control or menu blocking zeroes the input here, even when the caller passes
            // explicit values.
            input = controllable && !GameSettingsMenu.BlockGameplayInput ? new Vector2(
                Mathf.Clamp(input.x, -1f, 1f), Mathf.Clamp(input.y, -1f, 1f)) : Vector2.zero;
            airPitchInput = controllable && !GameSettingsMenu.BlockGameplayInput ? Mathf.Clamp(airPitchInput, -1f, 1f) : 0f;
            handbrake &= controllable && !IsOverturned;
            // The drift direction is latched only on the press, so changing direction mid-slide
            // does not flip it.
            if (handbrake && !wasHandbrake) driftSign = ForwardSpeed < 0f ? -1f : 1f;
            wasHandbrake = handbrake;
            float planarSpeed = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude;
            // Drift builds only above .4 lengths per second of planar speed, rising at 7 per
            // second and decaying at gripRecovery.
            float targetDrift = handbrake && planarSpeed > length * .4f ? 1f : 0f;
            drift = Mathf.MoveTowards(drift, targetDrift, (targetDrift > drift ? 7f : gripRecovery) * dt);
            overturnedFor = IsOverturned ? overturnedFor + dt : 0f;
            throttle = Mathf.MoveTowards(throttle, input.y, throttleResponse * dt);
            // Released steering recentres 1.3 times faster than it turns in.
            steer = Mathf.MoveTowards(steer, input.x, steerResponse * (Mathf.Abs(input.x) < .01f ? 1.3f : 1f) * dt);

            // Applied every step, grounded or not, so at rest the springs carry mass × gravity.
            body.AddForce(-Vector3.up * gravity, ForceMode.Acceleration);
            int grounded = 0; Vector3 up = transform.up;
            foreach (var wheel in wheels)
            {
                Suspension(wheel, up, dt);
                if (wheel.grounded) grounded++;
            }
            // Both steps use the grounded count from the casts just made; UpdateAirControl
            // compares it with the Airborne flag left by the previous step.
            UpdateLanding(grounded, dt);
            UpdateAirControl(grounded, input, airPitchInput, dt);

            // Ground forces need at least one wheel down and the body not overturned.
            if (grounded > 0 && !IsOverturned)
            {
                Traction(grounded, input, dt, handbrake);
                // Extra downforce proportional to speed-squared, so the rover stays planted in fast
                // corners instead of sliding sideways. Gated on being grounded and not overturned, like the forces above.
                if (grounded >= 2 && Vector3.Dot(up, Vector3.up) > .5f)
                {
                    // At top speed with the defaults this adds 4 × 1.25 = 5 along body down, more
                    // than gravity itself; at half speed it adds a quarter of that.
                    float speedRatio = Mathf.Clamp01(Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).magnitude
                        / Mathf.Max(.01f, MaximumForwardSpeed));
                    body.AddForce(-up * gravity * speedDownforce * speedRatio * speedRatio, ForceMode.Acceleration);
                }
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            // Any hull contact counts as support for air control for the next .12 s.
            lastHullContact = Time.time;
            Audio.GameAudio.Collision(collision, collision.contactCount > 0 ? collision.GetContact(0).point : transform.position);
            // Dust needs a contact point, .3 s since the last burst and a relative speed of at
            // least .6 lengths per second.
            if (collision.contactCount == 0 || Time.time < nextHullDust || collision.relativeVelocity.magnitude < Length * .6f) return;
            nextHullDust = Time.time + .3f; var contact = collision.GetContact(0);
            Rendering.ImmersionFx.Burst(transform, contact.point, contact.normal, Length * .55f, 18);
        }

        void OnCollisionStay(Collision collision) => lastHullContact = Time.time;

        void UpdateLanding(int grounded, float dt)
        {
            // A kinematic body cannot fall, so the measurement restarts.
            if (body.isKinematic) { unsupportedTime = fallSpeed = 0f; return; }
            // The peak downward speed during flight is kept, because velocity on the landing step
            // may already have been reduced.
            if (grounded == 0) { unsupportedTime += dt; fallSpeed = Mathf.Max(fallSpeed, -body.linearVelocity.y); return; }
            float impact = Mathf.Max(fallSpeed, -body.linearVelocity.y);
            // Hops shorter than .12 s, overturned landings and touches slower than .45 lengths per
            // second raise nothing.
            if (unsupportedTime >= .12f && !IsOverturned && impact > length * .45f)
            {
                // Impact maps linearly to 0..1 between .45 and 2.8 lengths per second: with length
                // 2, an impact of 3.25 gives .5 and a volume of .675.
                float normalised = Mathf.InverseLerp(length * .45f, length * 2.8f, impact);
                Landed?.Invoke(normalised);
                Audio.GameAudio.At(Audio.Sound.DirtBang, transform.position, Mathf.Lerp(.35f, 1f, normalised));
            }
            unsupportedTime = fallSpeed = 0f;
        }

        void UpdateAirControl(int grounded, Vector2 input, float airPitchInput, float dt)
        {
            // Falling needs no grounded wheel, no hull contact for .12 s and a non-kinematic body.
            bool falling = grounded == 0 && Time.time - lastHullContact > .12f && !body.isKinematic;
            if (Airborne)
            {
                // Rotation made since the last step, taken as an angle and axis; angles above 180
                // wrap to negative so the sign shows direction.
                Quaternion delta = body.rotation * Quaternion.Inverse(previousAirRotation);
                delta.ToAngleAxis(out float angleDelta, out Vector3 pitchAxis);
                if (angleDelta > 180f) angleDelta -= 360f;
                Vector3 localPitch = previousAirRotation * Vector3.Cross(Vector3.up, localForward).normalized;
                // Only the part of that rotation about the rover's side axis at the previous step
                // counts as pitch.
                if (pitchAxis.sqrMagnitude > .001f && !float.IsNaN(pitchAxis.x))
                    airPitch += angleDelta * Vector3.Dot(pitchAxis, localPitch);
                airTime += dt;
            }
            // Flips are scored on the first supported step after more than .25 s in the air, and
            // only when landing with up.y above .55.
            if (!falling && Airborne && controllable && airTime > .25f && Vector3.Dot(transform.up, Vector3.up) > .55f)
            {
                // Five degrees of slack: 356 degrees counts as one flip, 354 as none.
                int flips = Mathf.FloorToInt((Mathf.Abs(airPitch) + 5f) / 360f);
                if (flips > 0) SuccessfulFlip?.Invoke(flips);
            }
            // Take-off captures the current heading and resets the air counters.
            if (falling && !Airborne) { airHeading = Heading; airTime = airPitch = 0f; }
            Airborne = falling;
            previousAirRotation = body.rotation;
            if (!controllable) return;
            // Angular damping drops in the air so spins carry on.
            body.angularDamping = falling ? .3f : 1.5f;
            if (!falling) return;
            Vector3 pitchAxisWorld = Vector3.Cross(transform.up, Forward).normalized;
            float pitch = airPitchInput * airPitchSpeed * Mathf.Deg2Rad,
                  yaw = input.x * airYawSpeed * Mathf.Deg2Rad;
            // Proportional control drives the pitch rate about the side axis and the yaw rate
            // about world up toward the input targets.
            Vector3 torque = pitchAxisWorld * (pitch - Vector3.Dot(body.angularVelocity, pitchAxisWorld)) * airRotationResponse;
            torque += Vector3.up * (yaw - Vector3.Dot(body.angularVelocity, Vector3.up)) * airRotationResponse;
            // The Rigidbody caps angular velocity, so the cap is raised to at least 7 rad/s to
            // make the target air rates reachable.
            body.maxAngularVelocity = Mathf.Max(7f, Mathf.Max(airPitchSpeed, airYawSpeed) * Mathf.Deg2Rad);
            body.AddTorque(torque, ForceMode.Acceleration);
            // Air heading turns with the world-up yaw rate, so Heading follows air steering.
            airHeading = (Quaternion.AngleAxis(Vector3.Dot(body.angularVelocity, Vector3.up) * Mathf.Rad2Deg * dt, Vector3.up) * airHeading).normalized;
            Vector3 airborneForward = Heading * input.y;
            // The push applies only while velocity along the pushed direction is under top speed;
            // zero throttle adds no force.
            if (Vector3.Dot(body.linearVelocity, airborneForward) < MaximumForwardSpeed)
                body.AddForce(airborneForward * airAcceleration * length * DebugSpeedMultiplier, ForceMode.Acceleration);
        }

        void Suspension(Wheel wheel, Vector3 up, float dt)
        {
            // range is the rest suspension length. The sphere starts one range plus one radius
            // above the anchor and casts two ranges plus a radius down.
            float range = wheel.radius * travel;
            Vector3 origin = transform.TransformPoint(wheel.anchor) + up * range;
            float sphereRadius = wheel.radius;
            Vector3 sphereOrigin = origin + up * sphereRadius;
            float prevAmount = wheel.length;
            wheel.grounded = CastGround(sphereOrigin, -up, wheel.radius * .95f, range * 2f + sphereRadius,
                out float amount, out wheel.contact, out wheel.normal, out wheel.groundHit);
            // An airborne wheel reports full extension, twice the rest range, which the visuals
            // show as the wheel dropping.
            wheel.length = wheel.grounded ? Mathf.Max(0f, amount - sphereRadius) : range * 2f;
            if (!wheel.grounded) return;
            // Compression is measured against 1.5 ranges, so at a rest length equal to range it is
            // .5 range, where the spring holds the wheel's share of weight.
            float compression = range * 1.5f - wheel.length;
            // Positive while the spring shortens, so the damper resists compression; it uses the
            // length stored on the previous step.
            float springVelocity = (prevAmount - wheel.length) / dt;
            // The force never pulls downward and is capped at stiffness × three ranges.
            float force = Mathf.Clamp(stiffness * compression + damper * springVelocity, 0f, stiffness * range * 3f);
            body.AddForceAtPosition(up * force, wheel.contact);
        }

        bool CastGround(Vector3 origin, Vector3 direction, float radius, float reach, out float distance, out Vector3 contact, out Vector3 normal, out RaycastHit groundHit)
        {
            groundHit = default;
            distance = float.MaxValue; contact = origin; normal = Vector3.up;
            // Casts against all layers and ignores triggers; hits beyond the 16-entry buffer are
            // dropped.
            int count = Physics.SphereCastNonAlloc(origin, radius, direction, hits, reach, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Skips overlaps at the start of the cast, this rover's colliders and body,
                // ZombieActor objects and steep surfaces, then keeps the nearest remaining hit.
                if (hit.distance <= 0 || System.Array.IndexOf(own, hit.collider) >= 0 || hit.collider.attachedRigidbody == body ||
                    hit.collider.GetComponentInParent<ZombieActor>() ||
                    hit.normal.y < maxGroundSteepness) continue;
                if (hit.distance < distance) { distance = hit.distance; contact = hit.point; normal = hit.normal; groundHit = hit; }
            }
            // Returns false when nothing qualified, leaving the default outputs.
            return distance < float.MaxValue;
        }

        void Traction(int grounded, Vector2 input, float dt, bool handbrake)
        {
            Vector3 heading = Forward;
            float forwardSpeed = Vector3.Dot(body.linearVelocity, heading);
            // Reverse aims for only reverseFactor of top speed.
            float target = MaximumForwardSpeed * (throttle < 0f ? reverseFactor : 1f);
            // The braking rate applies when input pushes against motion by more than .02 lengths
            // per second, or when the rover is not controllable.
            float driveDeceleration = (forwardSpeed * input.y < -length * .02f || !controllable ? braking : acceleration) * DebugSpeedMultiplier;
            // Asks for the acceleration that reaches throttle × target in one step, then clamps
            // it: with length 2, full throttle from rest asks 8.4 / .02 = 420, capped at 4.1 × 2 =
            // 8.2. When coasting, at 5 units/s with length 2 the force is -5 × .6 - .18 × 2 =
            // -3.36, clamped so it cannot reverse motion within one step.
            float driveForce = Mathf.Clamp((throttle * target - forwardSpeed) / dt,
                -driveDeceleration * length, driveDeceleration * length);
            // Without throttle the rover should stop crisply, not roll forever; human input keeps light rolling resistance,
            // Reduced under the handbrake so the kick still carries.
            if (controllable && Mathf.Abs(input.y) < .01f)
                driveForce = Mathf.Clamp((-forwardSpeed * coastDrag - Mathf.Sign(forwardSpeed) * rollingResistance * length)
                    * (handbrake ? .15f : 1f), -Mathf.Abs(forwardSpeed) / dt, Mathf.Abs(forwardSpeed) / dt);
            // Under the handbrake, drive is cut to 35 percent unless input opposes the latched
            // direction.
            if (handbrake && input.y * driftSign >= 0f) driveForce *= .35f;
            // Capacity reaches 1 once .65 of the wheels are down: with four wheels, two give .77
            // and three give 1.
            float capacity = Mathf.Clamp01(grounded / Mathf.Max(1f, wheels.Count * .65f));
            // Capacity then fades with tilt, following tractionTilt.
            capacity *= Mathf.InverseLerp(tractionTilt.y, tractionTilt.x, transform.up.y);

            Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
            // Slows planar velocity by up to handbrakeDeceleration lengths per s², never past a
            // stop within the step, scaled by capacity.
            if (handbrake && velocity.sqrMagnitude > .0001f)
                // Keep the handbrake under braking control so the handling is predictable.
                body.AddForce(-velocity.normalized * Mathf.Min(handbrakeDeceleration * length, velocity.magnitude / dt) * capacity, ForceMode.Acceleration);

            // Forces are applied at each grounded contact, raised toward the centre of mass for
            // the front-back (pitch-free drive) and left-right (roll-free grip) components.
            Vector3 up = transform.up;
            // Drive acts along forward projected onto the body plane, and side is the body's
            // right.
            Vector3 forward = Vector3.ProjectOnPlane(heading, up).normalized;
            Vector3 side = Vector3.Cross(up, forward);
            Vector3 centreOfMass = body.worldCenterOfMass;
            foreach (var wheel in wheels)
            {
                if (!wheel.grounded) continue;
                // Each wheel uses the whole body's sideways velocity, not the velocity at its
                // contact.
                float lateralVelocity = Vector3.Dot(body.linearVelocity, side);
                // Front wheels keep full grip, while rear and middle wheels lose grip as drift
                // rises.
                float grip = wheel.frontAxle ? 1f : Mathf.Lerp(1f, wheel.rearAxle ? driftRearGrip : Mathf.Sqrt(driftRearGrip), drift);
                // Frame-rate independent decay that removes lateralGrip × grip per .02 s: at dt
                // .01 with .14 this gives (1 - .86^.5) / .01 ≈ 7.3 per second, close to the 7 at
                // dt .02.
                float lateralDecay = (1f - Mathf.Pow(Mathf.Max(.001f, 1f - lateralGrip * grip), dt / .02f)) / dt;
                var lunarWeather = Weather.MoonWeatherSystem.Active;
                // The weather multiplier at this contact scales both the lateral decay and the
                // drive force.
                float weatherGrip = lunarWeather ? lunarWeather.GripMultiplier(wheel.contact) : 1f;
                lateralDecay *= weatherGrip;
                // wheelMass splits the body mass across grounded wheels, so the summed forces
                // equal mass × capacity × the requested acceleration.
                float wheelMass = body.mass * capacity / grounded;
                // lever is the height of the centre of mass above the contact along up. Raising
                // the point of application by a share of it removes that share of the pitching or
                // rolling torque.
                float lever = Vector3.Dot(centreOfMass - wheel.contact, up);
                body.AddForceAtPosition(forward * driveForce * wheelMass * weatherGrip, wheel.contact + up * (lever * pitchFreeDrive));
                body.AddForceAtPosition(-side * lateralVelocity * lateralDecay * wheelMass, wheel.contact + up * (lever * rollFreeGrip));
            }

            // Yaw follows a bicycle model from speed and steering angle; the rear-axle grip above couples
            // lateral velocity into the same rotation, so ploughing, drift and power-off spin-out emerge from the forces.
            float yawRate = Vector3.Dot(body.angularVelocity, up);
            // Drift steers from the full planar speed with the latched sign instead of forward
            // speed, so a sideways slide still turns.
            float driftSteering = Mathf.Lerp(forwardSpeed, velocity.magnitude * driftSign, drift);
            // Bicycle model v / wheelBase × tan(angle), boosted by drift and clamped to turnSpeed:
            // 4.2 units/s, a wheelBase of 1.4 and 26.25 degrees give about 1.48 rad/s.
            float steerRadians = CurrentSteeringAngle * Mathf.Deg2Rad,
                  bicycleYaw = Mathf.Clamp(driftSteering / Mathf.Max(.01f, wheelBase) * Mathf.Tan(steerRadians) * (1f + handbrakeYawBoost * drift),
                      -turnSpeed * Mathf.Deg2Rad, turnSpeed * Mathf.Deg2Rad);
            // Yaw is driven toward the target as an acceleration, capped at 900 degrees per s² and
            // scaled by capacity.
            float yawTorque = Mathf.Clamp((bicycleYaw - yawRate) * yawResponse, -900f * Mathf.Deg2Rad, 900f * Mathf.Deg2Rad);
            body.AddTorque(up * yawTorque * capacity, ForceMode.Acceleration);
        }


        public bool RecoverUpright()
        {
            // CanRecover already builds a pose to test it; the pose is built again here to place
            // the rover.
            if (!CanRecover || !TryRecoveryPose(out Vector3 position, out Quaternion rotation)) return false;
            PlaceAt(position, rotation);
            return true;
        }
        bool TryRecoveryPose(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            // Yaw-only upright rotation that turns localForward onto Heading.
            rotation = Quaternion.LookRotation(Heading, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(localForward, Vector3.up));
            // Casts a ray from a tenth of a length above the centre of mass, one length down; the
            // nearest hit with normal y of at least .45 that is not part of the rover wins.
            int count = Physics.RaycastNonAlloc(body.worldCenterOfMass + Vector3.up * length * .1f, Vector3.down, hits,
                length, ~0, QueryTriggerInteraction.Ignore);
            float minimum = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider.attachedRigidbody == body || hit.transform.IsChildOf(transform) || hit.normal.y < .45f || hit.distance >= minimum) continue;
                minimum = hit.distance; position = hit.point;
            }
            if (minimum == float.MaxValue) return false;
            // Keeps the horizontal position and lifts it restClearance plus .08 length above the
            // hit.
            position = new Vector3(body.position.x, position.y + restClearance + length * .08f, body.position.z);
            Vector3 scale = transform.lossyScale;
            Vector3 boxCenter = position + rotation * Vector3.Scale(hull.center, scale);
            // The hull box is checked at 96 percent of its scaled size, placed at the new pose.
            Vector3 halfExtents = Vector3.Scale(hull.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))) * .48f;
            count = Physics.OverlapBoxNonAlloc(boxCenter, halfExtents, recoveryOverlaps, rotation,
                ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may hide further overlaps, so it counts as blocked.
            if (count == recoveryOverlaps.Length) return false;
            for (int i = 0; i < count; i++)
                if (recoveryOverlaps[i].attachedRigidbody != body && !recoveryOverlaps[i].transform.IsChildOf(transform)) return false;
            return true;
        }
        readonly Collider[] recoveryOverlaps = new Collider[32];

        /// <summary>
        /// Wheel visuals update every rendered frame from the latest suspension lengths.
        /// </summary>
        void LateUpdate() => AnimateWheels(Time.deltaTime);

        void AnimateWheels(float dt)
        {
            Vector3 up = transform.up;
            float forwardSpeed = ForwardSpeed;
            foreach (var wheel in wheels)
            {
                // The lift target is rest length minus current length: positive raises a
                // compressed wheel and negative drops an extended one.
                float target = wheel.radius * travel - wheel.length;
                // Without the spring, smoothing closes 1 - e^(-25 dt) of the gap each frame, about
                // 34 percent at 60 fps.
                if (responsiveWheelVisuals) SpringWheel(wheel, target, dt);
                else wheel.visualLift = Mathf.Lerp(wheel.visualLift, target, 1f - Mathf.Exp(-25f * dt));
                Transform parent = wheel.transform.parent;
                // Spin accumulates the rolling angle from body forward speed over the radius, in
                // degrees.
                wheel.spin += forwardSpeed / Mathf.Max(.01f, wheel.radius) * Mathf.Rad2Deg * dt;
                Quaternion spin = Quaternion.AngleAxis(wheel.spin, wheel.axleInParent);
                // Only front-axle wheels turn with steering, about the body up axis expressed in
                // parent space.
                Quaternion turn = Quaternion.AngleAxis(wheel.frontAxle ? CurrentSteeringAngle : 0f, parent.InverseTransformDirection(up));
                Vector3 response = parent.InverseTransformVector(up * wheel.visualLift);
                // Rotating the pivot offset keeps the visible wheel spinning and steering about
                // its mesh centre, and the lift then shifts it along body up.
                wheel.transform.localPosition = wheel.centerInParent + response + turn * spin * wheel.pivotInParent;
                wheel.transform.localRotation = turn * spin * wheel.restRotation;
            }
        }

        void SpringWheel(Wheel wheel, float target, float dt)
        {
            const float frequency = 30f, damping = .68f;
            // Exact step of a damped spring with natural frequency 30 rad/s and damping ratio .68;
            // omega is the damped frequency, about 22 rad/s.
            float omega = frequency * Mathf.Sqrt(1f - damping * damping);
            float x = wheel.visualLift - target;
            float decay = Mathf.Exp(-frequency * damping * dt), sin = Mathf.Sin(omega * dt), cos = Mathf.Cos(omega * dt);
            // The closed-form position and velocity after dt come from the current offset and
            // velocity, so the result holds for any frame length.
            float integrated = (wheel.visualVelocity + frequency * damping * x) / omega;
            float next = target + decay * (x * cos + integrated * sin);
            wheel.visualVelocity = decay * (wheel.visualVelocity * cos - (frequency * damping * wheel.visualVelocity + frequency * frequency * x) / omega * sin);
            // Lift is clamped to one range each way, and velocity is zeroed when the clamp applies
            // so the wheel does not keep pressing against the limit.
            float limit = wheel.radius * travel; wheel.visualLift = Mathf.Clamp(next, -limit, limit);
            if (wheel.visualLift != next) wheel.visualVelocity = 0f;
        }

        static Vector2 ReadInput()
        {
            // The developer console absorbs driving input.
            if (DeveloperConsole.BlockGameplayInput) return Vector2.zero;

            var input = Vector2.zero;
            // Keyboard directions sum, so opposite keys cancel.
            if (Keyboard.current != null)
            {
                if (GameControls.Held(GameCommand.Forward)) input.y += 1;
                if (GameControls.Held(GameCommand.Backward)) input.y -= 1;
                if (GameControls.Held(GameCommand.Right)) input.x += 1;
                if (GameControls.Held(GameCommand.Left)) input.x -= 1;
            }
            if (Gamepad.current != null)
            {
                var stick = Gamepad.current.leftStick.ReadValue();
                // Map the shoulder triggers onto forward/back so a single shoulder alone is enough to drive.
                float triggers = Gamepad.current.rightTrigger.ReadValue() - Gamepad.current.leftTrigger.ReadValue();
                // The trigger difference replaces stick y when it is stronger.
                if (Mathf.Abs(triggers) > Mathf.Abs(stick.y)) stick.y = triggers;
                // Each gamepad axis replaces the keyboard value only when its magnitude is larger.
                if (Mathf.Abs(stick.x) > Mathf.Abs(input.x)) input.x = stick.x;
                if (Mathf.Abs(stick.y) > Mathf.Abs(input.y)) input.y = stick.y;
            }
            return input;
        }

        static float ReadAirPitch()
        {
            if (DeveloperConsole.BlockGameplayInput) return 0f;
            float pitch = 0f;
            // Arrow keys give digital pitch. Left stick y, the same axis ReadInput uses for
            // throttle, replaces it when larger.
            if (Keyboard.current is { } keyboard) { if (keyboard.upArrowKey.isPressed) pitch += 1; if (keyboard.downArrowKey.isPressed) pitch -= 1; }
            if (Gamepad.current is { } gamepad) { float stick = gamepad.leftStick.y.ReadValue(); if (Mathf.Abs(stick) > Mathf.Abs(pitch)) pitch = stick; }
            return pitch;
        }

        /// <summary>
        /// True while the bound command or the gamepad south button is held, unless the console
        /// blocks gameplay input.
        /// </summary>
        static bool ReadHandbrake() => !DeveloperConsole.BlockGameplayInput &&
            (GameControls.Held(GameCommand.RobotHandbrake) || Gamepad.current is { } gamepad && gamepad.buttonSouth.isPressed);

        /// <summary>
        /// Holds the per-wheel data from Setup, the cast results written every physics step and the
        /// visual state written every frame.
        /// </summary>
        sealed class Wheel
        {
            public Transform transform; public Vector3 anchor, centerInParent, pivotInParent, axleInParent;
            public Quaternion restRotation; public float radius, length;
            public float spin, visualLift, visualVelocity; public bool grounded, frontAxle, rearAxle;
            public Vector3 contact, normal; public RaycastHit groundHit;
        }
    }
}
