/*
 * Runs a purchasable stock-trading app on the PC terminal's desktop. It is a MonoBehaviour beside
 * PcMonitorTerminal that, once bought with terminal credits, builds a UI Toolkit icon and window
 * and drives a MoneyGetMarket made from the MoneyGetContent stocks. Update advances the market
 * every quote interval even while the window is closed, pays any exits it reports into the
 * terminal's credits, and hit-tests the terminal's pointer against registered action elements to
 * dispatch clicks. Build must run before Refresh can draw anything, and it reruns whenever the
 * terminal's root element changes. Refresh rewrites every label from market state, credits and the
 * local order settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;

namespace MoonThemedGame.Computer
{
    [DisallowMultipleComponent]
    public sealed class MoneyGetApp : MonoBehaviour
    {
        public MoneyGetContent content;
        public bool Purchased { get; private set; }
        /// <summary>
        /// The window counts as open when it exists and is displayed as flex; Close and SetOpen
        /// only toggle its display style, so the element stays in the tree.
        /// </summary>
        public bool IsOpen => window != null && window.style.display == DisplayStyle.Flex;
        public MoneyGetMarket Market { get; private set; }
        public VisualElement Window => window;

        private PcMonitorTerminal terminal;
        /// <summary>
        /// boundRoot is the root element that icon and window were built into; when terminal.Root
        /// differs, Build recreates the whole UI there.
        /// </summary>
        private VisualElement boundRoot, icon, window, chart, longButton, shortButton;
        private Label iconName, heading, wallet, news, quoteTitle, chartRange, quantity, order, portfolio, status;
        /// <summary>
        /// Pairs each clickable element with its callback. Every element is created with
        /// PickingMode.Ignore, so UI Toolkit delivers no pointer events to them; Update instead
        /// tests each worldBound against the terminal's pointer position.
        /// </summary>
        private readonly List<(VisualElement element, Action action)> actions = new();
        /// <summary>
        /// These label setters rerun at the end of every Refresh, so button texts follow the
        /// language and the toggle state.
        /// </summary>
        private readonly List<Action> refreshText = new();
        /// <summary>
        /// Indexed by stock position in Market.Quotes, one entry per stock, filled in that order by
        /// Build.
        /// </summary>
        private readonly List<Label> quotes = new(), companies = new(), positionLabels = new();
        private readonly List<VisualElement> stockRows = new(), positionRows = new(), closeButtons = new(), levers = new();
        /// <summary>
        /// selected indexes Market.Quotes; the buttons that change them keep shares within 1..100
        /// and leverage within 1..3.
        /// </summary>
        private int selected, shares = 1, leverage = 1;
        private bool stopLoss = true, takeProfit = true;
        /// <summary>
        /// clock accumulates time toward the next quote; noticeUntil is the Time.time until which
        /// the last Say message replaces the status hint.
        /// </summary>
        private float clock, noticeUntil;
        private string notice = "";
        /// <summary>
        /// Holds the credits seen at the last Refresh; -1 never matches, and Update refreshes
        /// whenever the credits change outside this app.
        /// </summary>
        private int lastCredits = -1;
        private static readonly Color Good = new(.58f, .9f, .7f), Bad = new(1f, .46f, .4f), Ink = new(.88f, .94f, .91f);

        private static string T(string en, string ru) => Loc.Russian ? ru : en;
        private static string Price(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Signed(int value) => (value > 0 ? "+" : "") + value;

        private void Awake()
        {
            terminal = GetComponent<PcMonitorTerminal>();
            // Falls back to the asset named MoneyGetContent in a Resources folder when nothing is
            // assigned in the inspector.
            if (!content) content = Resources.Load<MoneyGetContent>("MoneyGetContent");
            EnsureMarket();
        }

        private void EnsureMarket()
        {
            // Creates the market once, and only when there is at least one stock; otherwise Market
            // stays null and Update, Purchase and Trade do nothing. Mixing the tick count with the
            // instance ID makes the seed differ between runs and between instances.
            if (Market == null && content && content.stocks != null && content.stocks.Length > 0)
                Market = new MoneyGetMarket(content.stocks, Environment.TickCount ^ GetInstanceID());
        }

        /// <summary>
        /// Text is refreshed on language changes, and disabling also hides the window.
        /// </summary>
        private void OnEnable() => Loc.Changed += Refresh;
        private void OnDisable() { Loc.Changed -= Refresh; Close(); }
        private void OnDestroy() { icon?.RemoveFromHierarchy(); window?.RemoveFromHierarchy(); }

        public bool Purchase()
        {
            EnsureMarket();
            // Fails without spending when the app is already bought, content or market is missing,
            // or credits are below content.price; e.g. a price of 40 with 39 credits returns
            // false.
            if (Purchased || !content || Market == null || !terminal || terminal.Credits < content.price) return false;
            terminal.SetCredits(terminal.Credits - content.price);
            Purchased = true;
            // Builds the UI right away when the terminal already has a root; otherwise Update
            // builds it once a root appears.
            if (terminal.Root != null && boundRoot != terminal.Root) Build();
            Refresh();
            return true;
        }

        /// <summary>
        /// side is 1 for long and -1 for short, as the two buttons pass it. Market.Open receives
        /// the current credits and returns a Failure code plus the margin to take; that margin
        /// comes off the terminal's credits only on success.
        /// </summary>
        public bool Trade(int stock, int side, int count, int multiplier, bool sl, bool tp)
        {
            if (!Purchased || Market == null) return false;
            var result = Market.Open(stock, side, count, multiplier, sl, tp, terminal.Credits, out int margin);
            if (result != MoneyGetMarket.Failure.None)
            {
                Say(result == MoneyGetMarket.Failure.NotEnoughCredits ? T("NOT ENOUGH CREDITS", "НЕДОСТАТОЧНО КРЕДИТОВ")
                    : result == MoneyGetMarket.Failure.AlreadyOpen ? T("CLOSE THE EXISTING POSITION FIRST", "СНАЧАЛА ЗАКРОЙТЕ ТЕКУЩУЮ ПОЗИЦИЮ")
                    : T("INVALID ORDER", "НЕВЕРНАЯ ЗАЯВКА"));
                return false;
            }
            terminal.SetCredits(terminal.Credits - margin);
            Say(Market.Quotes[stock].definition.company + " [" + (side == 1 ? "LONG" : "SHORT") + " " + count + " x" + multiplier + T(" OPENED]", " ОТКРЫТ]"));
            Refresh();
            return true;
        }

        public bool ClosePosition(int stock)
        {
            // Returns false before purchase or when Market.Close reports nothing closed; otherwise
            // the settlement is paid out the same way as an automatic exit.
            if (!Purchased || !Market.Close(stock, MoneyGetMarket.Exit.Manual, out var result)) return false;
            Settle(result);
            Refresh();
            return true;
        }

        public void CloseAll()
        {
            if (Market == null) return;
            // Every index is tried; for indexes where Close fails, ClosePosition just returns
            // false.
            for (int stock = Market.Quotes.Length - 1; stock >= 0; stock--) ClosePosition(stock);
        }

        private void Settle(MoneyGetMarket.Settlement result)
        {
            // Adds the payout in long arithmetic and caps the sum at int.MaxValue, so
            // 2,147,483,000 credits plus a 1,000 payout stores 2,147,483,647 instead of wrapping
            // negative.
            terminal.SetCredits((int)Math.Min(int.MaxValue, (long)terminal.Credits + result.payout));
            string reason = result.reason == MoneyGetMarket.Exit.Liquidated ? T("LIQUIDATED", "ЛИКВИДАЦИЯ")
                : result.reason == MoneyGetMarket.Exit.StopLoss ? "STOP-LOSS"
                : result.reason == MoneyGetMarket.Exit.TakeProfit ? "TAKE-PROFIT" : T("CLOSED", "ЗАКРЫТО");
            Say(Market.Quotes[result.stock].definition.company + " [" + reason + " " + Signed(result.profit) + " CR]");
        }

        /// <summary>
        /// Keeps the message for seven seconds; until then Update shows it in the status line,
        /// after which the quote-interval hint returns.
        /// </summary>
        private void Say(string message) { notice = message; noticeUntil = Time.time + 7f; if (status != null) status.text = message; }
        public void SetOpen(bool open)
        {
            // Does nothing before purchase or while the terminal has no root.
            if (!Purchased || terminal.Root == null) return;
            if (boundRoot != terminal.Root) Build();
            window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!open) return;
            // Opening closes the other terminal apps so that only this window shows; the screen
            // cursor is then raised above the window again.
            GetComponent<ShopApp>()?.Close(); GetComponent<SatelliteConsoleApp>()?.Close();
            GetComponent<RepairMessagesApp>()?.Close(); GetComponent<MoonFinderApp>()?.Close(); GetComponent<LanriRaApp>()?.Close(); GetComponent<RoutePlannerApp>()?.Close();
            window.BringToFront();
            terminal.Root.Q<VisualElement>("screen-cursor")?.BringToFront();
            Refresh();
        }
        public void Close() { if (window != null) window.style.display = DisplayStyle.None; }

        private void Update()
        {
            if (!terminal || !content || Market == null || terminal.Root == null) return;
            if (boundRoot != terminal.Root) Build();
            if (Purchased)
            {
                // Market time advances only after purchase, and it runs before the input checks
                // below, so quotes and automatic exits continue while the window is closed or
                // input is blocked.
                clock += Time.deltaTime;
                if (clock >= Mathf.Max(.5f, content.quoteInterval))
                {
                    // The modulo keeps the overshoot instead of dropping it: with interval 3, a
                    // clock of 3.2 leaves 0.2. Intervals below 0.5 s are treated as 0.5.
                    clock %= Mathf.Max(.5f, content.quoteInterval);
                    // Each settlement returned by Tick is paid into credits and announced before
                    // the screen refreshes.
                    foreach (var result in Market.Tick()) Settle(result);
                    Refresh();
                }
                // Catches credit changes made elsewhere, so the cash line and button states stay
                // current.
                if (lastCredits != terminal.Credits) Refresh();
            }
            // While menus, the route map or the LanriRa window take input, hover and clicks are
            // skipped entirely.
            if (GameSettingsMenu.BlockGameplayInput || terminal.RouteMapOpen || (GetComponent<LanriRaApp>()?.IsOpen ?? false)) return;
            // focused needs terminal focus, an active pointer and an unlocked login. blocked only
            // stops the desktop icon from reacting while another app's window is open.
            bool focused = terminal.IsFocused && terminal.PointerActive && PcLogin.IsUnlocked(terminal), blocked = GetComponent<ShopApp>()?.IsOpen == true || GetComponent<SatelliteConsoleApp>()?.IsOpen == true || GetComponent<RepairMessagesApp>()?.IsOpen == true || GetComponent<MoonFinderApp>()?.IsOpen == true;
            Vector2 at = terminal.PointerPosition;
            bool iconOver = Purchased && !IsOpen && !blocked && focused && icon.worldBound.Contains(at);
            icon.EnableInClassList("pointer-over", iconOver);
            if (IsOpen)
            {
                foreach (var item in actions) item.element.EnableInClassList("mg-hover", focused && item.element.enabledSelf && item.element.worldBound.Contains(at));
                // Shows the latest notice for its seven seconds and otherwise the update interval,
                // formatted with "0.#" so 3 reads "3s" and 2.5 reads "2.5s".
                status.text = Time.time < noticeUntil ? notice
                    : T("Quotes update every ", "Обновление котировок: ") + content.quoteInterval.ToString("0.#", CultureInfo.InvariantCulture) + T("s. Market runs while the app is closed.", " с. Рынок работает и при закрытом приложении.");
            }
            // The hover key is the icon, or the hovered action's name when it has one and else the
            // element itself; later matches override earlier ones, so the last registered hit is
            // kept.
            object hover = iconOver ? icon : null;
            if (IsOpen && focused) foreach (var item in actions) if (item.element.enabledSelf && item.element.worldBound.Contains(at)) hover = string.IsNullOrEmpty(item.element.name) ? item.element : item.element.name;
            GameAudio.Hover(this, hover, Sound.Icon);
            if (hover != null && focused && UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame) GameAudio.Ui(Sound.Icon, 1f);
            // From here on, only a left click made this frame by a focused pointer matters.
            if (!focused || UnityEngine.InputSystem.Mouse.current == null || !UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame) return;
            // A click on the icon only opens the window and is not passed on to any action.
            if (iconOver) { SetOpen(true); return; }
            if (!IsOpen || !window.worldBound.Contains(at)) return;
            // Searching from the most recently added action picks the element built last, which UI
            // Toolkit draws on top. Only one action runs per click, and disabled elements are
            // skipped.
            for (int i = actions.Count - 1; i >= 0; i--) if (actions[i].element.enabledSelf && actions[i].element.worldBound.Contains(at)) { actions[i].action(); return; }
        }

        private VisualElement Box(string css, VisualElement parent = null)
        {
            // Ignoring picking keeps these elements from consuming real pointer events; all
            // interaction comes through the actions list.
            var item = new VisualElement { pickingMode = PickingMode.Ignore };
            item.AddToClassList(css);
            parent?.Add(item);
            return item;
        }
        private Label Text(string text, string css, VisualElement parent)
        {
            var item = new Label(text) { pickingMode = PickingMode.Ignore };
            if (!string.IsNullOrEmpty(css)) item.AddToClassList(css);
            parent.Add(item);
            return item;
        }
        /// <summary>
        /// Registers a clickable box whose label is recomputed from text on each Refresh; the
        /// moneyget- prefixed name also serves as the hover key in Update.
        /// </summary>
        private VisualElement Action(VisualElement parent, string name, Func<string> text, Action action, string css = "mg-button")
        {
            var button = Box(css, parent);
            button.name = "moneyget-" + name;
            var label = Text("", "", button);
            refreshText.Add(() => label.text = text());
            actions.Add((button, action));
            return button;
        }

        private void Build()
        {
            // Without a desktop element nothing is built and boundRoot stays unchanged, so the
            // next Update tries again.
            var desktop = terminal.Root.Q<VisualElement>("desktop");
            if (desktop == null) return;
            // Drops the previous UI and every cached list first, so the indexes match
            // Market.Quotes again after a rebuild.
            icon?.RemoveFromHierarchy(); window?.RemoveFromHierarchy();
            boundRoot = terminal.Root; actions.Clear(); refreshText.Clear(); quotes.Clear(); companies.Clear(); positionLabels.Clear();
            stockRows.Clear(); positionRows.Clear(); closeButtons.Clear(); levers.Clear();
            var style = Resources.Load<StyleSheet>("MoneyGet");
            // The stylesheet is added to the root only once.
            if (style && !terminal.Root.styleSheets.Contains(style)) terminal.Root.styleSheets.Add(style);

            icon = Box("desktop-icon", desktop); icon.name = "moneyget"; icon.style.position = Position.Absolute; icon.style.left = 590f; icon.style.top = 175f; icon.style.width = 200f;
            var art = new Image { vectorImage = content.desktopIcon, scaleMode = ScaleMode.ScaleToFit, tintColor = Color.white, pickingMode = PickingMode.Ignore };
            art.AddToClassList("icon-image"); icon.Add(art);
            iconName = Text("", "icon-label", icon); iconName.style.fontSize = 17f;

            window = Box("mg-window", desktop); window.name = "moneyget-window"; window.style.display = DisplayStyle.None;
            var head = Box("mg-header", window); heading = Text("", "mg-heading", head); heading.style.flexGrow = 1f;
            Action(head, "close", () => "[X]", Close);
            wallet = Text("", "mg-wallet", window); news = Text("", "mg-news", window);
            var body = Box("mg-body", window);
            var market = Box("mg-market", body); Text("", "mg-caption", market).name = "moneyget-market-heading";
            for (int i = 0; i < Market.Quotes.Length; i++)
            {
                // Copying the loop index gives each closure its own stock.
                int index = i;
                // Stock rows are selection actions; Clear removes the empty label that Action
                // made, so the company and price labels take its place.
                var row = Action(market, "stock-" + i, () => "", () => { selected = index; Refresh(); }, "mg-stock");
                row.Clear();
                companies.Add(Text(Market.Quotes[i].definition.company, "mg-company", row));
                quotes.Add(Text("", "mg-price", row));
                stockRows.Add(row);
            }
            var trade = Box("mg-trade", body); quoteTitle = Text("", "mg-quote-title", trade);
            // The chart draws itself through DrawChart whenever Refresh marks it dirty.
            chart = Box("mg-chart", trade); chart.generateVisualContent += DrawChart; chartRange = Text("", "mg-range", trade);
            var shareRow = Box("mg-controls", trade);
            // The share count is clamped to 1..100; for example, 98 with [+5] becomes 100.
            Action(shareRow, "less", () => "[-]", () => { shares = Math.Max(1, shares - 1); Refresh(); });
            quantity = Text("", "mg-quantity", shareRow);
            Action(shareRow, "more", () => "[+]", () => { shares = Math.Min(100, shares + 1); Refresh(); });
            Action(shareRow, "plus5", () => "[+5]", () => { shares = Math.Min(100, shares + 5); Refresh(); });
            for (int multiplier = 1; multiplier <= 3; multiplier++)
            {
                int value = multiplier;
                levers.Add(Action(shareRow, "leverage-" + multiplier, () => "x" + value, () => { leverage = value; Refresh(); }));
            }
            var risk = Box("mg-controls", trade);
            Action(risk, "stop", () => "[" + (stopLoss ? "x" : " ") + "] SL -20%", () => { stopLoss = !stopLoss; Refresh(); });
            Action(risk, "take", () => "[" + (takeProfit ? "x" : " ") + "] TP +35%", () => { takeProfit = !takeProfit; Refresh(); });
            order = Text("", "mg-order", trade);
            var actionsRow = Box("mg-controls", trade);
            // Both buttons trade the selected stock with the current shares, leverage and SL/TP
            // settings; Refresh disables them when the order cannot be placed.
            longButton = Action(actionsRow, "long", () => T("[LONG / BUY]", "[ЛОНГ / КУПИТЬ]"), () => Trade(selected, 1, shares, leverage, stopLoss, takeProfit));
            longButton.AddToClassList("mg-long");
            shortButton = Action(actionsRow, "short", () => T("[SHORT / SELL]", "[ШОРТ / ПРОДАТЬ]"), () => Trade(selected, -1, shares, leverage, stopLoss, takeProfit));
            shortButton.AddToClassList("mg-short");
            var ledger = Box("mg-portfolio-header", window); portfolio = Text("", "mg-caption", ledger); portfolio.style.flexGrow = 1f;
            Action(ledger, "close-all", () => T("[CLOSE ALL]", "[ЗАКРЫТЬ ВСЁ]"), CloseAll);
            // Builds one position row per stock; Refresh hides each row while its stock has no
            // open position.
            for (int i = 0; i < Market.Quotes.Length; i++)
            {
                int index = i;
                var row = Box("mg-position", window); positionRows.Add(row); positionLabels.Add(Text("", "mg-position-text", row));
                closeButtons.Add(Action(row, "exit-" + i, () => T("[CLOSE]", "[ЗАКРЫТЬ]"), () => ClosePosition(index)));
            }
            Text("", "mg-risk", window).name = "moneyget-risk";
            status = Text("", "mg-status", window);
            Refresh();
            terminal.Root.Q<VisualElement>("screen-cursor")?.BringToFront();
        }

        private void Refresh()
        {
            // Nothing is drawn before Build has made the window.
            if (window == null || Market == null) return;
            lastCredits = terminal.Credits;
            icon.style.display = Purchased ? DisplayStyle.Flex : DisplayStyle.None;
            iconName.text = content.Title;
            heading.text = content.Title + " [" + T("LUNAR EXCHANGE", "ЛУННАЯ БИРЖА") + "]";
            int profit = 0, equity = 0;
            // Totals unrealized profit and equity over all open positions for the wallet line.
            foreach (var position in Market.Positions) { profit += Market.Profit(position); equity += Market.Equity(position); }
            wallet.text = T("CASH ", "БАЛАНС ") + terminal.Credits + " CR    " + T("IN POSITIONS ", "В ПОЗИЦИЯХ ") + equity + " CR    P/L " + Signed(profit) + " CR    " + T("REALIZED ", "ЗАКРЫТО ") + Signed(Market.RealizedProfit) + " CR";
            if (Market.NewsStock < 0) news.text = T("MARKET OPEN [Earth uplink unstable. Expect volatility.]", "БИРЖА ОТКРЫТА [Связь с Землёй нестабильна. Ожидаются колебания.]");
            else
            {
                var item = Market.Quotes[Market.NewsStock].definition;
                news.text = item.company + " [" + (Market.NewsUp ? T(item.goodNews, item.goodNewsRu) : T(item.badNews, item.badNewsRu)) + "]";
            }
            window.Q<Label>("moneyget-market-heading").text = T("COMPANY [PRICE] [CHANGE]", "КОМПАНИЯ [ЦЕНА] [ИЗМЕНЕНИЕ]");
            for (int i = 0; i < Market.Quotes.Length; i++)
            {
                // Change is measured against the opening price: a price of 8.4 against an opening
                // of 8 gives (1.05 - 1) * 100 = +5.0%, shown in green, while any negative change
                // is red.
                var quote = Market.Quotes[i]; double change = (quote.price / quote.opening - 1) * 100;
                quotes[i].text = Price(quote.price) + " CR   " + (change >= 0 ? "+" : "") + change.ToString("0.0", CultureInfo.InvariantCulture) + "%";
                quotes[i].style.color = change >= 0 ? Good : Bad;
                stockRows[i].EnableInClassList("mg-selected", selected == i);
                var position = Market.Find(i); positionRows[i].style.display = position == null ? DisplayStyle.None : DisplayStyle.Flex;
                if (position != null) { positionLabels[i].text = quote.definition.company + "  " + (position.side == 1 ? "L" : "S") + " " + position.shares + " x" + position.leverage + "  " + Price(position.entry) + " > " + Price(quote.price) + "   " + Signed(Market.Profit(position)) + " CR"; positionLabels[i].style.color = Market.Profit(position) >= 0 ? Good : Bad; }
            }
            var current = Market.Quotes[selected];
            quoteTitle.text = current.definition.company + "  [" + Price(current.price) + " CR]";
            // Scans the selected stock's history for the range shown under the chart.
            double min = double.MaxValue, max = 0; foreach (var close in current.history) { min = Math.Min(min, close); max = Math.Max(max, close); }
            chartRange.text = "MIN " + Price(min) + "   MAX " + Price(max) + "   " + T("LAST ", "ПОСЛЕДНИЕ ") + current.history.Count + T(" QUOTES", " КОТИРОВОК");
            chart.MarkDirtyRepaint();
            quantity.text = T("SHARES ", "АКЦИЙ ") + shares;
            for (int i = 0; i < levers.Count; i++) levers[i].EnableInClassList("mg-selected", leverage == i + 1);
            // The required margin for the current order is shown both as margin and as maximum
            // loss.
            int required = MoneyGetMarket.RequiredMargin(current.price, shares, leverage);
            order.text = T("MARGIN ", "ЗАЛОГ ") + required + " CR  /  " + T("MAX LOSS ", "МАКС. УБЫТОК ") + required + " CR";
            // Orders are allowed only after purchase, with enough cash for the margin and no
            // position already open on this stock. Disabled buttons are also skipped by click
            // dispatch in Update.
            bool allowed = Purchased && terminal.Credits >= required && Market.Find(selected) == null;
            longButton.SetEnabled(allowed); shortButton.SetEnabled(allowed);
            portfolio.text = T("OPEN POSITIONS ", "ОТКРЫТЫЕ ПОЗИЦИИ ") + Market.Positions.Count + T("  [ENTRY > NOW / P&L]", "  [ВХОД > СЕЙЧАС / ПРИБЫЛЬ]");
            window.Q<Label>("moneyget-risk").text = T("LONG: profit on rises. SHORT: profit on falls. SL/TP use margin %. At zero equity: liquidation. Exits use the next quote; no debt.", "ЛОНГ: прибыль при росте. ШОРТ: при падении. SL/TP: % от залога. При нуле: ликвидация. Выход по новой котировке; без долга.");
            // Runs last so that the action labels reflect the state set above.
            foreach (var update in refreshText) update();
        }
        private void DrawChart(MeshGenerationContext context)
        {
            // Skips drawing while the chart is collapsed to under 2 pixels.
            var rect = chart.contentRect; if (rect.width < 2f || rect.height < 2f) return;
            var closes = Market.Quotes[selected].history; double min = double.MaxValue, max = 0;
            foreach (double close in closes) { min = Math.Min(min, close); max = Math.Max(max, close); }
            // Pads the price range by 10% on each side, with a minimum range of 0.1. For example,
            // closes from 8 to 10 give a range of 2, so the plotted span is 7.8 to 10.2 and a
            // close of 9 lands at half height.
            double range = Math.Max(.1, max - min); min -= range * .1; max += range * .1;
            var painter = context.painter2D;
            painter.lineWidth = 1f; painter.strokeColor = new Color(.2f, .3f, .25f);
            // Draws three grid lines at quarter heights.
            for (int i = 1; i < 4; i++) { float y = rect.height * i / 4f; painter.BeginPath(); painter.MoveTo(new Vector2(0, y)); painter.LineTo(new Vector2(rect.width, y)); painter.Stroke(); }
            // The line colour compares the last close with the first and is green when the last is
            // not lower.
            painter.strokeColor = closes[closes.Count - 1] >= closes[0] ? Good : Bad; painter.lineWidth = 1.8f; painter.BeginPath();
            for (int i = 0; i < closes.Count; i++)
            {
                // Points are spread evenly across the width, and y is flipped because UI
                // coordinates grow downward.
                var point = new Vector2(i * rect.width / (closes.Count - 1), rect.height - (float)((closes[i] - min) / (max - min)) * rect.height);
                if (i == 0) painter.MoveTo(point); else painter.LineTo(point);
            }
            painter.Stroke();
        }
    }
}
