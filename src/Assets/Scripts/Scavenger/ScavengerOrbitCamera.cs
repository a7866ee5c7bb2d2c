/*
 * Keeps a third-person camera orbiting a robot and blends player look input with an automatic
 * follow of the vehicle's travel direction. Initialize must run first: it stores the target,
 * drive, centre and radius, subscribes to the drive's Landed event and snaps the view into place.
 * Each frame Tick gathers mouse, gamepad and reset input and hands it to Advance. Advance smooths
 * the speed and acceleration blends, updates the field of view, settles the desired yaw and pitch,
 * corner bank and pivot, then calls Place. Place sphere-casts from the focus back along the view
 * direction so the camera stops in front of obstacles.
 */
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Scavenger
{
    /// <summary>Third-person orbit camera that follows the robot.</summary>
    [DisallowMultipleComponent]
    public sealed class ScavengerOrbitCamera : MonoBehaviour
    {
        [Min(0.01f)] public float mouseSensitivity = 0.14f;
        [Min(1f)] public float gamepadTurnSpeed = 140f;
        [Range(5f, 65f)] public float defaultPitch = 22f;
        public Vector2 pitchLimits = new Vector2(8f, 65f);
        [Min(0f)] public float recenterDelay = 0.9f;
        [Min(0.01f)] public float followSmoothing = 0.13f;
        [Min(0.01f)] public float lookSmoothing = 0.055f;
        [Min(0.5f)] public float distanceInRadii = 3.3f;
        [Range(0f, 1f)] public float travelInfluence = 0.4f;
        [Range(0f, 0.2f)] public float lookAheadTime = 0.12f;
        [Header("Sense of speed")] [Range(0f, 20f)] public float speedFieldOfView = 10f;
        [Range(0f, 0.3f)] public float speedPullback = 0.12f;
        [Range(0f, 8f)] public float speedPitchDrop = 3f;
        [Range(0f, 3f)] public float maximumCornerBank = 1.25f;
        [Range(0f, 0.15f)] public float cornerFollowLag = 0.075f;
        [Range(0f, 3f)] public float accelerationFieldOfView = 1.5f;
        [Range(0f, 0.1f)] public float accelerationPullback = 0.04f;
        [Header("Landing (quickly settles)")] [Range(0f, 0.3f)] public float landingDip = 0.18f;
        [Range(0f, 4f)] public float landingNod = 2.5f;
        private Transform robot;
        private ScavengerDrive drive;
        private Vector3 localCenter, pivot, pivotVelocity;
        private float radius, desiredYaw, desiredPitch, yaw, pitch;
        private float yawVelocity, pitchVelocity, distance, distanceVelocity, idle;
        /// <summary>
        /// Buffer for SphereCastNonAlloc in Place; any hits beyond these 24 are dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private Camera viewCamera;
        private float baseFieldOfView;
        private float speedBlend;
        private float cornerBank;
        private float accelerationBlend;
        private float previousSpeed;
        /// <summary>
        /// Starting at 10 keeps the landing impact at zero until OnLanded sets it to 0, because
        /// Place ignores values of 0.65 and above.
        /// </summary>
        private float landingTime = 10f;
        private float landingStrength;
        /// <summary>
        /// Advance compares this with drive.PoseVersion and snaps the view whenever they differ.
        /// </summary>
        private int poseVersion;
        /// <summary>
        /// Because this is false after a reset, look and reset input is discarded on the first
        /// frame that allowLook turns true.
        /// </summary>
        private bool wasLookAllowed;
        private bool manualOrbit;

        public float Yaw => yaw;
        public float Pitch => pitch;
        public float Distance => distance;

        public void Initialize(Transform target, ScavengerDrive vehicle, Vector3 center, float size)
        {
            // Unsubscribe from the previous drive so that re-initializing does not leave a handler
            // on it.
            if (drive) drive.Landed -= OnLanded;
            robot = target;
            drive = vehicle;
            localCenter = center;
            radius = Mathf.Max(0.1f, size);
            // The handler is added only while enabled; otherwise OnEnable adds it, after first
            // removing it so it is never added twice.
            if (isActiveAndEnabled && drive) drive.Landed += OnLanded;
            if (!viewCamera)
            {
                viewCamera = GetComponent<Camera>();
                // Captured once. UpdateLens adds offsets to this value and OnDisable restores it.
                if (viewCamera) baseFieldOfView = viewCamera.fieldOfView;
            }
            ResetView(true);
        }
        private void OnEnable() { if (drive) { drive.Landed -= OnLanded; drive.Landed += OnLanded; } }
        private void OnDisable()
        {
            if (drive) drive.Landed -= OnLanded;
            ClearMotion();
            if (viewCamera) viewCamera.fieldOfView = baseFieldOfView;
        }
        private void OnLanded(float strength)
        {
            // Landings are ignored while the camera is missing or disabled, or while camera shake
            // is switched off.
            if (!viewCamera || !viewCamera.enabled || !ComfortSettings.CameraShake) return;
            landingStrength = Mathf.Clamp01(strength);
            landingTime = 0f;
        }
        private void ClearMotion()
        {
            landingTime = 10f;
            landingStrength = accelerationBlend = 0f;
            // Setting the previous speed to the current one keeps the next acceleration estimate
            // from spiking.
            previousSpeed = PlanarSpeed;
        }

        private float Heading => !drive ? robot.eulerAngles.y :
            Travel(Quaternion.LookRotation(drive.Heading).eulerAngles.y);
        private float Travel(float heading)
        {
            // The heading is returned unchanged with no body, when overturned, or below 20% of the
            // drive length in forward speed unless drifting forward (&& binds before ||).
            // Otherwise it is blended toward the ground velocity: a heading of 0° with travel at
            // 90° and influence 0.4 gives 36°.
            if (!drive.Body || drive.IsOverturned || drive.ForwardSpeed < drive.Length * 0.2f && !drive.IsForwardDrift) return heading;
            Vector3 ground = Vector3.ProjectOnPlane(drive.Body.linearVelocity, Vector3.up);
            return Mathf.LerpAngle(heading, Mathf.Atan2(ground.x, ground.z) * Mathf.Rad2Deg, travelInfluence);
        }
        private Vector3 TargetPivot
        {
            get
            {
                // The pivot sits a quarter radius above the centre and leads by velocity times
                // lookAheadTime, capped at 0.55 radius. For example, 10 m/s × 0.12 s gives 1.2,
                // which is capped to 0.55 when the radius is 1.
                Vector3 target = robot.TransformPoint(localCenter) + Vector3.up * radius * 0.25f;
                if (drive && drive.Body && !drive.IsOverturned)
                    target += Vector3.ClampMagnitude(Vector3.ProjectOnPlane(drive.Body.linearVelocity, Vector3.up) * lookAheadTime, radius * 0.55f);
                return target;
            }
        }
        /// <summary>
        /// Without snap only the targets reset and the camera eases toward them. With snap all
        /// motion state is cleared and the camera is placed immediately.
        /// </summary>
        public void ResetView(bool snap)
        {
            if (!robot) return;
            desiredYaw = Heading;
            desiredPitch = Mathf.Clamp(defaultPitch, pitchLimits.x, pitchLimits.y);
            idle = 0f;
            wasLookAllowed = manualOrbit = false;
            if (!snap) return;
            ClearMotion();
            poseVersion = drive ? drive.PoseVersion : 0;
            speedBlend = SpeedRatio;
            cornerBank = 0f;
            UpdateLens();
            yaw = desiredYaw;
            pitch = desiredPitch;
            yawVelocity = pitchVelocity = 0f;
            pivot = TargetPivot;
            pivotVelocity = Vector3.zero;
            distance = radius * distanceInRadii;
            distanceVelocity = 0f;
            // Snap makes Place set the distance directly, so SmoothDamp never runs with a zero
            // time step.
            Place(0f, true);
        }
        public void Tick(bool allowLook)
        {
            float dt = Time.deltaTime;
            Vector2 look = Vector2.zero;
            bool reset = false;
            if (Mouse.current != null)
            {
                // Mouse delta is already per frame. The stick below is a rate, so it is scaled by
                // dt.
                look += Mouse.current.delta.ReadValue() * mouseSensitivity;
                reset = Mouse.current.middleButton.wasPressedThisFrame;
            }
            if (Gamepad.current != null)
            {
                look += Gamepad.current.rightStick.ReadValue() * gamepadTurnSpeed * dt;
                reset |= Gamepad.current.rightStickButton.wasPressedThisFrame;
            }
            reset |= GameControls.Pressed(GameCommand.RobotCameraReset);
            Advance(dt, look * ComfortSettings.RobotSensitivity, reset, allowLook);
        }

        /// <summary>Camera step with an explicit time step.</summary>
        public void Advance(float dt, Vector2 lookDelta, bool reset, bool allowLook)
        {
            if (!robot) return;
            // A new pose version from the drive forces a snap reset, and the rest of this frame is
            // skipped.
            if (drive && poseVersion != drive.PoseVersion) { ResetView(true); return; }
            // Input is dropped while look is disallowed and on the first allowed frame.
            if (!allowLook || !wasLookAllowed) { lookDelta = Vector2.zero; reset = false; }
            wasLookAllowed = allowLook;
            // A zero or negative time step returns before any smoothing, after the look permission
            // has already been recorded.
            if (dt <= 0f) return;
            landingTime += dt;
            if (!ComfortSettings.CameraShake) landingStrength = 0f;
            float speed = PlanarSpeed;
            // The speed gain is divided by the largest gain expected this frame and clamped to
            // 0..1, so slowing down gives 0. For example, length 2, acceleration 3, multiplier 1
            // and dt 0.02 give 0.12, and a 0.06 gain yields 0.5.
            float acceleration = drive && !drive.IsOverturned
                ? Mathf.Clamp01((speed - previousSpeed) / Mathf.Max(0.001f, dt * drive.Length * drive.acceleration * drive.DebugSpeedMultiplier))
                : 0f;
            previousSpeed = speed;
            // Lerping by 1 − e^(−k·dt) keeps the smoothing independent of frame rate, with rate 10
            // here and 5 for speed.
            accelerationBlend = Mathf.Lerp(accelerationBlend, acceleration, 1f - Mathf.Exp(-10f * dt));
            speedBlend = Mathf.Lerp(speedBlend, SpeedRatio, 1f - Mathf.Exp(-5f * dt));
            UpdateLens();
            bool lookedThisFrame = lookDelta.sqrMagnitude > 1e-6f;
            if (lookedThisFrame)
            {
                manualOrbit = true;
                // Yaw wraps into 0..360. Upward input lowers the pitch, and the pitch stays within
                // the limits.
                desiredYaw = Mathf.Repeat(desiredYaw + lookDelta.x, 360f);
                desiredPitch = Mathf.Clamp(desiredPitch - lookDelta.y, pitchLimits.x, pitchLimits.y);
                idle = 0f;
            }
            else idle += dt;
            if (reset)
            {
                desiredYaw = Heading;
                desiredPitch = Mathf.Clamp(defaultPitch, pitchLimits.x, pitchLimits.y);
                idle = 0f;
                manualOrbit = false;
            }
            else if (!lookedThisFrame && idle >= recenterDelay && drive && Mathf.Abs(drive.ForwardSpeed) > drive.Length * 0.1f)
                manualOrbit = false;
            if (!manualOrbit)
                desiredYaw = Heading;
            if (!manualOrbit)
                desiredPitch = Mathf.Clamp(defaultPitch - speedPitchDrop * speedBlend, pitchLimits.x, pitchLimits.y);
            // Yaw rate halved and clamped to ±1, times the maximum bank and speedBlend, then
            // negated. At 1 rad/s and full speed this gives −0.625°.
            float bankTarget = drive && drive.Body && !drive.IsOverturned && !drive.Airborne && !manualOrbit
                ? -Mathf.Clamp(Vector3.Dot(drive.Body.angularVelocity, Vector3.up) / 2f, -1f, 1f) * maximumCornerBank * speedBlend : 0f;
            cornerBank = ComfortSettings.CameraShake ? Mathf.Lerp(cornerBank, bankTarget, 1f - Mathf.Exp(-6f * dt)) : 0f;
            // Turning lengthens the yaw smoothing so the camera trails in corners: 0.13 + 0.075 ×
            // 1 × 1 = 0.205 s.
            float turning = drive && drive.Body ? Mathf.Clamp01(Mathf.Abs(drive.Body.angularVelocity.y) / 2f) : 0f;
            yaw = Mathf.SmoothDampAngle(yaw, desiredYaw, ref yawVelocity,
                lookedThisFrame ? lookSmoothing : followSmoothing + cornerFollowLag * speedBlend * turning, float.PositiveInfinity, dt);
            pitch = Mathf.SmoothDampAngle(pitch, desiredPitch, ref pitchVelocity, lookSmoothing, float.PositiveInfinity, dt);
            // For 0.6 s after a landing the pivot tracks more tightly.
            pivot = Vector3.SmoothDamp(pivot, TargetPivot, ref pivotVelocity, landingTime < 0.6f ? 0.055f : 0.08f, float.PositiveInfinity, dt);
            Place(dt, false);
        }
        private void Place(float dt, bool snap)
        {
            // The impact is a decaying oscillation, strength × e^(−9t) × sin(23t), and is zero
            // from 0.65 s on.
            float impact = ComfortSettings.CameraShake && landingTime < 0.65f
                ? landingStrength * Mathf.Exp(-9f * landingTime) * Mathf.Sin(23f * landingTime) : 0f;
            Vector3 focus = pivot - Vector3.up * (radius * landingDip * impact);
            Vector3 direction = Quaternion.Euler(pitch + landingNod * impact, yaw, 0f) * Vector3.back;
            float desiredDistance = radius * distanceInRadii * (1f + speedPullback * speedBlend + accelerationPullback * accelerationBlend);
            // The probe radius is 12% of the robot radius, clamped to 0.06..0.25.
            float cameraRadius = Mathf.Clamp(radius * 0.12f, 0.06f, 0.25f);
            int count = Physics.SphereCastNonAlloc(focus, cameraRadius, direction, hits, desiredDistance, int.MaxValue,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                // Hits at zero distance, which overlap the start of the cast, are skipped, as are
                // colliders under the robot or the camera.
                if (hit.distance <= 0f || hit.transform.IsChildOf(robot) || hit.transform.IsChildOf(transform)) continue;
                // The camera stops 6% of the radius short of the hit, but no closer than 18% of
                // the radius to the focus.
                desiredDistance = Mathf.Min(desiredDistance, Mathf.Max(radius * 0.18f, hit.distance - radius * 0.06f));
            }
            // Pulling in is instant so the camera never sits inside an obstacle. Moving back out
            // eases over 0.2 s.
            if (snap || desiredDistance < distance)
            {
                distance = desiredDistance;
                distanceVelocity = 0f;
            }
            else distance = Mathf.SmoothDamp(distance, desiredDistance, ref distanceVelocity, 0.2f, float.PositiveInfinity, dt);
            transform.SetPositionAndRotation(focus + direction * distance,
                Quaternion.LookRotation(-direction, Vector3.up) * Quaternion.AngleAxis(cornerBank, Vector3.forward));
        }
        private float PlanarSpeed => !drive || !drive.Body ? 0f
            : Vector3.ProjectOnPlane(drive.Body.linearVelocity, Vector3.up).magnitude;
        /// <summary>
        /// Planar speed as a fraction of the maximum forward speed, clamped to 0..1 and zero when
        /// overturned.
        /// </summary>
        private float SpeedRatio => !drive || !drive.Body || drive.IsOverturned ? 0f
            : Mathf.Clamp01(Vector3.ProjectOnPlane(drive.Body.linearVelocity, Vector3.up).magnitude /
                Mathf.Max(0.01f, drive.MaximumForwardSpeed));
        private void UpdateLens()
        {
            // Smoothstep softens the speed term: speedBlend 0.5 maps to 0.5 and adds 5° at the
            // default setting, all scaled by DynamicFov.
            if (viewCamera) viewCamera.fieldOfView = baseFieldOfView + ComfortSettings.DynamicFov *
                (speedFieldOfView * Mathf.SmoothStep(0f, 1f, speedBlend) + accelerationFieldOfView * accelerationBlend);
        }
    }
}
