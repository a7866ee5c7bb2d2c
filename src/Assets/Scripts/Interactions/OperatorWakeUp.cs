/*
 * Plays a first-person wake-up sequence in which the camera moves from a lying pose on a bed,
 * through a sitting pose, to a standing pose, while black eyelids open over the screen. Request
 * stores a scene name and hooks sceneLoaded; when that scene loads, the existing component is
 * found or a new one is created, and Begin is called on it. Begin saves the camera state, turns
 * off movement, camera effects and the player's renderers, computes the three poses and builds a
 * UI Toolkit overlay. Update advances time, and LateUpdate writes the pose until Progress reaches
 * 1, when Finish restores everything and places the player at the standing pose. The static Active
 * points at the running instance.
 */
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using MoonThemedGame.Repair;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    /// With this high execution order, LateUpdate runs after default-order scripts, so the camera
    /// pose written here is the last one set in the frame.
    /// </summary>
    [DefaultExecutionOrder(10000), DisallowMultipleComponent]
    public sealed class OperatorWakeUp : MonoBehaviour
    {
        public static OperatorWakeUp Active { get; private set; }
        public static bool IsPlaying => Active && Active.playing;
        /// <summary>
        /// The divisor is at least 2 seconds. For example, with duration 5.4 and elapsed 2.7,
        /// Progress is 0.5.
        /// </summary>
        public float Progress => Mathf.Clamp01(elapsed / Mathf.Max(2f, duration));
        public MeshRenderer bed;
        public string bedName = "Plane";
        [Min(2f)] public float duration = 5.4f;
        [Range(-30f, 30f)] public float standingPitch = 12f;
        public Transform lyingPose, sittingPose, standingPose;

        /// <summary>
        /// Holds the scene name between Request and the matching sceneLoaded callback.
        /// </summary>
        static string requestedScene;
        FirstPersonController player;
        FirstPersonCameraEffects effects;
        PlayerBody body;
        Camera view;
        bool playing, restoreMovement, restoreEffects, restoreBody;
        float elapsed, originalFov, originalNear;
        Vector3 cameraLocalPosition, lyingPosition, sittingPosition, standingPosition, standingPlayerPosition;
        Quaternion cameraLocalRotation, lyingRotation, sittingRotation, standingRotation;
        PanelSettings panel;
        GameObject overlay;
        VisualElement blackout, topLid, bottomLid;
        /// <summary>
        /// Maps each player renderer to the enabled state it had before it was first hidden, so
        /// that Finish can restore it.
        /// </summary>
        readonly Dictionary<Renderer, bool> rendererStates = new();

        /// <summary>
        /// Runs before scene load, so the static state and the event subscription do not carry over
        /// between play sessions when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Active = null;
            requestedScene = null;
            SceneManager.sceneLoaded -= Loaded;
        }

        public static void Request(string scene)
        {
            requestedScene = scene;
            // Removing the handler before adding it keeps a single subscription when Request is
            // called more than once.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (string.IsNullOrEmpty(requestedScene)) return;
            // Any loaded scene whose name does not match, ignoring case, cancels the pending
            // request.
            if (!scene.name.Equals(requestedScene, System.StringComparison.OrdinalIgnoreCase))
            {
                requestedScene = null;
                return;
            }
            requestedScene = null;
            SceneManager.sceneLoaded -= Loaded;
            var wake = FindFirstObjectByType<OperatorWakeUp>();
            if (!wake) wake = new GameObject("Operator / Wake Up From Bed").AddComponent<OperatorWakeUp>();
            wake.Begin();
        }

        [ContextMenu("Preview Wake Up")]
        public void Begin()
        {
            // A second call while a sequence is running is ignored, and so is a call outside play
            // mode, such as from the context menu in edit mode.
            if (playing || !Application.isPlaying) return;
            player = FindFirstObjectByType<FirstPersonController>();
            view = player ? player.GetComponentInChildren<Camera>() : null;
            if (!player || !view) { Debug.LogError("Wake up requires the operator and their camera.", this); return; }
            if (!bed)
            {
                // When no bed is assigned, the first MeshRenderer whose name matches bedName,
                // ignoring case, is used.
                foreach (var candidate in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    if (candidate.name.Equals(bedName, System.StringComparison.OrdinalIgnoreCase)) { bed = candidate; break; }
            }
            if (!bed) { Debug.LogError("Wake up bed '" + bedName + "' not found.", this); return; }

            Active = this;
            playing = true;
            elapsed = 0f;
            originalFov = view.fieldOfView;
            originalNear = view.nearClipPlane;
            cameraLocalPosition = view.transform.localPosition;
            cameraLocalRotation = view.transform.localRotation;
            // Each original enabled state is saved before it is changed, so that Finish restores
            // the earlier state rather than forcing the component on.
            restoreMovement = player.enabled;
            player.enabled = false;
            effects = view.GetComponentInParent<FirstPersonCameraEffects>();
            restoreEffects = effects && effects.enabled;
            if (effects) effects.enabled = false;

            ConfigurePoses();
            HideBody();
            BuildOverlay();
            // The cursor is unlocked but hidden for the whole sequence. PlayerInteractor needs a
            // locked cursor, so nothing can be targeted until Finish locks it again.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            ApplyPose();
        }

        /// <summary>
        /// When Begin has already run before this component's first frame, the body is hidden
        /// again. HideBody records only the first state it sees for each renderer, so repeated
        /// calls do not change what is restored.
        /// </summary>
        void Start() { if (playing) HideBody(); }

        void ConfigurePoses()
        {
            // Computes the camera's world pose for the lying, sitting and standing phases, and the
            // player root position to use when the sequence ends.
            Bounds b = bed.bounds;
            standingPlayerPosition = player.transform.position;
            var character = player.GetComponent<CharacterController>();
            Vector3 feet = standingPlayerPosition + Vector3.up * 2f;
            float floor = float.NegativeInfinity;
            // The ray starts 2 units above the player and reaches 12 units down. It skips the
            // player's own colliders, accepts only surfaces with normal.y above 0.65 that lie at
            // or below the player, and keeps the highest of those as the floor.
            foreach (var hit in Physics.RaycastAll(feet, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(player.transform) && hit.normal.y > .65f && hit.point.y <= standingPlayerPosition.y && hit.point.y > floor)
                    floor = hit.point.y;
            if (character && !float.IsNegativeInfinity(floor))
                standingPlayerPosition.y += floor - character.bounds.min.y + .02f;
            Vector3 headDelta = view.transform.position - player.transform.position;
            Vector3 fromBed = Vector3.ProjectOnPlane(standingPlayerPosition - b.center, Vector3.up).normalized;
            // Normalizing gives a length of 1 or 0. A near-zero value means the player is directly
            // above the bed centre, so the direction falls back to the bed's backward axis.
            if (fromBed.sqrMagnitude < .1f) fromBed = -bed.transform.forward;
            // The standing yaw faces away from the bed, along fromBed.
            float yaw = Quaternion.LookRotation(fromBed, Vector3.up).eulerAngles.y;
            standingPosition = standingPlayerPosition + headDelta;
            standingRotation = Quaternion.Euler(standingPitch, yaw, 0f);

            // The longer horizontal side of the world bounds is taken as the bed's length, and the
            // pillow point is placed 0.52 of the half-length from the centre, toward the negative
            // end of that axis.
            Vector3 longAxis = b.size.x >= b.size.z ? Vector3.right : Vector3.forward;
            float half = Mathf.Max(b.extents.x, b.extents.z);
            Vector3 pillow = b.center - longAxis * (half * .52f);
            // Distance from the centre to the edge of the bounds box along fromBed. With extents
            // x=1, z=2 and fromBed=(1,0,0), it is 1/max(1/1, 0/2) = 1, so the side point lies 0.82
            // units from the centre.
            float toCenter = 1f / Mathf.Max(Mathf.Abs(fromBed.x) / Mathf.Max(.01f, b.extents.x), Mathf.Abs(fromBed.z) / Mathf.Max(.01f, b.extents.z));
            Vector3 side = b.center + fromBed * toCenter * .82f;
            MeshCollider surface = bed.GetComponent<MeshCollider>();
            // Finds the mesh height under a point by casting down from 2 units above the bed top.
            // If nothing is hit, it falls back to the centre height of the bounds.
            float Surface(Vector3 point)
            {
                if (!surface.Raycast(new Ray(new Vector3(point.x, b.max.y + 2f, point.z), Vector3.down), out RaycastHit hit, b.size.y + 4f))
                    return b.center.y;
                return hit.point.y;
            }
            bool temporary = !surface;
            // Without a MeshCollider, a temporary one is built from the MeshFilter mesh for these
            // two casts. SyncTransforms lets the physics scene see it before the raycasts, and it
            // is destroyed afterwards.
            if (!surface)
            {
                surface = bed.gameObject.AddComponent<MeshCollider>();
                surface.sharedMesh = bed.GetComponent<MeshFilter>().sharedMesh;
            }
            Physics.SyncTransforms();
            lyingPosition = new Vector3(pillow.x, Surface(pillow) + .34f, pillow.z);
            sittingPosition = new Vector3(side.x, Surface(side) + 1.05f, side.z);
            if (temporary) Destroy(surface);
            lyingRotation = Quaternion.Euler(-78f, yaw, -8f);
            sittingRotation = Quaternion.Euler(22f, yaw + 7f, 3f);
            // Assigned pose transforms override the computed values.
            if (lyingPose) { lyingPosition = lyingPose.position; lyingRotation = lyingPose.rotation; }
            if (sittingPose) { sittingPosition = sittingPose.position; sittingRotation = sittingPose.rotation; }
            if (standingPose)
            {
                // For the standing override, the computed offset between camera and root is kept,
                // so that the root position follows the new camera position.
                Vector3 cameraOffset = standingPosition - standingPlayerPosition;
                standingPosition = standingPose.position;
                standingRotation = standingPose.rotation;
                standingPlayerPosition = standingPosition - cameraOffset;
            }
        }

        /// <summary>
        /// Turns off PlayerBody once and hides every renderer under the player, including inactive
        /// ones. It also runs each LateUpdate, so renderers that appear or are enabled later are
        /// hidden too.
        /// </summary>
        void HideBody()
        {
            if (!player) return;
            if (!body)
            {
                body = player.GetComponent<PlayerBody>();
                restoreBody = body && body.enabled;
                if (body) body.enabled = false;
            }
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                if (!rendererStates.ContainsKey(renderer)) rendererStates.Add(renderer, renderer.enabled);
                renderer.enabled = false;
            }
        }

        void BuildOverlay()
        {
            // Loads the settings menu asset from Resources and creates PanelSettings at runtime
            // from its theme. Finish destroys that PanelSettings.
            var assets = Resources.Load<SettingsMenuAssets>("SettingsMenuAssets");
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.themeStyleSheet = assets.theme;
            panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            overlay = new GameObject("Wake Up / eyelids");
            overlay.transform.SetParent(transform, false);
            var document = overlay.AddComponent<UIDocument>();
            document.panelSettings = panel;
            // The high sorting order draws the eyelids above UI documents that have a lower order.
            document.sortingOrder = 2000f;
            var root = document.rootVisualElement;
            root.pickingMode = PickingMode.Ignore;
            root.style.position = Position.Absolute;
            root.style.top = root.style.right = root.style.bottom = root.style.left = 0;
            // The blackout covers the whole screen, while the two lids are anchored to the top and
            // bottom edges. ApplyPose sets their opacity and heights.
            blackout = Black(root);
            blackout.style.top = blackout.style.bottom = 0;
            topLid = Black(root);
            topLid.style.top = 0;
            bottomLid = Black(root);
            bottomLid.style.bottom = 0;
        }

        /// <summary>
        /// Creates a black element that is absolutely positioned, spans the full width and ignores
        /// pointer picking.
        /// </summary>
        static VisualElement Black(VisualElement root)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.style.position = Position.Absolute;
            element.style.left = element.style.right = 0;
            element.style.backgroundColor = Color.black;
            root.Add(element);
            return element;
        }

        void Update()
        {
            // Time stops while the developer console is open, and it uses scaled deltaTime, so a
            // zero timeScale also pauses the sequence.
            if (!playing || DeveloperConsole.IsOpen) return;
            elapsed += Time.deltaTime;
        }

        void LateUpdate()
        {
            if (!playing) return;
            HideBody();
            ApplyPose();
            // Finish runs after the final pose is applied in the same frame.
            if (Progress >= 1f) Finish();
        }

        /// <summary>
        /// Clamps the input to 0..1 before smoothing, so phase values outside the range hold at the
        /// ends.
        /// </summary>
        static float Ease(float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));
        void ApplyPose()
        {
            if (!view) return;
            float p = Progress;
            Vector3 position;
            Quaternion rotation;
            // Below 22% of the duration, the camera stays lying, with a small bob and pitch sway
            // only when camera shake is on.
            if (p < .22f)
            {
                float shake = ComfortSettings.CameraShake ? 1f : 0f;
                position = lyingPosition + Vector3.up * (Mathf.Sin(p * 35f) * .008f * shake);
                rotation = lyingRotation * Quaternion.Euler(Mathf.Sin(p * 22f) * .45f * shake, 0f, 0f);
            }
            else if (p < .55f)
            {
                // Between 22% and 55%, the camera moves from lying to sitting with an upward arc
                // that peaks at 0.12. At p=0.385, t=Ease(0.5)=0.5, so the camera is halfway along
                // and raised 0.12.
                float t = Ease((p - .22f) / .33f);
                position = Vector3.Lerp(lyingPosition, sittingPosition, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * .12f);
                rotation = Quaternion.Slerp(lyingRotation, sittingRotation, t);
            }
            else
            {
                // From 55% it moves to standing with a dip of up to 0.08 and a decaying roll
                // wobble. Past 92%, t is clamped at 1, so the standing pose is held.
                float t = Ease((p - .55f) / .37f);
                position = Vector3.Lerp(sittingPosition, standingPosition, t) - Vector3.up * (Mathf.Sin(t * Mathf.PI) * .08f);
                rotation = Quaternion.Slerp(sittingRotation, standingRotation, t) * Quaternion.Euler(0f, 0f, ComfortSettings.CameraShake ? Mathf.Sin(t * Mathf.PI * 2f) * 1.2f * (1f - t) : 0f);
            }
            view.transform.SetPositionAndRotation(position, rotation);
            // The FOV starts narrowed by 7 times ComfortSettings.DynamicFov and eases back to the
            // original between 18% and 92% progress.
            view.fieldOfView = Mathf.Lerp(originalFov - 7f * ComfortSettings.DynamicFov, originalFov, Ease((p - .18f) / .74f));
            // A small near plane keeps nearby bed geometry from being clipped. Finish restores the
            // saved value.
            view.nearClipPlane = .025f;
            if (blackout != null)
            {
                // The eyelids use elapsed seconds rather than progress. The blackout fades over
                // 0.4 s, and each lid starts at 50% height, which closes the screen, then opens
                // between 0.15 s and 1.2 s.
                blackout.style.opacity = 1f - Ease(elapsed / .4f);
                // Between 0.85 s and 1.08 s, a blink re-closes the lids by up to 0.16, which is 8%
                // of the screen height per lid.
                float blink = elapsed > .85f && elapsed < 1.08f ? Mathf.Sin((elapsed - .85f) / .23f * Mathf.PI) * .16f : 0f;
                float open = Mathf.Clamp01(1f - Ease((elapsed - .15f) / 1.05f) + blink) * 50f;
                topLid.style.height = Length.Percent(open);
                bottomLid.style.height = Length.Percent(open);
            }
        }

        /// <summary>
        /// These expose the positions computed by ConfigurePoses; they are meaningful only after
        /// Begin.
        /// </summary>
        public Vector3 StandingPlayerPosition => standingPlayerPosition;
        public Vector3 LyingEyePosition => lyingPosition;
        public Vector3 StandingEyePosition => standingPosition;

        public void Finish()
        {
            // Calling this more than once does nothing after the first call.
            if (!playing) return;
            playing = false;
            if (view)
            {
                view.transform.localPosition = cameraLocalPosition;
                view.transform.localRotation = cameraLocalRotation;
                view.fieldOfView = originalFov;
                view.nearClipPlane = originalNear;
            }
            if (player)
            {
                Vector3 euler = standingRotation.eulerAngles;
                // The player is placed at the standing pose. DeltaAngle turns the pitch into a
                // signed angle, so 348 degrees becomes -12.
                player.SetViewPose(standingPlayerPosition, euler.y, Mathf.DeltaAngle(0f, euler.x));
                // Renderers destroyed during the sequence are skipped.
                foreach (var state in rendererStates) if (state.Key) state.Key.enabled = state.Value;
                if (body) body.enabled = restoreBody;
                if (effects) effects.enabled = restoreEffects;
                player.enabled = restoreMovement;
            }
            if (overlay) Destroy(overlay);
            if (panel) Destroy(panel);
            overlay = null;
            panel = null;
            // Relocks the cursor that Begin unlocked.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            if (Active == this) Active = null;
        }

        void OnDisable()
        {
            // Disabling or destroying the component mid-sequence still restores the camera, the
            // player and the cursor.
            if (playing) Finish();
        }

        void OnDestroy()
        {
            if (Active == this) Active = null;
        }
    }
}
