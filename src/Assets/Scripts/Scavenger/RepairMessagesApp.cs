/*
 * Runs the repair-order message window on the in-game computer desktop. Orders are built once, on
 * the first Open, from the active RepairRobotDropper: six story orders, then a final dismantle
 * order, then one random endless order once all seven are completed and the finale is collected.
 * Update polls the terminal pointer for clicks and hover, and TrackDelivery watches the robot
 * dropped for the accepted order until it is repaired or dismantled, then pays credits and moves
 * the queue on. Refresh redraws all text from the orders list, the selection and the language, and
 * Loc.Changed calls it while the component is enabled. The salvage helpers report which missing
 * parts are not yet covered by cargo, props or scrap tubes.
 */
using System.Collections.Generic;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.UIElements;
using MoonThemedGame.Audio;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// The class reads several sibling components through GetComponent (PcMonitorTerminal,
    /// ScavengerLink and the other desktop apps), and the attribute keeps a single instance per
    /// GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RepairMessagesApp : MonoBehaviour
    {
        /// <summary>
        /// Shown as the customer in every queue row and in the detail header, except on the
        /// dismantle order, which uses the finale content's customer instead.
        /// </summary>
        private const string Company = "PALE HORSE CO.";
        /// <summary>
        /// Used only for orders whose storyReward stays at -1, which are the endless orders; for
        /// example, three missing slots pay 3 * 2 = 6 credits.
        /// </summary>
        private const int CreditsPerMissingPart = 2;
        /// <summary>
        /// Six story orders plus the finale. This value also sizes the rows and strikes arrays and
        /// is the endless order's list index, so the endless order sits at index 7.
        /// </summary>
        private const int StoryOrderCount = 7;
        /// <summary>
        /// Indexed by story number 0 to 5 in Open, so it needs at least as many entries as
        /// InitialOrders.
        /// </summary>
        private static readonly int[] StoryRewards = { 15, 20, 25, 30, 40, 50 };
        /// <summary>
        /// For each story order, the part prefab names and how many of each must be missing.
        /// SelectMainSlots matches them against prefab.name, and Open pairs story i with robot type
        /// i modulo the number of types. No part name repeats within one order, so no slot is
        /// picked twice.
        /// </summary>
        private static readonly (string Part, int Quantity)[][] InitialOrders =
        {
            new[] { ("Wheel", 2), ("Battery", 1) },
            new[] { ("Headlights", 1), ("Window_Robot", 1) },
            new[] { ("Back_Body_Robot", 1), ("Wheel", 3) },
            new[] { ("Battery", 1), ("Headlights", 1), ("Window_Robot", 1) },
            new[] { ("Back_Body_Robot", 1), ("Headlights", 1), ("Wheel", 2) },
            new[] { ("Battery", 1), ("Window_Robot", 1), ("Wheel", 3) }
        };
        private PcMonitorTerminal terminal;
        private RepairRobotDropper dropper;
        private RepairRobotTarget delivery;
        /// <summary>
        /// The order now in progress, or null. It is set only by Accept and the debug starters, and
        /// it is cleared by TrackDelivery once the robot is finished or gone.
        /// </summary>
        private Order accepted;
        private VisualElement desktopRoot;
        private VisualElement window;
        private VisualElement preview;
        private VisualElement endlessSection;
        private Label heading;
        private Label queueHeading;
        private Label close;
        private Label customer;
        private Label parts;
        private Label description;
        private Label reward;
        private Label accept;
        private Label endlessHeading;
        private Label endlessRow;
        private Label reroll;
        /// <summary>
        /// Index layout: 0 to 5 are story orders, 6 is the dismantle finale and 7 is the endless
        /// order once unlocked. Open fills the list only while it is empty.
        /// </summary>
        private readonly List<Order> orders = new List<Order>();
        private readonly Label[] rows = new Label[StoryOrderCount];
        private readonly VisualElement[] strikes = new VisualElement[StoryOrderCount];
        /// <summary>
        /// Unseeded, so the endless robot type, missing slots and description text differ from run
        /// to run.
        /// </summary>
        private readonly System.Random endlessRandom = new System.Random();
        private int EndlessIndex => StoryOrderCount;
        private bool HasEndless => orders.Count > EndlessIndex;
        /// <summary>
        /// Index into orders. ValidateSelection moves it onto a visible order before Refresh and
        /// RefreshAction read orders[selected].
        /// </summary>
        private int selected;
        /// <summary>
        /// Preview spin in degrees. Update advances it while the terminal is focused, and the
        /// preview's draw callback reads it.
        /// </summary>
        private float yaw = 30f;
        /// <summary>
        /// Endless unlock needs this flag as well as all seven orders completed. It is set by
        /// FinaleCollected, by endless game mode in Open and by the testing menu.
        /// </summary>
        private bool finaleCollected;
        private bool debugAllOrders;
        /// <summary>
        /// Serialized count of completions. Accept uses it to give the next story step its number
        /// (completedOrders + 1), so after two completions the third drop is configured as step 3.
        /// </summary>
        [SerializeField, Min(0)] private int completedOrders;

        /// <summary>
        /// Indexed by Order.descriptionIndex: story orders use their story number, endless orders a
        /// random index. The two short endless variants may be null, as in the fourth entry, and
        /// Refresh then falls back to the full text.
        /// </summary>
        private static readonly (string Russian, string English, string RussianEndless, string EnglishEndless)[] OrderDescriptions =
        {
            ("У этого ведра с гвоздями постоянно отваливаются колеса. Забейте их молотком предварительно, чтоб даже после удара метеоритом по нему колеса остались на месте!",
                "The wheels keep falling off this bucket of bolts. Hammer them in so they stay put even after a meteorite hits it!",
                "Закрепите детали так, чтоб даже после удара метеоритом они остались на месте!",
                "Secure the parts so they stay put even after a meteorite hits the bot!"),
            ("У робота разбито стекло и отсутствует блок фар. Просьба заменить оба элемента и проверить видимость. В журнале последней экспедиции фигурируют стена гаража и команда «Полный вперёд». Судя по отметкам времени, именно в таком порядке.",
                "The robot has a broken windshield and a missing headlight assembly. Please replace both and check visibility. The last expedition log mentions a garage wall and the command ‘Full speed ahead’. Judging by the timestamps, in that order.",
                "В журнале последней экспедиции фигурируют стена гаража и команда «Полный вперёд». Судя по отметкам времени, именно в таком порядке.",
                "The last expedition log mentions a garage wall and the command ‘Full speed ahead’. Judging by the timestamps, in that order."),
            ("Требуется полный ремонт задней части робота. Напоминаем, что использование робота в качестве наживки для водной фауны не предусмотрено.",
                "The rear of the robot requires a complete overhaul. A reminder that this robot is not intended for use as bait for aquatic wildlife.",
                "Напоминаем, что использование робота в качестве наживки для водной фауны не предусмотрено.",
                "A reminder that this robot is not intended for use as bait for aquatic wildlife."),
            ("Требование о ремонте №188. История поломок показывает, что в экспедициях этот робот регулярно теряет именно те детали, которые дороже всего заменить и проще всего снять.",
                "Repair requisition No. 188. The maintenance records show that on expeditions this robot regularly loses the parts that are most expensive to replace and easiest to remove.", null, null),
            ("Требуется ремонт поискового дрона. Для допуска к следующей экспедиции в глубины Хоксис-4 передние фары должны быть исправны.",
                "The search drone needs repairs. Its headlights must be operational before it can be cleared for the next expedition into the depths of Hoxxes IV.",
                "Завершите ремонт до отправки следующей экспедиции в глубины Хоксис-4.",
                "Complete the repairs before the next expedition into the depths of Hoxxes IV."),
            ("Требование о комплексном ремонте ходовой части, аккумулятора и лобового стекла. Несмотря на название этой модели, на нём не рекомендуется делать «кикфлип».",
                "Repair requisition for the running gear, battery and windshield. Despite the model name, we advise against attempting a kickflip with it.",
                "Напоминаем, что кикфлип не входит в программу испытаний после ремонта.",
                "A reminder that kickflips are not part of the post-repair test procedure.")
        };

        public int CompletedOrders => completedOrders;
        /// <summary>
        /// Uses Unity's object truth test on delivery, so a destroyed robot counts as no active
        /// order even while accepted is still set.
        /// </summary>
        public bool HasActiveOrder => accepted != null && delivery;
        public bool HasSalvageOrder => isActiveAndEnabled && HasActiveOrder && !accepted.dismantle;
        /// <summary>
        /// An order is unlocked when every earlier order is completed. The loop stops at
        /// StoryOrderCount, so index 3 needs orders 0 to 2 done, and the endless index 7 needs 0 to
        /// 6. The debug flag opens indexes 0 to 6 only; the endless order still needs all seven
        /// completed.
        /// </summary>
        public bool IsOrderUnlocked(int index)
        {
            if (index < 0 || index >= orders.Count) return false;
            if (debugAllOrders && index < StoryOrderCount) return true;
            for (int i = 0; i < Mathf.Min(index, StoryOrderCount); i++)
                if (!orders[i].completed) return false;
            return true;
        }
        /// <summary>
        /// Completed orders stay listed even if an earlier one is later marked incomplete, as
        /// DebugStartOrder does.
        /// </summary>
        private bool OrderVisible(int index) => index >= 0 && index < orders.Count && (orders[index].completed || IsOrderUnlocked(index));
        /// <summary>
        /// Returns the first order that is unlocked and not completed. When none exists it keeps
        /// the current selection clamped into range, which gives 0 for an empty list.
        /// </summary>
        private int NextAvailableOrder()
        {
            for (int i = 0; i < orders.Count; i++)
                if (!orders[i].completed && IsOrderUnlocked(i)) return i;
            return Mathf.Clamp(selected, 0, Mathf.Max(0, orders.Count - 1));
        }
        private void ValidateSelection() { if (!OrderVisible(selected)) selected = NextAvailableOrder(); }
        /// <summary>
        /// The window counts as open only while its display is Flex. Close sets None, and Build
        /// starts it hidden.
        /// </summary>
        public bool IsOpen => window != null && window.style.display == DisplayStyle.Flex;

        /// <summary>
        /// Clears the map first, so callers get an empty map when there is no order, the order is a
        /// dismantle or the delivered robot has been destroyed. Otherwise the robot reports
        /// prefab-to-missing-count entries.
        /// </summary>
        internal void GetSalvageNeeds(Dictionary<GameObject, int> counts)
        {
            counts.Clear();
            if (accepted == null || accepted.dismantle || !delivery) return;
            delivery.FillMissingParts(counts);
        }

        /// <summary>
        /// Starts from the robot's needs and subtracts what is already available in this scene.
        /// Each cargo item and each loose RepairPartProp covers one unit, and each scrap tube
        /// covers as many as it holds. For example, 3 missing wheels with one in cargo and a tube
        /// holding one leaves 1.
        /// </summary>
        internal void GetUnstockedSalvageNeeds(Dictionary<GameObject, int> counts)
        {
            GetSalvageNeeds(counts);
            var field = GetComponent<ScavengerLink>()?.Salvage;
            if (field)
                foreach (var part in field.Cargo)
                    Cover(part);

            foreach (var prop in FindObjectsByType<RepairPartProp>(FindObjectsSortMode.None))
                if (prop.gameObject.scene == gameObject.scene)
                    Cover(prop.prefab);

            // Cover writes through the dictionary indexer, and doing that while enumerating
            // counts.Keys would invalidate the enumerator, so the tube loop walks a copy of the
            // keys.
            var neededParts = new List<GameObject>(counts.Keys);
            foreach (var tube in FindObjectsByType<ScrapTubeDelivery>(FindObjectsSortMode.None))
                if (tube.gameObject.scene == gameObject.scene)
                    foreach (var part in neededParts)
                        Cover(part, tube.CountPrefab(part));

            // Lowers only entries that are already in the map and never goes below zero, so parts
            // the robot does not need, or null prefabs, are ignored and keys are never removed.
            void Cover(GameObject prefab, int quantity = 1)
            {
                if (prefab && counts.TryGetValue(prefab, out int missing))
                    counts[prefab] = Mathf.Max(0, missing - quantity);
            }
        }
        private void Awake() => terminal = GetComponent<PcMonitorTerminal>();
        /// <summary>
        /// The subscription lives only while the component is enabled, so language changes redraw
        /// the window without leaving a handler on a disabled component.
        /// </summary>
        private void OnEnable() => Loc.Changed += Refresh;
        private void OnDisable() { Loc.Changed -= Refresh; Close(); }
        public void Close()
        {
            if (window != null) window.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// TrackDelivery runs before any UI check, so an accepted order completes and pays even
        /// while the window is hidden or another app owns the screen.
        /// </summary>
        private void Update()
        {
            if (DeveloperConsole.BlockGameplayInput) return;
            TrackDelivery();
            // While the route map or the LanriRa app is open, this window ignores clicks and
            // hover, because those apps handle the pointer.
            if ((terminal && terminal.RouteMapOpen) || GetComponent<
                LanriRaApp>()?.IsOpen == true) return;
            if (!terminal || terminal.Root == null) return;
            // Rebuilds the whole window when the terminal's root element changes, because the old
            // tree belongs to the previous root.
            if (desktopRoot != terminal.Root) Build();

            // Clicks and hover count only when the terminal is focused, its pointer is active and
            // the computer is logged in.
            bool interactive = terminal.IsFocused && terminal.PointerActive && PcLogin.IsUnlocked(terminal);
            Vector2 pointer = terminal.PointerPosition;
            if (interactive && ShopApp.Clicked())
            {
                // The desktop icon toggles the window. Otherwise clicks are tested in a fixed
                // order: close, accept, reroll, endless row and then the story rows, and only the
                // first hit acts.
                if (terminal.HoveredIcon == "messages")
                {
                    if (IsOpen) Close(); else Open();
                }
                else if (IsOpen)
                {
                    if (close.worldBound.Contains(pointer)) Close();
                    else if (accept.worldBound.Contains(pointer)) Accept();
                    else if (HasEndless && IsOrderUnlocked(EndlessIndex) && reroll.worldBound.Contains(pointer)) RerollEndless();
                    else if (HasEndless && IsOrderUnlocked(EndlessIndex) && endlessRow.worldBound.Contains(pointer))
                    { selected = EndlessIndex; Refresh(); }
                    else for (int i = 0; i < rows.Length; i++)
                    {
                        // Only visible rows can be selected, so clicking the hidden slot of a
                        // locked order does nothing.
                        int index = i;
                        if (!OrderVisible(index)) continue;
                        if (rows[i].worldBound.Contains(pointer))
                        { selected = index; Refresh(); break; }
                    }
                }
            }

            if (!IsOpen) return;
            close.style.color = interactive && close.worldBound.Contains(pointer) ? Color.white : ShopApp.Muted;
            // A row gets the bright border when it is selected or hovered, but never while its
            // order is hidden.
            for (int i = 0; i < rows.Length; i++)
                ShopApp.Border(rows[i], OrderVisible(i) && (selected == i || interactive && rows[i].worldBound.Contains(pointer)) ? ShopApp.Text : ShopApp.Edge);
            // Only close, accept and the story rows produce hover sounds. When several rows could
            // match, the last match in the loop wins.
            VisualElement hovered = null;
            if (interactive)
            {
                if (close.worldBound.Contains(pointer)) hovered = close;
                else if (accept.worldBound.Contains(pointer)) hovered = accept;
                else foreach (var row in rows) if (row.worldBound.Contains(pointer)) hovered = row;
            }
            GameAudio.Hover(this, hovered, Sound.Icon);
            if (hovered != null && interactive && ShopApp.Clicked()) GameAudio.Ui(Sound.Icon);

            // Runs every frame so the accept label follows changes in dropper.CanDropOrder that
            // happen without a click.
            RefreshAction();
            if (terminal.IsFocused)
            {
                // Spins at 60 degrees per second while the pointer is over the preview and 12
                // otherwise; at 60 frames per second that adds 1 or 0.2 degrees per frame.
                yaw += Time.deltaTime * (interactive && preview.worldBound.Contains(pointer) ? 60f : 12f);
                preview.MarkDirtyRepaint();
            }
        }

        /// <summary>Open the messages desktop app from the live computer.</summary>
        internal void Open()
        {
            if (!terminal || terminal.Root == null) return;
            if (desktopRoot != terminal.Root) Build();
            // Closes the other desktop apps so only this window is shown.
            GetComponent<MoonFinderApp>()?.Close();
            GetComponent<MoneyGetApp>()?.Close();
            GetComponent<
                LanriRaApp>()?.Close();
            GetComponent<
                RoutePlannerApp>()?.Close();
            if (TryGetComponent<ShopApp>(out var shop)) shop.Close();
            if (TryGetComponent<SatelliteConsoleApp>(out var satellite)) satellite.Close();
            // Orders are built once, and only when the active dropper belongs to this scene and
            // has a robot prefab and part list. If it does not, the list stays empty and Refresh
            // shows the offline text.
            if (orders.Count == 0)
            {
                dropper = RepairRobotDropper.Active;
                if (dropper && dropper.gameObject.scene == gameObject.scene && dropper.robotPrefab && dropper.parts != null)
                {
                    var definitions = dropper.RobotTypes;
                    // Robot types are cycled by story number; with four types, story 5 uses type
                    // 1. A type with no slots skips its story order.
                    for (int story = 0; story < InitialOrders.Length && definitions.Count > 0; story++)
                    {
                        var definition = definitions[story % definitions.Count];
                        var slots = RepairRobotTarget.FindSlots(definition.prefab.transform, definition.parts);
                        if (slots.Count > 0)
                            orders.Add(BuildOrder(SelectMainSlots(story, definition, slots), definition, story, StoryRewards[story]));
                    }
                    // The finale is appended only when all six story orders were built. It has no
                    // missing slots, description 0, reward 0 and the dismantle flag.
                    if (orders.Count == InitialOrders.Length)
                    {
                        Order finale = BuildOrder(System.Array.Empty<int>(), dropper.DefaultDefinition, 0, 0);
                        finale.dismantle = true;
                        orders.Add(finale);
                        // In endless game mode the story is treated as finished: all seven are
                        // completed, the count is set to seven, the finale counts as collected and
                        // the endless order is added at once.
                        if (StationRun.Mode == StationGameMode.Endless)
                        {
                            foreach (var order in orders) order.completed = true;
                            completedOrders = StoryOrderCount;
                            finaleCollected = true;
                            UnlockEndlessIfReady();
                        }
                    }
                }
            }
            // The screen cursor is brought to the front after the window, so it keeps drawing
            // above it.
            window.style.display = DisplayStyle.Flex;
            window.BringToFront();
            desktopRoot.Q("screen-cursor")?.BringToFront();
            Refresh();
        }

        /// <summary>
        /// Counts missing slots per part type and hides their visuals from the wireframe. For
        /// example, missing slots {0, 2} that both hold part 1 give counts[1] = 2, and any mesh
        /// under those two visuals is left out of the wireframe. An empty missing array, as for the
        /// finale, draws the whole robot. The default storyReward of -1 makes Reward pay per
        /// missing part.
        /// </summary>
        private Order BuildOrder(int[] missing, RepairRobotDefinition robot, int descriptionIndex, int storyReward = -1)
        {
            var slots = RepairRobotTarget.FindSlots(robot.prefab.transform, robot.parts);
            var counts = new int[robot.parts.Length];
            var hidden = new List<Transform>(missing.Length);
            foreach (int slot in missing)
            {
                counts[slots[slot].part]++;
                hidden.Add(slots[slot].visual.transform);
            }

            var frame = ShopApp.BuildWireframe(robot.prefab,
                mesh =>
                {
                    foreach (var target in hidden)
                        if (mesh.IsChildOf(target)) return false;
                    return true;
                });
            return new Order { robot = robot, missingSlots = missing, missingCounts = counts, frame = frame, storyReward = storyReward, descriptionIndex = descriptionIndex };
        }

        /// <summary>
        /// For each required part name, takes the first matching slots in slot order until the
        /// quantity is met. If any requirement cannot be met on this robot, the whole pick is
        /// replaced by RepairDamagePlan.Select using the dropper's minimum and maximum and the
        /// value 7301 + orderIndex * 7919, which is 15220 for order 1. The local list shadows the
        /// selected field.
        /// </summary>
        private int[] SelectMainSlots(int orderIndex, RepairRobotDefinition robot, List<RepairRobotTarget.Slot> slots)
        {
            var selected = new List<int>();
            foreach (var (requiredPart, quantity) in InitialOrders[orderIndex])
            {
                int remaining = quantity;
                for (int i = 0; i < slots.Count && remaining > 0; i++)
                {
                    if (robot.parts[slots[i].part].prefab.name != requiredPart) continue;
                    selected.Add(i);
                    remaining--;
                }
                if (remaining > 0) return RepairDamagePlan.Select(slots.Count, dropper.minimumMissingParts, dropper.maximumMissingParts, 7301 + orderIndex * 7919);
            }
            return selected.ToArray();
        }

        /// <summary>
        /// Picks a random robot type and clamps the range of missing parts to 1 through the slot
        /// count; for example, a dropper range of 0 to 10 on a five-slot robot becomes 1 to 5.
        /// </summary>
        private Order GenerateEndless(Order previous)
        {
            var types = dropper.RobotTypes;
            var robot = types[endlessRandom.Next(types.Count)];
            var slots = RepairRobotTarget.FindSlots(robot.prefab.transform, robot.parts);
            int minimum = Mathf.Clamp(dropper.minimumMissingParts, 1, slots.Count);
            int maximum = Mathf.Clamp(dropper.maximumMissingParts, minimum, slots.Count);
            var missing = RepairDamagePlan.Select(slots.Count, minimum, maximum, endlessRandom.Next());
            // When the new roll uses the same robot and the same number of missing parts per type
            // as the previous order, it is altered so a reroll or follow-up order never looks
            // identical.
            if (previous != null && previous.robot == robot)
            {
                var counts = new int[robot.parts.Length];
                foreach (int slot in missing) counts[slots[slot].part]++;
                bool sameDamage = true;
                for (int i = 0; i < counts.Length; i++) sameDamage &= counts[i] == previous.missingCounts[i];
                if (sameDamage) missing = MakeDifferent(missing, minimum, maximum, slots);
            }
            // Endless orders take a random description index and no story reward, so Reward falls
            // back to the per-part rate.
            return BuildOrder(missing, robot, endlessRandom.Next(OrderDescriptions.Length));
        }

        /// <summary>
        /// First tries to swap one missing slot for an unused slot of a different part type; this
        /// removes one unit of one type and adds one of another, so the per-type counts change. The
        /// swap edits the rolled array in place and returns it.
        /// </summary>
        private int[] MakeDifferent(int[] rolled, int minimum, int maximum, List<RepairRobotTarget.Slot> slots)
        {
            var used = new HashSet<int>(rolled);
            for (int i = 0; i < rolled.Length; i++)
                for (int candidate = 0; candidate < slots.Count; candidate++)
                    if (!used.Contains(candidate) && slots[candidate].part != slots[rolled[i]].part)
                    {
                        rolled[i] = candidate;
                        return rolled;
                    }

            // If no swap exists, the roll is redone with one more missing part, or one fewer when
            // it is already at the maximum. For example, a roll of 3 with a maximum of 3 tries
            // exactly 2, and it keeps the original roll when 2 is below the minimum.
            int adjusted = rolled.Length < maximum ? rolled.Length + 1 : rolled.Length - 1;
            return adjusted >= minimum
                ? RepairDamagePlan.Select(slots.Count, adjusted, adjusted, endlessRandom.Next())
                : rolled;
        }

        private void RerollEndless()
        {
            // Refused while the endless order is the one in progress, because its robot has
            // already been dropped with those missing slots.
            if (!HasEndless || !IsOrderUnlocked(EndlessIndex) || !dropper || accepted == orders[EndlessIndex]) return;
            orders[EndlessIndex] = GenerateEndless(orders[EndlessIndex]);
            selected = EndlessIndex;
            Refresh();
        }

        private void Accept()
        {
            // Only one order may be in progress, and completed or locked orders cannot be taken
            // again.
            if (!IsOrderUnlocked(selected) || accepted != null || !dropper || orders[selected].completed) return;
            delivery = dropper.TryDropOrder(orders[selected].missingSlots, orders[selected].robot);
            // If the dropper refuses, nothing changes and the order can be accepted again later.
            if (!delivery) return;
            accepted = orders[selected];
            GameAudio.Ui(Sound.Confirm);
            // The finale clears the order supply and attaches the dismantling behaviour to the
            // dropped robot. Repair orders instead configure the robot's special step and the
            // salvage progression with the queue number.
            if (accepted.dismantle)
            {
                GetComponent<ScavengerLink>()?.Salvage?.ClearOrderSupply();
                delivery.gameObject.AddComponent<AurinkoDismantling>()
                        .Configure(delivery);
            }
            else
            {
                // With the debug flag the step number follows the selected order rather than the
                // completion count, so any story order can be tested out of sequence.
                int queueNumber = debugAllOrders ? selected + 1 : completedOrders + 1;
                delivery.ConfigureSpecialStep(queueNumber, accepted.missingSlots);
                var field = GetComponent<ScavengerLink>()?.Salvage;
                if (debugAllOrders) field?.DebugSetOrderProgression(queueNumber);
                else field?.ApplyOrderProgression(queueNumber, ignoreEnergyBudget: false);
            }
            Refresh();
        }

        private void TrackDelivery()
        {
            if (accepted == null) return;
            // Waits while the robot still exists and is not yet repaired, or not yet dismantled
            // for the finale. The code goes past this point only once the job is finished or the
            // robot object is gone.
            bool dismantled = accepted.dismantle && delivery
                && delivery.GetComponent<AurinkoDismantling>().Complete;
            if (delivery && !(accepted.dismantle ? dismantled : delivery.IsRepaired)) return;
            var order = accepted;
            // Reaching this line with a live robot means the job finished. A destroyed robot means
            // the order was lost, so it is not counted and a lost finale cancels the story step.
            bool completed = delivery;
            accepted = null;
            delivery = null;
            GetComponent<ScavengerLink>()?.Salvage?.ClearOrderSupply();
            if (order.dismantle && !completed) StationStoryFlow.Active.CancelAurinko();
            if (completed && !order.completed)
            {
                order.completed = true;
                completedOrders++;
                // The credit sum is done in long and capped, so a balance near int.MaxValue stays
                // at int.MaxValue instead of wrapping.
                if (terminal) terminal.SetCredits((int)System.Math.Min(int.MaxValue, terminal.Credits + (long)order.Reward));
                // A finished endless order is replaced at once with a new one that differs from
                // it. A finished story order may unlock endless mode and moves the selection to
                // the next open order.
                if (dropper && HasEndless && orders[EndlessIndex] == order) orders[EndlessIndex] = GenerateEndless(order);
                else
                {
                    UnlockEndlessIfReady();
                    selected = NextAvailableOrder();
                }
            }
            Refresh();
        }

        private void UnlockEndlessIfReady()
        {
            // Adds the endless order only when the list holds exactly the seven story entries, so
            // it can never be added twice.
            if (dropper && finaleCollected && orders.Count == StoryOrderCount && orders.TrueForAll(order => order.completed))
            {
                orders.Add(GenerateEndless(null));
                selected = EndlessIndex;
            }
        }

        internal void FinaleCollected()
        {
            finaleCollected = true;
            UnlockEndlessIfReady();
            Refresh();
        }

        /// <summary>
        /// Works only while playing in the Operator scene and when the story flow is not blocking.
        /// It replays the story state and opens the window so the orders exist before the debug
        /// flag is set. The result text always explains the outcome to the console.
        /// </summary>
        public bool DebugShowOrders(out string result)
        {
            result = "Use orders in the Operator scene.";
            if (!Application.isPlaying || gameObject.scene.name != "Operator" ||
                StationStoryFlow.IsBlocking) return false;
            StationRun.DebugReplayStory();
            Open();
            if (!dropper || orders.Count < StoryOrderCount)
            {
                result = "Repair orders are not ready yet.";
                return false;
            }
            debugAllOrders = true;
            Refresh();
            result = "All story orders are visible and selectable. No orders " +
                     "were completed and no rewards were granted. Use order 1 " +
                     "through order 6 to start a route test.";
            return true;
        }

        public bool DebugStartOrder(int number, out string result)
        {
            result = "Usage: order <1-6>";
            // Accepts 1 to 6 only; the finale has its own command.
            if (number < 1 || number >= StoryOrderCount) return false;
            if (!DebugShowOrders(out result)) return false;
            var crane = Object.FindFirstObjectByType<RepairCranePickup>();
            // Replacing the robot while the crane is carrying the current one is refused.
            if (crane&&crane.IsBusy||dropper.CurrentRobot&&
                dropper.CurrentRobot.IsBeingCollected)
            {
                result = "Wait for the crane to finish collecting the current robot.";
                return false;
            }
            Order order = orders[number - 1];
            // Swaps the robot in the bay for this order's robot. On failure the current order and
            // state are left as they were.
            var target = dropper.ReplaceOrderForDebug(order.missingSlots, order.robot);
            if (!target)
            {
                result = "Could not deliver the robot. The current order was kept.";
                return false;
            }
            if (StationStoryFlow.BotUnavailable)
                StationStoryFlow.Active.CancelAurinko();
            accepted = order;
            delivery = target;
            // Clearing the completed flag lets TrackDelivery count and pay this order again when
            // it finishes. completedOrders is not changed here.
            order.completed = false;
            selected = number - 1;
            target.ConfigureSpecialStep(number, order.missingSlots);
            GetComponent<ScavengerLink>()?.Salvage
                                          ?.DebugSetOrderProgression(number);
            Refresh();
            result = "Story order " + number +
                     " started. Route distance tier is forced for debugging; " +
                     "battery and hardware are unchanged.";
            return true;
        }

        /// <summary>
        /// Jumps the story straight to the dismantle order: the six earlier orders are marked done,
        /// any endless order is removed and finaleCollected is reset so endless mode must be earned
        /// again.
        /// </summary>
        public bool DebugStartFinalOrder(out string result)
        {
            result = "Use end in the Operator scene.";
            if (!Application.isPlaying || gameObject.scene.name != "Operator" ||
                StationStoryFlow.IsBlocking) return false;
            Open();
            if (!dropper || orders.Count < StoryOrderCount)
            {
                result = "Repair orders are not ready yet.";
                return false;
            }
            var crane = Object.FindFirstObjectByType<RepairCranePickup>();
            if (crane && crane.IsBusy || dropper.CurrentRobot &&
                dropper.CurrentRobot.IsBeingCollected)
            {
                result = "Wait for the crane to finish collecting the current robot.";
                return false;
            }
            // If a robot is already being dismantled, only the selection moves, so no second robot
            // is dropped.
            if (dropper.CurrentRobot && dropper.CurrentRobot.IsDismantling)
            {
                selected = StoryOrderCount - 1;
                Refresh();
                result = "Seventh order AURINKO is already in the repair bay.";
                return true;
            }
            Order order = orders[StoryOrderCount - 1];
            var target =
                dropper.ReplaceOrderForDebug(order.missingSlots, order.robot);
            if (!target)
            {
                result = "Could not deliver AURINKO. The current order was kept.";
                return false;
            }
            if (StationStoryFlow.BotUnavailable)
                StationStoryFlow.Active.CancelAurinko();
            accepted = order;
            delivery = target;
            order.completed = false;
            finaleCollected = false;
            GetComponent<ScavengerLink>()?.Salvage
                                          ?.ClearOrderSupply();
            if (orders.Count > StoryOrderCount)
                orders.RemoveRange(StoryOrderCount, orders.Count - StoryOrderCount);
            for (int i = 0; i < StoryOrderCount - 1; i++) orders[i].completed = true;
            completedOrders = StoryOrderCount - 1;
            selected = StoryOrderCount - 1;
            StationRun.DebugReplayStory();
            target.gameObject.AddComponent<AurinkoDismantling>()
                  .Configure(target);
            Refresh();
            result = "Seventh order AURINKO started. Wait for landing. Use dismantle for instant disassembly.";
            return true;
        }

        /// <summary>
        /// Editor context-menu shortcut that completes the seven orders, unlocks endless mode for
        /// the run and selects the endless order. It only works in play mode once orders exist.
        /// </summary>
        [ContextMenu("Debug/Complete Main Orders and Open Endless")]
        private void CompleteMainOrdersForTesting()
        {
            if (!Application.isPlaying) return;
            Open();
            if (!dropper || orders.Count < StoryOrderCount)
            {
                Debug.LogWarning("Repair orders are unavailable in this scene.", this);
                return;
            }
            for (int i = 0; i < StoryOrderCount; i++) orders[i].completed = true;
            completedOrders = System.Math.Max(completedOrders, StoryOrderCount);
            finaleCollected = true;
            StationRun.UnlockEndless();
            UnlockEndlessIfReady();
            selected = EndlessIndex;
            Refresh();
        }

        /// <summary>
        /// Builds a fixed-size absolute window with the order queue on the left and the details on
        /// the right. It is inserted just before the screen cursor, or at the end of the root when
        /// there is no cursor, so the cursor still draws on top. The previous window is removed
        /// first.
        /// </summary>
        private void Build()
        {
            window?.RemoveFromHierarchy();
            desktopRoot = terminal.Root;
            var cursor = desktopRoot.Q("screen-cursor");
            var parent = cursor?.parent ?? desktopRoot;
            window = ShopApp.Box();
            window.name = "repair-messages";
            window.style.position = Position.Absolute;
            window.style.left = 196f; window.style.top = 8f;
            window.style.width = 756f; window.style.height = 496f;
            window.style.backgroundColor = new Color(0.02f, 0.04f, 0.055f);
            window.style.paddingLeft = window.style.paddingRight = 10f;
            window.style.paddingTop = window.style.paddingBottom = 6f;
            window.style.overflow = Overflow.Hidden;
            window.style.display = DisplayStyle.None;
            ShopApp.Border(window, ShopApp.Muted);

            var title = ShopApp.Box();
            title.style.flexDirection = FlexDirection.Row;
            title.style.justifyContent = Justify.SpaceBetween;
            title.style.marginBottom = 8f;
            heading = ShopApp.MakeLabel("", 18, ShopApp.Text);
            close = ShopApp.MakeLabel("[X]", 18, ShopApp.Muted);
            title.Add(heading); title.Add(close);
            window.Add(title);

            var content = ShopApp.Box();
            content.style.flexDirection = FlexDirection.Row;
            content.style.flexGrow = 1f;
            window.Add(content);
            var queue = ShopApp.Box();
            queue.style.width = 220f; queue.style.flexShrink = 0f; queue.style.marginRight = 10f;
            queueHeading = ShopApp.MakeLabel("", 13, ShopApp.Muted);
            queueHeading.style.marginBottom = 8f;
            queue.Add(queueHeading);
            content.Add(queue);
            for (int i = 0; i < rows.Length; i++)
            {
                var row = rows[i] = ShopApp.MakeLabel("", 15, ShopApp.Text);
                row.style.paddingLeft = 8f; row.style.height = 36f;
                row.style.marginBottom = 4f;
                row.style.unityTextAlign = TextAnchor.MiddleLeft;
                ShopApp.Border(row, ShopApp.Edge);
                // Each row carries a thin strike bar that Refresh shows for completed orders.
                var strike = strikes[i] = ShopApp.Box();
                strike.style.position = Position.Absolute;
                strike.style.left = 7f; strike.style.width = 169f;
                strike.style.height = 2f; strike.style.top = 16f;
                strike.style.backgroundColor = new Color(0.55f, 1f, 0.6f, 0.75f);
                row.Add(strike);
                queue.Add(row);
            }
            endlessSection = ShopApp.Box();
            endlessSection.style.marginTop = 6f;
            endlessHeading = ShopApp.MakeLabel("", 13, ShopApp.Muted);
            endlessHeading.style.marginBottom = 6f;
            endlessSection.Add(endlessHeading);
            endlessRow = ShopApp.MakeLabel("", 14, ShopApp.Text);
            endlessRow.style.height = 36f; endlessRow.style.paddingLeft = 8f;
            endlessRow.style.unityTextAlign = TextAnchor.MiddleLeft;
            endlessSection.Add(endlessRow);
            reroll = ShopApp.MakeLabel("", 14, ShopApp.Text);
            reroll.style.marginTop = 6f; reroll.style.paddingLeft = 6f;
            reroll.style.alignSelf = Align.FlexStart;
            endlessSection.Add(reroll);
            queue.Add(endlessSection);
            var detail = ShopApp.Box();
            detail.style.flexGrow = 1f; detail.style.minWidth = 0f;
            detail.style.paddingLeft = detail.style.paddingRight = 10f;
            detail.style.paddingTop = detail.style.paddingBottom = 8f;
            ShopApp.Border(detail, ShopApp.Edge);
            content.Add(detail);
            customer = ShopApp.MakeLabel("", 17, ShopApp.Text);
            detail.Add(customer);
            preview = ShopApp.Box();
            preview.style.height = 218f;
            preview.style.flexShrink = 0f;
            preview.style.marginTop = preview.style.marginBottom = 8f;
            preview.style.backgroundColor = new Color(0f, 0f, 0f, 0.4f);
            ShopApp.Border(preview, ShopApp.Edge);
            // The preview draws the selected order's wireframe at the current yaw, and
            // MarkDirtyRepaint calls in Update and Refresh make it redraw.
            preview.generateVisualContent += context =>
                ShopApp.DrawWireframe(context, OrderVisible(selected) ? orders[selected].frame : null, yaw, Color.white);
            detail.Add(preview);
            parts = ShopApp.MakeLabel("", 15, ShopApp.Text);
            parts.style.whiteSpace = WhiteSpace.Normal;
            detail.Add(parts);
            reward = ShopApp.MakeLabel("", 15, new Color(0.55f, 1f, 0.6f));
            reward.style.marginTop = 4f;
            detail.Add(reward);
            description = ShopApp.MakeLabel("", 14, ShopApp.Muted);
            description.style.whiteSpace = WhiteSpace.Normal;
            description.style.marginTop = 10f;
            detail.Add(description);
            accept = ShopApp.MakeLabel("", 15, ShopApp.Text);
            accept.style.marginTop = 10f;
            accept.style.alignSelf = Align.FlexStart;
            accept.style.paddingLeft = accept.style.paddingRight = 6f;
            accept.style.paddingTop = accept.style.paddingBottom = 3f;
            detail.Add(accept);

            parent.Insert(cursor != null ? parent.IndexOf(cursor) : parent.childCount, window);
            Refresh();
        }

        /// <summary>
        /// Returns before the first Build, because the labels do not exist yet.
        /// </summary>
        private void Refresh()
        {
            if (heading == null) return;
            ValidateSelection();
            bool russian = Loc.Russian;
            heading.text = russian ? "СООБЩЕНИЯ [ЗАКАЗЫ НА РЕМОНТ]" : "MESSAGES [REPAIR ORDERS]";
            queueHeading.text = russian ? "ОСНОВНЫЕ ЗАКАЗЫ" : "MAIN ORDERS";
            if (StationRun.Mode == StationGameMode.Endless)
                queueHeading.text = russian ? "ПОТОК ЗАКАЗОВ" : "CONTRACT STREAM";
            for (int i = 0; i < rows.Length; i++)
            {
                int index = i;
                // In endless game mode the story rows are hidden and only the endless section
                // remains.
                bool visible = StationRun.Mode != StationGameMode.Endless && OrderVisible(index);
                rows[i].style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (!visible) continue;
                bool done = orders[index].completed;
                // Rows are numbered from one with two digits, so index 0 reads 01.
                rows[i].text = $"{index + 1:00}  " + (orders[index].dismantle ? FinalContent.customer : Company);
                rows[i].style.color = done ? ShopApp.Muted : ShopApp.Text;
                strikes[i].style.display = done ? DisplayStyle.Flex : DisplayStyle.None;
                rows[i].style.backgroundColor = index == selected ? new Color(1f, 1f, 1f, 0.12f) : Color.clear;
            }
            endlessSection.style.display = HasEndless && IsOrderUnlocked(EndlessIndex) ? DisplayStyle.Flex : DisplayStyle.None;
            if (HasEndless)
            {
                endlessHeading.text = russian ? "БЕСКОНЕЧНЫЙ РЕЖИМ" : "ENDLESS MODE";
                endlessRow.text = russian ? "СЛУЧАЙНЫЙ ЗАКАЗ" : "RANDOM ORDER";
                ShopApp.Border(endlessRow, selected == EndlessIndex ? ShopApp.Text : ShopApp.Edge);
                endlessRow.style.backgroundColor = selected == EndlessIndex ? new Color(1f, 1f, 1f, 0.12f) : Color.clear;
                reroll.text = russian ? "[ПЕРЕБРОСИТЬ]" : "[REROLL]";
                // Reroll looks disabled while the endless order is in progress, which matches the
                // guard in RerollEndless.
                bool canReroll = accepted != orders[EndlessIndex];
                reroll.style.color = canReroll ? ShopApp.Text : ShopApp.Muted;
                ShopApp.Border(reroll, canReroll ? ShopApp.Text : ShopApp.Edge);
            }
            customer.text = russian ? "ЗАКАЗЧИК   " + Company : "CUSTOMER   " + Company;
            if (orders.Count == 0)
            {
                parts.text = russian ? "РЕМОНТНЫЙ ПОСТ НЕДОСТУПЕН" : "REPAIR BAY OFFLINE";
                description.text = "";
                reward.text = "";
                RefreshAction();
                return;
            }
            var order = orders[selected];
            if (order.dismantle) customer.text = (russian ? "ЗАКАЗЧИК   " : "CUSTOMER   ") + FinalContent.customer;
            customer.text += "  [" + order.robot.DisplayName + "]";
            // The dismantle order gets a shorter preview and no reward line, and its parts text is
            // replaced with dismantling instructions.
            preview.style.height = order.dismantle ? 95f : 218f;
            reward.style.display = order.dismantle ? DisplayStyle.None : DisplayStyle.Flex;
            var names = new List<string>();
            for (int i = 0; i < order.missingCounts.Length; i++)
                if (order.missingCounts[i] > 0) names.Add($"{SalvageField.PartName(order.robot.parts[i].prefab)} ×{order.missingCounts[i]}");
            parts.text = (russian ? "НЕДОСТАЮЩИЕ ДЕТАЛИ\n" : "MISSING PARTS\n") + string.Join("  /  ", names);
            reward.text = russian ? $"НАГРАДА  +{order.Reward} CR" : $"REWARD  +{order.Reward} CR";
            if (order.dismantle)
            {
                parts.text = russian ? "РАЗБЕРИТЕ БОТА\nВаш SCAV_BOT недоступен во время этого заказа." : "DISMANTLE THE ROBOT\nYour SCAV_BOT is unavailable during this order.";
                description.text = russian ? FinalContent.russian : FinalContent.english;
            }
            else
            {
                var content = OrderDescriptions[order.descriptionIndex];
                // Only the endless slot uses the short endless text, falling back to the full text
                // when the short one is null.
                description.text = selected == EndlessIndex
                    ? (russian ? content.RussianEndless ?? content.Russian : content.EnglishEndless ?? content.English)
                    : (russian ? content.Russian : content.English);
            }
            preview.MarkDirtyRepaint();
            RefreshAction();
        }

        private StoryFinaleContent FinalContent =>
            StationStoryFlow.Active.content;

        /// <summary>
        /// Label precedence is complete, then in progress, then accept, then bay busy. Bay busy
        /// covers every case where another order is active or the dropper cannot drop right now.
        /// </summary>
        private void RefreshAction()
        {
            bool russian = Loc.Russian;
            bool visible = orders.Count > 0;
            accept.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible) return;
            ValidateSelection();
            var order = orders[selected];
            bool available = IsOrderUnlocked(selected) && !order.completed && accepted == null
                && dropper && dropper.CanDropOrder;
            accept.text = order.completed ? (russian ? "[ВЫПОЛНЕНО]" : "[COMPLETE]")
                : order == accepted ? (russian ? "[В РАБОТЕ]" : "[IN PROGRESS]")
                : available ? (russian ? "[ПРИНЯТЬ ЗАКАЗ]" : "[ACCEPT ORDER]")
                : (russian ? "[ПОСТ ЗАНЯТ]" : "[BAY BUSY]");
            ShopApp.Border(accept, available ? ShopApp.Text : ShopApp.Edge);
            accept.style.color = available || order.completed ? new Color(0.55f, 1f, 0.6f) : ShopApp.Muted;
        }

        /// <summary>
        /// One entry in the queue. missingSlots are slot indexes on the robot prefab, missingCounts
        /// are per-type totals in robot.parts order, and frame is the prebuilt preview with the
        /// missing parts left out.
        /// </summary>
        private sealed class Order
        {
            public RepairRobotDefinition robot;
            public int[] missingSlots;
            public int[] missingCounts;
            public ShopApp.Wireframe frame;
            public bool completed;
            public bool dismantle;
            public int descriptionIndex;
            /// <summary>
            /// Story orders pay their fixed reward, so the finale pays 0. Endless orders pay 2
            /// credits per missing slot.
            /// </summary>
            public int Reward => storyReward >= 0 ? storyReward : missingSlots.Length * CreditsPerMissingPart;
            public int storyReward = -1;
        }
    }
}
