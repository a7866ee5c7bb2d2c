/*
 * Lets the player pick up an item, carry it in front of the camera, and then drop, toss or stow it
 * on a holder. Only one item can be carried at a time, tracked by the static Current. Init
 * prepares the Rigidbody and colliders and records a home position. Interact turns the item
 * kinematic, switches its colliders off, and LateUpdate then places it in front of the camera
 * every frame. Drop and Holster end the carry; Drop turns physics back on and re-enables
 * collisions with the player 0.6 s later. Settle and ReleaseFromDelivery reset the home point that
 * a fallen, non-kinematic item is put back to.
 */
using System;
using MoonThemedGame.Interactions;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Repair
{
    // Base for items the player picks up and carries in front of the camera. A carried item
    // follows the camera's rotation and can be dropped, tossed or stowed on a holder.
    [RequireComponent(typeof(Rigidbody))]
    public abstract class RepairCarryable : Interactable
    {
        /// <summary>
        /// Assigned only by Init, and a non-null body is what makes Init return early on later
        /// calls.
        /// </summary>
        protected Rigidbody body;
        /// <summary>
        /// The camera the item is held in front of; set by Interact and cleared by Drop, Holster
        /// and Release.
        /// </summary>
        protected Camera hand;
        /// <summary>
        /// Gathered after any fitted box has been added; switched off while carried or holstered
        /// and back on in Drop.
        /// </summary>
        Collider[] colliders;
        /// <summary>
        /// Player colliders that this item ignores from pickup until RestorePlayerCollisions runs
        /// after a drop.
        /// </summary>
        Collider[] playerColliders;
        /// <summary>
        /// The item's rotation relative to the camera, reapplied every carried frame.
        /// </summary>
        Quaternion heldRotation;
        /// <summary>
        /// Renderer bounds centre in local space, so the bounds centre rather than the pivot lands
        /// on the grip point.
        /// </summary>
        Vector3 localCenter;
        /// <summary>
        /// Where the item is put back by Settle when it falls 15 m below this height.
        /// </summary>
        Vector3 homePosition;
        /// <summary>
        /// Half-diagonal of the renderer bounds; it pushes the hold point forward so bigger items
        /// sit further out.
        /// </summary>
        float radius;
        float homeFloor;
        /// <summary>
        /// Camera-space offset of the held item, scaled by PlayerBody.Scale in LateUpdate.
        /// </summary>
        protected abstract Vector3 HoldOffset { get; }

        // --- states ------------------------------------------------------------

        public static RepairCarryable Current { get; private set; }
        /// <summary>
        /// Current is static, so at most one item is carried at any time.
        /// </summary>
        public bool IsCarried => Current == this;

        protected virtual void Awake()
        {
            Init();
        }

        /// <summary>
        /// Can be called many times; Settle, ReleaseFromDelivery and Holster call it so they still
        /// work on an item whose Awake has not run yet.
        /// </summary>
        protected void Init()
        {
            if (body) return;
            body = GetComponent<Rigidbody>();
            body.mass = 2f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Non-convex MeshColliders are not supported on a moving Rigidbody, so all are made convex.
            foreach (var mesh in GetComponentsInChildren<MeshCollider>(true)) mesh.convex = true;
            // World-space bounds, read before any box is added, because the box is fitted to them.
            Bounds bounds = RendererBounds();
            if (GetComponentsInChildren<Collider>(true).Length == 0)
            {
                // Items without colliders get a box fitted to their renderers so they can fall
                // and rest on the floor.
                var box = gameObject.AddComponent<BoxCollider>();
                box.center = transform.InverseTransformPoint(bounds.center);
                // A transformed size can have negative components under rotation or mirroring,
                // hence the absolute values below.
                Vector3 size = transform.InverseTransformVector(bounds.size);
                box.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            }
            colliders = GetComponentsInChildren<Collider>(true);
            // Taken from the same bounds so the held centre matches the visible mesh.
            localCenter = transform.InverseTransformPoint(bounds.center);
            // Example: bounds extents of 0.5 on each axis give a radius of about 0.87.
            radius = bounds.extents.magnitude;
            // Overrides the inherited reach for every carryable.
            interactionDistance = 4.5f;
            homePosition = transform.position;
        }

        public Bounds RendererBounds()
        {
            var renderers = GetComponentsInChildren<Renderer>();
            // With no renderers, the bounds are a 0.2 m cube at the pivot.
            if (renderers.Length == 0) return new Bounds(transform.position, Vector3.one * 0.2f);
            // Seeded from the first renderer so the pivot itself does not widen the bounds.
            var bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        // Places the item at a position. With something below it, physics lets it fall and
        // settle; with nothing below, its bottom is set on the given floor height and it is
        // kept kinematic.
        public void Settle(Vector3 position, float floor)
        {
            Init();
            transform.position = position;
            bool somethingBelow = false;
            // Casts 4 m down from 0.2 m above the point, ignoring triggers, and looks for a hit
            // that is not this item or one of its children.
            foreach (var hit in Physics.RaycastAll(position + Vector3.up * 0.2f, Vector3.down, 4f, ~0,
                QueryTriggerInteraction.Ignore))
                somethingBelow |= hit.rigidbody != body && !hit.transform.IsChildOf(transform);
            if (!somethingBelow)
            {
                // Example: a floor of 0 and a bounds bottom of -0.3 raise the item by 0.3.
                transform.position += Vector3.up * (floor - RendererBounds().min.y);
            }
            homePosition = transform.position;
            homeFloor = floor;
            // Kinematic only when nothing is below, so the item does not fall through empty space.
            body.isKinematic = !somethingBelow;
        }

        public void ReleaseFromDelivery(Vector3 velocity)
        {
            Init();
            homePosition = transform.position;
            // Keeps the item's own bottom as the floor if the cast finds no surface.
            homeFloor = RendererBounds().min.y;
            float distance = Mathf.Infinity;
            foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f,
                Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Picks the nearest hit facing mostly upward (normal y above 0.5) that is not part
                // of this item.
                if (hit.rigidbody != body && !hit.transform.IsChildOf(transform) &&
                    hit.normal.y > 0.5f && hit.distance < distance)
                {
                    distance = hit.distance;
                    homeFloor = hit.point.y;
                }
            }
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.linearVelocity = velocity;
            // Adds a small random spin so the release does not look rigid.
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 0.5f;
            body.WakeUp();
        }

        // --- interaction -------------------------------------------------------

        public override bool CanInteract(Camera camera)
            => base.CanInteract(camera) && Current == null && !HeldProp.Holding;

        public override void Interact()
        {
            // Refuses a second pickup while any item is carried, or when there is no main camera.
            if (Current != null || Camera.main == null) return;
            Current = this;
            hand = Camera.main;

            // With AlignInHand, the long axis is turned to a fixed tilted forward direction;
            // otherwise the current rotation relative to the camera is kept, so the item does not
            // snap.
            heldRotation = AlignInHand
                ? Quaternion.FromToRotation(LongAxis(), new Vector3(0.2f, 0.3f, 1f).normalized)
                : Quaternion.Inverse(hand.transform.rotation) * transform.rotation;

            // Kinematic with no interpolation, because LateUpdate writes the transform directly.
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            var controller = hand.GetComponentInParent<FirstPersonController>();
            // Without a controller there are no player colliders to ignore.
            playerColliders = controller ? controller.GetComponentsInChildren<Collider>() : new Collider[0];
            foreach (var part in colliders)
            foreach (var playerCollider in playerColliders)
                if (part && playerCollider) Physics.IgnoreCollision(part, playerCollider, true);
            // Colliders are switched off as well, so the carried item touches nothing.
            foreach (var part in colliders) if (part) part.enabled = false;
            SetHighlighted(false);
            GameAudio.Carried(this, false);
            OnPickedUp();
        }

        /// <summary>
        /// Set while the item is holstered; Unholster requires it.
        /// </summary>
        public Transform Holder { get; private set; }

        // True to hold the item with its long axis along a fixed direction instead of keeping
        // the rotation it had when picked up.
        protected virtual bool AlignInHand => false;

        // The local axis along which the item's mesh is longest; forward when it has no mesh.
        public Vector3 LongAxis()
        {
            var mesh = GetComponent<MeshFilter>();
            if (!mesh || !mesh.sharedMesh) return Vector3.forward;
            Vector3 size = mesh.sharedMesh.bounds.size;
            // Ties go to x over y and z, then y over z; a size of (1, 1, 2) returns forward.
            if (size.x >= size.y && size.x >= size.z) return Vector3.right;
            if (size.y >= size.z) return Vector3.up;
            return Vector3.forward;
        }

        // --- safe hand-off -----------------------------------------------------

        // Stows the item on a holder: it stops being carried, turns kinematic with its colliders
        // off, and is parented so its bounds centre sits at the given local point.
        public void Holster(Transform holder, Vector3 localCenter, Quaternion localRotation)
        {
            Init();
            OnPutAway();
            // Carry state is cleared only if this item is the one carried, so holstering an item
            // on the floor leaves another carry alone.
            if (IsCarried) Current = null;
            hand = null;
            // Cancels a pending RestorePlayerCollisions left over from a recent drop.
            CancelInvoke();
            Holder = holder;
            body.isKinematic = true;
            body.interpolation = RigidbodyInterpolation.None;
            foreach (var part in colliders) if (part) part.enabled = false;
            // Keeps the world pose when parenting; the rotation and the bounds-centre shift are
            // applied afterwards.
            transform.SetParent(holder, true);
            transform.localRotation = localRotation;
            transform.position += holder.TransformPoint(localCenter) - RendererBounds().center;
            SetHighlighted(false);
        }

        public void Unholster()
        {
            // Works only on a holstered item while nothing else is carried, because Interact would
            // otherwise refuse.
            if (!Holder || Current) return;
            Holder = null;
            transform.SetParent(null, true);
            Interact();
        }

        protected virtual void OnPickedUp() { }
        protected virtual void OnPutAway() { }

        /// <summary>
        /// Per-frame hook for subclasses, called while carried and the belt is closed.
        /// </summary>
        protected virtual void Carry() { }
        protected virtual string CarryHint => "";

        // Left mouse button and scroll wheel through the Input System.
        protected static bool MouseHeld()
            => Mouse.current != null && Mouse.current.leftButton.isPressed;

        protected static bool MouseClicked()
            => Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;

        protected internal static float Scroll()
            => Mouse.current == null ? 0f : Mouse.current.scroll.ReadValue().y;

        // --- carried frame -----------------------------------------------------

        protected virtual void LateUpdate()
        {
            if (IsCarried)
            {
                // A destroyed camera ends the carry at once.
                if (!hand) { Drop(false); return; }
                // While input is blocked, the item is not moved this frame and stays where it was.
                if (GameSettingsMenu.BlockGameplayInput) return;
                var controller = hand.GetComponentInParent<FirstPersonController>();
                if (!hand.enabled || (controller && !controller.enabled))
                {
                    Drop(false);
                    return;
                }
                if (GameControls.Pressed(GameCommand.Throw))
                {
                    Drop(true);
                    return;
                }
                // Example: an offset z of 0.4 at scale 1 and a radius of 0.5 give a hold depth of
                // 0.4 + 0.3 = 0.7.
                Vector3 rawOffset = HoldOffset * PlayerBody.Scale;
                Vector3 holdLocal = new Vector3(rawOffset.x, rawOffset.y,
                    rawOffset.z + radius * 0.6f);

                Vector3 grip = hand.transform.position + hand.transform.rotation * holdLocal;
                transform.rotation = hand.transform.rotation * heldRotation;
                // Subtracts the world offset of the bounds centre, so the centre, not the pivot,
                // sits at the grip.
                transform.position = grip - transform.TransformVector(localCenter);
                if (!PlayerBody.BeltOpen) Carry();
            }
            else
            {
                // An item that fell far below where it rested is put back.
                if (!body.isKinematic && transform.position.y < homePosition.y - 15f)
                {
                    body.linearVelocity = Vector3.zero;
                    // Settle puts the item back at home and decides again whether it should be
                    // kinematic.
                    Settle(homePosition, homeFloor);
                }
            }
        }

        public void Drop(bool toss)
        {
            if (!IsCarried) return;
            if (toss) GameAudio.Carried(this, true);
            OnPutAway();
            Current = null;
            // The look direction is read before hand is cleared.
            Vector3 look = hand ? hand.transform.forward : Vector3.zero;
            hand = null;
            foreach (var part in colliders) if (part) part.enabled = true;
            body.isKinematic = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // A toss launches at 3.5 m/s along the view; a plain drop starts from rest.
            body.linearVelocity = toss ? look * 3.5f : Vector3.zero;
            // Player collisions come back 0.6 s later rather than at once.
            Invoke(nameof(RestorePlayerCollisions), 0.6f);
        }

        /// <summary>
        /// Ends the carry for subclasses without touching physics or colliders.
        /// </summary>
        protected void Release()
        {
            OnPutAway();
            if (IsCarried) Current = null;
            hand = null;
        }

        void RestorePlayerCollisions()
        {
            // Skipped if the item was picked up again before the delay ran out.
            if (playerColliders == null || IsCarried) return;
            foreach (var part in colliders)
            foreach (var playerCollider in playerColliders)
                if (part && playerCollider) Physics.IgnoreCollision(part, playerCollider, false);
        }

        protected virtual void OnGUI()
        {
            if (!IsCarried || GameSettingsMenu.IsOpen || PlayerBody.BeltOpen) return;
            InteractionHud.Prompt(Screen.width / 2f, Screen.height / 2f + 24f,
                CarryHint, 14);
            InteractionHud.Footer(Loc.F("[{0}] Drop", GameControls.Label(GameCommand.Throw)));
        }

        protected override void OnDisable()
        {
            // Clears Current so a disabled item does not block every later pickup.
            OnPutAway();
            if (IsCarried) Current = null;
            base.OnDisable();
        }

        /// <summary>
        /// Clears the static carry state when the scripting subsystems start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { Current = null; }
    }
}
