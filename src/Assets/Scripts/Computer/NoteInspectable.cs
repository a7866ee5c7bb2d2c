/*
 * Lets the player pick up and read a paper note by moving the main camera to a framed view in
 * front of its lettering and back again. A static hook adds the component to active
 * NotesCredentials objects after the first scene and after each later scene load. Interact saves
 * the camera pose, FOV and cursor state, disables the FirstPersonController and starts a
 * transition. Update advances that transition, Apply eases the camera along it, and Finish
 * restores the saved state exactly. Finish records the frame it ran in, so CanInteract rejects the
 * same key press that closed the note.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using MoonThemedGame.Interactions;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Makes a NotesCredentials sheet readable: interacting moves the camera
    /// to a computed reading view of the note.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NotesCredentials))]
    public sealed class NoteInspectable : Interactable
    {
        /// <summary>
        /// Vertical FOV used both to frame the note in ComputeView and by the camera while reading.
        /// </summary>
        const float ViewFov = 40f;

        NotesCredentials notes;
        Camera viewCamera;
        FirstPersonController player;
        Vector3 previousPosition, viewPosition;
        Quaternion previousRotation, viewRotation;
        /// <summary>
        /// transition runs from 0 to 1 as the view opens. direction is +1 while opening, -1 while
        /// closing and 0 when idle.
        /// </summary>
        float previousFov, transition, direction;
        /// <summary>
        /// Yaw and pitch offset in degrees, kept within lookAround.
        /// </summary>
        Vector2 look;
        CursorLockMode previousLock;
        bool previousVisible;
        bool viewing;
        [Min(0f)] public float duration = 0.6f;
        [Range(0f, 15f)] public float lookAround = 5f;

        // The press that closes the note must not reopen it in the same frame.
        int closedFrame = -1;

        [SerializeField] BoxCollider paperCollider;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallOnLoad()
        {
            // Unsubscribing first means the handler is never registered twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            // Installs right away, because the first scene's load event has already fired by the
            // time this hook runs.
            Install();
        }
        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        { Install(); }

        /// <summary>Adds a NoteInspectable to every active note.</summary>
        static void Install()
        {
            // Only active notes are found, and the existing-component check keeps repeated
            // installs from adding a second reader.
            foreach (NotesCredentials n in Object.FindObjectsByType<NotesCredentials>(
                         FindObjectsSortMode.None))
                if (!n.GetComponent<NoteInspectable>()) n.gameObject.AddComponent<NoteInspectable>();
        }

        /// <summary>
        /// Gives the note a box collider so it can be targeted. If the note has no dedicated paper
        /// collider but already has some collider, that collider is used as is.
        /// </summary>
        void Awake()
        {
            notes = GetComponent<NotesCredentials>();
            if (!paperCollider)
            {
                // Without a dedicated paper collider, use a short reach.
                interactionDistance = 2.2f;
                // A body/prop context already owns the contact; don't spawn an
                // overlapping paper proxy beside it.
                if (GetComponentInChildren<Collider>()) return;
            }
            MeshFilter filter = GetComponent<MeshFilter>();
            // If the mesh filter or mesh is missing, the added box is left at its default size.
            BoxCollider box = paperCollider ? paperCollider : gameObject.AddComponent<BoxCollider>();
            if (!filter || !filter.sharedMesh) return;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 size = bounds.size;
            Vector3 scale = transform.lossyScale;
            // Keep the paper data's exact footprint; only thicken true slivers.
            for (int axis = 0; axis < 3; axis++)
                size[axis] = Mathf.Max(size[axis], 0.01f / Mathf.Max(0.0001f, Mathf.Abs(scale[axis])));
            box.center = bounds.center;
            box.size = size;
            box.enabled = true;
        }

        public override bool CanInteract(Camera camera) =>
            base.CanInteract(camera) && !viewing && Time.frameCount != closedFrame;
        public override string Prompt => "E — Read note";
        public bool Viewing => viewing;

        /// <summary>
        /// Reads Camera.main on every call, so the camera that is current at pickup is the one
        /// moved and later restored.
        /// </summary>
        public override void Interact()
        {
            viewCamera = Camera.main;
            if (viewing || !viewCamera) return;
            previousPosition = viewCamera.transform.position;
            previousRotation = viewCamera.transform.rotation;
            previousFov = viewCamera.fieldOfView;
            previousLock = Cursor.lockState; previousVisible = Cursor.visible;
            player = viewCamera.GetComponentInParent<FirstPersonController>();
            if (!player) player = FindAnyObjectByType<FirstPersonController>();
            // Only a controller that was enabled gets disabled and remembered; otherwise player is
            // cleared so Finish won't enable one that was off.
            if (player && player.enabled) player.enabled = false; else player = null;
            ComputeView();
            look = Vector2.zero;
            viewing = true; direction = 1f;
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        /// <summary>
        /// Places the camera on the lettering's backward axis, far enough that the note's bounding
        /// sphere fits the narrower half-angle, plus a 5% margin. With a FOV of 40 the tangent is
        /// about 0.364, so a radius of 0.15 gives a distance of about 0.43. The distance is never
        /// less than three times the near clip plane.
        /// </summary>
        void ComputeView()
        {
            Transform lettering = notes && notes.lettering ? notes.lettering.transform : transform;
            Renderer bodyRenderer = GetComponent<Renderer>();
            Bounds bounds = bodyRenderer ? bodyRenderer.bounds : new Bounds(transform.position, Vector3.one * 0.1f);
            Vector3 nominal = -lettering.forward;
            float radius = Mathf.Max(0.02f, bounds.extents.magnitude);
            float vTan = Mathf.Tan(ViewFov * 0.5f * Mathf.Deg2Rad);
            // When the aspect is below 1, the horizontal angle is the narrower one and sets the
            // distance.
            float hTan = Mathf.Min(vTan, vTan * viewCamera.aspect);
            float distance = radius / hTan * 1.05f;
            distance = Mathf.Max(distance, viewCamera.nearClipPlane * 3f);
            viewPosition = bounds.center + nominal * distance;
            viewRotation = Quaternion.LookRotation(-nominal, lettering.up);
        }

        void Update()
        {
            // Gameplay input is blocked while the developer console is open.
            if (DeveloperConsole.BlockGameplayInput) return;
            if (!viewing || !viewCamera) return;
            bool leave = false; Vector2 drag = Vector2.zero;
            if (Keyboard.current != null)
                leave = GameControls.Pressed(GameCommand.Interact) || Keyboard.current.escapeKey.wasPressedThisFrame;
            if (Mouse.current != null)
            {
                leave |= Mouse.current.rightButton.wasPressedThisFrame;
                drag = Mouse.current.delta.ReadValue() * 0.05f;
            }
            // Leaving is only accepted once opening has actually begun; while transition is still
            // 0, as in the frame of pickup, the press is ignored.
            if (leave && direction > 0f && transition > 0f) direction = -1f;

            // Manual LookAround only begins after the handoff is complete.
            if (direction > 0f && transition >= 1f)
                look = Vector2.ClampMagnitude(look + new Vector2(drag.x, -drag.y), lookAround);
            else
                look = Vector2.Lerp(look, Vector2.zero, Time.deltaTime * 8f);

            // A duration of zero jumps straight to fully open or fully closed.
            transition = duration > 0f ? Mathf.Clamp01(transition + direction * Time.deltaTime / duration)
                                       : (direction > 0f ? 1 : 0);
            Apply();
            if (direction < 0f && transition <= 0f) Finish();
        }

        void Apply()
        {
            // Smoothstep 3t² − 2t³: 0.25 becomes about 0.156, and 0.5 stays at 0.5.
            float t = transition * transition * (3f - 2f * transition);
            Quaternion target = viewRotation * Quaternion.Euler(look.y, look.x, 0f);
            // Adds a dip of up to 0.04 units at the midpoint, which is zero at both ends.
            Vector3 pos = Vector3.Lerp(previousPosition, viewPosition, t)
                        + Vector3.down * (Mathf.Sin(t * Mathf.PI) * 0.04f);
            viewCamera.transform.SetPositionAndRotation(pos, Quaternion.Slerp(previousRotation, target, t));
            viewCamera.fieldOfView = Mathf.Lerp(previousFov, ViewFov, t);
        }

        void Finish()
        {
            // Restores the exact saved values instead of relying on the end of the interpolation.
            viewCamera.transform.SetPositionAndRotation(previousPosition, previousRotation);
            viewCamera.fieldOfView = previousFov;
            Cursor.lockState = previousLock; Cursor.visible = previousVisible;
            if (player) player.enabled = true;
            player = null; viewing = false; direction = 0f;
            closedFrame = Time.frameCount;
        }

        void OnGUI()
        {
            // The footer appears only while the note is fully open and not closing.
            if (!viewing || direction <= 0f || transition < 1f) return;
            InteractionHud.Footer(Loc.F("[{0} / ESC] Put down", GameControls.Label(GameCommand.Interact)));
        }

        protected override void OnDisable()
        {
            // Restores the camera, cursor and controller at once if the component is disabled
            // mid-read.
            if (viewing && viewCamera) { transition = 0f; Finish(); }
            base.OnDisable();
        }
    }
}
