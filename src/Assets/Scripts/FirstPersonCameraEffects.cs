using UnityEngine;
using MoonThemedGame.Interactions;
using Repair = MoonThemedGame.Repair;

/// <summary>
/// Adds subtle first-person walking bob, strafe tilt and weapon lean.
/// Bob and tilt respond to the character's actual horizontal world motion so that
/// motion in any direction or at any angle blends naturally, and run only while
/// the <see cref="FirstPersonController"/> is active.
/// </summary>
[DisallowMultipleComponent]
public sealed class FirstPersonCameraEffects : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private FirstPersonController player;

    [Header("Walking Bob")]
    [SerializeField] private bool  enableBob  = true;
    [SerializeField, Min(0f)] private float horizontalAmplitude = 0.005f;
    [SerializeField, Min(0f)] private float verticalAmplitude   = 0.008f;
    [Tooltip("Distance between consecutive footsteps in metres.")]
    [SerializeField, Min(0.1f)] private float stepLength = 0.9f;

    [Header("Strafe Tilt")]
    [SerializeField] private bool  enableTilt  = true;
    [SerializeField, Range(0f, 3f)] private float maxTilt = 0.7f;

    [Header("Weapon lean")]
    [SerializeField, Range(0f, 25f)] private float leanAngle = 14f;
    [SerializeField, Min(0f)] private float leanDistance = 0.19f;
    [SerializeField, Min(0.05f)] private float leanResponse = 0.18f;

    [Header("Response")]
    [SerializeField, Min(0.1f)] private float referenceSpeed = 3.5f;
    [SerializeField, Min(0f)] private float movementThreshold = 0.05f;
    [SerializeField, Min(0.1f)] private float positionResponse = 14f;
    [SerializeField, Min(0.1f)] private float tiltResponse = 10f;
    [Tooltip("Ignore movement faster than this (for example, teleporting).")]
    [SerializeField, Min(1f)] private float teleportSpeedThreshold = 20f;

    private CharacterController controller;

    // Cached once at startup so we never accumulate transform state.
    private Vector3 restPosition;
    private Quaternion restRotation;

    // Used to derive velocity from actual displacement.
    private Vector3 previousPlayerPosition;

    // Smoothed outputs that are added on top of the resting local pose.
    private Vector3 bobOffset;
    private float phase;
    private float tilt;
    private float lean, leanVelocity, weaponRoll, rollVelocity, weaponPush, pushVelocity;

    public float WeaponLean => lean;

    private void Reset()
    {
        player = GetComponentInParent<FirstPersonController>();
    }

    private void Awake()
    {
        restPosition = transform.localPosition;
        restRotation = transform.localRotation;

        if (player == null)
        {
            player = GetComponentInParent<FirstPersonController>();
        }

        // The rest pose is stored in local space, and bob is driven by the player's own
        // displacement, so this must sit strictly below the player in the hierarchy. Otherwise the
        // component turns itself off for good.
        if (player == null || player.transform == transform || !transform.IsChildOf(player.transform))
        {
            Debug.LogError("Camera effects must be on a child of the player.", this);
            enabled = false;
            return;
        }

        controller = player.GetComponent<CharacterController>();
    }

    private void OnEnable()
    {
        if (player != null)
        {
            // Re-baseline on enable, so that distance travelled while disabled is not read as a
            // single frame of motion.
            previousPlayerPosition = player.transform.position;
        }
    }

    // LateUpdate runs after FirstPersonController.Update() and after Unity's
    // animation system, so our offset is applied on top of the physics position.
    private void LateUpdate()
    {
        if (player == null || controller == null)
        {
            return;
        }

        // Derive horizontal velocity from actual displacement so teleports and
        // collision pushback are handled correctly without any extra tracking.
        var displacement = player.transform.position - previousPlayerPosition;
        // Stored before the dt check, so the displacement from a zero-dt frame is dropped rather
        // than counted on the next frame.
        previousPlayerPosition = player.transform.position;
        displacement.y = 0f;

        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }

        // For example, 0.035 m in a 0.01 s frame gives 3.5 m/s.
        float speed = displacement.magnitude / dt;

        // Any speed at or above teleportSpeedThreshold counts as a jump in position, so it does
        // not drive bob or tilt.
        bool active = player.isActiveAndEnabled
                      && controller.enabled
                      && controller.isGrounded
                      && Cursor.lockState == CursorLockMode.Locked
                      && speed > movementThreshold
                      && speed < teleportSpeedThreshold;

        Vector3 targetBob  = Vector3.zero;
        float   targetTilt = 0f;

        if (active && ComfortSettings.CameraShake)
        {
            // Intensity that ramps up to 1 at referenceSpeed and saturates beyond it.
            float intensity = Mathf.Clamp01(speed / Mathf.Max(0.1f, referenceSpeed));

            if (enableBob)
            {
                // Phase advances by π per stepLength travelled, so it follows distance rather than
                // time. With stepLength 0.9, 0.45 m adds π/2. One 2π cycle spans two steps: the
                // side sway repeats once per two steps, and the vertical sin(2φ) repeats once per
                // step.
                phase = Mathf.Repeat(phase
                    + displacement.magnitude * Mathf.PI / Mathf.Max(0.1f, stepLength),
                    2f * Mathf.PI);

                targetBob = new Vector3(
                    Mathf.Sin(phase)     * horizontalAmplitude,
                    Mathf.Sin(phase * 2f)* verticalAmplitude,
                    0f) * intensity;
            }

            if (enableTilt)
            {
                // Project the velocity into the player's local space and use the
                // lateral (X) component as strafe direction, normalised by the
                // reference speed.
                float lateral = player.transform.InverseTransformDirection(displacement / dt).x;
                // Moving right (positive local x) gives a negative roll. For example, 1.75 m/s
                // sideways with referenceSpeed 3.5 and maxTilt 0.7 gives -0.35°.
                targetTilt = -Mathf.Clamp(lateral / Mathf.Max(0.1f, referenceSpeed), -1f, 1f) * maxTilt;
            }
        }

        // Frame-rate-independent exponential smoothing.
        float posLerpT  = 1f - Mathf.Exp(-positionResponse * dt);
        float tiltLerpT = 1f - Mathf.Exp(-tiltResponse    * dt);

        bobOffset = Vector3.Lerp(bobOffset, targetBob, posLerpT);
        tilt      = Mathf.Lerp(tilt, targetTilt, tiltLerpT);
        // This runs after smoothing so that, with shake turned off, nothing keeps easing back over
        // later frames.
        if (!ComfortSettings.CameraShake)
        {
            bobOffset = Vector3.zero;
            tilt = 0f;
            weaponRoll = weaponPush = rollVelocity = pushVelocity = 0f;
        }

        // The pose is rebuilt from the rest pose every frame, so offsets never build up on the
        // transform.
        transform.localPosition = restPosition + bobOffset;
        transform.localRotation = restRotation * Quaternion.Euler(0f, 0f, tilt);

        // Gives -1, 0 or 1. Holding both lean keys cancels to 0.
        float targetLean = player.isActiveAndEnabled && Repair.PlayerPistol.LeanControlsActive
            && !Repair.PlayerPistol.InteractionModifierHeld
            ? (GameControls.Held(GameCommand.LeanRight) ? 1 : 0) - (GameControls.Held(GameCommand.LeanLeft) ? 1 : 0) : 0;
        lean = Mathf.SmoothDamp(lean, targetLean, ref leanVelocity, leanResponse, Mathf.Infinity, dt);
        weaponRoll = Mathf.SmoothDamp(weaponRoll, 0f, ref rollVelocity, 0.13f, Mathf.Infinity, dt);
        weaponPush = Mathf.SmoothDamp(weaponPush, 0f, ref pushVelocity, 0.12f, Mathf.Infinity, dt);
        // Lean moves along the player's right, and the push moves back along the camera's forward;
        // both are scaled by body scale.
        float scale = Repair.PlayerBody.Scale; var leanOffset = player.transform.right * (lean * leanDistance * scale) - transform.forward * weaponPush;
        float fullLateral = leanOffset.magnitude, allowed = fullLateral;
        // A sphere cast stops the lean short of walls. Hits on the player's own children are
        // ignored, a 0.02·scale gap is kept, and a hit closer than that gives zero travel.
        if (fullLateral > 0.0001f)
            foreach (var hit in Physics.SphereCastAll(transform.position, 0.1f * scale, leanOffset / fullLateral, fullLateral, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(player.transform)) allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - 0.02f * scale));
        // The same fraction scales both the offset and the lean roll, so the view never rolls
        // further than it moved. For example, a wall 0.12 m away with a full 0.19 m lean allows
        // 0.10 m, a fraction of about 0.53, which gives about 7.4° of roll. This is added in world
        // space on top of the local pose set above.
        float allowedFraction = fullLateral > 0.0001f ? allowed / fullLateral : 1f; transform.position += leanOffset * allowedFraction; transform.localRotation = restRotation * Quaternion.Euler(0f, 0f, tilt - lean * leanAngle * allowedFraction + weaponRoll);
    }

    public void AddWeaponImpulse(float roll, float push)
    {
        if (!ComfortSettings.CameraShake)
        {
            return;
        }
        // Roll stays within ±3° and push is capped at 0.04·scale. Velocities are zeroed so the
        // decay restarts from the new kick.
        weaponRoll = Mathf.Clamp(weaponRoll + roll, -3f, 3f);
        weaponPush = Mathf.Min(weaponPush + push, 0.04f * Repair.PlayerBody.Scale);
        rollVelocity = pushVelocity = 0f;
    }

    public void ResetWeaponMotion()
    {
        lean = leanVelocity = weaponRoll = rollVelocity = weaponPush = pushVelocity = 0f;
        // Bob and tilt are kept; only lean and weapon kick are dropped.
        transform.localPosition = restPosition + bobOffset;
        transform.localRotation = restRotation * Quaternion.Euler(0f, 0f, tilt);
    }

    private void OnDisable()
    {
        // Restore to the exact resting pose so no offset persists between
        // gameplay states (for example, when the pause menu opens).
        transform.localPosition = restPosition;
        transform.localRotation = restRotation;
        bobOffset               = Vector3.zero;
        tilt                    = 0f;
        // Phase is reset so bob starts from the neutral point when the component is enabled again.
        phase = 0f;
        lean = leanVelocity = weaponRoll = rollVelocity = weaponPush = pushVelocity = 0f;
    }
}
