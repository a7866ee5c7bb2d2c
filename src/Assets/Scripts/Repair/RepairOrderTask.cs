/*
 * Adds one special repair step to a robot's repair order: it picks one missing part, then asks for
 * hammer hits on a casing, a mouse drag to line up marks on a connector, or alignment followed by
 * an upward push on a wheel. Configure chooses the part and kind. Fitted measures the placed part
 * and, for casings, swaps in dented copies. Update turns mouse movement into ProcessMotion. Pose
 * tilts and offsets the part while the step is unfinished. FinishTask tells the owner through
 * SpecialSeatComplete, and a static list of enabled instances lets ConsumesLook claim the
 * left-button drag from camera look.
 */
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// None means no step is assigned, and Pending stays false while Kind is None.
    /// </summary>
    public enum RepairOrderTaskKind { None, Wheel, Casing, Connector }

    [DisallowMultipleComponent]
    [DefaultExecutionOrder(250)]
    public sealed class RepairOrderTask : MonoBehaviour
    {
        public RepairOrderTaskKind Kind { get; private set; }
        public GameObject Part { get; private set; }
        public bool Complete { get; private set; }
        public bool Engaged { get; private set; }
        public bool Aligned { get; private set; }
        /// <summary>
        /// Starts at -0.8, with the marks offset to the left, so the player drags right toward
        /// zero; ResetTask restores the same value.
        /// </summary>
        public float Alignment { get; private set; } = -0.8f;
        public float Seating { get; private set; }
        public int Hits { get; private set; }
        public int RequiredHits => requiredHits;
        /// <summary>
        /// Pending is the master gate: the component is enabled, the step is not complete, a part
        /// and kind are assigned, and loaded settings have special repairs switched on.
        /// </summary>
        public bool Pending => isActiveAndEnabled && !Complete && Part && Kind != RepairOrderTaskKind.None && settings && settings.enableSpecialRepairs;
        public bool PendingFor(GameObject part) => Pending && Part == part;
        static string T(string en, string ru) => Loc.Russian ? ru : en;
        public RepairSpecialStepSettings settings;
        RepairRobotTarget owner;
        readonly List<Dent> dents = new();
        int requiredHits = 2;
        int fittedFrame = -1;
        /// <summary>
        /// response is 1 while the step runs and eases to 0 after completion, scaling every Pose
        /// offset; releaseLookUntil keeps look input claimed for a moment after finishing.
        /// </summary>
        float response = 1, releaseLookUntil;
        Vector3 pivot;
        Vector3 axle;
        bool longWheel;

        /// <summary>
        /// Called with the order's missing slot indices; it resets any previous step first, so old
        /// dents are restored before a new part is chosen.
        /// </summary>
        internal void Configure(RepairRobotTarget robot, IReadOnlyList<RepairRobotTarget.Slot> slots,
            int orderNumber, int[] missing)
        {
            ResetTask();
            owner = robot;
            settings = Resources.Load<RepairSpecialStepSettings>("RepairSpecialStepSettings");
            // Returning here leaves Part null, so Pending stays false and the robot uses normal
            // seating.
            if (!settings || !settings.enableSpecialRepairs || robot.IsDismantling || missing == null) return;
            // Forced to at least 1 so every Hits / RequiredHits ratio below has a nonzero divisor.
            requiredHits = Mathf.Max(1, settings.panelHits);
            // The preferred kind rotates with the order number: order 1 gives Wheel, 2 gives
            // Casing, 3 gives Connector and 4 gives Wheel again; order 0 gives Casing, through the
            // absolute value.
            var first = (RepairOrderTaskKind)(1 + Mathf.Abs(orderNumber - 1) % 3);
            // Pass 0 looks for the preferred kind, pass 1 for a wheel and pass 2 for a casing; the
            // loop ends as soon as a part is chosen.
            for (int pass = 0; pass < 3 && !Part; pass++)
            {
                var kind = pass == 0 ? first : pass == 1 ? RepairOrderTaskKind.Wheel : RepairOrderTaskKind.Casing;
                foreach (int i in missing)
                {
                    // Skips out-of-range indices, slots without a visual, and visuals that are
                    // already active.
                    if (i < 0 || i >= slots.Count || !slots[i].visual || slots[i].visual.activeSelf) continue;
                    if (Classify(slots[i].visual) == kind)
                    {
                        Part = slots[i].visual;
                        Kind = kind;
                        break;
                    }
                }
            }
            // Connectors are searched only when they are the preferred kind, so this fallback is
            // what picks a connector part on other orders.
            if (!Part)
                foreach (int i in missing)
                    if (i >= 0 && i < slots.Count && slots[i].visual && !slots[i].visual.activeSelf)
                    {
                        Part = slots[i].visual;
                        Kind = Classify(Part);
                        break;
                    }
        }

        /// <summary>
        /// Matching is on the lowercased object name; "wheel" wins over "body", and any other name
        /// counts as a connector.
        /// </summary>
        static RepairOrderTaskKind Classify(GameObject part)
        {
            string n = part.name.ToLowerInvariant();
            return n.Contains("wheel") ? RepairOrderTaskKind.Wheel :
                n.Contains("body") ? RepairOrderTaskKind.Casing : RepairOrderTaskKind.Connector;
        }

        /// <summary>
        /// Casing shows a hit counter such as 1/2; a wheel shows the alignment prompt until Aligned
        /// and then its seating, for example 0.5 as 50%; a connector only ever aligns.
        /// </summary>
        public string Instruction => Kind == RepairOrderTaskKind.Casing
            ? T("[LMB] Straighten the dent with the hammer", "[ЛКМ] Выровняйте вмятину молотком") + $"  {Hits}/{RequiredHits}"
            : Kind == RepairOrderTaskKind.Wheel
            ? (!Aligned
                ? T("[LMB + MOUSE LEFT/RIGHT] Align the marks", "[ЛКМ + МЫШЬ ВЛЕВО/ВПРАВО] Совместите метки")
                : T("[LMB + MOUSE UP] Push wheel onto axle", "[ЛКМ + МЫШЬ ВВЕРХ] Посадите колесо на ось") +
                    $"  {Mathf.RoundToInt(Seating * 100)}%")
            : T("[LMB + MOUSE LEFT/RIGHT] Align the marks", "[ЛКМ + МЫШЬ ВЛЕВО/ВПРАВО] Совместите метки");

        public string Description => Kind == RepairOrderTaskKind.Wheel
            ? T("WHEEL [ALIGN AND SEAT]", "КОЛЕСО [СОВМЕСТИТЬ И ПОСАДИТЬ]")
            : Kind == RepairOrderTaskKind.Casing
                ? T("CASING [STRAIGHTEN DENT]", "КОЖУХ [ВЫРОВНЯТЬ ВМЯТИНУ]")
                : T("CONNECTOR [ALIGN MARKS]", "РАЗЪЁМ [СОВМЕСТИТЬ МЕТКИ]");

        /// <summary>
        /// Records the fit frame so CanUse ignores the same click that placed the part, and stores
        /// the geometry centre in part space as the rotation pivot. The axle is the thinnest axis
        /// of the first non-bolt mesh. Since the sum minus smallest and largest is the middle size,
        /// size (0.2, 1, 3) has middle 1, and 3 &gt; 2.25 marks a long wheel.
        /// </summary>
        internal void Fitted()
        {
            if (!Pending) return;
            fittedFrame = Time.frameCount;
            var bounds = RepairPartMount.GeometryBounds(Part.transform);
            pivot = Part.transform.InverseTransformPoint(bounds.center);
            axle = Vector3.right;
            foreach (var mesh in Part.GetComponentsInChildren<MeshFilter>())
            {
                if (!mesh.sharedMesh || mesh.GetComponentInParent<RepairBolt>()) continue;
                var s = mesh.sharedMesh.bounds.size;
                Vector3 axis = s.x <= s.y && s.x <= s.z ? Vector3.right :
                    (s.y <= s.z ? Vector3.up : Vector3.forward);
                axle = Part.transform.InverseTransformDirection(
                    mesh.transform.TransformDirection(axis)).normalized;
                float small = Mathf.Min(s.x, Mathf.Min(s.y, s.z));
                float large = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
                longWheel = large > (s.x + s.y + s.z - small - large) * 2.25f;
                break;
            }
            if (Kind == RepairOrderTaskKind.Casing) CreateDents();
        }

        /// <summary>
        /// For each enabled, non-bolt renderer that has a dent mesh in settings, adds a child
        /// SkinnedMeshRenderer with the same materials, shadow flags and property blocks. It sets
        /// blend shape 0 to 100 for a full dent and hides the original. Each pair goes into dents
        /// so RestoreDents can undo it.
        /// </summary>
        void CreateDents()
        {
            foreach (var mesh in Part.GetComponentsInChildren<MeshFilter>())
            {
                if (mesh.GetComponentInParent<RepairBolt>() ||
                    !mesh.TryGetComponent(out MeshRenderer original) || !original.enabled) continue;
                var dent = settings.DentFor(mesh.sharedMesh);
                if (!dent) continue;
                var copyObject = new GameObject("Repair casing / dent") { layer = mesh.gameObject.layer };
                copyObject.transform.SetParent(mesh.transform, false);
                var copy = copyObject.AddComponent<SkinnedMeshRenderer>();
                copy.sharedMesh = dent;
                copy.sharedMaterials = original.sharedMaterials;
                copy.localBounds = dent.bounds;
                copy.updateWhenOffscreen = true;
                copy.shadowCastingMode = original.shadowCastingMode;
                copy.receiveShadows = original.receiveShadows;
                var mpb = new MaterialPropertyBlock();
                original.GetPropertyBlock(mpb);
                copy.SetPropertyBlock(mpb);
                // The renderer-wide block is copied first; this loop then copies each per-material
                // block by sub-mesh index.
                for (int i = 0; i < copy.sharedMaterials.Length; i++)
                {
                    original.GetPropertyBlock(mpb, i);
                    copy.SetPropertyBlock(mpb, i);
                }
                copy.SetBlendShapeWeight(0, 100);
                original.enabled = false;
                dents.Add(new Dent { original = original, copy = copy });
            }
        }

        /// <summary>
        /// Only casings take hits, and the hit that reaches RequiredHits finishes the step.
        /// </summary>
        internal void HammerHit()
        {
            if (!Pending || Kind != RepairOrderTaskKind.Casing) return;
            Hits++;
            if (Hits >= RequiredHits) FinishTask();
        }

        /// <summary>
        /// Delta is scaled by tool sensitivity and capped at length 50. In the alignment phase,
        /// with alignmentPixels 200, a 50 px right drag adds 0.25, moving from -0.8 to -0.55.
        /// Passing from negative to positive also counts as aligned, so a fast drag cannot skip the
        /// tolerance band. Connectors finish on alignment, while wheels then seat using upward
        /// motion only.
        /// </summary>
        internal void ProcessMotion(Vector2 delta, bool held)
        {
            if (!Pending || Kind == RepairOrderTaskKind.Casing || !Part.activeSelf ||
                (Part.TryGetComponent(out RepairPartMount mount) && mount.IsInstalling)) return;
            if (!held) { Engaged = false; return; }
            Engaged = true;
            delta = Vector2.ClampMagnitude(delta * ComfortSettings.ToolSensitivity, 50f);
            if (!Aligned)
            {
                float before = Alignment;
                Alignment = Mathf.Clamp(Alignment + delta.x / Mathf.Max(40f, settings.alignmentPixels), -1f, 1f);
                // The sound plays only when the value really moved, so pushing against the clamp
                // at ±1 stays silent.
                if (Mathf.Abs(Alignment - before) > 0.0001f)
                    GameAudio.ToolStroke(Fastener.Screw, Part.transform.position, 0.24f);
                if (Mathf.Abs(Alignment) <= settings.alignmentTolerance || (before < 0 && Alignment > 0))
                {
                    Alignment = 0;
                    Aligned = true;
                    if (Kind == RepairOrderTaskKind.Connector) FinishTask();
                }
            }
            else if (Kind == RepairOrderTaskKind.Wheel)
            {
                float before = Seating;
                Seating = Mathf.Clamp01(Seating + Mathf.Max(0, delta.y) / Mathf.Max(30f, settings.seatingPixels));
                if (Seating > before) GameAudio.ToolStroke(Fastener.Screw, Part.transform.position, 0.24f);
                if (Seating >= 0.999f) FinishTask();
            }
        }

        /// <summary>
        /// Returns false, leaving the home pose, until the part is fitted or once response has
        /// faded. The tilt in degrees is 6 × the remaining dent for casings, so 1 of 2 hits gives
        /// 3. A wheel uses Alignment × 22 around its axle, or × 4 when long, and a connector uses
        /// Alignment × 9 around up.
        /// </summary>
        internal bool Pose(Vector3 home, Quaternion rotation, Vector3 scale, Vector3 outward, float size,
            out Vector3 position, out Quaternion orientation)
        {
            position = home; orientation = rotation;
            if (!Part || Kind == RepairOrderTaskKind.None || fittedFrame < 0 || response <= 0.001f) return false;
            float amount = Kind == RepairOrderTaskKind.Casing ? 6f * (1f - (float)Hits / RequiredHits) :
                Kind == RepairOrderTaskKind.Wheel ? Alignment * (longWheel ? 4f : 22f) : Alignment * 9f;
            var correction = Quaternion.AngleAxis(amount * response,
                Kind == RepairOrderTaskKind.Wheel ? axle : Vector3.up);
            orientation = rotation * correction;
            var p = Vector3.Scale(pivot, scale);
            // Subtracting the rotated pivot makes the tilt turn about the geometry centre instead
            // of the part origin.
            position = home + rotation * p - orientation * p;
            float outwardAmount = Kind == RepairOrderTaskKind.Wheel ? 1f - Seating :
                Kind == RepairOrderTaskKind.Casing ? 1f - (float)Hits / RequiredHits : 1f;
            // Also pushes the part outward by 7% of size, shrinking as seating or hits progress.
            position += outward * (size * 0.07f * response * outwardAmount);
            return true;
        }

        /// <summary>
        /// Guarded by Complete so it can run only once. releaseLookUntil lets ConsumesLook keep
        /// claiming the still-held button for 0.12 s.
        /// </summary>
        void FinishTask()
        {
            if (Complete) return;
            if (Part && Kind != RepairOrderTaskKind.Casing)
                GameAudio.ShortAt(Sound.PartDrop, RepairPartMount.GeometryBounds(Part.transform).center, 0.28f, 0.65f);
            Complete = true;
            Engaged = false;
            Alignment = 0; Seating = 1;
            releaseLookUntil = Time.unscaledTime + 0.12f;
            if (owner) owner.SpecialSeatComplete(Part);
        }

        /// <summary>
        /// Forces completion with response at 0, so the pose snaps home and the dents vanish at
        /// once instead of fading.
        /// </summary>
        internal void DebugComplete()
        {
            if (!Part) return;
            Hits = RequiredHits;
            FinishTask();
            response = 0;
            RestoreDents();
        }

        internal void ResetTask()
        {
            Engaged = false; Complete = false; Aligned = false;
            Alignment = -0.8f; Seating = 0; Hits = 0; response = 1;
            releaseLookUntil = 0; fittedFrame = -1;
            Part = null; Kind = RepairOrderTaskKind.None;
            longWheel = false;
            RestoreDents();
        }

        /// <summary>
        /// SetActive(false) hides the copy at once, because Unity defers Destroy to the end of the
        /// frame.
        /// </summary>
        void RestoreDents()
        {
            foreach (var d in dents)
            {
                if (d.original) d.original.enabled = true;
                if (d.copy) { d.copy.gameObject.SetActive(false); Destroy(d.copy.gameObject); }
            }
            dents.Clear();
        }

        /// <summary>
        /// Captures the part and the remaining dent fraction before ResetTask clears them, for
        /// example 1 of 2 hits gives 0.5 and other kinds give 1. Normal seating is restored only
        /// for a fitted, unfinished step on a robot that is not dismantling.
        /// </summary>
        internal void CancelToLegacy()
        {
            bool restore = Part && !Complete && fittedFrame >= 0;
            var part = Part;
            float amount = Kind == RepairOrderTaskKind.Casing ? 1f - (float)Hits / RequiredHits : 1f;
            ResetTask();
            if (restore && owner && !owner.IsDismantling) owner.RestoreNormalSeat(part, amount);
        }

        internal bool Aimed(Camera camera) => CanUse(camera);

        /// <summary>
        /// allowStow lets a carried wrench or tool pass when the body can stow it. Aiming requires
        /// the part centre within 2.8 × PlayerBody.Scale and under 20° from the camera forward.
        /// </summary>
        bool CanUse(Camera camera, bool allowStow = false)
        {
            if (!Pending || Kind == RepairOrderTaskKind.Casing || !owner || !owner.Accepts ||
                !Part.activeSelf || !camera || !camera.isActiveAndEnabled ||
                GameSettingsMenu.BlockGameplayInput || PlayerBody.BeltOpen ||
                HeldProp.Holding || Time.frameCount <= fittedFrame) return false;
            if (Part.TryGetComponent(out RepairPartMount mount) && mount.IsInstalling) return false;
            var player = camera.GetComponentInParent<FirstPersonController>();
            if (!player || !player.enabled || player.Noclip) return false;
            if (RepairCarryable.Current)
            {
                if (!allowStow || !(RepairCarryable.Current is RepairWrench or RepairTool)) return false;
                var body = player.GetComponent<PlayerBody>();
                if (!body || !body.CanStowCarriedTool) return false;
            }
            var point = RepairPartMount.GeometryBounds(Part.transform).center;
            var ray = point - camera.transform.position;
            return ray.magnitude <= 2.8f * PlayerBody.Scale &&
                Vector3.Angle(camera.transform.forward, ray) < 20f;
        }

        /// <summary>
        /// Lets the look code drop mouse movement while the left button works a task. Stowing
        /// counts only on the press frame, and the short release window after finishing also
        /// counts.
        /// </summary>
        public static bool ConsumesLook
        {
            get
            {
                var mouse = Mouse.current;
                if (mouse == null || !mouse.leftButton.isPressed || mouse.rightButton.isPressed) return false;
                var camera = Camera.main;
                foreach (var task in active)
                    if (task && (task.CanUse(camera, mouse.leftButton.wasPressedThisFrame) ||
                            (task.releaseLookUntil > Time.unscaledTime && task.owner &&
                             task.owner.Accepts && !GameSettingsMenu.BlockGameplayInput &&
                             !RepairCarryable.Current && !HeldProp.Holding))) return true;
                return false;
            }
        }

        /// <summary>
        /// Turning special repairs off at runtime hands the part back to normal seating.
        /// </summary>
        void Update()
        {
            if (Part && settings && !settings.enableSpecialRepairs) { CancelToLegacy(); return; }
            // At a rate of 4 per second, response takes 0.25 s to ease fully.
            response = Mathf.MoveTowards(response, Complete ? 0 : 1, Time.deltaTime * 4f);
            foreach (var d in dents)
                if (d.copy)
                {
                    // The target dent weight is 100 × the remaining fraction, so 1 of 2 hits gives
                    // 50, and 0 once complete; each weight eases toward it exponentially.
                    float weight = Complete ? 0f : 100f * (1f - (float)Hits / RequiredHits);
                    d.weight = Mathf.Lerp(d.weight, weight, 1f - Mathf.Exp(-Time.deltaTime * 14f));
                    d.copy.SetBlendShapeWeight(0, d.weight);
                }
            // Originals come back only after every copy has faded below 0.1.
            if (Complete && dents.Count > 0 && dents.TrueForAll(d => !d.copy || d.weight < 0.1f)) RestoreDents();
            var mouse = Mouse.current;
            var camera = Camera.main;
            // A click while carrying a tool and aiming at the part stows the tool first.
            if (mouse != null && mouse.leftButton.wasPressedThisFrame && !mouse.rightButton.isPressed &&
                RepairCarryable.Current && CanUse(camera, true))
                camera.GetComponentInParent<PlayerBody>()?.TryStowCarriedTool();
            if (mouse == null || !CanUse(camera) || mouse.rightButton.isPressed) { Engaged = false; return; }
            // Mouse delta is normalised to a 900-line screen with a floor of 480, so 1080 lines
            // scale by about 0.83 and 480 or fewer by 1.875.
            var raw = mouse.delta.ReadValue() * (900f / Mathf.Max(480, Screen.height));
            ProcessMotion(raw, mouse.leftButton.isPressed);
        }

        /// <summary>
        /// Draws a dot at the part centre when it is in front of the camera and within 4 × scale.
        /// For non-casings in use, it draws a 170 px track with a 28 px centre zone and a marker at
        /// Alignment × 75 px. The prompt is skipped while the interactor already targets the owner.
        /// </summary>
        void OnGUI()
        {
            if (!Pending || !Part.activeSelf || !owner || !owner.Accepts ||
                InteractionHud.Suppressed || GameSettingsMenu.BlockGameplayInput || PlayerBody.BeltOpen)
                return;
            var camera = Camera.main;
            if (!camera) return;
            var player = camera.GetComponentInParent<FirstPersonController>();
            if (!camera.isActiveAndEnabled || !player || !player.enabled || player.Noclip) return;
            var point = RepairPartMount.GeometryBounds(Part.transform).center;
            var screen = camera.WorldToScreenPoint(point);
            if (screen.z <= 0f || Vector3.Distance(point, camera.transform.position) > 4f * PlayerBody.Scale)
                return;
            Color previous = GUI.color;
            GUI.color = new Color(1, .75f, .3f);
            GUI.DrawTexture(new Rect(Mathf.Round(screen.x) - 3f,
                Mathf.Round(Screen.height - screen.y) - 3f, 6f, 6f), Texture2D.whiteTexture);
            if (Kind != RepairOrderTaskKind.Casing && CanUse(camera, true))
            {
                float x = Screen.width * 0.5f, y = Screen.height * 0.73f;
                GUI.color = new Color(0.05f, 0.07f, 0.06f, 0.85f);
                GUI.DrawTexture(new Rect(x - 85f, y - 5f, 170f, 14f), Texture2D.whiteTexture);
                GUI.color = new Color(0.6f, 0.9f, 0.7f);
                GUI.DrawTexture(new Rect(x - 14f, y - 3f, 28f, 10f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(x + Alignment * 75f - 2f, y - 7f, 4f, 18f), Texture2D.whiteTexture);
                GUI.color = previous;
                var interactor = player.GetComponent<PlayerInteractor>();
                if (!interactor || interactor.CurrentTarget != owner)
                    InteractionHud.Prompt(x, y + 24f, Instruction + (Engaged ? "\n" + T("[RMB] Leave", "[ПКМ] Отойти") : ""), 14);
            }
            GUI.color = previous;
        }

        void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        void OnDisable()
        {
            active.Remove(this);
            // When only the component is disabled, the step is cancelled back to normal seating;
            // when the object itself goes inactive, only engagement and dents are cleared.
            if (gameObject.activeInHierarchy) CancelToLegacy(); else { Engaged = false; RestoreDents(); }
        }
        void OnDestroy() => RestoreDents();
        static readonly List<RepairOrderTask> active = new();
        /// <summary>
        /// Clearing at subsystem registration keeps stale instances from surviving into a new play
        /// session when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRegistry() => active.Clear();

        /// <summary>
        /// Weight starts at 100 to match the blend weight set in CreateDents.
        /// </summary>
        sealed class Dent { public MeshRenderer original; public SkinnedMeshRenderer copy; public float weight = 100f; }
    }
}
