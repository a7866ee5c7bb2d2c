/*
 * Builds the operator's first-person body and tool belt. Start loads the body rig, builds a waist
 * band and hangs each available tool prefab on its own holder; GrantPistol can add a pistol later.
 * While the toolbox command is held and gameplay input is usable, Update keeps the belt open and
 * look frozen, and mouse motion or scroll moves a fractional choice that rounds to a slot.
 * Releasing the key either hangs the carried tool back on the belt or takes the chosen tool.
 * LateUpdate keeps the belt at the controller's centre and poses the rig's walk and hands around
 * the carried item, while a static instance exposes scale and belt state to other code.
 */
using System.Collections.Generic;
using System.Text;
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// The operator's body: the cosmonaut seen in first person and the tool belt around its waist.
    /// Hold the toolbox key to open the belt, move the mouse to choose, and release it to take that tool
    /// or to hang the one in hand back on the belt.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerBody : MonoBehaviour
    {
        [Tooltip("Tool models hung on the belt. Without a wrench model the shop catalog's is used.")]
        public GameObject wrench, screwdriver, hammer;

        /// <summary>
        /// The label is also the slot's identity, since GrantPistol finds its slot by "PISTOL". The
        /// tool may be missing or destroyed, and holder is the belt transform the tool hangs from.
        /// </summary>
        private sealed class Slot { public string label; public RepairCarryable tool; public Transform holder; }

        /// <summary>
        /// Holds the most recently awakened body. It is cleared on destroy only if it still points
        /// here, and it is reset at subsystem registration so a new play session starts without a
        /// stale reference.
        /// </summary>
        private static PlayerBody active;
        private readonly List<Slot> slots = new List<Slot>();
        private FirstPersonController controller;
        private CharacterController motion;
        private CosmonautBodyRig rig;
        private Transform belt;
        private bool open;
        private int selected;
        /// <summary>
        /// The mouse moves choice continuously, and selected is choice rounded to a slot index.
        /// Gait accumulates the walking phase for the rig, and handsFullUntil is the time at which
        /// the "Hands full" prompt stops showing.
        /// </summary>
        private float choice, gait, handsFullUntil;

        private static string T(string english, string russian) => Loc.Russian ? russian : english;

        /// <summary>The operator's size; reaches and effects scale with it.</summary>
        public static float Scale => active ? active.transform.lossyScale.y : 1f;
        public static bool BeltOpen => active && active.open;

        /// <summary>
        /// True only when the item in hand is one of this belt's own tools; props and other
        /// carryables have no slot.
        /// </summary>
        public bool CanStowCarriedTool => isActiveAndEnabled && SlotOf(RepairCarryable.Current) != null;

        /// <summary>Hangs the tool in hand back on the belt.</summary>
        public bool TryStowCarriedTool() => isActiveAndEnabled && Stow(RepairCarryable.Current, true);

        private void Awake()
        {
            active = this;
            controller = GetComponent<FirstPersonController>();
            motion = GetComponent<CharacterController>();
        }

        private void Start()
        {
            var assets = Resources.Load<CosmonautBodyAssets>("CosmonautBodyAssets");
            // Without the assets or their model, rig stays null and LateUpdate skips all posing,
            // but the belt is still built.
            if (assets && assets.model) rig = new CosmonautBodyRig(transform, assets);
            BuildBelt(assets ? assets.material : null);
            if (!wrench)
            {
                var catalog = Resources.Load<ShopCatalog>("ShopCatalog");
                if (catalog) wrench = catalog.wrench;
            }
            // The order of the AddTool calls is the order in which the belt lists its slots.
            // Angles are degrees around the waist from the front: wrench 70, screwdriver 35,
            // hammer -70, and the pistol later at -35.
            if (wrench) AddTool("WRENCH", Driver(wrench, "Wrench", "WRENCH", Fastener.Nut), 70f);
            if (screwdriver) AddTool("SCREWDRIVER", Driver(screwdriver, "Screwdriver", "SCREWDRIVER", Fastener.Screw), 35f);
            if (hammer) AddTool("HAMMER", Tool<RepairTool>(hammer, "Hammer"), -70f);
        }

        // An elliptical band at the waist with a holder for each tool.
        private void BuildBelt(Material material)
        {
            var band = new GameObject("Cosmonaut / tool belt") { layer = gameObject.layer };
            belt = band.transform;
            belt.SetParent(transform, false);
            band.AddComponent<MeshFilter>().sharedMesh = SuitMesh.Lathe("Cosmonaut / tool belt", 20,
                new SuitMesh.Ring(-.04f, .2f, .16f, 0f, -.02f), new SuitMesh.Ring(.04f, .2f, .16f, 0f, -.02f));
            var renderer = band.AddComponent<MeshRenderer>();
            if (material) renderer.sharedMaterial = material;
        }

        private RepairWrench Driver(GameObject prefab, string name, string label, Fastener drives)
        {
            var tool = Tool<RepairWrench>(prefab, name);
            tool.displayName = label;
            tool.drives = drives;
            return tool;
        }

        /// <summary>
        /// Reuses the instance's own component of that type when the prefab has one, and otherwise
        /// adds one to the new instance.
        /// </summary>
        private static TTool Tool<TTool>(GameObject prefab, string name) where TTool : RepairCarryable
        {
            GameObject item = Instantiate(prefab);
            item.name = name;
            TTool tool = item.GetComponent<TTool>();
            return tool ? tool : item.AddComponent<TTool>();
        }

        private void AddTool(string label, RepairCarryable tool, float angle)
        {
            var holder = new GameObject("Tool belt / " + label.ToLowerInvariant()).transform;
            holder.SetParent(belt, false);
            // Holders sit on an ellipse 0.23 wide sideways and 0.19 deep, shifted 0.02 back and
            // 0.04 down. For 70°, x = 0.9397·0.23 ≈ 0.216 and z = 0.342·0.19 − 0.02 ≈ 0.045.
            holder.localPosition = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * .23f, -.04f, Mathf.Cos(angle * Mathf.Deg2Rad) * .19f - .02f);
            slots.Add(new Slot { label = label, tool = tool, holder = holder });
            // A new tool starts hung on the belt, silently.
            Stow(tool, false);
        }

        private Slot SlotOf(RepairCarryable item) => item ? slots.Find(slot => slot.tool == item) : null;
        /// <summary>
        /// A slot counts as on the belt only while its tool exists and hangs from this slot's own
        /// holder; a tool in hand or dropped elsewhere does not.
        /// </summary>
        private static bool OnBelt(Slot slot) => slot.tool && slot.tool.Holder == slot.holder;

        private bool Stow(RepairCarryable item, bool audible)
        {
            Slot slot = SlotOf(item);
            if (slot == null) return false;
            // Hangs the item 0.1 below its holder, turned so that its long axis points down.
            item.Holster(slot.holder, Vector3.down * .1f, Quaternion.FromToRotation(item.LongAxis(), Vector3.down));
            if (audible) GameAudio.Carried(item, true);
            return true;
        }

        /// <summary>Adds the pistol to the belt; false while its model is unavailable.</summary>
        public bool GrantPistol()
        {
            // If the pistol slot exists but its tool is gone, a new pistol refills that slot and
            // keeps its place and order. A first grant appends a new slot instead.
            Slot slot = slots.Find(entry => entry.label == "PISTOL");
            if (slot != null && slot.tool) return true;
            var content = Resources.Load<LanriRaContent>("LanriRaContent");
            if (!content || !content.pistolPrefab) return false;
            var pistol = Tool<PlayerPistol>(content.pistolPrefab, "Pistol");
            if (slot == null) AddTool("PISTOL", pistol, -35f);
            else { slot.tool = pistol; Stow(pistol, false); }
            return true;
        }

        public void SetNoclipHidden(bool hidden)
        {
            if (rig != null)
                foreach (Renderer part in rig.Model.GetComponentsInChildren<Renderer>(true)) part.enabled = !hidden;
            if (belt)
                foreach (Renderer part in belt.GetComponentsInChildren<Renderer>(true)) part.enabled = !hidden;
        }

        private void Update()
        {
            // If any of these conditions fails while the belt is open, held becomes false and the
            // belt closes without choosing, because usable is false.
            bool usable = controller && controller.isActiveAndEnabled && !controller.Noclip && slots.Count > 0 &&
                Cursor.lockState == CursorLockMode.Locked && !GameSettingsMenu.BlockGameplayInput;
            bool held = usable && GameControls.Held(GameCommand.Toolbox);
            if (held && !open) OpenBelt();
            else if (!held && open) CloseBelt(usable);
            Mouse mouse = Mouse.current;
            if (!open || mouse == null) return;
            float scroll = RepairCarryable.Scroll();
            // Every 90 units of horizontal mouse motion moves one slot, and each scroll notch
            // moves one slot the other way. The clamp keeps the rounded index within the list:
            // with three slots, choice stays between -0.49 and 2.49, so 1.6 rounds to 2.
            choice += mouse.delta.ReadValue().x / 90f - (scroll > 0f ? 1f : scroll < 0f ? -1f : 0f);
            choice = Mathf.Clamp(choice, -.49f, slots.Count - .51f);
            selected = Mathf.RoundToInt(choice);
        }

        private void OpenBelt()
        {
            open = true;
            FirstPersonController.LookFrozen = true;
            Slot inHand = SlotOf(RepairCarryable.Current);
            // Opening starts on the slot of the tool in hand if there is one; otherwise it starts
            // on the last choice, clamped to the slot list.
            selected = inHand != null ? slots.IndexOf(inHand) : Mathf.Clamp(selected, 0, slots.Count - 1);
            choice = selected;
            GameAudio.Ui(Sound.ToolboxOpen);
        }

        // Releasing the key acts on the chosen holder: put the tool in hand back, or take the chosen one.
        private void CloseBelt(bool choose)
        {
            open = false;
            FirstPersonController.LookFrozen = false;
            if (!choose) return;
            Slot slot = slots[selected];
            RepairCarryable carried = RepairCarryable.Current;
            if (carried && carried == slot.tool) { Stow(carried, true); return; }
            // A slot whose tool is in hand, missing or elsewhere offers nothing to take.
            if (!OnBelt(slot)) return;
            // The carried item is stowed before the prop check, so it must be a belt tool. If it
            // is not a belt tool, or a prop is held, "Hands full" shows for 1.5 s and nothing is
            // taken.
            if ((carried && !Stow(carried, true)) || HeldProp.Holding) { handsFullUntil = Time.time + 1.5f; return; }
            slot.tool.Unholster();
        }

        private void LateUpdate()
        {
            // The belt tracks the controller's centre, so it follows any change made to that
            // centre.
            if (motion && belt) belt.localPosition = motion.center;
            if (rig == null) return;
            float dt = Time.deltaTime;
            Vector3 velocity = motion ? motion.velocity : Vector3.zero;
            // Speed is divided by scale so a larger body walks with the same stride. For example,
            // at scale 2 and 3.5 m/s, speed is 1.75 and walk is 0.5, because walk reaches 1 at a
            // scaled speed of 3.5.
            float speed = new Vector2(velocity.x, velocity.z).magnitude / Mathf.Max(.1f, Scale);
            float walk = Mathf.Clamp01(speed / 3.5f);
            gait += dt * speed * 2.4f;
            // With no controller, or a disabled one, the body is posed as grounded.
            bool grounded = !motion || !motion.enabled || motion.isGrounded;
            rig.SetViewPitch(controller.Pitch, controller.CrouchAmount);
            rig.Animate(gait, walk, velocity, controller.CrouchAmount, grounded, velocity.y, dt);
            // Hands follow what is carried: the pistol's grips, the turning wrench, or any other item.
            RepairCarryable item = RepairCarryable.Current;
            if (item is PlayerPistol pistol)
                rig.PoseHands(pistol.LeftHandTarget, pistol.RightGrip, gait, walk, dt, pistol.RightHandRotation);
            else if (item is RepairWrench tool)
            {
                rig.PoseHands(null, tool.HandleGrip, gait, walk, dt);
                // The wrist twists only while the wrench is actually working a fastener.
                if (tool.Working) rig.TwistRightWrist(tool.WorkAxis, tool.WristAngle);
            }
            else rig.PoseHands(null, item ? item.RendererBounds().center : (Vector3?)null, gait, walk, dt);
        }

        private void OnGUI()
        {
            if (!open)
            {
                // The brief "Hands full" notice appears just below the screen centre, and only
                // while the belt is closed.
                if (Time.time < handsFullUntil) InteractionHud.Prompt(Screen.width / 2f, Screen.height / 2f + 24f, Loc.T("Hands full"), 17);
                return;
            }
            var text = new StringBuilder(Loc.T("TOOL BELT"));
            for (int i = 0; i < slots.Count; i++)
            {
                Slot slot = slots[i];
                // A tool in hand reads "IN HAND" even when its slot's holder is empty; a slot with
                // neither a tool in hand nor one on the belt reads empty.
                string state = slot.tool && slot.tool.IsCarried ? Loc.T("IN HAND") : OnBelt(slot) ? Loc.T("ON BELT") : Loc.T("(empty)");
                text.Append('\n').Append(i == selected ? "> " : "   ").Append(Loc.T(slot.label)).Append("   ").Append(state);
            }
            text.Append('\n').Append(Loc.T("Move the mouse to choose"));
            text.Append('\n').Append('[').Append(GameControls.Label(GameCommand.Toolbox)).Append("] ").Append(ReleaseHint);
            InteractionHud.Prompt(Screen.width / 2f, Screen.height * .56f, text.ToString(), 17);
        }

        private string ReleaseHint
        {
            get
            {
                // This is read only while the belt is open, and the belt opens only when there are
                // slots, so selected is a valid index.
                Slot slot = slots[selected];
                if (slot.tool && slot.tool.IsCarried) return T("Release: put back on the belt", "Отпустите: повесить на пояс");
                return OnBelt(slot) ? T("Release: take", "Отпустите: взять") : T("Release: close", "Отпустите: закрыть");
            }
        }

        /// <summary>
        /// Closing here without choosing releases the look freeze, which would otherwise stay set
        /// because Update no longer runs while the component is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (!open) return;
            open = false;
            FirstPersonController.LookFrozen = false;
        }

        private void OnDestroy() { if (active == this) active = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { active = null; }
    }
}
