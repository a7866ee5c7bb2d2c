/*
 * Animates a repaired robot for a short time according to its temperament, drawing it through a
 * rig of cloned renderers that are posed again every frame. Configure must run first: it stores
 * the target and revival, picks a temperament, and sorts slots into wheel and headlight lists by
 * name. BeginReaction measures the body and headlight centres, builds a gear frame for each wheel
 * slot and a proxy for each eligible mesh, then hides the originals. LateUpdate advances the
 * clock, computes the body kick or the gaze offset, and calls PoseVisuals. PoseEffect applies the
 * same motion to effect transforms, and StopReaction, also run on disable and destroy, re-enables
 * the originals and destroys the rig.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// A repaired robot's personality reaction. A cautious robot checks its wheels one after another.
    /// An impatient robot gives its body a short kick. A watchful robot turns its headlights towards a
    /// nearby player. While reacting, the robot is drawn through temporary proxy copies of its meshes.
    /// The original renderers are restored when the reaction stops.
    /// </summary>
    [DefaultExecutionOrder(125), DisallowMultipleComponent]
    public sealed class RepairRobotPersonality : MonoBehaviour
    {
        private RepairRobotTarget owner;
        private RepairRobotRevival revival;
        private FirstPersonController player;
        private GameObject rig;
        /// <summary>
        /// One entry per cloned mesh, filled by BeginReaction and cleared by StopReaction.
        /// </summary>
        private readonly List<Visual> visuals = new();
        /// <summary>
        /// Kept in step with wheelSlots: entry i holds the pivot and spin axis for wheel slot i,
        /// which Visual.wheelIndex points to.
        /// </summary>
        private readonly List<Gear> gearFrames = new();
        private readonly List<GameObject> wheelSlots = new();
        private readonly List<GameObject> opticSlots = new();
        /// <summary>
        /// Reset to identity at the start of each LateUpdate and then recomputed; the body values
        /// move every proxy, while gazeRotation moves only optics.
        /// </summary>
        private Quaternion bodyRotation = Quaternion.identity, gazeRotation = Quaternion.identity;
        /// <summary>
        /// pivot is the centre of the robot's bounds, eyePivot is the mean headlight centre, and
        /// heading is the flattened direction from the body to the eyes.
        /// </summary>
        private Vector3 pivot, eyePivot, heading, bodyOffset;
        /// <summary>
        /// age counts seconds since BeginReaction, length scales the kick offsets to the robot's
        /// size, and yaw and pitch hold the smoothed gaze angles in degrees.
        /// </summary>
        private float age, length, yaw, pitch;

        [field: SerializeField] public RepairTemperament Temperament { get; private set; }
        [Range(0f, 2f)] public float motionStrength = 1f;
        [Range(0f, 60f)] public float cautiousWheelAngle = 26f;
        [Min(.3f)] public float cautiousWheelTime = .65f;
        [Min(1f)] public float impatientDuration = 3.4f;
        [Min(0f)] public float gazeDelay = 1.1f;
        [Min(1f)] public float gazeSpeed = 12f;
        [Range(0f, 40f)] public float gazeYawLimit = 24f;
        [Range(0f, 25f)] public float gazePitchLimit = 12f;
        [Min(1f)] public float gazeDistance = 12f;
        public bool IsReacting { get; private set; }
        public int ReactionsCompleted { get; private set; }

        // Picks the temperament from the revival style and collects the wheel and headlight slots.
        internal void Configure(RepairRobotTarget target, RepairRobotRevival effects,
            IReadOnlyList<RepairRobotTarget.Slot> slots)
        {
            // Ends any running reaction first, so no original renderer stays hidden under an old
            // rig.
            StopReaction();
            owner = target; revival = effects; wheelSlots.Clear(); opticSlots.Clear();
            // Finder maps to Impatient, Skate maps to Watchful, and every other style maps to
            // Cautious.
            Temperament = effects.Style == RepairRevivalStyle.Finder ? RepairTemperament.Impatient
                : effects.Style == RepairRevivalStyle.Skate ? RepairTemperament.Watchful : RepairTemperament.Cautious;
            foreach (var slot in slots)
            {
                // Matching uses a lowercase substring test; a name containing both words counts
                // only as a wheel.
                var name = slot.visual.name.ToLowerInvariant();
                if (name.Contains("wheel")) wheelSlots.Add(slot.visual);
                else if (name.Contains("headlight")) opticSlots.Add(slot.visual);
            }
            ReactionsCompleted = 0;
        }
        // Clones the robot's mesh renderers into a proxy rig and hides the originals until the reaction stops.
        internal void BeginReaction()
        {
            StopReaction();
            // Needs Configure to have set owner and revival, and needs the robot to be repaired
            // and powered; otherwise it returns with nothing hidden.
            if (!isActiveAndEnabled || !owner || !owner.Accepts || !owner.IsRepaired || !revival.Powered) return;
            var bounds = RepairPartMount.GeometryBounds(transform); pivot = bounds.center;
            // 65% of the bounds diagonal, with a floor of 0.2; for example, a 1×1×1 box gives
            // about 1.13.
            length = Mathf.Max(.2f, bounds.size.magnitude * .65f);
            eyePivot = pivot;
            // With no headlights the eyes sit at the body centre, so heading becomes zero and
            // falls back to transform.forward below.
            if (opticSlots.Count > 0)
            {
                eyePivot = Vector3.zero;
                foreach (var optic in opticSlots) eyePivot += RepairPartMount.GeometryBounds(optic.transform).center;
                eyePivot /= opticSlots.Count;
            }
            heading = eyePivot - pivot; heading.y = 0f;
            // A horizontal offset whose squared length is under 0.0001 is too small to normalise,
            // so the robot's forward direction is used.
            heading = heading.sqrMagnitude > .0001f ? heading.normalized : transform.forward;

            foreach (var slot in wheelSlots)
            {
                MeshFilter best = null; var bestSize = -1f;
                // The largest mesh in the slot, measured by world-scaled squared bounds size,
                // stands for the wheel; bolt meshes are skipped.
                foreach (var filter in slot.GetComponentsInChildren<MeshFilter>())
                {
                    if (!filter.sharedMesh || filter.GetComponentInParent<RepairBolt>()) continue;
                    var size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale).sqrMagnitude;
                    if (size > bestSize) { best = filter; bestSize = size; }
                }
                // This default frame is used when no mesh qualifies: the pivot is the slot origin
                // and the axis is the robot's right.
                var gear = new Gear { pivot = slot.transform.position, axis = transform.right };
                if (best)
                {
                    var size = best.sharedMesh.bounds.size;
                    var thickness = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
                    var across = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                    // The thinnest local bounds axis becomes the spin axis; ties favour x, then y.
                    var local = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
                    gear.pivot = best.transform.TransformPoint(best.sharedMesh.bounds.center);
                    gear.axis = best.transform.TransformDirection(local).normalized;
                    // The bracketed sum equals the middle dimension, so the wheel is a long module
                    // when its largest extent is more than 2.25 times that value; for sizes 0.2,
                    // 0.5 and 1.5, 1.5 > 1.125 is true.
                    gear.longModule = across > (size.x + size.y + size.z - thickness - across) * 2.25f;
                }
                gearFrames.Add(gear);
            }
            // Proxies are placed in world space, so the rig's own transform matters only for the
            // scale correction in PoseVisuals.
            rig = new GameObject("Repair personality visuals"); rig.transform.SetParent(transform, false); rig.layer = gameObject.layer;
            foreach (var filter in GetComponentsInChildren<MeshFilter>())
            {
                // Skips meshes already in the rig, renderers that are not drawing, and anything
                // the revival marks as an effect; effects keep their own renderers.
                if (!filter.sharedMesh || filter.transform.IsChildOf(rig.transform) || !filter.TryGetComponent(out MeshRenderer original)
                    || !original.enabled || original.forceRenderingOff || revival.IsEffect(filter.transform)) continue;
                var role = Role.Body; var wheel = -1;
                // The first wheel slot containing the mesh sets the role and index; a headlight
                // match checked afterwards changes the role to Optic.
                for (var i = 0; i < wheelSlots.Count; i++) if (filter.transform.IsChildOf(wheelSlots[i].transform)) { role = Role.Wheel; wheel = i; break; }
                foreach (var optic in opticSlots) if (filter.transform.IsChildOf(optic.transform)) { role = Role.Optic; break; }
                var go = new GameObject("Personality / " + filter.name); go.layer = filter.gameObject.layer; go.transform.SetParent(rig.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var copy = go.AddComponent<MeshRenderer>(); copy.sharedMaterials = original.sharedMaterials;
                copy.shadowCastingMode = original.shadowCastingMode; copy.receiveShadows = original.receiveShadows;
                copy.lightProbeUsage = original.lightProbeUsage; copy.reflectionProbeUsage = original.reflectionProbeUsage; copy.renderingLayerMask = original.renderingLayerMask;
                visuals.Add(new Visual { source = filter, original = original, copy = copy, proxy = go.transform, role = role, wheelIndex = wheel, materialCount = copy.sharedMaterials.Length });
                // The original is hidden only after its proxy exists; StopReaction turns it back
                // on.
                original.enabled = false;
            }
            // Posing once here puts the proxies in place on the same frame the originals are
            // hidden.
            player = FindFirstObjectByType<FirstPersonController>(); age = yaw = pitch = 0f; IsReacting = true; PoseVisuals();
        }
        private void LateUpdate()
        {
            if (!IsReacting) return;
            // Losing repair, acceptance or power ends the reaction without counting it as
            // completed.
            if (!owner || !owner.Accepts || !owner.IsRepaired || !revival || !revival.Powered) { StopReaction(); return; }
            age += Time.deltaTime;
            // Cautious allows one wheel time per wheel plus one second, e.g. 4 × 0.65 + 1 = 3.6 s;
            // Impatient uses impatientDuration, and Watchful has no time limit.
            var limit = Temperament == RepairTemperament.Cautious ? wheelSlots.Count * cautiousWheelTime + 1f : impatientDuration;
            if (Temperament != RepairTemperament.Watchful && age >= limit) { ReactionsCompleted++; StopReaction(); return; }
            bodyRotation = gazeRotation = Quaternion.identity; bodyOffset = Vector3.zero;
            if (Temperament == RepairTemperament.Impatient)
            {
                // The forward shift follows the signed kick and the lift follows its magnitude,
                // both scaled by robot size.
                var push = Kick(age); bodyOffset = heading * (length * .007f * push * motionStrength) + transform.up * (length * .002f * Mathf.Abs(push) * motionStrength);
                // Tilts about the horizontal axis across the heading, by up to about 2.2 degrees
                // at full strength.
                bodyRotation = Quaternion.AngleAxis(-2.2f * push * motionStrength, Vector3.Cross(transform.up, heading));
            }
            if (Temperament == RepairTemperament.Watchful) UpdateGaze(Time.deltaTime);
            PoseVisuals();
        }
        /// <summary>
        /// A smoothstep bump that equals 1 at center and falls to 0 at center ± width.
        /// </summary>
        private static float Pulse(float time, float center, float width)
        { var t = Mathf.Clamp01(1f - Mathf.Abs(time - center) / width); return t * t * (3f - 2f * t); }
        /// <summary>
        /// A push peaking at 0.5 s, a recoil at 1.25 s weighted 0.75, and a smaller push at 2.1 s;
        /// the result is zero before 0.2 s and after about 2.46 s.
        /// </summary>
        private static float Kick(float time) => Pulse(time, .5f, .3f) - .75f * Pulse(time, 1.25f, .26f) + .55f * Pulse(time, 2.1f, .36f);
        private void UpdateGaze(float dt)
        {
            var wantedYaw = 0f; var wantedPitch = 0f;
            // The targets stay at zero, easing the eyes back to neutral, before gazeDelay, with no
            // active player, in noclip, or when the player is out of range or behind the heading.
            if (age >= gazeDelay && player && player.gameObject.activeInHierarchy && !player.Noclip)
            {
                var to = (player.CameraRoot ? player.CameraRoot.position : player.transform.position + Vector3.up) - eyePivot;
                if (to.sqrMagnitude < gazeDistance * gazeDistance && Vector3.Dot(to, heading) > 0f)
                {
                    // Expresses the offset in a frame that faces heading, so x is sideways, y is
                    // up and z is forward.
                    var local = Quaternion.Inverse(Quaternion.LookRotation(heading, transform.up)) * to;
                    wantedYaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -gazeYawLimit, gazeYawLimit);
                    // Negated because a positive Euler x rotation tips the look downward.
                    wantedPitch = Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -gazePitchLimit, gazePitchLimit);
                }
            }
            // Angles move at gazeSpeed degrees per second, with pitch at 70% of that rate.
            yaw = Mathf.MoveTowards(yaw, wantedYaw, gazeSpeed * dt); pitch = Mathf.MoveTowards(pitch, wantedPitch, gazeSpeed * .7f * dt);
            var orientation = Quaternion.LookRotation(heading, transform.up);
            // Wrapping the Euler rotation in orientation and its inverse applies yaw and pitch
            // about the heading frame's axes in world space.
            gazeRotation = orientation * Quaternion.Euler(Mathf.Clamp(pitch * motionStrength, -gazePitchLimit, gazePitchLimit),
                Mathf.Clamp(yaw * motionStrength, -gazeYawLimit, gazeYawLimit), 0f) * Quaternion.Inverse(orientation);
        }
        private float WheelResponse(int index)
        {
            if (Temperament == RepairTemperament.Cautious)
            {
                // Each wheel starts one wheel time after the one before it and moves for the first
                // 78% of its slot; with 0.65, wheel 1 moves from 0.65 s to about 1.16 s.
                var phase = (age - index * cautiousWheelTime) / cautiousWheelTime; if (phase <= 0f || phase >= .78f) return 0f;
                // One full sine cycle inside a sin² envelope, so the wheel swings both ways and
                // starts and ends at zero.
                phase /= .78f; return Mathf.Sin(phase * Mathf.PI * 2f) * Mathf.Pow(Mathf.Sin(phase * Mathf.PI), 2f) * cautiousWheelAngle;
            }
            // Impatient wheels follow the kick, offset by 0.11 s per index and scaled to 34
            // degrees.
            return Temperament == RepairTemperament.Impatient ? Kick(age - index * .11f) * 34f : 0f;
        }
        private void PoseVisuals()
        {
            foreach (var visual in visuals)
            {
                // Skips entries whose source or proxy has been destroyed since BeginReaction.
                if (!visual.source || !visual.proxy) continue;
                var source = visual.source.transform;
                var localCentre = visual.source.sharedMesh.bounds.center;
                var rotation = source.rotation;
                // Poses the mesh's bounds centre rather than the transform origin, so pivot
                // rotations move the visible shape.
                var point = source.TransformPoint(localCentre);
                if (visual.role == Role.Wheel)
                {
                    var r = WheelResponse(visual.wheelIndex) * motionStrength;
                    var gear = gearFrames[visual.wheelIndex];
                    // Wheels turn about their own axis; long module wheels turn only slightly and shift along the heading.
                    var local = Quaternion.AngleAxis(r * (gear.longModule ? .045f : 1f), gear.axis);
                    rotation = local * source.rotation; point = gear.pivot + local * (point - gear.pivot);
                    if (gear.longModule) point += heading * (length * .0002f * r);
                }
                else if (visual.role == Role.Optic)
                {
                    rotation = gazeRotation * rotation; point = eyePivot + gazeRotation * (point - eyePivot);
                }
                // Body motion is applied last, on top of any wheel or gaze motion.
                rotation = bodyRotation * rotation; point = BodyPoint(point);
                // Turns the posed centre back into a transform position by subtracting the
                // rotated, scaled local centre.
                visual.proxy.SetPositionAndRotation(point - rotation * Vector3.Scale(localCentre, source.lossyScale), rotation);
                // Dividing out the rig's world scale makes the proxy's world scale match the
                // source.
                visual.proxy.localScale = Divide(source.lossyScale, rig.transform.lossyScale);
                // Property blocks are copied every frame, per renderer and per material, so
                // runtime overrides on the hidden original still show.
                visual.original.GetPropertyBlock(visual.block); visual.copy.SetPropertyBlock(visual.block);
                for (var m = 0; m < visual.materialCount; m++) { visual.original.GetPropertyBlock(visual.block, m); visual.copy.SetPropertyBlock(visual.block, m); }
            }
        }
        private Vector3 BodyPoint(Vector3 point) => pivot + bodyRotation * (point - pivot) + bodyOffset;
        /// <summary>
        /// Moves an effect from its current world pose, adding gaze rotation for optics and then
        /// body motion; it does nothing when no reaction is running.
        /// </summary>
        internal void PoseEffect(Transform effect, bool optic)
        {
            if (!IsReacting || !effect) return; var point = effect.position; var rotation = effect.rotation;
            if (optic) { point = eyePivot + gazeRotation * (point - eyePivot); rotation = gazeRotation * rotation; }
            effect.SetPositionAndRotation(BodyPoint(point), bodyRotation * rotation);
        }
        internal void StopReaction()
        {
            // Repeated calls do no harm: with an empty list and no rig, only the flags and
            // transforms are reset.
            IsReacting = false; bodyRotation = gazeRotation = Quaternion.identity; bodyOffset = Vector3.zero;
            foreach (var visual in visuals) if (visual.original) visual.original.enabled = true;
            visuals.Clear(); gearFrames.Clear();
            // Deactivating hides the rig at once, because Destroy is deferred until the end of the
            // frame.
            if (rig) { rig.SetActive(false); Destroy(rig); rig = null; }
        }
        private void OnDisable() => StopReaction();
        private void OnDestroy() => StopReaction();
        /// <summary>
        /// Divides component by component, using the divisor's absolute value with a floor of 1e-5
        /// so zero scale does not divide by zero.
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / Mathf.Max(1e-5f, Mathf.Abs(b.x)),
            a.y / Mathf.Max(1e-5f, Mathf.Abs(b.y)), a.z / Mathf.Max(1e-5f, Mathf.Abs(b.z)));
        private enum Role { Body, Wheel, Optic }
        /// <summary>
        /// block is reused as scratch space when copying property blocks from the original to the
        /// copy.
        /// </summary>
        private sealed class Visual { public MeshFilter source; public MeshRenderer original, copy; public Transform proxy; public Role role; public int wheelIndex, materialCount; public readonly MaterialPropertyBlock block = new(); }
        private sealed class Gear { public Vector3 pivot, axis; public bool longModule; }
    }
}
