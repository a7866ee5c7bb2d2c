/*
 * Drives a first-person character each frame: Update checks the settings-menu block and cursor
 * lock, then runs look, crouch and movement in that order. Horizontal velocity is eased toward an
 * input-based target and combined with gravity before CharacterController.Move. Crouching resizes
 * the capsule and lowers the camera root so the feet stay where they are. Noclip turns the
 * controller off and moves the transform directly, and leaving noclip requires a free capsule.
 * Disabling the component releases the cursor and input actions and clears the camera effects'
 * weapon motion.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using MoonThemedGame.Interactions;
using Repair = MoonThemedGame.Repair;

/// <summary>
/// First-person character movement using Unity's CharacterController.
///
/// The CharacterController owns the body collider, step handling, slope limiting,
/// and ground stability.  This script translates keyboard/mouse input into
/// smooth world-space velocity and passes it to CharacterController.Move().
/// </summary>
[RequireComponent(typeof(CharacterController))]
public class FirstPersonController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Transform        cameraRoot;
    [SerializeField] private InputActionReference moveAction;
    [SerializeField] private InputActionReference lookAction;

    [Header("Movement")]
    [SerializeField] private float moveSpeed     = 3.5f;
    [SerializeField, Min(0f)] private float sprintSpeed = 6.0f;
    [SerializeField] private float acceleration  = 35f;
    [SerializeField] private float deceleration  = 30f;
    [SerializeField] private float gravity       = -20f;

    [Header("Jump")]
    [SerializeField, Min(0.05f)] private float jumpHeight   = 1.1f;

    [Header("Crouch")]
    [SerializeField, Range(0.35f, 0.9f)] private float crouchHeightRatio = 0.55f;
    [SerializeField, Range(0.1f, 1f)]    private float crouchSpeedMultiplier = 0.45f;
    [SerializeField, Min(0.01f)] private float crouchDuration = 0.25f;
    [SerializeField, Min(0.01f)] private float repeatedCrouchDuration = 0.65f;
    [SerializeField, Min(0.1f)] private float crouchRecoveryDelay = 0.8f;
    [SerializeField, Min(0.1f)] private float crouchRecoveryDuration = 1.25f;

    [Header("Mouse Look")]
    [SerializeField] private float mouseSensitivity = 0.1f;
    [SerializeField] private float pitchLimit       = 85f;

    /// <summary>Multiplier applied to movement speed.</summary>
    public float DebugSpeedMultiplier { get; set; } = 1f;

    private CharacterController controller;
    private Vector3 horizontalVelocity;
    private float verticalVelocity;
    private float pitch;
    private float standingHeight;
    private float crouchFatigue;
    private bool wasCrouchRequested, crouchToggled, lastCrouchToggleMode;
    /// <summary>
    /// Starting at infinity means the first crouch press is never counted as a quick repeat, so it
    /// adds no fatigue.
    /// </summary>
    private float timeSinceCrouch = float.PositiveInfinity;
    private Vector3 standingCenter;
    private Vector3 standingCameraPosition;
    /// <summary>
    /// Shared by HasStandingRoom and HasCollisionRoom. A query that fills all 64 slots is treated
    /// as blocked, because further overlaps could not be inspected.
    /// </summary>
    private readonly Collider[] stanceOverlaps = new Collider[64];

    /// <summary>The child transform the camera and flashlight attach to.</summary>
    public Transform CameraRoot => cameraRoot;

    /// <summary>When set, mouse look input is ignored.</summary>
    public static bool LookFrozen;

    /// <summary>Returns the current vertical look angle in degrees, where negative is downward.</summary>
    public float Pitch => pitch;

    /// <summary>Applies a recoil kick to the vertical and horizontal look angles.</summary>
    public void AddViewKick(float up, float yaw)
    {
        if (!enabled || !cameraRoot)
        {
            return;
        }
        // Subtracting up follows the same sign rule that UpdateLook uses for mouse Y, and the
        // result is held within plus or minus pitchLimit.
        pitch = Mathf.Clamp(pitch - up, -pitchLimit, pitchLimit);
        // Yaw turns the whole body, while pitch only turns the camera root.
        transform.Rotate(Vector3.up, yaw);
        cameraRoot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>Normalised crouch pose: 0 is standing, 1 is fully crouched.</summary>
    public float CrouchAmount { get; private set; }

    /// <summary>Whether the character's collider and camera are crouched.</summary>
    public bool IsCrouching => CrouchAmount > 0.01f;

    private void Awake()
    {
        controller = GetComponent<CharacterController>();
        // The standing height, centre and camera position are captured here before UpdateCrouch
        // ever changes them. Every later crouch interpolation and standing-room test measures from
        // these values.
        standingHeight = controller.height;
        standingCenter = controller.center;
        if (cameraRoot)
        {
            standingCameraPosition = cameraRoot.localPosition;
        }

        if (!GetComponent<MoonThemedGame.Interactions.OperatorFlashlight>())
        {
            gameObject.AddComponent<MoonThemedGame.Interactions.OperatorFlashlight>();
        }
    }

    private void OnEnable()
    {
        moveAction.action.Enable();
        lookAction.action.Enable();
        SetCursorLocked(true);
    }

    private void OnDisable()
    {
        // Clears the lean, roll and push on the child camera effects so no weapon offset remains
        // while the controller is off.
        GetComponentInChildren<FirstPersonCameraEffects>()?.ResetWeaponMotion();
        moveAction.action.Disable();
        lookAction.action.Disable();
        SetCursorLocked(false);
    }

    private void Update()
    {
        // While the menu blocks input, the method returns early, so velocities and cursor state
        // stay as they are.
        if (GameSettingsMenu.BlockGameplayInput)
        {
            return;
        }

        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            SetCursorLocked(false);
        }

        // Let the player click back into the game window to resume control.
        if (Cursor.lockState != CursorLockMode.Locked)
        {
            // Clearing the velocity means movement starts again from rest after the cursor is
            // relocked.
            horizontalVelocity = Vector3.zero;

            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                SetCursorLocked(true);
            }

            return;     // Skip look and movement while the cursor is free.
        }

        UpdateLook();
        if (!Noclip)
        {
            // Crouch is skipped in noclip because the crouch key becomes the descend axis in Move.
            UpdateCrouch(CrouchRequested(), Time.deltaTime);
        }
        UpdateMovement();
    }

    private void UpdateCrouch(bool requested, float dt)
    {
        if (dt <= 0f) return;
        timeSinceCrouch += dt;
        // Only the frame where the request starts counts. A new press within crouchRecoveryDelay
        // of the previous one adds 0.3 fatigue, capped at 1. For example, three quick presses give
        // 0.3, 0.6, then 0.9.
        if (requested && !wasCrouchRequested)
        {
            if (timeSinceCrouch <= crouchRecoveryDelay)
                crouchFatigue = Mathf.Clamp01(crouchFatigue + 0.3f);
            timeSinceCrouch = 0f;
        }
        wasCrouchRequested = requested;
        // After crouchRecoveryDelay with no new press, fatigue drains at a rate that takes
        // crouchRecoveryDuration to go from 1 to 0.
        if (timeSinceCrouch > crouchRecoveryDelay)
            crouchFatigue = Mathf.MoveTowards(crouchFatigue, 0f, dt / Mathf.Max(0.1f, crouchRecoveryDuration));
        // With the defaults, fatigue 0 gives 0.25 s and fatigue 0.6 gives 0.25 + 0.6 × 0.4 = 0.49
        // s. The Max call keeps repeated crouches from being faster than the first one.
        float transitionTime = Mathf.Lerp(crouchDuration, Mathf.Max(crouchDuration, repeatedCrouchDuration), crouchFatigue);

        // The character stays crouched while a partly crouched capsule has no room to stand, even
        // after the request is released.
        bool mustCrouch = CrouchAmount > 0f && !HasStandingRoom();
        float previousCrouchAmount = CrouchAmount;
        CrouchAmount = Mathf.MoveTowards(CrouchAmount, (requested || mustCrouch) ? 1f : 0f, dt / Mathf.Max(0.01f, transitionTime));
        // When the amount has not changed, the method returns before touching the controller or
        // camera.
        if (Mathf.Approximately(previousCrouchAmount, CrouchAmount)) return;

        // The crouched height never drops below the capsule diameter. For example, 1.8 × 0.55 =
        // 0.99, but a radius of 0.5 raises it to 1.0.
        float crouchHeight = Mathf.Max(controller.radius * 2f, standingHeight * crouchHeightRatio);
        float height = Mathf.Lerp(standingHeight, crouchHeight, Mathf.SmoothStep(0f, 1f, CrouchAmount));
        controller.height = height;
        // The centre drops by half the height lost, which keeps the capsule bottom in place. For
        // example, going from 1.8 to 0.99 lowers the centre by 0.405.
        controller.center = standingCenter + Vector3.up * ((height - standingHeight) * 0.5f);

        if (cameraRoot)
        {
            // The camera drops by the full height lost. The drop is converted to world space and
            // then into the camera parent's local space, so scaled or rotated parents still
            // receive the correct offset.
            Vector3 footMovement = transform.TransformVector(Vector3.up * (standingHeight - height));
            cameraRoot.localPosition = standingCameraPosition - (cameraRoot.parent ? cameraRoot.parent.InverseTransformVector(footMovement) : footMovement);
        }
    }

    internal bool CrouchRequested()
    {
        bool toggle = ComfortSettings.ToggleCrouch;
        if (toggle != lastCrouchToggleMode)
        {
            // Switching between hold and toggle mode clears the toggled state, so the player is
            // not left stuck crouching.
            crouchToggled = false;
            lastCrouchToggleMode = toggle;
        }
        if (!toggle)
            return GameControls.Held(GameCommand.Crouch);
        if (GameControls.Pressed(GameCommand.Crouch))
            crouchToggled = !crouchToggled;
        return crouchToggled;
    }

    private bool HasStandingRoom()
    {
        var scale = transform.lossyScale;
        // The radius is scaled by the larger horizontal scale, and the height is never less than
        // that diameter.
        float radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float height = Mathf.Max(standingHeight * Mathf.Abs(scale.y), radius * 2f);
        // The clearance shrinks the test radius so walls touching the sides do not count as
        // blocking. The top is extended by the clearance plus 0.005 so a ceiling just above the
        // head still counts.
        float clearance = Mathf.Max(.001f, radius * .05f);
        // The standing centre is used here instead of the current one, so the test covers the full
        // standing capsule.
        Vector3 center = transform.TransformPoint(standingCenter);
        Vector3 offset = transform.up * (height * .5f - radius);
        int count = Physics.OverlapCapsuleNonAlloc(center - offset, center + offset + transform.up * (clearance + .005f), Mathf.Max(.001f, radius - clearance), stanceOverlaps, ~0, QueryTriggerInteraction.Ignore);
        if (count == stanceOverlaps.Length) return false;
        for (int i = 0; i < count; i++)
        {
            var other = stanceOverlaps[i];
            // The body's own collider, its children, and any layer or collider pair that physics
            // ignores for this body are skipped.
            if (other == controller || other.transform.IsChildOf(transform) || Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer) || Physics.GetIgnoreCollision(controller, other)) continue;
            return false;
        }
        return true;
    }

    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        var body = hit.rigidbody;
        // Only non-kinematic bodies with a HeldProp are pushed, and not when the contact moves
        // steeply downward (y ≤ -0.3), for example when landing on them. The force is applied only
        // horizontally.
        if (body && !body.isKinematic && body.GetComponent<HeldProp>() && hit.moveDirection.y > -.3f)
            body.AddForce(new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z) * 5f, ForceMode.Force);
    }

    private void UpdateLook()
    {
        if (LookFrozen || Repair.RepairWrench.ConsumesLook || Repair.RepairOrderTask.ConsumesLook) return;
        Vector2 look = lookAction.action.ReadValue<Vector2>();
        float sensitivity = mouseSensitivity * ComfortSettings.HumanSensitivity;

        transform.Rotate(Vector3.up, look.x * sensitivity);

        // Moving the mouse upward (positive y) lowers pitch.
        pitch = Mathf.Clamp(pitch - look.y * sensitivity, -pitchLimit, pitchLimit);
        cameraRoot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>Moves the controller and point of view to an authored campaign position.</summary>
    public void SetViewPose(Vector3 position, float yaw, float pitchDegrees = 0f)
    {
        // Turning the controller off allows the direct transform write to take effect. The
        // previous enabled state is restored afterwards, so a controller that was already off, as
        // in noclip, stays off.
        bool active = controller && controller.enabled;
        if (controller) controller.enabled = false;
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        pitch = Mathf.Clamp(pitchDegrees, -pitchLimit, pitchLimit);
        if (cameraRoot) cameraRoot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        // Velocities are cleared so no momentum carries across the jump to the new pose.
        horizontalVelocity = Vector3.zero;
        verticalVelocity = 0f;
        if (controller) controller.enabled = active;
    }

    private void UpdateMovement()
    {
        var input = GameControls.Movement;
        var activeControl = moveAction.action.activeControl;
        // Add analogue input from non-keyboard devices, then clamp the
        // combined vector to unit length.
        if (activeControl != null && !(activeControl.device is Keyboard)) input += moveAction.action.ReadValue<Vector2>();
        input = Vector2.ClampMagnitude(input, 1f);
        Move(input, GameControls.Pressed(GameCommand.Jump), Time.deltaTime);
    }

    /// <summary>
    /// Converts the input vector into horizontal movement, then adds gravity and
    /// jumping. CharacterController.Move handles collisions, slopes, and steps.
    /// </summary>
    private void Move(Vector2 input, bool jumpRequested, float dt)
    {
        if (Noclip)
        {
            // Jump climbs and crouch descends; holding both cancels out to 0.
            float flightAxis = (GameControls.Held(GameCommand.Jump) ? 1 : 0) - (GameControls.Held(GameCommand.Crouch) ? 1 : 0);
            Fly(input, flightAxis, dt);
            return;
        }

        if (!controller.enabled || dt <= 0f)
        {
            return;
        }

        bool sprint       = !IsCrouching && GameControls.Held(GameCommand.Sprint);
        var inputDirection= transform.right * input.x + transform.forward * input.y;
        // Crouch scales the speed smoothly. For example, moveSpeed 3.5 at half crouch gives
        // Lerp(1, 0.45, 0.5) = 0.725, or about 2.54 m/s.
        Vector3 targetVelocity= inputDirection * (sprint ? sprintSpeed : moveSpeed) * Mathf.Lerp(1f, crouchSpeedMultiplier, CrouchAmount) * DebugSpeedMultiplier;
        // Acceleration applies while there is input and deceleration otherwise. The change per
        // frame is rate × dt, for example 35 × 0.016 = 0.56 m/s.
        float rate        = input.sqrMagnitude > 0.001f ? acceleration : deceleration;

        horizontalVelocity= Vector3.MoveTowards(
            horizontalVelocity,
            targetVelocity,
            rate * dt * DebugSpeedMultiplier);

        // A small downward velocity keeps the controller firmly grounded.
        if (controller.isGrounded && verticalVelocity < 0f)
        {
            verticalVelocity = -2f;
        }

        // v = sqrt(2 * height * gravity), so the jump reaches jumpHeight
        // whatever gravity is set to.
        if (controller.isGrounded && verticalVelocity <= 0f
            && jumpRequested)
        {
            // With gravity at -20 and jumpHeight at 1.1, the launch speed is √44 ≈ 6.63 m/s. The
            // Max call keeps the square root positive if gravity is not negative.
            verticalVelocity = Mathf.Sqrt(2f * Mathf.Max(0.01f, -gravity) * jumpHeight);
        }

        verticalVelocity += gravity * dt;

        Vector3 motion = horizontalVelocity + Vector3.up * verticalVelocity;
        // Multiplying velocity by dt turns it into this frame's displacement, and the returned
        // flags report which sides made contact.
        var flags = controller.Move(motion * dt);

        // Discard upward velocity when a ceiling cancels the jump.
        if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f)
        {
            verticalVelocity = 0f;
        }
    }

    /// <summary>True while free flight is active.</summary>
    public bool Noclip { get; private set; }

    /// <summary>Enables or disables collider-free flight; exiting requires room for the capsule.</summary>
    public bool SetNoclip(bool active)
    {
        if (active == Noclip) return true;
        // Entering noclip always succeeds. Leaving it fails, with nothing changed, if the capsule
        // overlaps something at its current position.
        if (!controller || (!active && !HasCollisionRoom())) return false;
        horizontalVelocity = Vector3.zero; verticalVelocity = 0f; Noclip = active; controller.enabled = !active;
        GetComponent<Repair.PlayerBody>()?.SetNoclipHidden(active);
        return true;
    }

    /// <summary>True when the capsule overlaps nothing at its current position.</summary>
    private bool HasCollisionRoom()
    {
        var scale = transform.lossyScale;
        float radius = controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float height = Mathf.Max(controller.height * Mathf.Abs(scale.y), radius * 2f);
        // Shrinking the radius by at least the skin width keeps surfaces that only touch the
        // capsule from counting as overlaps.
        float clearance = Mathf.Max(.01f, controller.skinWidth * Mathf.Abs(scale.y));
        // The current height and centre are used here, unlike HasStandingRoom, which tests the
        // standing pose.
        Vector3 center = transform.TransformPoint(controller.center);
        Vector3 offset = transform.up * (height * .5f - radius);
        int count = Physics.OverlapCapsuleNonAlloc(center - offset, center + offset, Mathf.Max(.001f, radius - clearance), stanceOverlaps, ~0, QueryTriggerInteraction.Ignore);
        if (count == stanceOverlaps.Length) return false;
        for (int i = 0; i < count; i++)
        {
            var other = stanceOverlaps[i];
            if (other == controller || other.transform.IsChildOf(transform) || Physics.GetIgnoreLayerCollision(gameObject.layer, other.gameObject.layer) || Physics.GetIgnoreCollision(controller, other)) continue;
            return false;
        }
        return true;
    }

    /// <summary>Free flight for level testing, isolated from grounded collider movement.</summary>
    private void Fly(Vector2 input, float climb, float dt)
    {
        if (!Noclip || dt <= 0f) return;
        var view = cameraRoot ? cameraRoot : transform;
        // Movement follows the view, so moving forward while looking down descends. The clamp
        // keeps diagonal or climbing movement from going faster than straight movement.
        var direction = Vector3.ClampMagnitude(view.right * input.x + view.forward * input.y + Vector3.up * climb, 1f);
        bool sprint = GameControls.Held(GameCommand.Sprint);
        // Flight has no acceleration and no collision: the position changes directly at full
        // speed.
        transform.position += direction * (sprint ? sprintSpeed : moveSpeed) * DebugSpeedMultiplier * dt;
    }

    // Stop all movement when the window loses focus.
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            horizontalVelocity = Vector3.zero;
            SetCursorLocked(false);
        }
    }

    /// <summary>Sets the cursor-lock state and matching cursor visibility.</summary>
    private void SetCursorLocked(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible   = !locked;
    }
}
