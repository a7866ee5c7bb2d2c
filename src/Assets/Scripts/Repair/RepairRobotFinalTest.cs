/*
 * Runs a timed, three-phase system check on a robot once it becomes repaired and reports the
 * result in world and on screen. Configure must first bind the RepairRobotTarget and
 * RepairRobotRevival. Update then starts the check when IsRepaired turns true, refreshes the fault
 * list every frame, and drives revival visuals and part-mount play for the current phase. The
 * robot passes only if it is still repaired, powered and fault-free at the end. A pass schedules
 * crane pickup retries, and a failure keeps the summary and fault markers up for resultDuration.
 * OnGUI draws that summary and up to three fault markers when the player is near and facing the
 * robot.
 */
using System.Collections.Generic;
using System.Text;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    // Final "system check": starts automatically when the last part is installed.
    // The attempt is audited once at the end, naming exactly what still fails.
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class RepairRobotFinalTest : MonoBehaviour
    {
        [Min(1.5f)] public float duration = 3.4f;
        [Min(1f)] public float resultDuration = 6f;

        RepairRobotTarget owner;
        RepairRobotRevival revival;
        /// <summary>
        /// Refilled from the owner on every active frame; Summary, OnGUI and the pass decision all
        /// read it.
        /// </summary>
        readonly List<Fault> faults = new List<Fault>();
        readonly StringBuilder text = new StringBuilder();
        float elapsed;
        /// <summary>
        /// Time until which the result stays on screen; 0 hides it once no check is running.
        /// </summary>
        float resultUntil;
        /// <summary>
        /// Time of the next crane pickup attempt; -1 means none is pending.
        /// </summary>
        float collectAt = -1f;
        /// <summary>
        /// Previous frame's IsRepaired, so a check starts only when repair first completes, not
        /// every frame.
        /// </summary>
        bool wasRepaired;

        public bool IsRunning { get; private set; }
        public bool Passed { get; private set; }
        public int FaultCount => faults.Count;
        public RepairDiagnosticPhase Phase { get; private set; }
        /// <summary>
        /// While running, names the current phase; afterwards, reports pass or failure.
        /// </summary>
        public string Status => IsRunning
            ? Phase == RepairDiagnosticPhase.Power ? T("SYSTEM CHECK [POWER]", "ПРОВЕРКА [ПИТАНИЕ]")
                : Phase == RepairDiagnosticPhase.Lights ? T("SYSTEM CHECK [LIGHTS]", "ПРОВЕРКА [ФАРЫ]")
                : T("SYSTEM CHECK [RUNNING GEAR]", "ПРОВЕРКА [ХОДОВАЯ]")
            : Passed ? T("[OK] ROBOT READY", "[OK] РОБОТ ГОТОВ") : T("[!] CHECK FAILED", "[!] ПРОВЕРКА НЕ ПРОЙДЕНА");

        static string T(string en, string ru) => Loc.Russian ? ru : en;

        /// <summary>
        /// Cancels any check in progress before swapping targets. wasRepaired is reset, so a robot
        /// that is already repaired starts its check on the next Update.
        /// </summary>
        internal void Configure(RepairRobotTarget target, RepairRobotRevival effects)
        {
            Cancel();
            owner = target;
            revival = effects;
            Passed = wasRepaired = false;
            resultUntil = 0f;
            faults.Clear();
        }

        public bool StartTest()
        {
            // Returns false without side effects if a check is running or the owner, acceptance or
            // revival is missing.
            if (IsRunning || !owner || !owner.Accepts || !revival) return false;
            IsRunning = true;
            Passed = false;
            elapsed = 0f;
            resultUntil = 0f;
            collectAt = -1f;
            owner.GetDiagnosticFaults(faults);
            // Register the problem where it was noticed; the closing audit repeats a summary.
            foreach (var fault in faults)
                if (fault.visual && fault.reason == Reason.Fasteners)
                    RepairFeedbackFx.For(fault.visual)?.ContactFault();
            Phase = RepairDiagnosticPhase.Power;
            MoonThemedGame.Audio.GameAudio.CheckRobot(transform);
            revival.SetInspection(Phase, 0f);
            return true;
        }

        void Update()
        {
            if (!owner) return;
            // A robot that no longer accepts work ends any running check and does nothing further.
            if (!owner.Accepts) { if (IsRunning) Cancel(); return; }
            bool repaired = owner.IsRepaired;
            if (!IsRunning && repaired && !wasRepaired) StartTest();
            // A repair exposed after a pass is a new requirement, not a hidden old pass.
            if (!repaired && Passed) { Passed = false; resultUntil = 0f; collectAt = -1f; }
            wasRepaired = repaired;
            if (!IsRunning)
            {
                if (Passed && collectAt >= 0f && Time.time >= collectAt && !owner.IsDismantling)
                {
                    // Pushed 0.5 s ahead before trying, so that if no pickup succeeds the attempt
                    // repeats then; success resets it to -1.
                    collectAt = Time.time + .5f;
                    // Try each crane pickup in this scene that serves this robot;
                    // retry shortly if none can collect yet.
                    foreach (var pickup in FindObjectsByType<RepairCranePickup>(FindObjectsSortMode.None))
                    {
                        // A pickup counts only if it belongs to this scene and its dropper's
                        // current robot is this owner.
                        if (pickup.gameObject.scene != gameObject.scene || !pickup.dropper
                            || pickup.dropper.CurrentRobot != owner || !pickup.TryCollect()) continue;
                        collectAt = -1f;
                        break;
                    }
                }
                // Fault indicators stay visible while a failed robot awaits fixing.
                if (!Passed && Time.time < resultUntil) owner.GetDiagnosticFaults(faults);
                return;
            }

            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            // Phase bounds are 0–22 %, 22–52 % and 52–100 % of duration. Example: 1.0 s of 3.4 s
            // gives progress 0.294, so Lights at (0.294-0.22)/0.3 ≈ 0.25.
            Phase = progress < .22f ? RepairDiagnosticPhase.Power
                : progress < .52f ? RepairDiagnosticPhase.Lights : RepairDiagnosticPhase.RunningGear;
            float phaseProgress = Phase == RepairDiagnosticPhase.Power
                ? progress / .22f
                : Phase == RepairDiagnosticPhase.Lights
                    ? Mathf.InverseLerp(.22f, .52f, progress)
                    : Mathf.InverseLerp(.52f, 1f, progress);
            owner.GetDiagnosticFaults(faults);
            revival.SetInspection(Phase, phaseProgress);
            // Faulty modules get inspection play; the running-gear phase swings them.
            float play = Phase == RepairDiagnosticPhase.RunningGear
                ? Mathf.Sin(phaseProgress * Mathf.PI) : .2f;
            foreach (var fault in faults)
                if (fault.visual && fault.visual.TryGetComponent(out RepairPartMount mount))
                    mount.InspectionPlay = play;
            if (progress < 1f) return;

            // The fault list is from this frame, so parts loosened during the check still fail it.
            Passed = owner.IsRepaired && revival.Powered && faults.Count == 0;
            // A failed check is an audit, not a command to leave: repaired parts
            // still turn on so the player sees exactly what works now.
            revival.CompleteInspection(Passed);
            IsRunning = false;
            Phase = RepairDiagnosticPhase.None;
            ResetPlay();
            resultUntil = Time.time + resultDuration;
            // A pass tries collection after 1.2 s; a failure schedules none.
            collectAt = Passed ? Time.time + 1.2f : -1f;
        }

        /// <summary>
        /// Also clears revival inspection and part play, so a cancelled check leaves no phase
        /// visuals behind.
        /// </summary>
        internal void Cancel()
        {
            IsRunning = false;
            Phase = RepairDiagnosticPhase.None;
            resultUntil = 0f;
            collectAt = -1f;
            if (revival) revival.SetInspection(RepairDiagnosticPhase.None, 0f);
            ResetPlay();
        }

        void ResetPlay()
        {
            if (!owner) return;
            // Includes inactive children so every mount is reset, not only those currently at
            // fault.
            foreach (var mount in owner.GetComponentsInChildren<RepairPartMount>(true))
                mount.InspectionPlay = 0f;
        }

        void OnDisable() => Cancel();

        /// <summary>
        /// Reuses one builder. A pass shows only the status; otherwise up to three faults follow
        /// with their remedy. Example: five faults give three lines plus "More affected modules:
        /// 2".
        /// </summary>
        string Summary()
        {
            text.Clear();
            text.Append(Status);
            if (!IsRunning && Passed) return text.ToString();
            int shown = Mathf.Min(3, faults.Count);
            for (int i = 0; i < shown; i++)
            {
                var fault = faults[i];
                text.Append('\n').Append(SalvageField.PartName(fault.prefab)).Append(": ");
                text.Append(fault.reason == Reason.Missing ? T("MISSING", "НЕТ ДЕТАЛИ")
                    : fault.reason == Reason.Installing ? T("FITTING", "УСТАНОВКА")
                    : fault.reason == Reason.SpecialStep && owner.SpecialStep ? owner.SpecialStep.Instruction
                    : fault.reason == Reason.Unseated ? T("SEAT WITH HAMMER", "ПОДБЕЙТЕ МОЛОТКОМ")
                    : T("TIGHTEN FASTENERS", "ЗАТЯНИТЕ КРЕПЛЕНИЯ"));
                if (fault.reason == Reason.Fasteners) text.Append(" ×").Append(fault.count);
            }
            if (faults.Count > shown)
                text.Append('\n').Append(T("More affected modules: ", "Ещё неисправных узлов: ")).Append(faults.Count - shown);
            return text.ToString();
        }

        void OnGUI()
        {
            // Hidden when the HUD is suppressed, menus or the console are open, the result has
            // expired or the robot is being collected.
            if (InteractionHud.Suppressed || (!IsRunning && Time.time >= resultUntil)
                || !owner || owner.IsBeingCollected || GameSettingsMenu.IsOpen || DeveloperConsole.IsOpen) return;
            var camera = Camera.main;
            if (!camera) return;
            var fpc = camera.GetComponentInParent<FirstPersonController>();
            if (fpc && !fpc.isActiveAndEnabled) return;
            var bounds = RepairPartMount.GeometryBounds(owner.transform);
            // Distance is measured to the nearest point of the robot's geometry, scaled by
            // PlayerBody.Scale; the dot test hides it when the robot's centre is behind the
            // camera.
            if (Vector3.Distance(camera.transform.position, bounds.ClosestPoint(camera.transform.position)) > 5f * PlayerBody.Scale
                || Vector3.Dot(camera.transform.forward, bounds.center - camera.transform.position) <= 0f) return;
            InteractionHud.Prompt(Screen.width * .5f, Screen.height * .15f, Summary(), 15, 1f, false);
            // A passed robot gets only the status text, with no fault markers.
            if (Passed && !IsRunning) return;
            var old = GUI.color;
            GUI.color = new Color(1f, .69f, .30f, .9f);
            for (int i = 0; i < Mathf.Min(3, faults.Count); i++)
            {
                if (!faults[i].visual) continue;
                var point = camera.WorldToScreenPoint(RepairPartMount.GeometryBounds(faults[i].visual.transform).center);
                // Skips points behind the camera or within 8 px of a screen edge.
                if (point.z <= 0f || point.x < 8f || point.x > Screen.width - 8 || point.y < 8f || point.y > Screen.height - 8)
                    continue;
                // GUI coordinates grow downward, so screen y is flipped, and a 6×6 square is
                // centred on the point.
                GUI.DrawTexture(new Rect(Mathf.Round(point.x) - 3f, Mathf.Round(Screen.height - point.y) - 3f, 6f, 6f), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }

        internal enum Reason { Missing, Installing, Unseated, Fasteners, SpecialStep }
        /// <summary>
        /// count is shown only for fastener faults, as the number left to tighten.
        /// </summary>
        internal struct Fault { public GameObject visual; public GameObject prefab; public Reason reason; public int count; }
    }
}
