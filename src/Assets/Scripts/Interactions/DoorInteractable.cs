/*
 * Drives a door leaf between closed and open poses. Interact flips the door's target state. Each
 * frame, Advance moves a 0-to-1 progress value toward that target over the door's duration, eased
 * by SmoothStep into either a slide offset or a rotation of movingPart. Before each closing step,
 * ClosingBlocked sweeps boxes through the intermediate poses, and an enabled CharacterController
 * in the way reverses the door to opening. Awake can derive the slide from the leaf's bounds and
 * the camera. It also creates a trigger zone at the closed position that points back to the door
 * and is enabled, disabled and destroyed along with it. EdibleProp is a held item eaten by a
 * locked-cursor left click: it moves toward the camera and shrinks, then applies its dose and
 * destroys itself, or it bursts into debris when shot.
 */
using System;
using MoonThemedGame.Audio;
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    /// Interactive door that slides or rotates its moving part open and closed.
    /// Scene setup can split a door leaf into a child and assign it as movingPart.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DoorInteractable : Interactable
    {
        public enum Motion { Slide, Rotate }

        public Transform movingPart;
        public Motion motion;
        /// <summary>
        /// Applied to movingPart's localPosition, scaled by eased progress. When
        /// useWorldSlideDirection is set, Awake overwrites this value.
        /// </summary>
        [Tooltip("Offset in the moving part's PARENT space, not mesh space.")]
        public Vector3 openOffset = new Vector3(2f, 0f, 0f);
        public bool useWorldSlideDirection = true;
        [Tooltip("Choose left along the doorway as seen from the player's starting side.")]
        public bool slideLeftAlongDoor = true;
        public Vector3 worldSlideDirection = Vector3.left;
        [Tooltip("Zero chooses door width automatically.")]
        [Min(0f)] public float slideDistance;
        public Vector3 openEuler = new Vector3(0f, 90f, 0f);
        [Min(0.05f)] public float duration = 0.65f;
        public bool locked;

        /// <summary>
        /// Reports the target rather than the pose, so it reads open as soon as opening starts.
        /// </summary>
        public bool IsOpen => targetOpen;
        public override string Prompt => targetOpen ? "E — Close" : "E — Open";
        public override bool CanInteract(Camera camera) => base.CanInteract(camera) && !locked;

        Vector3 closedPosition;
        Quaternion closedRotation;
        float progress;
        bool targetOpen;

        [SerializeField] DoorInteractionZone fixedZone;
        GameObject interactionZone;
        Collider[] movingColliders;
        /// <summary>
        /// Reused buffer for overlap queries. A completely filled buffer is treated as blocked.
        /// </summary>
        readonly Collider[] safetyOverlaps = new Collider[64];

        void Awake()
        {
            // A door without a separate leaf moves its own transform.
            if (!movingPart)
                movingPart = transform;

            if (fixedZone)
                interactionZone = fixedZone.gameObject;

            // The closed pose is captured in local space here and all motion is relative to it, so
            // the leaf must be closed when Awake runs.
            closedPosition = movingPart.localPosition;
            closedRotation = movingPart.localRotation;
            movingColliders = movingPart.GetComponentsInChildren<Collider>();
            var renderers = movingPart.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length > 0)
            {
                if (!outline) outline = GetComponent<InteractionOutline>();
                if (!outline) outline = gameObject.AddComponent<InteractionOutline>();
                outline.SetFixedGeometry(renderers);
                Bounds setupBounds = renderers[0].bounds;
                foreach (MeshRenderer meshRenderer in renderers) setupBounds.Encapsulate(meshRenderer.bounds);
                if (useWorldSlideDirection)
                {
                    Vector3 worldDirection = worldSlideDirection.sqrMagnitude > 0.001f ? worldSlideDirection.normalized : Vector3.left;
                    if (slideLeftAlongDoor)
                    {
                        // Picks the horizontal axis along which the bounds are thinner, i.e. the
                        // door's thickness, and turns it toward the camera. Crossing up with that
                        // axis gives the sideways slide direction. For example, a leaf thin along
                        // x with the camera on the +x side gives Cross(up, right) = (0,0,-1).
                        Vector3 doorAxis = setupBounds.size.x < setupBounds.size.z ? Vector3.right : Vector3.forward;
                        Camera playerCamera = Camera.main;
                        if (playerCamera && Vector3.Dot(playerCamera.transform.position - setupBounds.center, doorAxis) < 0f)
                            doorAxis = -doorAxis;
                        worldDirection = Vector3.Cross(Vector3.up, doorAxis).normalized;
                    }
                    // Without a set distance, the leaf travels its own extent along the slide
                    // direction plus 0.15. For example, a direction of (0,0,-1) and a size.z of 2
                    // give 2.15.
                    float distance = slideDistance > 0f ? slideDistance : Vector3.Dot(setupBounds.size, new Vector3(Mathf.Abs(worldDirection.x), Mathf.Abs(worldDirection.y), Mathf.Abs(worldDirection.z))) + 0.15f;
                    Vector3 worldOffset = worldDirection * distance;
                    // The offset is converted into parent space because it is added to
                    // localPosition.
                    openOffset = movingPart.parent ? movingPart.parent.InverseTransformVector(worldOffset) : worldOffset;
                }

                if (fixedZone)
                    return;

                // Created without a parent, so the trigger stays where the closed leaf was while
                // the leaf moves. Its box is 0.04 larger than the bounds and uses the door's
                // layer.
                interactionZone = new GameObject("Door interaction / fixed closed position");
                interactionZone.layer = gameObject.layer;
                interactionZone.transform.position = setupBounds.center;
                var zoneLink = interactionZone.AddComponent<DoorInteractionZone>();
                zoneLink.door = this;
                var box = interactionZone.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = setupBounds.size + Vector3.one * 0.04f;
            }
        }

        public override void Interact()
        {
            if (!isActiveAndEnabled || locked)
                return;
            // Can flip mid-motion; Advance then reverses from the current progress instead of
            // jumping.
            targetOpen = !targetOpen;
            GameAudio.At(Sound.DoorSlide, movingPart ? movingPart.position : transform.position);
        }

        void OnEnable()
        {
            if (interactionZone)
                interactionZone.SetActive(true);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            if (interactionZone)
                interactionZone.SetActive(false);
        }

        void OnDestroy()
        {
            if (interactionZone)
                Destroy(interactionZone);
        }

        void Update()
        {
            Advance(Time.deltaTime);
        }

        void Advance(float dt)
        {
            if (dt <= 0f)
                return;

            // A fraction of the full travel per frame. For example, a duration of 0.65 at a dt of
            // about 0.0167 gives a step of about 0.026, so a full swing takes roughly 39 frames.
            float step = dt / Mathf.Max(0.05f, duration);
            float next = Mathf.MoveTowards(progress, targetOpen ? 1f : 0f, step);
            // No change means progress already sits at the target.
            if (Mathf.Approximately(progress, next))
                return;

            // Only closing is checked. A blocked close turns back into opening, so the door
            // reopens rather than stopping in place.
            if (!targetOpen && ClosingBlocked(next))
            {
                targetOpen = true;
                return;
            }

            progress = next;
            // Slide adds the scaled offset to the closed position. Rotate applies the slerped
            // openEuler after the closed rotation.
            float eased = Mathf.SmoothStep(0f, 1f, progress);
            if (motion == Motion.Slide)
                movingPart.localPosition = closedPosition + openOffset * eased;
            else
                movingPart.localRotation = closedRotation * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(openEuler), eased);
        }

        // The poses between now and the next step are swept against overlapping
        // colliders, so a doorway cannot close on the player.
        bool ClosingBlocked(float next)
        {
            if (movingColliders == null)
                return false;

            float currentEased = Mathf.SmoothStep(0f, 1f, progress);
            float nextEased = Mathf.SmoothStep(0f, 1f, next);
            // Estimates how far this step moves. For Slide, it is the world length of the offset
            // change. For Rotate, it is the angle change in radians times 4, the arc at a radius
            // of 4.
            float travel = motion == Motion.Slide
                ? (movingPart.parent ? movingPart.parent.TransformVector(openOffset * (nextEased - currentEased)).magnitude : (openOffset * (nextEased - currentEased)).magnitude)
                : Mathf.Abs(nextEased - currentEased) * openEuler.magnitude * Mathf.Deg2Rad * 4f;
            // One sample per 0.08 units of travel, clamped to 1..96. For example, a travel of 0.2
            // gives ceil(2.5) = 3, and the loop tests 4 poses including both ends.
            int echoes = Mathf.Clamp(Mathf.CeilToInt(travel / 0.08f), 1, 96);
            for (int echo = 0; echo <= echoes; echo++)
            {
                float echoEased = Mathf.Lerp(currentEased, nextEased, echo / (float)echoes);
                // Only the channel that moves is interpolated; the other keeps the leaf's current
                // local value.
                Vector3 echoPosition = motion == Motion.Slide ? closedPosition + openOffset * echoEased : movingPart.localPosition;
                Quaternion echoRotation = motion == Motion.Rotate ? closedRotation * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(openEuler), echoEased) : movingPart.localRotation;
                Vector3 pivotPosition = movingPart.parent ? movingPart.parent.TransformPoint(echoPosition) : echoPosition;
                // Rotation that carries the leaf's current world rotation to the sampled one. Each
                // collider center is rotated about the leaf's pivot with it and then moved to the
                // sampled pivot position.
                Quaternion deltaRotation = (movingPart.parent ? movingPart.parent.rotation * echoRotation : echoRotation) * Quaternion.Inverse(movingPart.rotation);
                foreach (Collider myCollider in movingColliders)
                {
                    if (!myCollider || !myCollider.enabled || myCollider.isTrigger) continue;
                    Vector3 localCenter, localSize;
                    // Box and mesh colliders use their local center and size. Other colliders fall
                    // back to their world AABB, marked by a zero size, which also skips their own
                    // rotation below.
                    if (myCollider is BoxCollider myBox) { localCenter = myBox.center; localSize = myBox.size; }
                    else if (myCollider is MeshCollider myMesh && myMesh.sharedMesh) { localCenter = myMesh.sharedMesh.bounds.center; localSize = myMesh.sharedMesh.bounds.size; }
                    else { localCenter = myCollider.transform.InverseTransformPoint(myCollider.bounds.center); localSize = Vector3.zero; }
                    Vector3 scale = myCollider.transform.lossyScale;
                    Vector3 halfExtents = localSize == Vector3.zero ? myCollider.bounds.extents : Vector3.Scale(localSize * 0.5f, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    Vector3 center = pivotPosition + deltaRotation * (myCollider.transform.TransformPoint(localCenter) - movingPart.position);
                    Quaternion rotation = localSize == Vector3.zero ? deltaRotation : deltaRotation * myCollider.transform.rotation;
                    // Boxes are inflated by 0.06 per side so the leaf stops short of touching the
                    // player.
                    int count = Physics.OverlapBoxNonAlloc(center, halfExtents + Vector3.one * 0.06f, safetyOverlaps, rotation, ~0, QueryTriggerInteraction.Ignore);
                    if (count == safetyOverlaps.Length) return true;
                    for (int i = 0; i < count; i++)
                    {
                        Collider other = safetyOverlaps[i];
                        // Ignores the leaf's own children and any pair that physics is set not to
                        // collide. Among the rest, only an enabled CharacterController blocks.
                        if (other && !other.transform.IsChildOf(movingPart) && !Physics.GetIgnoreLayerCollision(myCollider.gameObject.layer, other.gameObject.layer) && !Physics.GetIgnoreCollision(myCollider, other))
                        {
                            if (other is CharacterController playerBody && playerBody.enabled) return true;
                        }
                    }
                }
            }
            return false;
        }
    }

    public sealed class DoorInteractionZone : MonoBehaviour
    {
        public DoorInteractable door;
    }

    /// <summary>Held edible consumable with a deterministic bite animation.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(HeldProp)), DefaultExecutionOrder(100)]
    public sealed class EdibleProp : MonoBehaviour
    {
        /// <summary>
        /// Passed to OperatorIntoxication when eaten. A value above zero also selects the cork
        /// sound instead of the bite sound.
        /// </summary>
        [Min(0f)] public float intoxicationDose;

        public bool IsEating { get; private set; }
        public bool IsConsumed { get; private set; }
        public bool CanEat => isActiveAndEnabled && !IsEating && !IsConsumed && prop && prop.IsHeld && !GameSettingsMenu.BlockGameplayInput && !PlayerBody.BeltOpen && prop.HoldingCamera && prop.HoldingCamera.isActiveAndEnabled;

        void Awake()
        {
            prop = GetComponent<HeldProp>();
            // Stored so the bite can shrink from it and Cancel can restore it.
            originalScale = transform.localScale;
        }

        public bool TryEat()
        {
            if (!CanEat)
                return false;
            elapsed = 0f;
            IsEating = true;
            GameAudio.At(intoxicationDose > 0f ? Sound.Cork : Sound.Bite, transform.position);
            SetHighlightOff();
            return true;
        }

        // Bursts the prop into directional debris, carrying over its own velocity.
        public bool ShatterFromShot(Vector3 direction, Material particleMaterial)
        {
            // Marking the prop consumed first makes repeat calls return false. It also stops
            // Cancel, run by the OnDisable below, from restoring the scale.
            if (!isActiveAndEnabled || IsConsumed)
                return false;
            IsConsumed = true;
            IsEating = false;
            GameAudio.At(Sound.AppleDestroyed, transform.position);
            var renderer = GetComponent<Renderer>();
            Bounds bounds = renderer ? renderer.bounds : new Bounds(transform.position, Vector3.one * 0.3f);
            var body = GetComponent<Rigidbody>();
            // Debris inherits the body's velocity only when the body is non-kinematic.
            AppleShotBurst.Emit(bounds, direction, body && !body.isKinematic ? body.linearVelocity : Vector3.zero, particleMaterial, shotParticleCount, shotParticleLifetime);
            if (prop)
                prop.Drop(false);
            gameObject.SetActive(false);
            Destroy(gameObject);
            return true;
        }

        void SetHighlightOff()
        {
            if (prop)
                prop.SetHighlighted(false);
        }

        void Update()
        {
            // A click only counts if the cursor was already locked on the previous frame, so the
            // click that locks the cursor does not start a bite.
            bool locked = Cursor.lockState == CursorLockMode.Locked;
            if (lookWasLocked && locked && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                TryEat();
            lookWasLocked = locked;
        }

        void LateUpdate()
        {
            if (!IsEating) return;
            // Dropping the prop mid-bite cancels the bite. While a menu or the belt is open the
            // animation pauses without advancing elapsed.
            if (!prop || !prop.IsHeld) { Cancel(); return; }
            if (GameSettingsMenu.BlockGameplayInput || PlayerBody.BeltOpen) return;

            elapsed += Time.deltaTime;
            // For example, with an eatDuration of 0.45, an elapsed time of 0.225 gives 0.5, and
            // SmoothStep leaves it at 0.5.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.1f, eatDuration)));
            Camera holdingCamera = prop.HoldingCamera;
            // Target point 0.12 in front of and 0.18 below the camera.
            Vector3 mouthPosition = holdingCamera.transform.position + holdingCamera.transform.forward * 0.12f - holdingCamera.transform.up * 0.18f;
            // Lerping from the current position each frame makes the motion close in on the target
            // faster than t alone suggests. The tilt around the camera's right axis likewise
            // accumulates each frame.
            transform.position = Vector3.Lerp(transform.position, mouthPosition, t);
            transform.rotation = Quaternion.AngleAxis(t * 35f, holdingCamera.transform.right) * transform.rotation;
            // Shrinks to 30% of the stored scale by the end of the bite.
            transform.localScale = originalScale * Mathf.Lerp(1f, 0.3f, t);

            // Once elapsed reaches eatDuration, the dose is applied and the prop is dropped,
            // deactivated and destroyed.
            if (elapsed < eatDuration) return;
            IsEating = false;
            IsConsumed = true;
            OperatorIntoxication.Consume(prop.HoldingCamera, intoxicationDose);
            prop.Drop(false);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        void Cancel()
        {
            IsEating = false;
            elapsed = 0f;
            // A consumed prop keeps its shrunken scale; only an interrupted bite is restored.
            if (!IsConsumed) transform.localScale = originalScale;
        }
        void OnDisable() { Cancel(); }

        [Min(0.1f)] public float eatDuration = 0.45f;

        [Header("Shot reaction")]
        [Range(8, 128)] public int shotParticleCount = 52;
        [Range(0.5f, 4f)] public float shotParticleLifetime = 1.8f;

        HeldProp prop;
        Vector3 originalScale;
        float elapsed;
        /// <summary>
        /// Cursor lock state from the previous Update, used for the click check above.
        /// </summary>
        bool lookWasLocked;
    }
}
