/*
 * Moves a repair part from a start pose into its seat on a robot, then keeps it wobbling in that
 * seat until its fasteners are tight. Begin records the rest pose and disables the part's own
 * colliders, and must run before LateUpdate does anything. LateUpdate first plays the fitting
 * flight, then lets a robot special step override the pose. Otherwise it turns bolt tightness into
 * sway, slide and tilt around a pivot that moves toward the tightened bolts. RepairPartProp is the
 * carried pickup: it aims at a free slot, shows a pulsing preview, pulls toward the slot and asks
 * the robot to attach it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Repair
{
    [DisallowMultipleComponent]
    public sealed class RepairPartMount : MonoBehaviour
    {
        /// <summary>
        /// Length of the flight in seconds; LateUpdate divides age by it, so the minimum also keeps
        /// that division away from zero.
        /// </summary>
        [Min(0.1f)] public float fittingDuration = 0.52f;
        /// <summary>
        /// Slide amplitude as a fraction of the part's world size.
        /// </summary>
        [Range(0f, 0.04f)] public float positionalPlay = 0.014f;
        /// <summary>
        /// Peak sway angle in degrees at full looseness.
        /// </summary>
        [Range(0f, 5f)] public float angularPlay = 2.2f;

        RepairRobotTarget robot;
        /// <summary>
        /// home, homeScale, seatOffset and outward are in the parent's local space; center is the
        /// geometry center in the part's own local space.
        /// </summary>
        Vector3 home, homeScale, seatOffset, outward, center;
        Vector3 startPosition, startScale;
        Quaternion homeRotation, startRotation;
        Collider[] colliders;
        bool[] colliderStates;
        bool initialized;
        bool contactEffectPlayed;
        /// <summary>
        /// impactAge starts at 10 so the impact bounce term exp(-160) is negligible until
        /// SetSeatOffset zeroes it.
        /// </summary>
        float age, impactAge = 10f, size, phase;

        public bool IsInstalling { get; private set; }
        public float Tightness { get; private set; }
        /// <summary>
        /// Looseness curve, 0 when fully tight; for example Tightness 0.5 gives 0.5^1.25 ≈ 0.42.
        /// </summary>
        public float PlayFraction => Mathf.Pow(1f - Tightness, 1.25f);
        /// <summary>
        /// Clamped to 0..1 in LateUpdate, where it multiplies play by up to 2.4.
        /// </summary>
        internal float InspectionPlay { get; set; }

        internal List<RepairBolt> Fasteners { get; private set; }
        internal Vector3 RestPosition => home;
        public RepairBolt RecommendedFastener => null;
        internal float AllowedProgress(RepairBolt bolt) => 1f;
        internal void FastenerMoved(RepairBolt bolt, float previous) { }

        // Opposed threads must both clamp before a support is treated as
        // resisting pitch and yaw while the part is still mostly loose.
        bool OpposedSupport =>
            Fasteners != null &&
            Fasteners.Count >= 2 &&
            ClosedSupportSpan() >= WidestSpan() * 0.85f;

        /// <summary>
        /// Squared distance between the farthest pair of live fasteners, using bolt local
        /// positions; 0 with fewer than two. Because both spans are squared, the 0.85 factor above
        /// means a clamped pair about 92% as far apart as the widest pair.
        /// </summary>
        float WidestSpan()
        {
            float widest = 0f;
            for (int firstIndex = 0; firstIndex < Fasteners.Count; firstIndex++)
            {
                for (int secondIndex = firstIndex + 1; secondIndex < Fasteners.Count; secondIndex++)
                {
                    RepairBolt first = Fasteners[firstIndex];
                    RepairBolt second = Fasteners[secondIndex];
                    if (first && second)
                        widest = Mathf.Max(
                            widest,
                            (first.transform.localPosition -
                             second.transform.localPosition).sqrMagnitude);
                }
            }
            return widest;
        }

        /// <summary>
        /// Like WidestSpan but only counts pairs where both bolts reached 0.6 progress. Returns -1
        /// when no pair qualifies, so OpposedSupport stays false even when WidestSpan is 0.
        /// </summary>
        float ClosedSupportSpan()
        {
            float closed = -1f;
            for (int firstIndex = 0; firstIndex < Fasteners.Count; firstIndex++)
            {
                for (int secondIndex = firstIndex + 1; secondIndex < Fasteners.Count; secondIndex++)
                {
                    RepairBolt first = Fasteners[firstIndex];
                    RepairBolt second = Fasteners[secondIndex];
                    if (first && second &&
                        first.Progress >= 0.5999f &&
                        second.Progress >= 0.5999f)
                    {
                        closed = Mathf.Max(closed, (first.transform.localPosition -
                            second.transform.localPosition).sqrMagnitude);
                    }
                }
            }
            return closed;
        }

        /// <summary>
        /// Captures the rest pose, hides the part's colliders, works out the start pose and shows
        /// it at once through ApplyFlight(0). Setting initialized lets LateUpdate run.
        /// </summary>
        internal void Begin(RepairRobotTarget owner,
                            List<RepairBolt> fasteners,
                            Vector3 restPosition, Quaternion restRotation,
                            Vector3 offset, Vector3 normal, float worldSize,
                            Bounds geometry, Transform carried)
        {
            robot = owner;
            Fasteners = fasteners;
            home = restPosition; homeRotation = restRotation; homeScale = transform.localScale;
            seatOffset = offset; size = Mathf.Max(0.02f, worldSize);
            // normal arrives in world space and is converted so it matches home in the parent's
            // space.
            outward = transform.parent ? transform.parent.InverseTransformVector(normal) : normal;
            center = transform.InverseTransformPoint(geometry.center);
            // Uses the low ten bits of the instance ID, giving up to about 17.4 radians, so
            // neighbouring parts wobble out of step.
            phase = (GetInstanceID() & 1023) * 0.017f; age = 0f; impactAge = 10f; Tightness = 0f;
            initialized = true; IsInstalling = true; contactEffectPlayed = false;
            RepairFeedbackFx.For(gameObject)?.ResetForOrder(owner);
            // Colliders under a RepairBolt are left alone so the bolts stay usable while the part
            // flies in.
            List<Collider> cs = new();
            foreach (var c in GetComponentsInChildren<Collider>(true))
                if (!c.GetComponentInParent<RepairBolt>()) cs.Add(c);
            colliders = cs.ToArray(); colliderStates = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++) { colliderStates[i] = colliders[i].enabled; colliders[i].enabled = false; }
            // Default start with no carried object: turned 5° about local up and lifted 18% of
            // size along outward beyond the seat offset.
            startRotation = homeRotation * Quaternion.Euler(0f, 5f, 0f);
            startScale = homeScale;
            startPosition = home + offset + outward * (size * 0.18f);
            // With a carried clone, the flight starts exactly where the held object is.
            if (carried)
            {
                Bounds startBounds = GeometryBounds(carried);
                Quaternion startCarriedRotation = carried.rotation;
                // Takes the first mesh shared by part and clone and chooses a root rotation that
                // lines that mesh up with the clone's copy. If nothing matches, the clone's root
                // rotation is used.
                foreach (MeshFilter mesh in GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mesh.GetComponentInParent<RepairBolt>()) continue;
                    bool matched = false;
                    foreach (MeshFilter other in carried.GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (!mesh.sharedMesh || mesh.sharedMesh != other.sharedMesh) continue;
                        startCarriedRotation = other.transform.rotation *
                            Quaternion.Inverse(mesh.transform.rotation) * transform.rotation;
                        matched = true; break;
                    }
                    if (matched) break;
                }
                startRotation = transform.parent
                    ? Quaternion.Inverse(transform.parent.rotation) * startCarriedRotation
                    : startCarriedRotation;
                // Ratio of bounding diagonals, clamped to 0.2..5; a 1.0 carried diagonal against a
                // 0.5 seated one gives a start scale of 2x.
                float measured = Mathf.Clamp(startBounds.size.magnitude / Mathf.Max(0.001f,
                    geometry.size.magnitude), 0.2f, 5f);
                startScale = homeScale * measured;
                Vector3 startCenterLocal = transform.parent
                    ? transform.parent.InverseTransformPoint(startBounds.center) : startBounds.center;
                // Puts the root so that the scaled, rotated geometry center lands on the carried
                // bounds center.
                startPosition = startCenterLocal - startRotation * Vector3.Scale(center, startScale);
            }
            ApplyFlight(0f);
        }

        /// <summary>
        /// World bounding box of every mesh that is not part of a bolt; with no such mesh it is a
        /// zero-size box at the root.
        /// </summary>
        internal static Bounds GeometryBounds(Transform root)
        {
            bool found = false;
            Bounds result = new(root.position, Vector3.zero);
            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mesh.sharedMesh || mesh.GetComponentInParent<RepairBolt>()) continue;
                Bounds local = mesh.sharedMesh.bounds;
                // Adding the absolute values of the three transformed half-axes gives the
                // half-size of the world box that encloses the rotated and scaled local box.
                Vector3 worldAxes = Abs(mesh.transform.TransformVector(Vector3.right * local.extents.x))
                    + Abs(mesh.transform.TransformVector(Vector3.up * local.extents.y))
                    + Abs(mesh.transform.TransformVector(Vector3.forward * local.extents.z));
                Bounds bounds = new(mesh.transform.TransformPoint(local.center), worldAxes * 2f);
                if (!found) { result = bounds; found = true; } else result.Encapsulate(bounds);
            }
            return result;
        }

        /// <summary>
        /// For a part already in place: the current pose becomes the rest pose with no offset.
        /// Colliders come back at once and the flight is skipped by securing immediately.
        /// </summary>
        internal void BeginSecured(RepairRobotTarget owner,
            List<RepairBolt> fasteners, Bounds geometry)
        {
            Begin(owner, fasteners, transform.localPosition, transform.localRotation,
                Vector3.zero, RepairBolt.Outward(owner, gameObject, out float size), size,
                geometry, null);
            IsInstalling = false;
            RestoreColliders();
            Secure();
        }

        static Vector3 Abs(Vector3 vector)
        {
            return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
        }

        internal void SetSeatOffset(Vector3 offset)
        {
            // Restarting impactAge triggers the damped bounce in LateUpdate; an offset shorter
            // than 1e-4 counts as seated.
            seatOffset = offset; impactAge = 0f;
            if (offset.sqrMagnitude < 1e-08f)
                RepairFeedbackFx.For(gameObject)?.Seated();
        }

        internal void Secure()
        {
            // impactAge 10 stops any bounce still playing.
            Tightness = 1f; impactAge = 10f;
            transform.SetLocalPositionAndRotation(home + seatOffset, homeRotation);
            transform.localScale = homeScale;
        }

        /// <summary>
        /// Puts the part back at home without the seat offset and re-enables colliders. The
        /// initialized guard makes repeated calls from OnDisable harmless.
        /// </summary>
        internal void ResetMount()
        {
            if (!initialized) return;
            initialized = false; IsInstalling = false; InspectionPlay = 0f;
            RestoreColliders();
            transform.SetLocalPositionAndRotation(home, homeRotation);
            transform.localScale = homeScale;
        }

        void OnDisable() => ResetMount();

        /// <summary>
        /// The first 78% of progress carries the pose with a cubic ease-out; progress 0.39 gives
        /// normalized 0.5 and eased 0.875.
        /// </summary>
        void ApplyFlight(float progress)
        {
            // Most pose motion arrives quickly; a brief tail lets the clamp
            // bottom without turning the fitting into a drawn-out motion.
            float normalized = Mathf.Clamp01(progress / 0.78f);
            float eased = 1f - Mathf.Pow(1f - normalized, 3f);
            Vector3 seat = home + seatOffset;
            // World up in parent space; the sine arc peaks at normalized 0.5, at 3.5% of size.
            Vector3 lift = transform.parent
                ? transform.parent.InverseTransformVector(Vector3.up) : Vector3.up;
            Vector3 scale = Vector3.Lerp(startScale, homeScale, eased);
            Quaternion rotation = Quaternion.Slerp(startRotation, homeRotation,
                Mathf.SmoothStep(0f, 1f, normalized));
            // Use the visible geometry, not preview/root pivot. A measured carried clone
            // has a different center and a mesh offset; this keeps that center exact.
            Vector3 startVisual = startPosition + startRotation * Vector3.Scale(center, startScale);
            Vector3 seatedVisual = seat + homeRotation * Vector3.Scale(center, homeScale);
            Vector3 position = Vector3.Lerp(startVisual, seatedVisual, eased)
                - rotation * Vector3.Scale(center, scale) + lift * (Mathf.Sin(normalized * Mathf.PI) * size * 0.035f);
            // After contact, one damped sine cycle along outward: settle runs from 0 to 1 and the
            // amplitude decays by e^-5.
            if (progress > 0.78f)
            {
                float settle = Mathf.InverseLerp(0.78f, 1f, progress);
                position += outward * (Mathf.Sin(settle * Mathf.PI * 2f) * Mathf.Exp(-settle * 5f) * size * 0.018f);
            }
            transform.localScale = scale; transform.SetLocalPositionAndRotation(position, rotation);
        }

        void LateUpdate()
        {
            // A zero deltaTime, as during a pause, freezes the part entirely.
            if (!initialized || Time.deltaTime <= 0f) return;
            age += Time.deltaTime; impactAge += Time.deltaTime;
            if (IsInstalling)
            {
                float progress = Mathf.Clamp01(age / fittingDuration);
                ApplyFlight(progress);
                // Fires once, at the same 0.78 point where the settle wobble begins.
                if (!contactEffectPlayed && progress >= 0.78f)
                {
                    contactEffectPlayed = true;
                    RepairFeedbackFx.For(gameObject)?.InitialContact();
                }
                // The flight returns early every frame until it is complete; afterwards colliders
                // return and the robot is notified in the same frame.
                if (progress < 1f) return;
                IsInstalling = false; RestoreColliders();
                if (robot && robot.Seated(gameObject))
                    RepairFeedbackFx.For(gameObject)?.Seated();
                robot.BoltTightened(gameObject);
            }
            // An active special step on this part owns the pose and skips all tightness play.
            if (robot && robot.SpecialStep && robot.SpecialStep.Part == gameObject &&
                robot.SpecialStep.Pose(home, homeRotation, homeScale, outward, size,
                    out Vector3 specialPosition, out Quaternion specialRotation))
            {
                transform.localScale = homeScale;
                transform.SetLocalPositionAndRotation(specialPosition, specialRotation);
                return;
            }

            // The pivot starts at center with weight 0.2. Each bolt adds 2·value⁴, so one fully
            // tight bolt (weight 2) pulls the pivot about 91% of the way to itself.
            float clamped = 0f;
            float bearingWeight = 0.2f;
            float span = 0.0001f;
            Vector3 localPivot = center * bearingWeight;
            Vector3 relativeSpan = Vector3.zero;
            foreach (RepairBolt bolt in Fasteners)
            {
                // A destroyed bolt counts as fully tight.
                float value = bolt ? Mathf.Clamp01(bolt.VisualTurns / bolt.Turns) : 1f;
                clamped += value;
                if (bolt)
                {
                    Vector3 localToBolt = bolt.transform.localPosition - center;
                    relativeSpan += localToBolt * value;
                    span = Mathf.Max(span, localToBolt.magnitude);
                    float resistance = Mathf.Pow(value, 4f) * 2f;
                    localPivot += bolt.transform.localPosition * resistance;
                    bearingWeight += resistance;
                }
            }
            // Average bolt tightness; with no fasteners it is 1, so the part secures on the first
            // frame.
            Tightness = Fasteners.Count > 0 ? clamped / Fasteners.Count : 1f;
            if (Tightness >= 0.99999f) { Secure(); return; }
            localPivot /= bearingWeight;

            // Opposed clamped bolts cut play to 28%, and inspection raises it by up to 2.4x.
            float clampFraction = PlayFraction * (OpposedSupport ? 0.28f : 1f) *
                                  (1f + Mathf.Clamp01(InspectionPlay) * 1.4f);
            float sway = Mathf.Sin(age * 2.6f + phase);
            float drift = Mathf.Sin(age * 1.9f + phase * 0.7f);
            Quaternion rotation = Quaternion.AngleAxis(angularPlay * clampFraction * sway, Vector3.up) *
                Quaternion.AngleAxis(angularPlay * 0.65f * clampFraction * drift, Vector3.right) * homeRotation;
            Vector3 relativeLocalUp = Quaternion.Inverse(homeRotation) * outward.normalized;
            // relativeSpan points toward the tightened side; crossing it with outward gives an
            // axis that tips the loose side. The angle is normalised by span times count, shrinks
            // with looseness and tops out near 3.2°.
            Vector3 splitAxis = Vector3.Cross(relativeLocalUp, relativeSpan);
            if (splitAxis.sqrMagnitude > 1e-08f)
                rotation *= Quaternion.AngleAxis(3.2f * relativeSpan.magnitude /
                    (span * Mathf.Max(1, Fasteners.Count)) * (1f - Tightness), splitAxis.normalized);

            // The outward factor swings between -0.3 and 1.0 with sway, and the gravity term below
            // between 0.25 and 0.55.
            Vector3 slide = outward * (size * positionalPlay * clampFraction * (0.35f + 0.65f * sway));
            Vector3 gravity = transform.parent
                ? transform.parent.InverseTransformVector(Vector3.down) : Vector3.down;
            slide += gravity * (size * positionalPlay * clampFraction * (0.4f + 0.15f * drift));
            // Bounce after SetSeatOffset, oscillating at 32 rad/s and decaying by e^-16 each
            // second.
            float impact = Mathf.Exp(-impactAge * 16f) * Mathf.Sin(impactAge * 32f) * size * 0.024f;
            slide += outward * impact;
            transform.localScale = homeScale;
            // Adding homeRotation·pivot and subtracting rotation·pivot rotates the part about
            // localPivot rather than its root.
            transform.SetLocalPositionAndRotation(home + seatOffset + slide + homeRotation *
                Vector3.Scale(localPivot, homeScale) - rotation * Vector3.Scale(localPivot, homeScale), rotation);
        }

        /// <summary>
        /// Restores the enabled states recorded in Begin and skips destroyed colliders.
        /// </summary>
        void RestoreColliders()
        {
            if (colliders == null) return;
            for (int i = 0; i < colliders.Length; i++)
                if (colliders[i]) colliders[i].enabled = colliderStates[i];
        }

    }

    /// <summary>
    /// Pickup form of a part: while carried it looks for a robot slot along the hand's aim and fits
    /// the part on a click.
    /// </summary>
    public sealed class RepairPartProp : RepairCarryable
    {
        public GameObject prefab;
        GameObject ghost, ghostSlot, slot;
        RepairRobotTarget slotRobot;
        float magnet;
        static Material ghostMaterial;
        /// <summary>
        /// Aim reach for finding a slot, scaled with the player.
        /// </summary>
        static float FitDistance => 3.5f * PlayerBody.Scale;

        protected override Vector3 HoldOffset =>
            new(0.05f, -0.28f, 0.7f);

        public override string Prompt =>
            Loc.F("E — Take {0}", MoonThemedGame.Scavenger.SalvageField.PartName(prefab));

        /// <summary>
        /// Spawns the prefab with a random yaw, adds the carry component and settles it at the
        /// floor height.
        /// </summary>
        public static RepairPartProp Create(GameObject prefab, Vector3 position, float floor)
        {
            var prop = Instantiate(prefab, position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            prop.name = "Part / " + prefab.name;
            var carried = prop.AddComponent<RepairPartProp>();
            carried.prefab = prefab;
            carried.Settle(position, floor);
            return carried;
        }

        /// <summary>
        /// Takes the first robot whose FindSlot reports a slot along the hand ray; with
        /// SortMode.None the order of robots is unspecified.
        /// </summary>
        protected override void Carry()
        {
            slot = null;
            slotRobot = null;
            // Match reticle, hover prompt and commitment — looking AT the
            // part also aims at the robot some distance behind it.
            var view = new Ray(hand.transform.position, hand.transform.forward);
            var robots = UnityEngine.Object.FindObjectsByType<RepairRobotTarget>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var robot in robots)
            {
                var empty = robot.FindSlot(prefab, view, FitDistance);
                if (!empty) continue;
                slot = empty;
                slotRobot = robot;
                break;
            }

            ShowGhost(slot);
            AttractToSlot();
            if (slot && MouseClicked())
            {
                // A refused attachment leaves the part in hand; on success the carried object is
                // destroyed, since the robot handles the fitted part.
                if (!slotRobot.TryAttachLoose(slot, hand.transform.position, transform))
                    return;
                MoonThemedGame.Audio.GameAudio.At(MoonThemedGame.Audio.Sound.PartDrop, slot.transform.position);
                ShowGhost(null);
                Release();
                Destroy(gameObject);
            }
        }

        // Aiming is the attraction. Geometry-derived alignment alone works
        // from any crosshair direction; release remains a deliberate LMB.
        void AttractToSlot()
        {
            // The pull reaches 0.48 at zero gap and 0 at pullRadius or beyond, and changes by at
            // most 2.5 per second; half the radius gives a target of 0.24.
            if (!slot) { magnet = 0f; return; }
            var target = RepairPartMount.GeometryBounds(slot.transform);
            float gap = Vector3.Distance(RendererBounds().center, target.center);
            float pullRadius = 1.05f * PlayerBody.Scale;
            float wanted = (1f - Mathf.SmoothStep(0f, 1f, gap / pullRadius)) * 0.48f;
            magnet = Mathf.MoveTowards(magnet, wanted, Time.deltaTime * 2.5f);
            transform.rotation = Quaternion.Slerp(transform.rotation,
                slot.transform.rotation, magnet);
            // Bounds are measured again because the rotation above has already moved the
            // renderers.
            transform.position += (target.center - RendererBounds().center) * magnet;
        }

        protected override string CarryHint
        {
            get
            {
                string part = MoonThemedGame.Scavenger.SalvageField.PartName(prefab);
                // Appends the special step text only while that step is pending for this slot.
                if (slot)
                    return Loc.F("LMB — fit {0}", part) +
                        (slotRobot.SpecialStep && slotRobot.SpecialStep.PendingFor(slot)
                            ? "\n" + slotRobot.SpecialStep.Description : "");
                var robots = UnityEngine.Object.FindObjectsByType<RepairRobotTarget>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                foreach (var robot in robots)
                    if (robot.Needs(prefab))
                        return robot.Accepts
                            ? Loc.F("Aim at the empty {0} slot on the robot", part)
                            : Loc.T("Wait until the robot has landed");
                return Loc.T("No robot needs this part right now");
            }
        }

        /// <summary>
        /// For the same target the existing preview only pulses. Otherwise the old preview is
        /// replaced by a clone of the slot under the same parent, with colliders removed at once
        /// and every material slot set to the ghost material.
        /// </summary>
        void ShowGhost(GameObject target)
        {
            if (target == ghostSlot)
            {
                if (ghost) Pulse();
                return;
            }
            if (ghost) Destroy(ghost);
            ghost = null; ghostSlot = target;
            if (!target) return;
            ghost = Instantiate(target, target.transform.parent);
            ghost.name = "Fit preview";
            foreach (var collider in ghost.GetComponentsInChildren<Collider>(true))
                DestroyImmediate(collider);
            var material = GhostMaterial();
            if (material)
            {
                foreach (var renderer in ghost.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = new Material[renderer.sharedMaterials.Length];
                    for (int i = 0; i < materials.Length; i++) materials[i] = material;
                    renderer.sharedMaterials = materials;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            ghost.SetActive(true);
            Pulse();
        }

        /// <summary>
        /// Alpha swings between 0.06 and 0.38; the material is static and shared, so all previews
        /// pulse together.
        /// </summary>
        void Pulse()
        {
            if (!ghostMaterial) return;
            ghostMaterial.SetColor("_BaseColor", new Color(0.45f, 1f, 0.55f,
                0.22f + 0.16f * Mathf.Sin(Time.time * 6f)));
        }

        /// <summary>
        /// Created once, as a transparent alpha-blended URP Unlit material. Returns null if that
        /// shader is missing, and previews then keep their original materials.
        /// </summary>
        static Material GhostMaterial()
        {
            if (ghostMaterial) return ghostMaterial;
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (!shader) return null;
            ghostMaterial = new Material(shader)
            {
                name = "Repair fit preview",
                hideFlags = HideFlags.HideAndDontSave
            };
            ghostMaterial.SetFloat("_Surface", 1f);
            ghostMaterial.SetFloat("_Blend", 0f);
            ghostMaterial.SetOverrideTag("RenderType", "Transparent");
            ghostMaterial.SetFloat("_SrcBlend",
                (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            ghostMaterial.SetFloat("_DstBlend",
                (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            ghostMaterial.SetFloat("_ZWrite", 0f);
            ghostMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            ghostMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return ghostMaterial;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            // Clears the preview once the part is no longer carried.
            if (!IsCarried && ghost) ShowGhost(null);
        }

        void OnDestroy()
        {
            if (ghost) Destroy(ghost);
        }
    }

    /// <summary>
    /// Component that holds only a robot name.
    /// </summary>
    public sealed class RepairPartVariant : MonoBehaviour
    {
        public string robotName;
    }
}
