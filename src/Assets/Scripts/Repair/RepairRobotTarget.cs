/*
 * Tracks a robot's repair state through its part slots: direct children whose name, before the
 * first '.', matches a part prefab name. Initialize first shows every slot and then hides a chosen
 * subset as missing; most other members return early or report false until it has run. Fitting a
 * part goes through TryAttachLoose, which activates the slot, may hold it out of its seat in
 * proud, and records its spawned fasteners in loose. Strike and BoltTightened then shrink those
 * two dictionaries, and a part is secured once it has left both. MissingCount, Prompt,
 * GetDiagnosticFaults and the collection checks all read this shared slot and dictionary state.
 */
using System.Collections.Generic;
using System.Text;
using MoonThemedGame.Interactions;
using MoonThemedGame.Weather;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Serializable pair of prefab and label; FindSlots matches child names against the prefab's
    /// name.
    /// </summary>
    [System.Serializable]
    public sealed class RepairPartDefinition { public GameObject prefab; public string displayName; }

    /// <summary>An impounded robot. Missing parts are actual child slots; matching salvaged parts visibly return.</summary>
    [DisallowMultipleComponent]
    public sealed class RepairRobotTarget : Interactable
    {
        /// <summary>
        /// Rebuilt on every Initialize; each Slot.part is an index into definitions, so both must
        /// come from the same parts array.
        /// </summary>
        private List<Slot> slots = new List<Slot>();
        private RepairPartDefinition[] definitions;
        /// <summary>
        /// Stays false while Initialize rebuilds the slots, so queries made before setup report
        /// nothing as missing and accept nothing.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// An active visual means the part is physically present; part is an index into
        /// definitions.
        /// </summary>
        internal sealed class Slot { public GameObject visual; public int part; }
        /// <summary>
        /// Per attached part, the fasteners spawned for it; the entry stays until BoltTightened
        /// finds the part seated and every live bolt tight and idle.
        /// </summary>
        private readonly Dictionary<GameObject, List<RepairBolt>> loose = new Dictionary<GameObject, List<RepairBolt>>();
        /// <summary>
        /// Parts held out from their seat until hammered; an entry leaves when its hits reach zero,
        /// through SpecialSeatComplete or in ClearBolts.
        /// </summary>
        private readonly Dictionary<GameObject, Proud> proud = new Dictionary<GameObject, Proud>();
        /// <summary>
        /// The part sits at home + offset * hits / total; total keeps its HammerHits default when
        /// RestoreNormalSeat builds an entry.
        /// </summary>
        private sealed class Proud { public Vector3 home, offset; public int hits, total = HammerHits; }
        public const int HammerHits = 3;

        public RepairOrderTask SpecialStep { get; private set; }

        public RepairRobotDefinition Definition { get; internal set; }
        public bool IsBeingCollected { get; private set; }

        /// <summary>
        /// A slot counts if hidden, destroyed, still loose, still proud or waiting on a special
        /// step; with 5 slots, 1 hidden and 1 fitted but with loose bolts, the count is 2.
        /// </summary>
        public int MissingCount
        {
            get
            {
                // A loose sprung part is visible again, but it still has not been seated or fastened.
                int count = 0;
                foreach (Slot s in slots)
                    if (!s.visual || !s.visual.activeSelf || loose.ContainsKey(s.visual) || proud.ContainsKey(s.visual)
                        || (SpecialStep && SpecialStep.PendingFor(s.visual)))
                        count++;
                return count;
            }
        }

        /// <summary>
        /// The mere presence of an AurinkoDismantling component switches the robot to the
        /// dismantling flow.
        /// </summary>
        public bool IsDismantling => GetComponent<AurinkoDismantling>();
        public bool IsRepaired => initialized && !IsDismantling && MissingCount == 0;
        public bool ReadyForCollection => IsDismantling ? GetComponent<AurinkoDismantling>().Complete : IsRepaired;
        /// <summary>
        /// Unlike MissingCount, this counts only hidden slots, keyed by prefab, so
        /// fitted-but-unfastened parts are not requested again; two hidden slots of one prefab give
        /// that prefab a count of 2.
        /// </summary>
        internal void FillMissingParts(Dictionary<GameObject, int> counts)
        {
            // Cleared first, so a dismantling, uninitialised or reserved robot yields an empty
            // map.
            counts.Clear();
            if (IsDismantling || !initialized || IsBeingCollected) return;
            foreach (Slot s in slots)
            {
                if (s.visual && s.visual.activeSelf) continue;
                GameObject part = definitions[s.part].prefab;
                if (!part) continue;
                counts[part] = counts.TryGetValue(part, out int n) ? n + 1 : 1;
            }
        }

        /// <summary>Generic parts wait until the robot has stopped bouncing on the lift cable before installation.</summary>
        public bool IsSettled
        {
            get
            {
                // A descending stabilizer overrides everything; otherwise a robot with no
                // Rigidbody or a kinematic one counts as settled.
                var stabilizer = GetComponent<RepairLandingStabilizer>();
                if (stabilizer && stabilizer.IsDescending) return false;
                var body = GetComponent<Rigidbody>();
                return !body || body.isKinematic;
            }
        }

        public override string Prompt
        {
            get
            {
                // The early returns set priority: diagnostics, dismantling status, aimed special
                // step, running test, then the repaired message.
                if (!initialized) return Loc.T("Robot diagnostics…");
                if (IsDismantling) return GetComponent<AurinkoDismantling>().Status;
                if (SpecialStep && SpecialStep.Aimed(Camera.main)) return SpecialStep.Instruction + "\n[" + GameControls.Label(GameCommand.Interact) + "] " + (Loc.Russian ? "Проверить бота" : "Run final test");
                var test = GetComponent<RepairRobotFinalTest>();
                if (test && test.IsRunning) return test.Status;
                string run = Loc.Russian ? "[" + GameControls.Label(GameCommand.Interact) + "] Проверить бота" : "[" + GameControls.Label(GameCommand.Interact) + "] Run final test";
                if (IsRepaired) return IsSettled ? (Loc.Russian ? "Бот починен. После проверки кран заберёт его автоматически." : "Robot repaired. Collection is automatic after the final test.") : Loc.T("Robot repaired. Waiting for landing.");

                // Counts per definition index, only for hidden slots; fitted parts still needing
                // work are reported below as hammer and fastener lines.
                int[] counts = new int[definitions.Length];
                foreach (Slot s in slots) { if (!s.visual || !s.visual.activeSelf) counts[s.part]++; }
                var sb = new StringBuilder(Loc.T("Missing parts:"));
                for (int i = 0; i < counts.Length; i++) if (counts[i] > 0) sb.Append('\n').Append(SalvageField.PartName(definitions[i].prefab)).Append(" ×").Append(counts[i]);
                if (proud.Count > 0) sb.Append('\n').Append(Loc.F("Knock in with the hammer: {0} parts", proud.Count));
                if (SpecialStep && SpecialStep.Pending) sb.Append('\n').Append(SpecialStep.Instruction);
                int nuts = 0, screws = 0;
                // Destroyed bolts are skipped; Fastener.Nut counts as a nut and every other kind
                // as a screw.
                foreach (var entry in loose)
                    foreach (RepairBolt bolt in entry.Value)
                        if (bolt && !bolt.Tight) { if (bolt.Kind == Fastener.Nut) nuts++; else screws++; }
                if (nuts > 0) sb.Append('\n').Append(Loc.F("Bolts to tighten with the wrench: {0}", nuts));
                if (screws > 0) sb.Append('\n').Append(Loc.F("Screws to drive with the screwdriver: {0}", screws));
                // The final-test hint is offered only while the robot is accepting interaction.
                if (Accepts) sb.Append('\n').Append(run);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Only direct children are examined. "Arm.001" is cut to "Arm" and compared
        /// case-insensitively; the first matching definition wins, and unmatched children or null
        /// entries are ignored.
        /// </summary>
        internal static List<Slot> FindSlots(Transform model, RepairPartDefinition[] parts)
        {
            var found = new List<Slot>();
            foreach (Transform child in model)
            {
                string name = child.name.Split('.')[0];
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != null && parts[i].prefab && string.Equals(name, parts[i].prefab.name, System.StringComparison.OrdinalIgnoreCase))
                    { found.Add(new Slot { visual = child.gameObject, part = i }); break; }
            }
            return found;
        }

        public void Initialize(RepairPartDefinition[] parts, int minimum, int maximum, int seed)
            => Initialize(parts, minimum, maximum, seed, null);
        /// <summary>
        /// Cancels the special step and both tests and clears fasteners before the slots are
        /// rebuilt, so ClearBolts still resets the previous order's mounts.
        /// </summary>
        internal void Initialize(RepairPartDefinition[] parts, int minimum, int maximum, int seed, int[] missingSlots)
        {
            if (TryGetComponent(out RepairOrderTask order)) { order.ResetTask(); SpecialStep = order; }
            if (TryGetComponent(out RepairRobotRevival restartTest)) restartTest.StopTests();
            if (TryGetComponent(out RepairRobotFinalTest finalTest)) finalTest.Cancel();
            definitions = parts;
            ClearBolts();
            foreach (RepairFeedbackFx fx in GetComponentsInChildren<RepairFeedbackFx>(true)) fx.ResetForOrder(this);
            initialized = false;
            IsBeingCollected = false;
            slots = FindSlots(transform, parts);
            if (slots.Count == 0) throw new System.InvalidOperationException("Robot has no part slots matching Prefabs/Parts.");
            // Every slot is shown before hiding, so parts hidden by a previous order reappear.
            foreach (Slot s in slots) s.visual.SetActive(true);
            // Explicit indices override the seeded plan; each must be below slots.Count.
            int[] missing = missingSlots ?? RepairDamagePlan.Select(slots.Count, minimum, maximum, seed);
            foreach (int index in missing) slots[index].visual.SetActive(false);
            initialized = true;
            interactionDistance = 4.0f;
            // Revival is created and configured first because the final test is configured with
            // it.
            var revival = GetComponent<RepairRobotRevival>();
            if (!revival) revival = gameObject.AddComponent<RepairRobotRevival>();
            revival.Configure(this, slots);
            var test = GetComponent<RepairRobotFinalTest>();
            if (!test) test = gameObject.AddComponent<RepairRobotFinalTest>();
            test.Configure(this, revival);
        }

        internal void ConfigureSpecialStep(int orderNumber, int[] missing)
        {
            // A missing asset or disabled flag leaves the robot without a newly configured special
            // step.
            var settings = Resources.Load<RepairSpecialStepSettings>("RepairSpecialStepSettings");
            if (!settings || !settings.enableSpecialRepairs || IsDismantling) return;
            // An existing component is reused before a new one is added.
            if (!SpecialStep) SpecialStep = GetComponent<RepairOrderTask>();
            if (!SpecialStep) SpecialStep = gameObject.AddComponent<RepairOrderTask>();
            SpecialStep.Configure(this, slots, orderNumber, missing);
        }

        /// <summary>
        /// One fault per problem slot, with reason priority Missing, Installing, SpecialStep,
        /// Unseated, then Fasteners; healthy slots are skipped.
        /// </summary>
        internal void GetDiagnosticFaults(List<RepairRobotFinalTest.Fault> faults)
        {
            faults.Clear();
            foreach (Slot s in slots)
            {
                var fault = new RepairRobotFinalTest.Fault { visual = s.visual, prefab = definitions[s.part].prefab };
                if (!s.visual || !s.visual.activeSelf) fault.reason = RepairRobotFinalTest.Reason.Missing;
                else if (s.visual.TryGetComponent(out RepairPartMount install) && install.IsInstalling) fault.reason = RepairRobotFinalTest.Reason.Installing;
                else if (SpecialStep && SpecialStep.PendingFor(s.visual)) fault.reason = RepairRobotFinalTest.Reason.SpecialStep;
                else if (proud.ContainsKey(s.visual)) fault.reason = RepairRobotFinalTest.Reason.Unseated;
                else if (loose.TryGetValue(s.visual, out var fasteners))
                {
                    fault.reason = RepairRobotFinalTest.Reason.Fasteners;
                    // With 4 bolts where 2 are tight and idle, 1 is tight but turning and 1 is
                    // loose, the count is 2.
                    foreach (RepairBolt bolt in fasteners) if (bolt && (!bolt.Tight || bolt.IsTurning)) fault.count++;
                }
                else continue;
                faults.Add(fault);
            }
        }

        internal bool IsPartSecured(GameObject visual) => initialized && visual && visual.activeSelf
            && !loose.ContainsKey(visual) && !proud.ContainsKey(visual) && Seated(visual);

        /// <summary>Debug path for a generic salvaged part. Special problem parts still require their task UI.</summary>
        public bool TryInstallPart(GameObject partPrefab)
        {
            // Unlike FindSlot, this ignores aim and fills the first hidden slot for the prefab.
            if (!initialized || IsDismantling || IsBeingCollected || !IsSettled || !partPrefab) return false;
            foreach (Slot slot in slots)
            {
                if (!slot.visual || slot.visual.activeSelf || definitions[slot.part].prefab != partPrefab) continue;
                // A part with a pending special step goes through the normal fitting path, using a
                // point 2 units above the robot as the viewer.
                if (SpecialStep && SpecialStep.PendingFor(slot.visual))
                    return TryAttachLoose(slot.visual, transform.position + Vector3.up * 2.0f, null);
                // A generic part just reappears, with no fasteners or hammering.
                slot.visual.SetActive(true);
                return true;
            }
            return false;
        }

        [ContextMenu("Debug/Repair All Parts")]
        public void RepairAllForTesting() => DebugRepairAll();
        public bool DebugRepairAll()
        {
            // Only works in play mode on a settled robot that is neither dismantling nor reserved.
            if (!Application.isPlaying || !initialized || IsDismantling || IsBeingCollected || !IsSettled) return false;
            if (TryGetComponent(out RepairRobotFinalTest finalTest)) finalTest.Cancel();
            if (TryGetComponent(out RepairRobotRevival restartTest)) restartTest.StopTests();
            if (SpecialStep) SpecialStep.DebugComplete();
            ClearBolts();
            foreach (Slot s in slots) if (s.visual) s.visual.SetActive(true);
            // Returns the recomputed state rather than assuming every step succeeded.
            return IsRepaired;
        }

        public bool TryReserveCollection()
        {
            // Acts as a one-shot reservation: further calls fail until CancelCollection clears the
            // flag.
            if (!isActiveAndEnabled || !ReadyForCollection || !IsSettled || IsBeingCollected) return false;
            IsBeingCollected = true;
            if (TryGetComponent(out RepairRobotFinalTest finalTest)) finalTest.Cancel();
            if (TryGetComponent(out RepairRobotRevival restartTest)) restartTest.StopTests();
            SetHighlighted(false);
            return true;
        }
        public void CancelCollection() => IsBeingCollected = false;

        /// <summary>
        /// Interaction is also blocked while RepairCarryable.Current is set.
        /// </summary>
        public override bool CanInteract(Camera camera)
            => base.CanInteract(camera) && !IsBeingCollected && !RepairCarryable.Current;

        public bool Accepts => initialized && !IsBeingCollected && IsSettled;
        /// <summary>
        /// Unlike Accepts, this ignores reservation and settling and only asks whether a hidden
        /// slot wants this prefab.
        /// </summary>
        public bool Needs(GameObject partPrefab)
        {
            if (!initialized || IsDismantling || !partPrefab) return false;
            foreach (Slot s in slots)
                if (s.visual && !s.visual.activeSelf && definitions[s.part].prefab == partPrefab) return true;
            return false;
        }

        /// <summary>Picks the missing slot for this part that is within reach and best centered in the view.</summary>
        public GameObject FindSlot(GameObject partPrefab, Ray view, float maxDistance)
        {
            // The winner must lie within maxDistance of the ray origin and within 14 degrees of
            // its direction; with candidates at 5 and 10 degrees the 5-degree slot wins, and one
            // at 20 degrees alone returns null.
            if (!Accepts || IsDismantling || !partPrefab) return null; GameObject best = null; float bestAngle = 14.0f;
            foreach (Slot s in slots)
            {
                if (!s.visual || s.visual.activeSelf || definitions[s.part].prefab != partPrefab) continue;
                Vector3 offset = SlotCenter(s.visual) - view.origin;
                if (offset.magnitude > maxDistance) continue;
                float angle = Vector3.Angle(view.direction, offset);
                if (angle < bestAngle) { bestAngle = angle; best = s.visual; }
            }
            return best;
        }
        // Use geometry, not Renderer bounds: particles/flashes elsewhere may legitimately be drawn.
        private static Vector3 SlotCenter(GameObject visual)
        {
            var filters = visual.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length == 0) return visual.transform.position;
            Vector3 sum = Vector3.zero; int count = 0;
            foreach (MeshFilter filter in filters)
                if (filter.sharedMesh)
                { sum += filter.transform.TransformPoint(filter.sharedMesh.bounds.center); count++; }
            return count > 0 ? sum / count : visual.transform.position;
        }

        public void AttachLoose(GameObject visual, Vector3 viewer) => TryAttachLoose(visual, viewer, null);

        /// <summary>
        /// Shows the salvaged part in its slot and starts the fitting animation. A part that needs the hammer
        /// is held a little proud until it is knocked in; its fasteners are spawned and must be tightened.
        /// </summary>
        public bool TryAttachLoose(GameObject visual, Vector3 viewer, Transform carried)
        {
            // Accepts only a hidden slot that belongs to this robot.
            if (!Accepts || IsDismantling || !visual || visual.activeSelf || !slots.Exists(slot => slot.visual == visual)) return false;
            // The seated pose is captured before activation, because the mount animates the part
            // in and needs its final pose.
            Vector3 finalPosition = visual.transform.localPosition;
            Quaternion finalRotation = visual.transform.localRotation;
            visual.SetActive(true);

            Bounds geometry = RepairPartMount.GeometryBounds(visual.transform);
            Vector3 awayFromRobot = RepairBolt.Outward(this, visual, out float localRadius);
            Transform localParent = visual.transform.parent;
            Vector3 seatingOffset = Vector3.zero; bool needsHammer = RepairBolt.NeedsHammer(visual);
            bool special = SpecialStep && SpecialStep.PendingFor(visual);
            // Casing special steps still use hammer seating, while other pending special steps
            // skip the proud state.
            if (needsHammer && (!special || SpecialStep.Kind == RepairOrderTaskKind.Casing))
            {
                // The offset is 7% of the local radius outward, converted into the parent's space
                // because localPosition is parent-relative; a radius of 0.5 gives 0.035 units.
                seatingOffset = localParent ? localParent.InverseTransformVector(awayFromRobot * localRadius * 0.07f) : awayFromRobot * localRadius * 0.07f;
                int hits = special ? SpecialStep.RequiredHits : HammerHits;
                Proud pending = new Proud { home = visual.transform.localPosition, offset = seatingOffset, hits = hits, total = hits };
                visual.transform.localPosition = pending.home + pending.offset;
                proud[visual] = pending;
            }
            loose[visual] = RepairBolt.Spawn(this, visual, viewer, RepairBolt.KindFor(visual));
            RepairPartMount mount = visual.GetComponent<RepairPartMount>();
            if (!mount) mount = visual.AddComponent<RepairPartMount>();
            // Shifts the bounds by the same offset in world space so they match the proud
            // position.
            geometry.center += localParent ? localParent.TransformVector(seatingOffset) : seatingOffset;
            mount.Begin(this, loose[visual], finalPosition, finalRotation, seatingOffset, awayFromRobot, localRadius, geometry, carried);
            if (special) SpecialStep.Fitted();
            return true;
        }

        /// <summary>True once the part has no pending special step, is knocked in and is no longer installing.</summary>
        public bool Seated(GameObject visual)
            => (!SpecialStep || !SpecialStep.PendingFor(visual)) && !proud.ContainsKey(visual)
               && (!visual || !visual.TryGetComponent(out RepairPartMount mount) || !mount.IsInstalling);

        /// <summary>
        /// Parts that are not proud report zero hits.
        /// </summary>
        public int HitsLeft(GameObject visual) => proud.TryGetValue(visual, out Proud part) ? part.hits : 0;

        /// <summary>Hammer picks a proud part by where the cursor points, not by mesh colliders.</summary>
        public GameObject FindProud(Ray view, float maxDistance)
        {
            // Same choice as FindSlot but with a 16-degree cone, and parts that are destroyed or
            // still installing are skipped.
            GameObject best = null; float bestAngle = 16.0f;
            foreach (GameObject o in proud.Keys)
            {
                if (!o || (o.TryGetComponent(out RepairPartMount mount) && mount.IsInstalling)) continue;
                Vector3 offset = SlotCenter(o) - view.origin;
                if (offset.magnitude > maxDistance) continue;
                float angle = Vector3.Angle(view.direction, offset);
                if (angle < bestAngle) { bestAngle = angle; best = o; }
            }
            return best;
        }

        public void Strike(GameObject visual)
        {
            // Strikes on parts that are not proud or still installing are ignored.
            if (!visual || !proud.TryGetValue(visual, out Proud part)) return;
            if (visual.TryGetComponent(out RepairPartMount install) && install.IsInstalling) return;
            Camera viewer = Camera.main;
            RepairFeedbackFx.For(visual)?.Hammer(viewer ? viewer.transform.position : visual.transform.position + transform.forward);
            part.hits--;
            // With total 3 the part moves to 2/3, then 1/3, then 0 of its offset, landing flush on
            // the last hit.
            Vector3 seated = part.offset * (part.hits / (float)part.total);
            // The mount receives the offset when present; otherwise the transform is moved
            // directly.
            if (install) install.SetSeatOffset(seated); else visual.transform.localPosition = part.home + seated;
            if (part.hits <= 0)
            {
                proud.Remove(visual);
            }
            if (SpecialStep && SpecialStep.PendingFor(visual)) SpecialStep.HammerHit();
            // Tightening and hammering may finish in either order; whichever completes last
            // secures the part here.
            BoltTightened(visual);
        }

        internal void SpecialSeatComplete(GameObject visual)
        {
            if (!visual) return;
            // Clears the proud state at once regardless of remaining hits.
            proud.Remove(visual);
            if (visual.TryGetComponent(out RepairPartMount install)) install.SetSeatOffset(Vector3.zero);
            BoltTightened(visual);
        }

        internal void RestoreNormalSeat(GameObject visual, float remaining)
        {
            if (!visual || !visual.activeSelf || !visual.TryGetComponent(out RepairPartMount install)) return;
            if (!RepairBolt.NeedsHammer(visual)) { install.SetSeatOffset(Vector3.zero); return; }
            Vector3 away = RepairBolt.Outward(this, visual, out float radius);
            Vector3 offset = visual.transform.parent
                ? visual.transform.parent.InverseTransformVector(away * radius * 0.07f)
                : away * radius * 0.07f;
            // The remaining fraction becomes 1 to 3 hits; 0.5 gives ceil(1.5) = 2, and 0 still
            // needs 1.
            int hits = Mathf.Clamp(Mathf.CeilToInt(remaining * HammerHits), 1, HammerHits);
            // total keeps its HammerHits default, so later strikes step down in thirds from
            // hits/3.
            proud[visual] = new Proud { home = install.RestPosition, offset = offset, hits = hits };
            install.SetSeatOffset(offset * (hits / (float)HammerHits));
        }

        internal string SeatingHint(GameObject visual)
        {
            if (!SpecialStep || !SpecialStep.PendingFor(visual)) return Loc.Russian ? "Дождитесь установки / подбейте деталь молотком" : "Wait for fitting / seat the part with the hammer";
            return SpecialStep.Kind == RepairOrderTaskKind.Casing
                ? SpecialStep.Instruction
                : (Loc.Russian ? "[ЛКМ] Убрать инструмент. " : "[LMB] Stow tool. ") + SpecialStep.Instruction;
        }

        /// <summary>Tighten nuts and screws in any order. Only complete, mechanically proper fastening fits flush.</summary>
        internal void BoltTightened(GameObject visual)
        {
            // Returns while the part is unseated or not tracked as loose; destroyed bolts are
            // ignored.
            if (!Seated(visual) || !loose.TryGetValue(visual, out var bolts)) return;
            foreach (RepairBolt bolt in bolts) if (bolt && (!bolt.Tight || bolt.IsTurning)) return;
            if (visual.TryGetComponent(out RepairPartMount mount)) mount.Secure();
            loose.Remove(visual);
        }

        internal void FastenerTurned(GameObject visual)
        {
            // A fastener turned on a part no longer tracked as loose puts the mount's fasteners
            // back in loose, so the part counts as unfastened until BoltTightened passes again.
            if (!loose.ContainsKey(visual) && visual && visual.TryGetComponent(out RepairPartMount mount)) loose[visual] = mount.Fasteners;
        }

        private void ClearBolts()
        {
            // Iterates the current slot list, so Initialize must call this before replacing it.
            foreach (Slot s in slots)
            {
                if (!s.visual) continue;
                if (s.visual.TryGetComponent(out RepairPartMount mount)) mount.ResetMount();
                // Remove the spawned fastener objects.
                foreach (RepairBolt bolt in s.visual.GetComponentsInChildren<RepairBolt>(true))
                {
                    // Deactivating hides the bolt at once, since Destroy takes effect only at the
                    // end of the frame.
                    bolt.gameObject.SetActive(false); Destroy(bolt.gameObject);
                }
            }
            loose.Clear();
            // Proud parts go back to their home position before the entries are dropped.
            foreach (var kv in proud) if (kv.Key) kv.Key.transform.localPosition = kv.Value.home;
            proud.Clear();
        }

        public override void Interact()
        {
            if (IsDismantling) return;
            // Starts the final test unless the robot is being dismantled.
            if (TryGetComponent(out RepairRobotFinalTest test)) test.StartTest();
        }
    }
}
