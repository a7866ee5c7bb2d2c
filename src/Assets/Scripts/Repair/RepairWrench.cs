/*
 * A wrench that turns RepairBolts of the kind set in drives. A left click on a valid, seated,
 * nearby bolt opens a session, and mouse motion with the button held turns the bolt through
 * DriveAngle. Nuts take back-and-forth horizontal strokes, capped by strokeDegrees, with a
 * high-water mark so that only new ground turns the bolt. Screws read circular mouse motion as
 * arcs. TorqueMotion adds resistance past a head angle of 102°. Carry runs the input each frame
 * and then blends the tool onto the bolt by engage; a right click or Update ends the session.
 */
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;
namespace MoonThemedGame.Repair
{
    public sealed class RepairWrench : RepairCarryable
    {
        public string displayName = "WRENCH";
        public Fastener drives;
        /// <summary>
        /// True once engage has risen above .01 toward a bolt being worked or previewed. Carry does
        /// not seat the model on the bolt before then.
        /// </summary>
        public bool Engaged => engage > .01f && working;
        public bool Working => session;
        public Vector3 WorkAxis => working ? working.transform.up : Vector3.up;
        public float WristAngle { get; private set; }
        /// <summary>
        /// The flex kick in degrees applied about the bolt axis in Carry: flexAmount, which follows
        /// a 0–1 target, scaled by 6.5 for nuts or 3.5 for screws.
        /// </summary>
        public float VisualFlexAngle => flexAmount *
            (drives == Fastener.Nut ? 6.5f : 3.5f);
        /// <summary>
        /// Returns the world point found by moving from the mesh bounds centre against LongAxis by
        /// 55% of the bounds extent projected on that axis. Without a mesh it falls back to the
        /// renderer bounds centre.
        /// </summary>
        public Vector3 HandleGrip
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) return RendererBounds().center;
                Mesh mesh = filter.sharedMesh;
                Vector3 axis = LongAxis();
                Vector3 local = mesh.bounds.center - axis *
                    (Vector3.Dot(mesh.bounds.extents, axis) * .55f);
                return transform.TransformPoint(local);
            }
        }
        /// <summary>
        /// target is the aimed bolt, or the session bolt during a session. working is the bolt
        /// being turned; outside a session it also holds an aimed, loose bolt as a preview for the
        /// engage blend.
        /// </summary>
        RepairBolt target, working; float engage;
        /// <summary>
        /// Returns false without touching any state unless input is allowed and the bolt is valid
        /// and within WorkReach. On success it zeroes every stroke, screw and wrist accumulator, so
        /// each session starts from a neutral wrist.
        /// </summary>
        internal bool BeginWork(RepairBolt bolt)
        {
            if (!InputAllowed || !Valid(bolt) || !Near(bolt)) return false;
            working = target = bolt; session = true;
            wasHeld = hasTangent = false;
            strokeAngle = highWater = screwAngle = WristAngle = 0;
            releaseLookUntil = 0;
            ResetCircle(); return true;
        }
        /// <summary>
        /// An automatic end keeps ConsumesLook true for another .12 s of unscaled time. A manual
        /// end clears that grace at once.
        /// </summary>
        internal void EndWork(bool automatic = false)
        {
            session = wasHeld = hasTangent = false;
            ResetCircle();
            releaseLookUntil = automatic ? Time.unscaledTime + .12f : 0;
        }
        /// <summary>
        /// Returns the Progress the bolt gained during this call. It returns 0 with no session, an
        /// invalid bolt, dt ≤ 0, or the button released.
        /// </summary>
        internal float ProcessMotion(Vector2 delta, bool held, bool reverse, float dt)
        {
            if (!session || !Valid(working) || dt <= 0) return 0;
            // On release, stroke and screw angles return toward zero at 600°/s, which lets a nut
            // ratchet into a fresh stroke. A tight bolt that has stopped turning ends the session
            // automatically.
            if (!held)
            {
                wasHeld = hasTangent = false; ResetCircle();
                strokeAngle = Mathf.MoveTowards(strokeAngle, 0, dt * 600);
                screwAngle = Mathf.MoveTowards(screwAngle, 0, dt * 600);
                WristAngle = drives == Fastener.Nut
                    ? strokeAngle * strokeDirection : screwAngle;
                if (working.Tight && !working.IsTurning) EndWork(true);
                return 0;
            }
            // On the first held frame after a release, input is ignored until the wrist is back
            // within 1°; then a new stroke starts from zero. With reverse held the nut direction
            // is fixed at -1; otherwise it waits for motion to choose.
            if (!wasHeld)
            {
                if (Mathf.Abs(WristAngle) > 1)
                {
                    strokeAngle = Mathf.MoveTowards(strokeAngle, 0, dt * 600);
                    screwAngle = Mathf.MoveTowards(screwAngle, 0, dt * 600);
                    WristAngle = drives == Fastener.Nut
                        ? strokeAngle * strokeDirection : screwAngle;
                    return 0;
                }
                strokeAngle = highWater = screwAngle = 0;
                hasTangent = false; ResetCircle();
                legacyReverseStroke = reverse;
                strokeDirection = reverse ? -1 : 0;
                wasHeld = true;
            }
            // Caps the delta at 800 px per second of dt, e.g. 13.3 px at 60 fps, so one large jump
            // cannot spin the bolt.
            delta = Vector2.ClampMagnitude(delta, 800 * dt);
            float before = working.Progress;
            if (drives == Fastener.Nut)
            {
                // The first horizontal move of at least .15 px picks the stroke direction, which
                // then holds until release.
                if (strokeDirection == 0)
                {
                    if (Mathf.Abs(delta.x) < .15f) return 0;
                    strokeDirection = delta.x < 0 ? -1 : 1;
                }
                // signed is stroke degrees, positive in the stroke direction, e.g. 11.5 px at
                // sensitivity 1 and 1.15 px/° gives 10°. With reverse held the raw delta is used,
                // so dragging right still advances a stroke that turns the bolt the -1 way.
                float signed = delta.x * ComfortSettings.ToolSensitivity *
                    (legacyReverseStroke ? 1 : strokeDirection) / pixelsPerDegree;
                // advance is forward motion that only regains ground up to highWater, which was
                // already driven this stroke. It passes without resistance. Only the rest goes
                // through TorqueMotion, and backward motion applies unchanged.
                float advance = Mathf.Min(Mathf.Max(0, signed),
                    Mathf.Max(0, highWater - strokeAngle));
                float motion = signed < 0 ? signed : advance + TorqueMotion(
                    signed - advance, strokeDirection);
                // The stroke is clamped to 0..strokeDegrees. Only the part above highWater turns
                // the bolt, e.g. highWater 30 and requested 40 asks for 10° × strokeDirection.
                // highWater then grows by the angle actually driven, so a bolt that will not turn
                // pins the stroke.
                float requested = Mathf.Clamp(strokeAngle + motion, 0, strokeDegrees);
                if (requested > highWater)
                {
                    float drive = Mathf.Abs(working.DriveAngle(
                        (requested - highWater) * strokeDirection, true));
                    highWater += drive;
                    strokeAngle = highWater;
                }
                else strokeAngle = requested;
                WristAngle = strokeAngle * strokeDirection;
            }
            else ProcessCircle(delta, reverse, dt);
            // Gains count toward the flex kick only as Progress nears the end: .88→1 maps to 0→1.
            // flexTarget keeps the highest value reached.
            float progress = working.Progress - before;
            if (progress > 0)
                flexTarget = Mathf.Max(flexTarget, Mathf.InverseLerp(.88f, 1, working.Progress));
            return progress;
        }
        /// <summary>
        /// flexAmount follows flexTarget with a .075 s smooth damp. flexTarget itself decays at 4/s
        /// in a session and 9/s outside one, so each gain shows as a brief kick.
        /// </summary>
        internal void AdvanceVisualFlex(float dt)
        {
            if (dt <= 0) return;
            flexAmount = Mathf.SmoothDamp(flexAmount, flexTarget,
                ref flexVelocity, .075f, Mathf.Infinity, dt);
            flexTarget = Mathf.MoveTowards(flexTarget, 0, dt * (session ? 4 : 9));
        }
        /// <summary>
        /// Clears the screw gesture, so the next arc starts with no tangent, no chosen direction
        /// and no built-up opposite arc.
        /// </summary>
        void ResetCircle()
        {
            circleSegment = Vector2.zero; circleTime = directionEvidence =
                oppositeArc = initialArc = 0f; screwDirection = 0;
            hasTangent = hasInitialArc = false;
        }
        /// <summary>
        /// Motion is summed until it reaches 6 px (squared length 36), and its direction becomes
        /// the new tangent. The arc is the signed turn from the previous tangent, negated so
        /// clockwise is positive. Arcs under 1° or of 100° and more are dropped, and the rest are
        /// capped at 900° per second of the summed time.
        /// </summary>
        void ProcessCircle(Vector2 delta, bool reverse, float dt)
        {
            circleSegment += delta; circleTime += dt;
            if (circleSegment.sqrMagnitude < 36) return;
            Vector2 tangent = circleSegment.normalized;
            float arc = hasTangent ? -Vector2.SignedAngle(this.tangent, tangent) : 0;
            this.tangent = tangent; hasTangent = true;
            circleSegment = Vector2.zero;
            float sampleTime = circleTime; circleTime = 0;
            if (Mathf.Abs(arc) >= 100 || Mathf.Abs(arc) < 1) return;
            arc = Mathf.Clamp(arc, -900 * sampleTime, 900 * sampleTime) * (reverse ? -1 : 1);
            if (!hasInitialArc) { initialArc = arc; hasInitialArc = true; }
            // No direction is chosen until the arcs add up to 20° either way. That evidence is
            // then spent as the arc, plus the first arc again if it agreed: arcs 8, 7, 6 give
            // direction +1 and an arc of 21 + 8 = 29.
            if (screwDirection == 0)
            {
                directionEvidence += arc;
                if (Mathf.Abs(directionEvidence) < 20) return;
                screwDirection = directionEvidence > 0 ? 1 : -1;
                arc = directionEvidence + (initialArc * screwDirection > 0 ? initialArc : 0);
                directionEvidence = 0;
            }
            // Reversing needs 50° of opposite arcs in a row, and only the excess turns the bolt:
            // opposite arcs of 30 and 25 flip the direction and drive 5. Any arc in the current
            // direction clears the built-up opposite arc.
            if (Mathf.Sign(arc) != screwDirection)
            {
                oppositeArc += Mathf.Abs(arc);
                if (oppositeArc < 50) return;
                screwDirection = -screwDirection;
                arc = screwDirection * (oppositeArc - 50);
                oppositeArc = 0;
            }
            else oppositeArc = 0;
            // At the defaults, .40 × 1.80 gives .72° of bolt per degree of circle, before comfort
            // sensitivity. screwAngle adds up the angle actually driven; the wrist shows it
            // clamped to ±85°.
            float angle = Mathf.Abs(arc) * circleAssistance * screwSensitivity
                        * ComfortSettings.ToolSensitivity;
            screwAngle += working.DriveAngle(TorqueMotion(angle, screwDirection) * screwDirection, true);
            WristAngle = Mathf.Clamp(screwAngle, -85, 85);
        }
        /// <summary>
        /// Moving forward, degrees up to a head angle of 102° pass at full rate and the rest are
        /// scaled by the resistance factor. Moving back from beyond 102° costs (head−102)/factor
        /// raw degrees before full rate resumes. E.g. nut factor .28, head 100, raw 10 gives 2 +
        /// 8×.28 = 4.24°.
        /// </summary>
        float TorqueMotion(float rawDegrees, int direction)
        {
            float head = working.VisualHeadAngle;
            float finalAmount = drives == Fastener.Screw
                ? screwFinalResistance : finalResistance;
            if (direction > 0)
            {
                float normal = Mathf.Min(rawDegrees, Mathf.Max(0, 102 - head));
                return normal + (rawDegrees - normal) * finalAmount;
            }
            float slowZone = Mathf.Max(0, head - 102) / finalAmount;
            return Mathf.Min(rawDegrees, slowZone) * finalAmount
                + Mathf.Max(0, rawDegrees - slowZone);
        }
        /// <summary>
        /// Reach bounds aiming. WorkReach is the shorter hand-to-bolt distance a session needs.
        /// Both scale with PlayerBody.Scale.
        /// </summary>
        static float Reach => 2.2f * PlayerBody.Scale;
        static float WorkReach => 1.5f * PlayerBody.Scale;
        bool legacyReverseStroke;
        bool session, wasHeld, hasTangent;
        Vector2 tangent;
        Vector2 circleSegment; float circleTime, directionEvidence, oppositeArc, initialArc;
        float flexTarget, flexAmount, flexVelocity;
        bool hasInitialArc; int screwDirection;
        int strokeDirection = 1;
        float strokeAngle, highWater, screwAngle, releaseLookUntil;
        /// <summary>
        /// These inspector values tune the gestures: pixels per stroke degree, the maximum nut
        /// stroke, the circle-to-bolt gain, and the final-turn resistance for screws and nuts.
        /// </summary>
        [Min(.2f)] public float pixelsPerDegree = 1.15f;
        [Range(50, 100)] public float strokeDegrees = 82;
        [Range(.1f, .8f)] public float circleAssistance = .40f;
        [Range(.5f, 3)] public float screwSensitivity = 1.80f;
        [Range(.2f, 1)] public float screwFinalResistance = .60f;
        [Range(.1f, .6f)] public float finalResistance = .28f;
        /// <summary>
        /// True only while the current carried item is this wrench, input is allowed and the right
        /// button is up. It also needs one of: a running session, the post-release grace, or this
        /// frame's left click landing on a bolt that BeginWork would accept.
        /// </summary>
        public static bool ConsumesLook
        {
            get
            {
                RepairWrench wrench = Current as RepairWrench;
                Mouse mouse = Mouse.current;
                if (!wrench || !wrench.InputAllowed || mouse == null ||
                    mouse.rightButton.isPressed) return false;
                if (wrench.session || Time.unscaledTime < wrench.releaseLookUntil)
                    return true;
                if (!mouse.leftButton.wasPressedThisFrame) return false;
                RepairBolt aimed = RepairBolt.Aimed(new Ray(wrench.hand.transform.position,
                    wrench.hand.transform.forward), Reach, 7, false);
                return wrench.Valid(aimed) && wrench.Near(aimed);
            }
        }
        /// <summary>
        /// Requires the wrench carried, an enabled hand, a locked cursor, no blocking menu, console
        /// or open belt, and an enabled FirstPersonController if the hand has one above it.
        /// </summary>
        bool InputAllowed => IsCarried && hand && hand.enabled &&
            Cursor.lockState == CursorLockMode.Locked && !GameSettingsMenu.BlockGameplayInput &&
            !DeveloperConsole.BlockGameplayInput && !PlayerBody.BeltOpen &&
            (!hand.GetComponentInParent<FirstPersonController>()
                || hand.GetComponentInParent<FirstPersonController>().enabled);
        bool Valid(RepairBolt bolt) => bolt && bolt.isActiveAndEnabled
                                            && bolt.Kind == drives && bolt.Seated;
        bool Near(RepairBolt bolt) => bolt && hand &&
            Vector3.Distance(bolt.transform.position, hand.transform.position) <= WorkReach;
        static string T(string english, string russian) => Loc.Russian ? russian : english;
        /// <summary>
        /// Ends the session as soon as input is blocked, the bolt stops being valid, or the hand
        /// moves beyond WorkReach.
        /// </summary>
        void Update() { if (session && (!InputAllowed || !Valid(working) || !Near(working))) EndWork(); }
        protected override bool AlignInHand => true;
        protected override Vector3 HoldOffset => new(.26f, -.24f, .50f);
        public override string Prompt => "[" + GameControls.Label(GameCommand.Interact) +
            "] " + (Loc.Russian ? "Взять " : "Take ") + Loc.T(displayName);
        /// <summary>
        /// A right click cancels first, then a left click on a valid, near bolt opens a session.
        /// Mouse delta is scaled by 900 / screen height, with the height floored at 480, so at 1080
        /// px a 100 px move counts as 83.3.
        /// </summary>
        protected override void Carry()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.rightButton.isPressed) EndWork();
            target = session ? working : RepairBolt.Aimed(new Ray(hand.transform.position,
                hand.transform.forward), Reach, 7, false);
            bool aimed = Valid(target) && Near(target);
            if (!session && aimed && mouse != null && mouse.leftButton.wasPressedThisFrame
                && !mouse.rightButton.isPressed)
                BeginWork(target);
            Vector2 mouseDelta = mouse != null ? mouse.delta.ReadValue() *
                (900f / Mathf.Max(480, Screen.height)) : Vector2.zero;
            if (session)
                ProcessMotion(mouseDelta, RepairCarryable.MouseHeld(),
                    GameControls.Held(GameCommand.Sprint), Time.deltaTime);
            else
            {
                WristAngle = Mathf.MoveTowards(WristAngle, 0, Time.deltaTime * 600);
                // Outside a session, an aimed bolt that is not yet tight becomes working, so the
                // tool half-engages over it as a preview.
                if (aimed && !target.Tight) working = target;
            }
            // engage moves at 9/s toward 1 in a session, .5 over a loose aimed bolt, and 0
            // otherwise. It blends the carried pose toward the seated pose below.
            float engageTarget = session ? 1
                               : (aimed && !target.Tight ? .5f : 0);
            engage = Mathf.MoveTowards(engage, engageTarget, Time.deltaTime * 9);
            AdvanceVisualFlex(Time.deltaTime);
            if (!Engaged) return;
            MeshFilter filter = GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return;
            Bounds bounds = filter.sharedMesh.bounds;
            Vector3 handleAxis = LongAxis();
            Vector3 boltAxis = working.transform.up;
            Quaternion model;
            // For screws, the long axis points down the bolt and the whole pose spins by the wrist
            // angle about the bolt axis.
            if (drives == Fastener.Screw)
            {
                model = Quaternion.AngleAxis(WristAngle, boltAxis) *
                    Quaternion.FromToRotation(handleAxis, -boltAxis);
            }
            else
            {
                // For nuts, the handle axis maps to the direction from hand to bolt in the bolt's
                // plane, and the thinnest mesh axis maps to the bolt axis, so the wrench lies
                // flat. If the hand sits on the bolt axis, a direction from the hand's right is
                // used instead.
                Vector3 size = bounds.size;
                Vector3 equippedHandle = size.x <= size.y && size.x <= size.z
                    ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
                Vector3 sagittal = Vector3.ProjectOnPlane(
                    working.transform.position - hand.transform.position, boltAxis).normalized;
                if (sagittal.sqrMagnitude < .01f)
                    sagittal = Vector3.Cross(boltAxis, hand.transform.right).normalized;
                model = Quaternion.AngleAxis(WristAngle, boltAxis)
                    * Quaternion.LookRotation(sagittal, boltAxis)
                    * Quaternion.Inverse(Quaternion.LookRotation(handleAxis, equippedHandle));
            }
            model = Quaternion.AngleAxis(VisualFlexAngle, boltAxis) * model;
            // grip is 88% of the projected extent out along the handle axis. Subtracting the
            // rotated, world-scaled grip places that point on the bolt, lifted .006 down to .001 ×
            // scale as Progress goes from .88 to 1.
            Vector3 grip = bounds.center + handleAxis * (Vector3.Dot(bounds.extents, handleAxis) * .88f);
            float handoffFit = Mathf.InverseLerp(.88f, 1, working.Progress);
            Vector3 seat = working.transform.position + boltAxis
                * (Mathf.Lerp(.006f, .001f, handoffFit) * PlayerBody.Scale)
                - model * Vector3.Scale(grip, transform.lossyScale);
            transform.SetPositionAndRotation(Vector3.Lerp(transform.position, seat, engage),
                Quaternion.Slerp(transform.rotation, model, engage));
        }
        /// <summary>
        /// Clears the session, the blend, both bolt references and all angle and flex state, so
        /// picking the wrench up again starts neutral.
        /// </summary>
        protected override void OnPutAway()
        {
            EndWork(); engage = 0; working = target = null; WristAngle = strokeAngle = screwAngle = highWater = 0;
            releaseLookUntil = 0;
            flexTarget = flexAmount = flexVelocity = 0;
        }
        /// <summary>
        /// The checks follow BeginWork's order: aim, matching kind, seated, then distance. A
        /// dismantling bolt at zero progress either sends the player to the next fastener or offers
        /// module removal. Otherwise the stage shown follows the Progress thresholds .6 and .88.
        /// </summary>
        protected override string CarryHint
        {
            get
            {
                if (!target) return T("Aim at a fitted fastener", "Наведитесь на установленное крепление");
                if (target.Kind != drives) return T("Use the matching tool", "Возьмите подходящий инструмент");
                if (!target.Seated) return target.SeatingHint;
                if (!Near(target)) return T("Move closer to the fastener", "Подойдите ближе к креплению");
                if (target.Dismantling && target.Progress <= .0001f)
                {
                    AurinkoModule module = target.GetComponentInParent<AurinkoModule>();
                    if (!module || !module.CanRemove)
                        return T("LOOSE [RMB] Move to the next fastener",
                                 "ОТКРУЧЕНО [ПКМ] Перейдите к следующему креплению");
                    return "[" + GameControls.Label(GameCommand.Interact) +
                        "] " + T("Remove module / tool returns to toolbox",
                                 "Снять деталь / инструмент вернётся в тулбокс");
                }
                string state = target.Tight ? T("TIGHT", "ЗАТЯНУТО")
                    : target.Progress >= .88f ? T("FINAL TURN [RESISTANCE]", "ПОСЛЕДНИЙ ДОРОВОТ [СОПРОТИВЛЕНИЕ]")
                    : target.Progress >= .6f ? T("CLAMP THE MODULE", "ПРИЖМИТЕ ДЕТАЛЬ")
                    : T("CATCH THE THREAD", "ПРИХВАТИТЕ РЕЗЬБУ");
                if (target.Dismantling)
                    state = T("DISMANTLE [", "РАЗБОРКА [") + (drives == Fastener.Nut
                        ? T("DRAG LEFT TO LOOSEN", "ВЕДИТЕ ВЛЕВО, ЧТОБЫ ОТКРУТИТЬ")
                        : T("TURN COUNTER-CLOCKWISE TO LOOSEN", "КРУТИТЕ ПРОТИВ ЧАСОВОЙ СТРЕЛКИ")) + "]";
                string control = !session
                    ? T("[LMB] Engage tool", "[ЛКМ] Установить инструмент")
                    : drives == Fastener.Nut
                    ? T("[LMB] Right: tighten / left: loosen / release to reset",
                        "[ЛКМ] Вправо: затянуть / влево: открутить / отпустите для возврата")
                    : T("[LMB] Circle: clockwise tighten / counter-clockwise loosen",
                        "[ЛКМ] Круг: по часовой затянуть / против открутить");
                return control + "\n" + state +
                    $"  {Mathf.RoundToInt(target.Progress * 100)}%" +
                    (session ? "\n" + T("[RMB] Leave", "[ПКМ] Отойти") : "");
            }
        }
        /// <summary>
        /// When the carrier targets a removable AurinkoModule, the base footer is replaced by a
        /// Drop hint, which is hidden while the settings menu or belt blocks input.
        /// </summary>
        protected override void OnGUI()
        {
            if (InteractionHud.Suppressed) return;
            PlayerInteractor carrier = hand ? hand.GetComponentInParent<PlayerInteractor>() : null;
            if (IsCarried && carrier && carrier.CurrentTarget is AurinkoModule module && module.CanRemove)
            {
                if (!GameSettingsMenu.BlockGameplayInput && !PlayerBody.BeltOpen)
                    InteractionHud.Footer(Loc.F("[{0}] Drop",
                        GameControls.Label(GameCommand.Throw)));
                return;
            }
            base.OnGUI();
        }
    }
}
