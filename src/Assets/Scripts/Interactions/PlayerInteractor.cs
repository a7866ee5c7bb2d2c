/*
 * Aims a ray through the centre of the player's camera, picks the nearest interactable within
 * reach, highlights it, and calls Interact when the interact command is pressed. A second pass
 * over the same hits handles doors, whose trigger zone counts only if nothing else is struck
 * before it. OnGUI draws a centred dot and a fading prompt while a target exists. A static set of
 * enabled instances lets other code ask whether a camera is used for interaction aiming.
 */
using System.Collections.Generic;
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Interactions
{
    [DisallowMultipleComponent, RequireComponent(typeof(FirstPersonController))]
    public sealed class PlayerInteractor : MonoBehaviour
    {
        public Camera viewCamera;
        [Min(0.1f)] public float maxDistance = 5f;
        [Tooltip("Include walls and other obstacles, not just interactable objects.")]
        public LayerMask raycastLayers = Physics.DefaultRaycastLayers;
        [Min(1f)] public float dotSize = 6f;
        public bool showPrompt = true;

        /// <summary>
        /// Instances are added in OnEnable and removed in OnDisable.
        /// </summary>
        static readonly HashSet<PlayerInteractor> active = new HashSet<PlayerInteractor>();
        FirstPersonController movement;
        Interactable target;
        Texture2D dot;
        float promptOpacity;
        public Interactable CurrentTarget => target;
        public static bool Manages(Camera camera)
        {
            foreach (var interactor in active)
                if (interactor && interactor.viewCamera == camera) return true;
            return false;
        }

        void Awake()
        {
            movement = GetComponent<FirstPersonController>();
            // Falls back to the first child camera when none is assigned.
            if (!viewCamera) viewCamera = GetComponentInChildren<Camera>();
        }

        void OnEnable() { active.Add(this); }

        void LateUpdate()
        {
            SetTarget(FindTarget());
            // The prompt fades in over 0.1 s of unscaled time. SetTarget resets it to 0, so each
            // new target fades in again.
            promptOpacity = Mathf.MoveTowards(promptOpacity, target ? 1f : 0f, Time.unscaledDeltaTime * 10f);
            (target as HeldProp)?.RadioInput();
            HandleInteractionInput();
        }

        internal void HandleInteractionInput()
        {
            // Nothing happens when no keyboard is present.
            if (target && Keyboard.current != null && GameControls.Pressed(GameCommand.Interact))
            {
                movement.GetComponentInChildren<FirstPersonCameraEffects>()?.ResetWeaponMotion();
                // Plays the button sound once if any material name, lowercased, contains "buttons"
                // or starts with "red".
                if (target.TryGetComponent<Renderer>(out var hitRenderer))
                    foreach (var material in hitRenderer.sharedMaterials)
                        if (material && (material.name.ToLowerInvariant().Contains("buttons") || material.name.ToLowerInvariant().StartsWith("red")))
                        { Audio.GameAudio.At(Audio.Sound.Button, target.transform.position, 1f); break; }
                target.Interact();
                // After Interact, the target is dropped and unhighlighted if input is now blocked,
                // or if the target was destroyed or can no longer be used.
                if (!CanUseInput() || !target || !target.CanInteract(viewCamera)) SetTarget(null);
            }
        }

        bool CanUseInput()
        {
            // A locked cursor is required, so targeting stops whenever the cursor is released,
            // such as in menus or during the wake-up sequence.
            return !GameSettingsMenu.BlockGameplayInput && viewCamera && viewCamera.isActiveAndEnabled
                && movement && movement.isActiveAndEnabled && Cursor.lockState == CursorLockMode.Locked;
        }

        Interactable FindTarget()
        {
            if (!CanUseInput()) return null;

            // The reticle is the aim: fire directly at the pixel under it, irrespective of the cursor.
            return TargetAlong(viewCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)));
        }

        internal Interactable TargetAlong(Ray ray)
        {
            // Test every ray return so a door's clickable opening overlaps only that opening. An ordinary
            // collider wins; the door matches only where no wall/content blocks it first.
            var hits = Physics.RaycastAll(ray, maxDistance, raycastLayers, QueryTriggerInteraction.Collide);
            // RaycastAll returns hits in no set order, so the nearest qualifying hit is found by
            // scanning them all.
            float best = float.PositiveInfinity;
            Collider bestCollider = null;
            foreach (var h in hits)
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.distance >= best) continue;
                // Collect-only triggers must never capture the aim ray, or the surface behind them would lose its
                // dot. A trigger with a registered DoorInteractionZone is the one exception: its opening is a real
                // target, and since it matches only where no other collider is struck first, walls keep winning.
                if (h.collider.isTrigger && !h.collider.GetComponent<DoorInteractionZone>()) continue;
                best = h.distance;
                bestCollider = h.collider;
            }
            if (!bestCollider) return null;

            var doorRegion = bestCollider.GetComponent<DoorInteractionZone>();
            var candidate = doorRegion ? doorRegion.door : bestCollider.GetComponentInParent<Interactable>();
            // A hit on the door body itself, rather than its zone, triggers a second pass.
            if (!doorRegion && candidate is DoorInteractable hitDoor)
            {
                // The target counts only if this door's zone is struck before any other zone or
                // any solid collider that is not part of this door. For example, with the zone at
                // 3.0 and a wall at 2.5, the result is null. If the zone is not hit at all,
                // infinity is at least the blocker, so the result is also null.
                float hitDistance = float.PositiveInfinity;
                float blocker = float.PositiveInfinity;
                foreach (var h in hits)
                {
                    var c = h.collider;
                    if (c.transform.IsChildOf(transform)) continue;
                    if (c.TryGetComponent<DoorInteractionZone>(out var region))
                    {
                        if (region.door == hitDoor) hitDistance = Mathf.Min(hitDistance, h.distance);
                        else blocker = Mathf.Min(blocker, h.distance);
                    }
                    else if (!c.isTrigger && c.GetComponentInParent<DoorInteractable>() != hitDoor)
                        blocker = Mathf.Min(blocker, h.distance);
                }
                if (hitDistance >= blocker) return null;
                // Reach is then measured to the zone, not to the door body.
                best = hitDistance;
            }
            return candidate && best <= candidate.interactionDistance && candidate.CanInteract(viewCamera)
                ? candidate : null;
        }

        void SetTarget(Interactable value)
        {
            // The highlight is toggled only when the target changes.
            if (target == value) return;
            if (target) target.SetHighlighted(false);
            target = value;
            promptOpacity = 0f;
            if (target) target.SetHighlighted(true);
        }

        void OnGUI()
        {
            if (InteractionHud.Suppressed) return;
            if (!target || !CanUseInput()) return;
            if (!dot)
            {
                // The 32×32 dot is built once. Alpha is 1 up to a radius of 15, then falls
                // linearly to 0 at radius 16, which gives a one-pixel soft edge. OnDestroy frees
                // it.
                dot = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Interaction dot", hideFlags = HideFlags.HideAndDontSave };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float r = new Vector2(x + .5f - 16f, y + .5f - 16f).magnitude;
                        dot.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(16f - r)));
                    }
                dot.Apply();
            }
            Color old = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect((Screen.width - dotSize) / 2f, (Screen.height - dotSize) / 2f, dotSize, dotSize), dot);
            // The prompt is hidden while a RepairCarryable is carried, unless the target is an
            // AurinkoModule that can be removed.
            if (showPrompt && (!RepairCarryable.Current || target is AurinkoModule module && module.CanRemove))
                InteractionHud.Prompt(Screen.width / 2f, Screen.height / 2f + 24f, Loc.T(target.Prompt), 17, promptOpacity, false);
            GUI.color = old;
        }

        void OnDisable()
        {
            active.Remove(this);
            // Clears the highlight on the current target.
            SetTarget(null);
        }

        void OnDestroy()
        {
            if (dot) Destroy(dot);
        }
    }
}
