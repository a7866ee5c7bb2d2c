/*
 * Builds and runs a shop window on the in-game PC monitor as UI Toolkit elements, placed under the
 * terminal's root just behind the screen cursor. The window is created lazily in Update once the
 * terminal has a root. After that, Update hit-tests the terminal's virtual pointer against element
 * bounds by hand every frame, since every element ignores picking. A click on the desktop shop
 * icon toggles the window, and clicks inside it go through HandleClick to Buy, which charges
 * credits through the robot upgrade system or one of three desktop apps and then calls Refresh to
 * rewrite every card's text. Each card also shows a spinning line drawing of a model, built once
 * by BuildWireframe and painted by DrawWireframe.
 */
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace MoonThemedGame.Scavenger
{
    /// <summary>Desktop storefront for robot upgrades and desktop software. Buying an
    /// application installs it on the desktop.</summary>
    [DisallowMultipleComponent]
    public sealed class ShopApp : MonoBehaviour
    {
        /// <summary>
        /// Converts wheel notches into list scroll distance; for example, one notch up with the
        /// default of 120 moves the scroll offset up by 120 pixels.
        /// </summary>
        [Tooltip("Shop list pixels per mouse-wheel notch.")][Min(1f)]
        public float scrollPixelsPerStep = 120f;
        /// <summary>
        /// These colours double as state markers: Say compares its colour argument against Good and
        /// Alarm to choose a sound, so status colours must use these exact fields.
        /// </summary>
        internal static readonly Color Text = new(0.94f, 0.96f, 0.97f);
        internal static readonly Color Muted = new(0.50f, 0.56f, 0.60f);
        static readonly Color Good = new(0.55f, 1.00f, 0.60f);
        static readonly Color Alarm = new(1.00f, 0.38f, 0.30f);
        internal static readonly Color Edge = new(1f, 1f, 1f, .12f);
        /// <summary>
        /// Compared against the terminal's hovered desktop icon to decide whether a click toggles
        /// this window.
        /// </summary>
        const string ShopIcon = "shop";
        PcMonitorTerminal terminal;
        VisualElement window, close;
        Label heading, balance, status;
        ShopCatalog catalog;
        MoonFinderContent moonFinder;
        MoonFinderApp moonFinderApp;
        MoneyGetContent moneyGet;
        MoneyGetApp moneyGetApp;
        LanriRaContent crazyContent;
        LanriRaApp crazyApp;
        ScrollView listings;
        /// <summary>
        /// One entry per card in grid order; Update, HandleClick and Refresh all walk this list,
        /// and BuildCard uses its count to stagger starting spin angles.
        /// </summary>
        readonly List<Card> cards = new();
        /// <summary>
        /// Time.time after which Update blanks the status line; Say sets it three seconds ahead.
        /// </summary>
        float statusUntil;
        /// <summary>
        /// False until Build has run, so callers can query it before the window exists.
        /// </summary>
        public bool IsOpen => window != null && window.style.display == DisplayStyle.Flex;

        void Awake() => terminal = GetComponent<PcMonitorTerminal>();

        /// <summary>
        /// Re-runs Refresh when the language changes so headings, card text and buy labels switch
        /// together.
        /// </summary>
        void OnEnable() => Loc.Changed += Refresh;

        void OnDisable() => Loc.Changed -= Refresh;

        void Update()
        {
            // Until Build has run, window is null and the rest of Update is skipped; Build needs
            // terminal.Root, which may not exist on the first frames.
            if (DeveloperConsole.BlockGameplayInput || !terminal) return;
            if (window == null && terminal.Root != null) Build();
            if (window == null) return;
            // While the route map or the LanriRa app is open, this window neither reacts nor
            // animates, so clicks meant for those screens are not taken here.
            if (terminal.RouteMapOpen || GetComponent<LanriRaApp>()?.IsOpen == true) return;

            // Clicks, hover and scrolling all require the terminal to be focused, its pointer
            // active and the PC login unlocked; otherwise only the balance and status text still
            // update.
            bool interactive = terminal.IsFocused && terminal.PointerActive
                && PcLogin.IsUnlocked(terminal);
            Vector2 point = terminal.PointerPosition;
            if (interactive && Clicked())
            {
                // A click on the shop icon toggles the window even when it is closed; any other
                // click only matters while it is open.
                if (terminal.HoveredIcon == ShopIcon) SetOpen(!IsOpen);
                else if (IsOpen) HandleClick(point);
            }

            if (!IsOpen) return;
            // Wheel input is taken only while the pointer is over the list, so scrolling elsewhere
            // on the monitor leaves the list alone.
            if (interactive && Mouse.current != null && listings.worldBound.Contains(point))
            {
                float steps = Mouse.current.scroll.ReadValue().y;
                // Without the uniform setting the raw wheel delta is read as 120 units per notch,
                // so dividing by 120 turns it into notches; for example, a raw 240 becomes 2
                // steps.
                if (InputSystem.settings.scrollDeltaBehavior
                    != InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms) steps /= 120f;
                // Scrolling up gives a positive delta, which lowers the offset. The result is
                // clamped between 0 and the scroller's high value, so it cannot go past either
                // end, and the Max guards a negative high value when content is shorter than the
                // view.
                float value = Mathf.Clamp(
                    listings.scrollOffset.y - steps * scrollPixelsPerStep, 0f,
                    Mathf.Max(0f, listings.verticalScroller.highValue));
                listings.scrollOffset = new Vector2(0f, value);
            }

            close.style.color = interactive && close.worldBound.Contains(point)
                ? Color.white : Muted;
            foreach (Card card in cards)
            {
                // Cards scrolled out of view still have world bounds under the pointer, so the
                // viewport test keeps hidden cards from highlighting.
                bool interior = interactive && listings.contentViewport.worldBound.Contains(point)
                    && card.root.worldBound.Contains(point);
                card.root.style.borderLeftColor = card.root.style.borderRightColor
                    = card.root.style.borderTopColor = card.root.style.borderBottomColor
                        = interior ? Text : Edge;
                // Uses the same checks as Buy so the buy box only lights up when a click would
                // succeed: for app cards, the asset and app component exist, the app is not yet
                // bought and credits cover the price; for upgrades, the upgrade is not maxed and
                // credits cover its price.
                bool canBuy = card.crazy ? crazyContent && crazyApp && !crazyApp.Purchased
                        && terminal.Credits >= crazyContent.price
                    : card.moneyGet ? moneyGet && moneyGetApp && !moneyGetApp.Purchased
                        && terminal.Credits >= moneyGet.price
                    : card.moonFinder ? moonFinder && moonFinderApp && !moonFinderApp.Purchased
                        && terminal.Credits >= moonFinder.price
                    : !RobotUpgrades.IsMax(card.upgrade)
                        && terminal.Credits >= RobotUpgrades.Price(card.upgrade);
                card.buy.style.backgroundColor = interior && canBuy
                    ? new Color(1f, 1f, 1f, .18f) : Color.clear;
                // Spin speed in degrees per second: 60 while hovered, 12 otherwise.
                card.yaw += Time.deltaTime * (interior ? 60f : 12f);
                // Forces generateVisualContent to run again this frame so the new yaw is drawn.
                card.preview.MarkDirtyRepaint();
            }

            // The hover target is the close label or the last card under the pointer inside the
            // viewport; GameAudio.Hover gets null when there is none.
            VisualElement hover = interactive && close.worldBound.Contains(point)
                ? close : null;
            if (interactive && listings.contentViewport.worldBound.Contains(point))
                foreach (Card card in cards)
                    if (card.root.worldBound.Contains(point)) hover = card.root;
            GameAudio.Hover(this, hover, Sound.Icon);
            // This reads the same frame's press as the earlier click check, so a click on a
            // hovered element gets a UI sound in addition to any confirm or error sound from Buy.
            if (hover != null && interactive && Clicked())
                GameAudio.Ui(Sound.Icon);
            balance.text = Loc.F("BALANCE {0} CR", terminal.Credits);
            // Status messages stay visible for three seconds after Say and are then cleared.
            if (Time.time > statusUntil) status.text = "";
        }

        /// <summary>
        /// True only on the frame the left button goes down, so holding the button does not repeat
        /// a purchase.
        /// </summary>
        internal static bool Clicked() => Mouse.current != null
            && Mouse.current.leftButton.wasPressedThisFrame;

        void HandleClick(Vector2 point)
        {
            // The close label is tested first; list clicks outside the visible viewport are
            // ignored so clipped cards cannot be bought.
            if (close.worldBound.Contains(point)) { SetOpen(false); return; }
            if (!listings.contentViewport.worldBound.Contains(point)) return;
            // Only the first card under the point is bought, and the method returns straight after
            // it.
            foreach (Card card in cards)
                if (card.root.worldBound.Contains(point)) { Buy(card); return; }
        }

        /// <summary>
        /// App cards are tried in a fixed order: LanriRa, then MoneyGetApp, then MoonFinder. Cards
        /// that are none of these go through the robot upgrade path.
        /// </summary>
        void Buy(Card card)
        {
            if (card.crazy)
            {
                // A click on an installed app only reports that it is installed and spends
                // nothing.
                if (crazyApp && crazyApp.Purchased) { Say(Loc.T("[INSTALLED]"), Muted); return; }
                // A missing content asset, a missing app component or a refused Purchase all give
                // the same not-enough-credits message. The shown price falls back to 10 when the
                // asset did not load.
                if (!crazyContent || !crazyApp || !crazyApp.Purchase())
                {
                    Say(Loc.F("NOT ENOUGH CREDITS - NEED {0} CR",
                        crazyContent ? crazyContent.price : 10), Alarm);
                    return;
                }
                Say(Loc.Russian
                    ? "Безумные Космонавты установлены на рабочем столе."
                    : "LanriRa installed on your desktop.", Good);
                // Refresh recolours every buy label, because the lower balance may have made other
                // items unaffordable.
                Refresh();
                return;
            }
            if (card.moneyGet)
            {
                if (moneyGetApp && moneyGetApp.Purchased) { Say(Loc.T("[INSTALLED]"), Muted); return; }
                // Same flow as the LanriRa branch, with a fallback price of 40 when the content
                // asset is missing.
                if (!moneyGet || !moneyGetApp || !moneyGetApp.Purchase())
                {
                    Say(Loc.F("NOT ENOUGH CREDITS - NEED {0} CR",
                        moneyGet ? moneyGet.price : 40), Alarm);
                    return;
                }
                Say(Loc.Russian
                    ? "ДенежноеДрево установлено на рабочем столе."
                    : "MoneyGetApp installed on your desktop.", Good);
                Refresh();
                return;
            }
            if (card.moonFinder)
            {
                if (moonFinderApp && moonFinderApp.Purchased) { Say(Loc.T("[INSTALLED]"), Muted); return; }
                // Same flow again; the MoonFinder fallback price is also 40.
                if (!moonFinder || !moonFinderApp || !moonFinderApp.Purchase())
                {
                    Say(Loc.F("NOT ENOUGH CREDITS - NEED {0} CR",
                        moonFinder ? moonFinder.price : 40), Alarm);
                    return;
                }
                Say(Loc.Russian
                    ? "MoonFinder установлен на рабочем столе."
                    : "MoonFinder installed on your desktop.", Good);
                Refresh();
                return;
            }

            Upgrade upgrade = card.upgrade;
            if (RobotUpgrades.IsMax(upgrade))
            {
                // Maxed upgrades are refused before any price is looked up or any credits are
                // touched.
                Say(Loc.F("{0} ALREADY AT MAX", RobotUpgrades.Title(upgrade)), Muted);
                return;
            }
            // The price is read before TryBuy so the message can show what was charged even if a
            // successful purchase changes the next price.
            int price = RobotUpgrades.Price(upgrade);
            if (!RobotUpgrades.TryBuy(upgrade, terminal))
            {
                Say(Loc.F("NOT ENOUGH CREDITS - NEED {0} CR", price), Alarm);
                return;
            }
            // After a successful TryBuy, Level is expected to return the new level; the +1 gives
            // the Mk number shown, so a level of 1 is shown as MK2.
            Say(Loc.F("INSTALLED: {0} MK{1}  -{2} CR", RobotUpgrades.Title(upgrade),
                RobotUpgrades.Level(upgrade) + 1, price), Good);
            Refresh();
        }

        void Say(string text, Color color)
        {
            // Colour decides the sound: Good plays a confirm, Alarm plays an error, and any other
            // colour, such as Muted, is silent.
            if (color == Good) GameAudio.Ui(Sound.Confirm);
            else if (color == Alarm) GameAudio.Ui(Sound.Error);
            status.text = text;
            status.style.color = color;
            statusUntil = Time.time + 3f;
        }

        /// <summary>
        /// Safe to call before Build; it does nothing while the window does not exist.
        /// </summary>
        public void Close() { if (window != null) SetOpen(false); }

        /// <summary>
        /// Closing only hides the window. Opening also closes the other desktop apps on this
        /// object, so only one app window is shown at a time.
        /// </summary>
        void SetOpen(bool open)
        {
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!open) return;
            if (TryGetComponent(out SatelliteConsoleApp satellite)) satellite.Close();
            GetComponent<MoonFinderApp>()?.Close();
            GetComponent<MoneyGetApp>()?.Close();
            GetComponent<LanriRaApp>()?.Close();
            GetComponent<RoutePlannerApp>()?.Close();
            if (TryGetComponent(out RepairMessagesApp messages)) messages.Close();
            // Raises the window above other app windows, then raises the screen cursor again so
            // the pointer still draws on top.
            window.BringToFront();
            terminal.Root.Q("screen-cursor")?.BringToFront();
            // Card text is rebuilt on each open so prices and install states match the current
            // balance.
            Refresh();
        }

        void Build()
        {
            // The three content assets and the catalog may fail to load; later code checks each
            // one and falls back to default text, prices, or a placeholder drawing.
            catalog = Resources.Load<ShopCatalog>("ShopCatalog");
            moonFinder = Resources.Load<MoonFinderContent>("MoonFinderContent");
            moonFinderApp = GetComponent<MoonFinderApp>();
            moneyGet = Resources.Load<MoneyGetContent>("MoneyGetContent");
            moneyGetApp = GetComponent<MoneyGetApp>();
            crazyContent = Resources.Load<LanriRaContent>("LanriRaContent");
            crazyApp = GetComponent<LanriRaApp>();
            // The window goes in at the cursor's index, so the cursor stays drawn above it.
            // Without a cursor element, the window is added at the end of the root.
            VisualElement cursor = terminal.Root.Q("screen-cursor");
            VisualElement parent = cursor != null ? cursor.parent : terminal.Root;
            int cursorIndex = cursor != null ? parent.IndexOf(cursor) : parent.childCount;

            window = Box();
            window.name = "shop-window";
            var style = window.style;
            style.position = Position.Absolute;
            style.left = 196;
            style.top = 8;
            style.width = 756;
            style.backgroundColor = new Color(.02f, .04f, .055f, 1f);
            Border(window, Muted);
            style.paddingLeft = style.paddingRight = 10;
            style.paddingTop = style.paddingBottom = 6;
            style.overflow = Overflow.Hidden;
            // Starts hidden; SetOpen switches display to show it.
            style.display = DisplayStyle.None;

            VisualElement head = Box();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.marginBottom = 6;
            heading = MakeLabel("", 18, Text);
            heading.style.flexGrow = 1f;
            head.Add(heading);
            balance = MakeLabel("", 15, Good);
            balance.style.marginRight = 16;
            head.Add(balance);
            close = MakeLabel("[X]", 18, Muted);
            head.Add(close);
            window.Add(head);

            VisualElement grid = Box();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.justifyContent = Justify.SpaceBetween;
            // One card per robot upgrade, followed by the three app cards. HandleClick and Update
            // test cards in this same order.
            foreach (Upgrade upgrade in RobotUpgrades.All)
                grid.Add(BuildCard(upgrade));
            grid.Add(BuildCard(Upgrade.Capacity, moonFinderCard: true));
            grid.Add(BuildCard(Upgrade.Capacity, moneyGetCard: true));
            grid.Add(BuildCard(Upgrade.Capacity, crazyCard: true));
            // The scroll view ignores picking and hides its scroller; scrolling is driven only by
            // the manual wheel handling in Update.
            listings = new ScrollView(ScrollViewMode.Vertical) { name = "shop-listings", pickingMode = PickingMode.Ignore,
                verticalScrollerVisibility = ScrollerVisibility.Hidden };
            listings.style.height = 418;
            listings.Add(grid);
            window.Add(listings);

            status = MakeLabel("", 14, Text);
            status.style.height = 18;
            window.Add(status);
            parent.Insert(cursorIndex, window);
        }

        /// <summary>
        /// Each card records which kind it is, and only one of the three app flags is set per call.
        /// App cards get their final title and description from Refresh, which overwrites the
        /// upgrade text set here.
        /// </summary>
        VisualElement BuildCard(Upgrade upgrade, bool moonFinderCard = false,
            bool moneyGetCard = false, bool crazyCard = false)
        {
            var card = new Card { upgrade = upgrade, moonFinder = moonFinderCard,
                moneyGet = moneyGetCard, crazy = crazyCard, root = Box(), yaw = 30 + cards.Count * 47 };
            card.root.name = crazyCard ? "shop-lanrira"
                : moneyGetCard ? "shop-moneyget"
                : moonFinderCard ? "shop-moonfinder"
                : "shop-" + upgrade;
            cards.Add(card);
            GameObject model = crazyCard ? (crazyContent ? crazyContent.zombiePrefab : null)
                : moneyGetCard ? (moneyGet ? moneyGet.shopModel : null)
                : moonFinderCard ? (moonFinder ? moonFinder.shopModel : null)
                : catalog ? catalog.Model(upgrade) : null;
            // The LanriRa card draws a cosmonaut model built from its own asset; other cards use
            // their content's model or the catalog model. A null wireframe makes DrawWireframe
            // draw a cross.
            card.wireframe = crazyCard ? BuildCosmonautWireframe()
                : model ? BuildWireframe(model) : null;
            VisualElement root = card.root;
            root.style.width = 362;
            root.style.height = 136;
            root.style.marginBottom = 6;
            root.style.flexDirection = FlexDirection.Row;
            root.style.paddingLeft = root.style.paddingRight = 6;
            root.style.paddingTop = root.style.paddingBottom = 6;
            root.style.overflow = Overflow.Hidden;
            Border(root, Edge);

            card.preview = Box();
            card.preview.style.width = card.preview.style.height = 122;
            card.preview.style.flexShrink = 0f;
            card.preview.style.backgroundColor = new Color(0f, 0f, 0f, .40f);
            Border(card.preview, Edge);
            // The closure keeps this card, so each repaint reads its current yaw and installed
            // state.
            card.preview.generateVisualContent += context =>
                DrawWireframe(context, card);
            root.Add(card.preview);

            VisualElement info = Box();
            info.style.flexGrow = 1f;
            info.style.flexShrink = 1f;
            info.style.minWidth = 0f;
            info.style.marginLeft = 10;
            info.style.overflow = Overflow.Hidden;
            card.title = Line(RobotUpgrades.Title(upgrade), 15, Text);
            info.Add(card.title);
            card.description = MakeLabel(RobotUpgrades.Description(upgrade), 11, Muted);
            card.description.style.whiteSpace = WhiteSpace.Normal;
            card.description.style.height = 28;
            card.description.style.marginTop = 3;
            card.description.style.overflow = Overflow.Hidden;
            info.Add(card.description);
            card.level = Line("", 13, Text);
            card.level.style.marginTop = 2;
            info.Add(card.level);
            card.value = Line("", 12, Muted);
            info.Add(card.value);
            card.next = Line("", 12, Good);
            info.Add(card.next);
            // Empty flexible spacer that pushes the buy box to the bottom of the info column.
            VisualElement push = Box(); push.style.flexGrow = 1f;
            info.Add(push);

            card.buy = Box();
            card.buy.style.alignSelf = Align.FlexStart;
            card.buy.style.paddingLeft = card.buy.style.paddingRight = 4;
            card.buyLabel = Line("", 14, Text);
            card.buy.Add(card.buyLabel);
            info.Add(card.buy);
            root.Add(info);
            return root;
        }

        /// <summary>
        /// Single-line label that cuts overflowing text with an ellipsis instead of wrapping.
        /// </summary>
        static Label Line(string value, int size, Color color)
        {
            Label text = MakeLabel(value, size, color);
            text.style.whiteSpace = WhiteSpace.NoWrap;
            text.style.overflow = Overflow.Hidden;
            text.style.textOverflow = TextOverflow.Ellipsis;
            return text;
        }

        /// <summary>
        /// Rewrites every card from the current state. The heading check makes calls before Build,
        /// such as a language change, do nothing.
        /// </summary>
        void Refresh()
        {
            if (heading == null) return;
            heading.text = Loc.Russian ? "СКЛАД [ДЕТАЛИ И ПРОГРАММЫ]" : "DEPOT [PARTS & SOFTWARE]";
            foreach (Card card in cards)
            {
                if (card.crazy)
                {
                    // The installed flag is stored on the card and later read by DrawWireframe to
                    // choose the preview colour.
                    card.installed = crazyApp && crazyApp.Purchased;
                    card.title.text = crazyContent ? crazyContent.Title : "LanriRa";
                    card.description.text = crazyContent ? crazyContent.Description : "";
                    card.level.text = Loc.Russian ? "ИГРА ДЛЯ ПК" : "PC GAME";
                    card.value.text = Loc.Russian ? "Волны / пистолет / +3 CR" : "Waves / pistol / +3 CR";
                    card.next.text = "";
                    card.buyLabel.text = card.installed ? Loc.T("[INSTALLED]")
                        : Loc.F("[BUY  {0} CR]", crazyContent ? crazyContent.price : 10);
                    card.buyLabel.style.color = card.installed ? Good
                        : terminal.Credits >= (crazyContent ? crazyContent.price : 10) ? Text : Alarm;
                    continue;
                }
                if (card.moneyGet)
                {
                    card.installed = moneyGetApp && moneyGetApp.Purchased;
                    card.title.text = moneyGet ? moneyGet.Title : "MoneyGetApp";
                    card.description.text = moneyGet ? moneyGet.Description : "";
                    card.level.text = Loc.Russian
                        ? "ПРИЛОЖЕНИЕ ДЛЯ ПК" : "DESKTOP APPLICATION";
                    card.value.text = Loc.Russian ? "Биржа / лонги / шорты" : "Stocks / longs / shorts";
                    card.next.text = "";
                    card.buyLabel.text = card.installed ? Loc.T("[INSTALLED]")
                        : Loc.F("[BUY  {0} CR]", moneyGet ? moneyGet.price : 40);
                    card.buyLabel.style.color = card.installed ? Good
                        : terminal.Credits >= (moneyGet ? moneyGet.price : 40) ? Text : Alarm;
                    continue;
                }
                if (card.moonFinder)
                {
                    card.installed = moonFinderApp && moonFinderApp.Purchased;
                    card.title.text = "MoonFinder";
                    card.description.text = moonFinder ? moonFinder.shopDescription.Value : "";
                    card.level.text = Loc.Russian
                        ? "ПРИЛОЖЕНИЕ ДЛЯ ПК" : "DESKTOP APPLICATION";
                    card.value.text = Loc.Russian
                        ? "Одна покупка" : "One-time purchase";
                    card.next.text = "";
                    card.buyLabel.text = card.installed ? Loc.T("[INSTALLED]")
                        : Loc.F("[BUY  {0} CR]", moonFinder ? moonFinder.price : 40);
                    card.buyLabel.style.color = card.installed ? Good
                        : terminal.Credits >= (moonFinder ? moonFinder.price : 40) ? Text : Alarm;
                    continue;
                }
                Upgrade upgrade = card.upgrade;
                int level = RobotUpgrades.Level(upgrade);
                int max = RobotUpgrades.MaxLevel(upgrade);
                bool reached = RobotUpgrades.IsMax(upgrade);
                // An upgrade counts as installed once it reaches level 1, which turns its preview
                // green.
                card.installed = level > 0;
                card.title.text = RobotUpgrades.Title(upgrade);
                card.description.text = RobotUpgrades.Description(upgrade);
                // Builds a text bar with '#' for each owned level and '.' for each remaining one;
                // for example, level 2 of 5 shows "##..." and "2/5".
                card.level.text = Loc.F("LVL {0}  {1}/{2}", new string('#', level) + new string('.', max - level),
                    level, max);
                card.value.text = Loc.F("NOW   {0}", RobotUpgrades.Value(upgrade, level));
                // At max level the next-value line shows dashes and the buy label shows as
                // installed.
                card.next.text = Loc.F("NEXT  {0}", reached ? "--" : RobotUpgrades.Value(upgrade, level + 1));
                if (reached)
                {
                    card.buyLabel.text = Loc.T("[INSTALLED]");
                    card.buyLabel.style.color = Good;
                }
                else
                {
                    int price = RobotUpgrades.Price(upgrade);
                    card.buyLabel.text = Loc.F("[BUY  {0} CR]", price);
                    card.buyLabel.style.color = terminal.Credits >= price ? Text : Alarm;
                }
            }
        }

        /// <summary>
        /// Makes a temporary copy of the cosmonaut model, turns its skinned meshes into static
        /// meshes in their current pose, traces the lines, and then destroys the copy. Returns null
        /// when the asset or its model is missing.
        /// </summary>
        static Wireframe BuildCosmonautWireframe()
        {
            CosmonautBodyAssets assets = Resources.Load<CosmonautBodyAssets>("CosmonautBodyAssets");
            if (!assets || !assets.model) return null;
            GameObject preview = Object.Instantiate(assets.model);
            preview.name = "Cosmonaut / temporary shop wireframe";
            var bakedMeshes = new List<Mesh>();
            try
            {
                // Animators and colliders on the temporary copy are disabled so it does not
                // animate or take part in physics before it is destroyed.
                foreach (Animator animator in preview.GetComponentsInChildren<Animator>(true))
                    animator.enabled = false;
                foreach (Collider collider in preview.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;

                foreach (SkinnedMeshRenderer renderer in preview.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Each skinned mesh is baked into a new mesh attached to a child object
                    // through a MeshFilter, and the skinned renderer is disabled.
                    var baked = new Mesh { name = "Cosmonaut / complete shop skin" };
                    renderer.BakeMesh(baked);
                    bakedMeshes.Add(baked);
                    renderer.enabled = false;
                    var geometry = new GameObject("Shop wireframe geometry");
                    geometry.transform.SetParent(renderer.transform, false);
                    geometry.AddComponent<MeshFilter>().sharedMesh = baked;
                }

                // The filter keeps transforms without a skinned renderer and drops the
                // now-disabled skinned renderers, so only the baked copies are traced.
                return BuildWireframe(preview,
                    t => !t.TryGetComponent(out SkinnedMeshRenderer skin) || skin.enabled);
            }
            finally
            {
                // The wireframe holds its own point arrays, so the baked meshes and the copied
                // model can be destroyed once it is built.
                foreach (Mesh mesh in bakedMeshes) Object.Destroy(mesh);
                Object.Destroy(preview);
            }
        }

        /// <summary>
        /// Turns every readable mesh under the model into a list of line segments in model space.
        /// The result is centred and scaled so its bounds fit a unit sphere. Each segment keeps the
        /// normals of its neighbouring faces, a feature flag and the index of the mesh it came
        /// from.
        /// </summary>
        internal static Wireframe BuildWireframe(GameObject model,
            System.Predicate<Transform> include = null)
        {
            var fromPoints = new List<Vector3>();
            var toPoints = new List<Vector3>();
            var sideA = new List<Vector3>();
            var sideB = new List<Vector3>();
            var feature = new List<bool>();
            var source = new List<int>();
            int sourceCount = 0;
            // Converts world positions into the model root's space, so the result does not depend
            // on where the model sits in the scene.
            Matrix4x4 root = model.transform.worldToLocalMatrix;
            var meshes = new List<(Mesh mesh, Transform transform)>();
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
                if (include == null || include(filter.transform)) meshes.Add((filter.sharedMesh, filter.transform));
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (include == null || include(renderer.transform))
                    meshes.Add((renderer.sharedMesh, renderer.transform));
            foreach ((Mesh shared, Transform transform) in meshes)
            {
                // Meshes that are missing or not CPU-readable are skipped and do not take a source
                // index.
                if (!shared || !shared.isReadable) continue;
                Matrix4x4 toModel = root * transform.localToWorldMatrix;
                Vector3[] vertices = shared.vertices;
                int[] triangles = shared.triangles;
                Bounds meshBounds = shared.bounds;
                // Weld cell size is the mesh bounds diagonal divided by 2000, with a minimum of
                // 1e-5; for example, a diagonal of 4 gives cells of 0.002.
                float grid = Mathf.Max(meshBounds.size.magnitude / 2000f, 1e-5f);
                var weld = new Dictionary<Vector3Int, int>();
                int[] canonical = new int[vertices.Length];
                var points = new List<Vector3>();
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Vertices that round to the same cell share one index. Split copies at UV or
                    // normal seams therefore become one point, and edges along the seam are seen
                    // by both faces.
                    Vector3Int key = Vector3Int.RoundToInt(vertices[i] / grid);
                    if (!weld.TryGetValue(key, out int index))
                    {
                        index = points.Count;
                        weld[key] = index;
                        points.Add(toModel.MultiplyPoint3x4(vertices[i]));
                    }
                    canonical[i] = index;
                }
                // Map from an undirected edge key to the first face normal, the latest other face
                // normal, how many triangles use the edge, and whether it is a sharp fold.
                var edges = new Dictionary<long, (Vector3 normal, Vector3 second, int count, bool feature)>();
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = canonical[triangles[i]];
                    int b = canonical[triangles[i + 1]];
                    int c = canonical[triangles[i + 2]];
                    Vector3 normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]);
                    // Zero-area triangles have no usable normal and are skipped.
                    if (normal.sqrMagnitude < 1e-12f) continue;
                    normal.Normalize();
                    AddEdge(edges, a, b, normal);
                    AddEdge(edges, b, c, normal);
                    AddEdge(edges, c, a, normal);
                }
                // Edges are sorted longest first, so the per-mesh line cap in DrawWireframe drops
                // the shortest edges.
                var ordered = new List<long>(edges.Keys);
                ordered.Sort((left, right) =>
                    (points[(int)(right >> 32)] - points[(int)right]).sqrMagnitude
                        .CompareTo((points[(int)(left >> 32)]
                            - points[(int)left]).sqrMagnitude));
                foreach (long edge in ordered)
                {
                    (Vector3 normal, Vector3 second, int count, bool sharp) = edges[edge];
                    // The key holds the smaller point index in its upper 32 bits and the larger in
                    // its lower 32 bits.
                    fromPoints.Add(points[(int)(edge >> 32)]);
                    toPoints.Add(points[(int)(edge & 0xffffffff)]);
                    sideA.Add(normal);
                    sideB.Add(second);
                    // An edge is always drawn if it is not shared by exactly two triangles (an
                    // open boundary, or an edge shared by more than two) or if it was marked as a
                    // sharp fold.
                    feature.Add(count != 2 || sharp);
                    source.Add(sourceCount);
                }
                sourceCount++;
            }
            // Returns null when no edges were produced, so the preview draws its cross.
            if (fromPoints.Count == 0) return null;
            var bounds = new Bounds(fromPoints[0], Vector3.zero);
            for (int i = 0; i < fromPoints.Count; i++)
            {
                bounds.Encapsulate(fromPoints[i]);
                bounds.Encapsulate(toPoints[i]);
            }
            // Dividing by the bounds' half-diagonal puts even the corners at distance 1 from the
            // centre, so any rotation stays within the same radius; the minimum guards a
            // zero-sized model.
            float scale = 1f / Mathf.Max(bounds.extents.magnitude, 1e-5f);
            var frame = new Wireframe
            {
                from = new Vector3[fromPoints.Count], to = new Vector3[toPoints.Count],
                normalA = sideA.ToArray(), normalB = sideB.ToArray(),
                feature = feature.ToArray(), source = source.ToArray(),
                sourceCount = sourceCount
            };
            for (int i = 0; i < fromPoints.Count; i++)
            {
                frame.from[i] = (fromPoints[i] - bounds.center) * scale;
                frame.to[i] = (toPoints[i] - bounds.center) * scale;
            }
            return frame;
        }

        /// <summary>
        /// Holds the UI elements of one shop card and its state. The three bool kind flags mark app
        /// cards; a card with none set is a robot upgrade.
        /// </summary>
        sealed class Card
        {
            public Upgrade upgrade;
            public VisualElement root;
            public VisualElement preview;
            public VisualElement buy;
            public Label title;
            public Label description;
            public Label level;
            public Label value;
            public Label next;
            public Label buyLabel;
            /// <summary>
            /// Null when there was no model or it gave no edges.
            /// </summary>
            public Wireframe wireframe;
            public float yaw;
            public bool moonFinder;
            public bool moneyGet;
            public bool crazy;
            public bool installed;
        }

        /// <summary>
        /// Parallel arrays indexed by edge: endpoints in unit-sphere space, the two face normals
        /// (normalB is zero for an edge with a single face), the feature flag and the source mesh
        /// index.
        /// </summary>
        internal sealed class Wireframe
        {
            public Vector3[] from;
            public Vector3[] to;
            public Vector3[] normalA;
            public Vector3[] normalB;
            public bool[] feature;
            public int[] source;
            public int sourceCount;
        }

        static void AddEdge(Dictionary<long, (Vector3 normal, Vector3 second, int count, bool feature)> edges,
            int a, int b, Vector3 normal)
        {
            // Puts the smaller index first, so the edge has the same key whichever triangle order
            // it comes from.
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            if (edges.TryGetValue(key, out var edge))
                edges[key] = (edge.normal, normal, edge.count + 1,
                    edge.feature || Vector3.Dot(edge.normal, normal) < .85f);
            else edges[key] = (normal, Vector3.zero, 1, false);
        }

        static void DrawWireframe(MeshGenerationContext context, Card card)
        {
            // App cards use the installed flag set by Refresh; upgrade cards check their level
            // directly.
            bool owned = card.moonFinder || card.moneyGet || card.crazy
                ? card.installed : RobotUpgrades.Level(card.upgrade) > 0;
            DrawWireframe(context, card.wireframe, card.yaw,
                owned ? new Color(Good.r, Good.g, Good.b, .85f) : new Color(Text.r, Text.g, Text.b, .75f));
        }

        /// <summary>
        /// Draws the frame rotated by 22 degrees of tilt and the given yaw, fitted into the
        /// element's content rect; a null frame draws a muted X instead.
        /// </summary>
        internal static void DrawWireframe(MeshGenerationContext context, Wireframe frame,
            float yaw, Color color)
        {
            Rect rect = context.visualElement.contentRect;
            Painter2D paint = context.painter2D;
            Vector2 center = rect.center;
            // Radius in pixels for the unit sphere, 45 percent of the shorter side; for example, a
            // 120-pixel content area gives 54.
            float pixels = Mathf.Min(rect.width, rect.height) * .45f;
            if (frame == null)
            {
                paint.strokeColor = Muted;
                paint.lineWidth = 1f;
                paint.BeginPath();
                paint.MoveTo(center - new Vector2(pixels, pixels) * .5f);
                paint.LineTo(center + new Vector2(pixels, pixels) * .5f);
                paint.MoveTo(center + new Vector2(pixels, -pixels) * .5f);
                paint.LineTo(center + new Vector2(-pixels, pixels) * .5f);
                paint.Stroke();
                return;
            }
            Quaternion rotation = Quaternion.Euler(22f, yaw, 0f);
            paint.strokeColor = color;
            paint.lineWidth = 1f;
            paint.BeginPath();
            int[] counts = new int[Mathf.Max(1, frame.sourceCount)];
            // Limits lines to about 700 per drawing, split evenly across meshes; for example,
            // three meshes allow 233 each. Since edges are sorted longest first, each mesh keeps
            // its longest ones.
            int sourceCap = Mathf.Max(1, 700 / counts.Length);
            for (int i = 0; i < frame.from.Length; i++)
            {
                if (counts[frame.source[i]] >= sourceCap) continue;
                // A non-feature edge is drawn only when its two faces point opposite ways along
                // the view axis after rotation, which means it lies on the silhouette. Edges
                // between faces that point the same way are skipped.
                if (!frame.feature[i] && (rotation * frame.normalA[i]).z
                    * (rotation * frame.normalB[i]).z > 0f)
                    continue;
                counts[frame.source[i]]++;
                Vector3 from = rotation * frame.from[i];
                Vector3 to = rotation * frame.to[i];
                // The y axis is flipped because UI coordinates grow downward.
                paint.MoveTo(center + new Vector2(from.x, -from.y) * pixels);
                paint.LineTo(center + new Vector2(to.x, -to.y) * pixels);
            }
            paint.Stroke();
        }

        /// <summary>
        /// Every element ignores picking, so UI Toolkit events never reach the shop; all input is
        /// found by testing bounds against the terminal pointer.
        /// </summary>
        internal static VisualElement Box() => new() { pickingMode = PickingMode.Ignore };

        /// <summary>
        /// Sets all four borders to width 1 in one colour.
        /// </summary>
        internal static void Border(VisualElement element, Color color)
        {
            var style = element.style;
            style.borderTopWidth = style.borderBottomWidth
                = style.borderLeftWidth = style.borderRightWidth = 1f;
            style.borderTopColor = style.borderBottomColor
                = style.borderLeftColor = style.borderRightColor = color;
        }

        /// <summary>
        /// Margins and padding are zeroed, so spacing comes only from the styles the callers set.
        /// </summary>
        internal static Label MakeLabel(string value, int size, Color color)
        {
            var label = new Label(value) { pickingMode = PickingMode.Ignore };
            label.style.fontSize = size;
            label.style.color = color;
            label.style.marginLeft = label.style.marginRight
                = label.style.marginTop = label.style.marginBottom = 0;
            label.style.paddingLeft = label.style.paddingRight
                = label.style.paddingTop = label.style.paddingBottom = 0;
            return label;
        }
    }
}
