/*
 * Provides an in-game developer console, toggled by holding F3 and F4 together, with its UI
 * Toolkit interface built in code at runtime. Static hooks keep one console object present in
 * every loaded scene. Update watches for the key chord and for Escape. Open pauses time and frees
 * the cursor, and Close restores the values Open saved. Typed text goes from the input field
 * through Submit into Execute, which records history, splits the text into words and sends the
 * command to game objects found in the scene, writing replies into a bounded output log. The
 * static IsOpen and BlockGameplayInput flags let other code ignore gameplay input while the
 * console is open and during the frame in which it closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MoonThemedGame.Computer;
using MoonThemedGame.Repair;
using MoonThemedGame.Audio;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Weather;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Cursor = UnityEngine.Cursor;
using Keyboard = UnityEngine.InputSystem.Keyboard;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    /// The very low execution order runs this Update before scripts with default order, so a Close
    /// in this frame has already set the consumed frame when they read BlockGameplayInput.
    /// </summary>
    [DefaultExecutionOrder(-11000), DisallowMultipleComponent]
    public sealed class DeveloperConsole : MonoBehaviour
    {
        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so statics left over from an
        /// earlier play session without a domain reload are cleared and Loaded is never subscribed
        /// twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            IsOpen = false;
            consumedFrame = -1;
            SceneManager.sceneLoaded -= Loaded;
        }
        /// <summary>
        /// Removing Loaded before adding it keeps exactly one subscription, then the console is
        /// created for the scene that just loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; EnsureInstalled(); }
        static void Loaded(Scene scene, LoadSceneMode mode) => EnsureInstalled();
        /// <summary>
        /// A new console object is created only when no DeveloperConsole exists, so a console that
        /// was destroyed along with its scene is recreated on the next sceneLoaded callback.
        /// </summary>
        static void EnsureInstalled()
        { if (!FindAnyObjectByType<DeveloperConsole>()) new GameObject("Developer Console").AddComponent<DeveloperConsole>(); }

        /// <summary>
        /// Holds the frame number in which Close last ran; -1 matches no real frame.
        /// </summary>
        static int consumedFrame = -1;
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Stays true through the frame in which the console closed, so the key press that closed
        /// it is not also treated as gameplay input in that frame.
        /// </summary>
        public static bool BlockGameplayInput { get => IsOpen || consumedFrame == Time.frameCount; }

        /// <summary>
        /// Mirrors the output labels as plain text and is capped at 256 entries by Write.
        /// </summary>
        readonly List<string> lines = new();
        public IReadOnlyList<string> Lines => lines;
        /// <summary>
        /// Used only for Tab completion of the first word; Execute matches commands on its own. For
        /// example, "or" matches both "orders" and "order", so both are listed instead of being
        /// completed.
        /// </summary>
        static readonly string[] commands = { "help", "credits", "balance", "parts", "spawn", "deliver", "weather", "repair", "orders", "order", "end", "dismantle", "speed", "pistol", "noclip", "clear", "close" };
        /// <summary>
        /// Feeds weather completion and the preset list; Execute also accepts aliases that are not
        /// listed here.
        /// </summary>
        static readonly string[] weatherNames = { "sunny", "fog", "radiation", "meteors", "night", "cryogenic", "ash", "horde", "zombie" };
        VisualElement root;
        ScrollView output;
        TextField input;
        PanelSettings panel;
        /// <summary>
        /// Up to 64 submitted commands. A historyIndex equal to history.Count means the user is on
        /// the unsent draft line, not on a stored entry.
        /// </summary>
        readonly List<string> history = new();
        int historyIndex;
        string draft = "";
        /// <summary>
        /// The chord state from the previous frame, used to toggle only on the frame the chord
        /// first becomes held.
        /// </summary>
        bool chordHeld;
        /// <summary>
        /// The previous* fields are saved by Open and written back by Close.
        /// </summary>
        bool previousCursorVisible;
        float previousTimeScale;
        /// <summary>
        /// Unscaled time of the last keystroke, click or focus, used as the start of the caret
        /// blink cycle.
        /// </summary>
        float caretResetTime;
        CursorLockMode previousCursor;

        public VisualElement Root => root;
        public PanelSettings Panel => panel;

        void Awake() => BuildUI();
        void Update()
        {
            var keyboard = Keyboard.current;
            // Both keys must be held at once; a missing keyboard counts as no chord.
            bool chord = keyboard != null
                && keyboard.f3Key.isPressed && keyboard.f4Key.isPressed;
            // Acting only on the rising edge stops a held chord from opening and closing the
            // console on every frame.
            if (chord && !chordHeld)
            {
                if (IsOpen) Close(); else Open();
            }
            chordHeld = chord;
            // Covers Escape when the text field lacks focus; OnInputKey handles it when focused,
            // and the IsOpen guard in Close makes a second call harmless.
            if (IsOpen && keyboard != null && keyboard.escapeKey.wasPressedThisFrame) Close();
            // Blinks the caret on a one second cycle in unscaled time, because timeScale is zero
            // while the console is open. Example: 1.7 s after a reset, Repeat gives 0.7, which is
            // at least 0.5, so the caret is hidden.
            if (IsOpen && input != null)
                input.EnableInClassList("console-caret-off",
                    Mathf.Repeat(Time.unscaledTime - caretResetTime, 1f) >= 0.5f);
        }

        public void Open()
        {
            // The console will not open while the story flow reports it is blocking.
            if (StationStoryFlow.IsBlocking) return;
            if (IsOpen) return;
            // Builds the UI again if an earlier attempt failed; if the assets are still missing,
            // root stays null and opening is abandoned before any state changes.
            if (root == null) BuildUI();
            if (root == null) return;
            // The time scale and cursor state must be saved before they are overwritten below, so
            // that Close can put them back.
            previousTimeScale = Time.timeScale;
            previousCursor = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            IsOpen = true;
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            root.style.display = DisplayStyle.Flex;
            // Each opening starts history browsing at the draft line.
            historyIndex = history.Count;
            ResetCaret();
            input.Focus();
            // Requests focus a second time through the element scheduler, and does so only if the
            // console is still open when that scheduled call runs.
            input.schedule.Execute(() => { if (IsOpen) input.Focus(); });
        }

        public void Close()
        {
            // Without this guard, a second Close would overwrite the time scale and cursor with
            // already restored values.
            if (!IsOpen) return;
            IsOpen = false;
            // Marks this frame so BlockGameplayInput keeps gameplay from acting on the closing key
            // press.
            consumedFrame = Time.frameCount;
            if (root != null) root.style.display = DisplayStyle.None;
            Time.timeScale = previousTimeScale;
            Cursor.lockState = previousCursor;
            Cursor.visible = previousCursorVisible;
        }

        /// <summary>
        /// Builds the UI only once. Without the resources, it logs an error and leaves root null,
        /// which makes Open do nothing.
        /// </summary>
        void BuildUI()
        {
            if (root != null) return;
            var assets = Resources.Load<SettingsMenuAssets>("SettingsMenuAssets");
            var sheet = Resources.Load<StyleSheet>("DeveloperConsole");
            if (!assets || !sheet) { Debug.LogError("Developer console UI assets are missing."); return; }
            // The panel settings asset exists only at runtime and is hidden and not saved, so
            // OnDestroy destroys it explicitly.
            panel = ScriptableObject.CreateInstance<PanelSettings>(); panel.hideFlags = HideFlags.HideAndDontSave;
            panel.themeStyleSheet = assets.theme; panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            // Scales against a 1280x800 reference, and a match of 1 makes the scaling follow
            // screen height.
            panel.referenceResolution = new Vector2Int(1280, 800); panel.match = 1f;
            var host = new GameObject("Console UI"); host.transform.SetParent(transform, false);
            var document = host.AddComponent<UIDocument>(); document.panelSettings = panel;
            // A high sorting order draws the console above UI documents that have lower sorting
            // orders.
            document.sortingOrder = 3000; root = document.rootVisualElement;
            // The root starts hidden; Open and Close switch its display style.
            root.style.display = DisplayStyle.None; root.style.flexGrow = 1;
            root.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            root.styleSheets.Add(sheet);
            var scrim = new VisualElement(); scrim.AddToClassList("console-scrim"); root.Add(scrim);
            var window = new VisualElement { name = "console-window" }; window.AddToClassList("console-window"); scrim.Add(window);
            var titleBar = new VisualElement(); titleBar.AddToClassList("console-titlebar"); window.Add(titleBar);
            titleBar.Add(new Label("Console"));
            var close = new Button(Close) { text = "X", name = "console-close" }; titleBar.Add(close);
            output = new ScrollView(ScrollViewMode.Vertical) { name = "console-output" };
            output.AddToClassList("console-output"); window.Add(output);
            var commandRow = new VisualElement(); commandRow.AddToClassList("console-command-row"); window.Add(commandRow);
            commandRow.Add(new Label(">"));
            input = new TextField { name = "console-input", maxLength = 256 };
            commandRow.Add(input);
            // Registered in the trickle-down phase, so Enter, Escape, Tab and the arrow keys reach
            // OnInputKey before the text field's own handling.
            input.RegisterCallback<KeyDownEvent>(OnInputKey, TrickleDown.TrickleDown);
            input.RegisterCallback<PointerDownEvent>(_ => ResetCaret(), TrickleDown.TrickleDown);
            input.RegisterCallback<FocusInEvent>(_ => ResetCaret());
            // Fires only for changes made by the user, because programmatic edits elsewhere use
            // SetValueWithoutNotify, so completion and history do not play the keyboard sound.
            input.RegisterValueChangedCallback(_ =>
            {
                ResetCaret();
                if (IsOpen) GameAudio.Ui(Sound.Keyboard);
            });
            commandRow.Add(new Button(Submit) { text = "Submit", name = "console-submit" });
            var footer = new Label("F3 + F4: toggle    ESC: close    UP/DOWN: history    TAB: complete");
            footer.AddToClassList("console-footer"); window.Add(footer);
            // The greeting is written after the output view exists, so it appears both in lines
            // and on screen.
            Write("PALE HORSE developer console"); Write($"Type help for commands.");
        }

        void Write(string text)
        {
            lines.Add(text);
            // Drops the oldest entry once the count goes over 256, keeping the list at 256 or
            // fewer.
            if (lines.Count > 256) lines.RemoveAt(0);
            // With no UI, the text is still kept in lines.
            if (output == null) return;
            var label = new Label(text) { enableRichText = false };
            label.AddToClassList("console-line"); output.Add(label);
            // Mirror the list's 256 bound and keep the console cheap during spam.
            if (output.contentContainer.childCount > 256) output.contentContainer.RemoveAt(0);
            // Scrolling is deferred to the scheduler. The parent check skips labels that were
            // trimmed or cleared before the scheduled call runs.
            output.schedule.Execute(() => {
                if (label.parent == output.contentContainer) output.ScrollTo(label);
            });
        }

        void Submit()
        {
            // The field is cleared without notification so that no keyboard sound plays, and
            // before Execute runs, so a command that closes the console leaves the field empty.
            string text = input.value; input.SetValueWithoutNotify("");
            Execute(text);
            // Focus returns only if the command did not close the console.
            if (IsOpen) input.Focus();
        }

        void OnInputKey(KeyDownEvent evt)
        {
            ResetCaret();
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) Submit();
            else if (evt.keyCode == KeyCode.Escape) Close();
            else if (evt.keyCode == KeyCode.UpArrow || evt.keyCode == KeyCode.DownArrow)
            {
                // The unsent text is saved only when leaving the draft line, so it can be restored
                // later.
                if (historyIndex == history.Count) draft = input.value;
                // Example with three entries: from index 3, Up gives index 2 and shows history[2];
                // Up at index 0 stays at 0; Down from index 2 gives index 3, which restores the
                // draft.
                historyIndex = Mathf.Clamp(historyIndex + (evt.keyCode == KeyCode.UpArrow ? -1 : 1), 0, history.Count);
                input.SetValueWithoutNotify(historyIndex == history.Count ? draft : history[historyIndex]);
            }
            else if (evt.keyCode == KeyCode.Tab) Complete();
            else return;
            // Stops the handled keys so the text field does not also act on them, for example by
            // moving focus on Tab.
            evt.StopImmediatePropagation(); evt.PreventDefault();
        }

        void ResetCaret()
        {
            caretResetTime = Time.unscaledTime;
            input?.RemoveFromClassList("console-caret-off");
        }

        /// <summary>
        /// Splits on single spaces, so only one space between the words yields two arguments and
        /// enables argument completion.
        /// </summary>
        void Complete()
        {
            string text = input.value;
            string[] args = text.Split(' ');
            IEnumerable<string> words = commands;
            string word = text;
            // For spawn and deliver, the second word is completed from the part IDs, and spawn
            // also offers "zombie".
            if (args.Length == 2
                && (args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase)
                    || args[0].Equals("deliver", StringComparison.OrdinalIgnoreCase)))
            {
                words = args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase)
                    ? GetParts().Keys.Concat(new[] { "zombie" })
                    : GetParts().Keys;
                word = args[1];
            }
            if (args.Length == 2 && args[0].Equals("weather", StringComparison.OrdinalIgnoreCase))
            { words = weatherNames; word = args[1]; }
            if (args.Length == 2 && args[0].Equals("noclip", StringComparison.OrdinalIgnoreCase))
            { words = new[] { "on", "off" }; word = args[1]; }
            if (args.Length == 2 && args[0].Equals("order", StringComparison.OrdinalIgnoreCase))
            { words = new[] { "1", "2", "3", "4", "5", "6" }; word = args[1]; }
            // Uses case-insensitive prefix matching. An empty field yields one empty word, which
            // matches and lists every command.
            string[] matches = words.Where(c => c.StartsWith(word, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 1)
            {
                // A single match rebuilds the text with a trailing space and puts the caret at the
                // end; for example, "weather f" becomes "weather fog ". With no match, nothing
                // changes.
                string completed = (args.Length == 2 ? args[0] + " " : "") + matches[0] + " ";
                input.SetValueWithoutNotify(completed);
                input.SelectRange(completed.Length, completed.Length);
            }
            else if (matches.Length > 1) Write(string.Join("   ", matches));
        }

        static Dictionary<string, UnityEngine.GameObject> GetParts()
        {
            // Keys are case-insensitive so typed IDs match in any case. The result is empty when
            // no RepairRobotDropper exists.
            var result = new Dictionary<string, UnityEngine.GameObject>(StringComparer.OrdinalIgnoreCase);
            var dropper = UnityEngine.Object.FindFirstObjectByType<RepairRobotDropper>();
            if (dropper)
            {
                foreach (var part in dropper.AllParts)
                {
                    // Checks run in a fixed order, so a name containing both "wheel" and "body"
                    // becomes "wheel"; names matching none of the words keep their full lowercase
                    // name.
                    string key = part.name.ToLowerInvariant(); if (key.Contains("wheel")) key = "wheel";
                    else if (key.Contains("battery")) key = "battery"; else if (key.Contains("headlight")) key = "headlights";
                    else if (key.Contains("window")) key = "window"; else if (key.Contains("body")) key = "body";
                    // Variant parts get a robot-name prefix, such as name_wheel, so that variants
                    // of different robots do not share a key.
                    if (part.GetComponent<RepairPartVariant>() is var variant && variant) key = variant.robotName.ToLowerInvariant() + "_" + key;
                    // Parts that produce the same key overwrite each other, so the last one listed
                    // wins.
                    result[key] = part;
                }
            }
            return result;
        }

        public void Execute(string text)
        {
            // Blank input is ignored entirely and does not go into history.
            if (string.IsNullOrWhiteSpace(text)) return;
            text = text.Trim(); Write("] " + text);
            // A command identical to the previous entry is not stored again, and the oldest entry
            // is dropped past 64.
            if (history.Count == 0 || history[history.Count - 1] != text) { history.Add(text); if (history.Count > 64) history.RemoveAt(0); }
            historyIndex = history.Count; draft = "";
            // A null separator splits on any whitespace and drops empty entries. The blank check
            // above guarantees that args[0] exists.
            string[] args = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Only the command word is lowercased; arguments keep their case until each branch
            // handles them.
            string command = args[0].ToLowerInvariant();
            // Help, clear, close and parts run only without extra words; for example, "help x"
            // falls through to the unknown-command message.
            if (command == "help" && args.Length == 1)
            {
                Write("help                      List all commands");
                Write("balance                   Show current credits");
                Write("credits <amount>          Add a positive number of credits");
                Write("parts                     List repair part IDs");
                Write("spawn <part> [count]      Spawn near the human operator (1-20)");
                Write("spawn zombie              Spawn a zombie near the human operator");
                Write("deliver <part> [count]    Send through Tube_For_Scrap (1-20)");
                Write("weather                   Show current weather and available presets");
                Write("weather <preset>          Set sunny, fog, radiation, meteors, night, cryogenic, ash, horde or zombie");
                Write("repair                    Fully repair the robot in the repair bay");
                Write("orders                    Show and unlock all story orders for testing");
                Write("order <1-6>               Start a specific story order with its full route distance tier");
                Write("end                       Skip to and accept seventh story order AURINKO");
                Write("dismantle                 Instantly dismantle final AURINKO; then call the crane");
                Write("pistol                    Add a pistol to the operator's toolbox (8 rounds, R reload)");
                Write("speed [x|reset] [bot|player] Set speed multiplier (0.1-10); default: bot");
                Write($"noclip [on|off]           Human flight through walls; WASD, Space up, Ctrl down, Shift faster");
                Write("clear                     Clear console output"); Write("close                     Close console");
            }
            else if (command == "clear" && args.Length == 1) { lines.Clear(); output?.Clear(); }
            else if (command == "close" && args.Length == 1) Close();
            else if (command == "parts" && args.Length == 1) Write("Parts: " + string.Join(", ", GetParts().Keys));
            else if (command == "noclip")
            {
                // With no argument, noclip toggles the current state; any other word, or more than
                // one, prints usage.
                string mode = args.Length == 2 ? args[1].ToLowerInvariant() : "";
                if (args.Length > 2 || (args.Length == 2 && mode != "on" && mode != "off")) Write("Usage: noclip [on|off]");
                else if (FindFirstObjectByType<FirstPersonController>() is not { } player || !player.enabled) Write("Leave the PC or robot feed before using human noclip.");
                else { bool enabled = args.Length == 1 ? !player.Noclip : mode == "on";
                    // A false return from SetNoclip is reported as a refusal to turn noclip off
                    // inside solid geometry.
                    Write(player.SetNoclip(enabled) ? "Noclip " + (enabled ? "ON. WASD fly, Space up, Ctrl down, Shift faster." : "OFF.") : "Cannot disable noclip inside solid geometry. Fly into clear space first."); }
            }
            else if (command == "pistol")
            {
                // The pistol command needs a PlayerBody in the scene, and the result of
                // GrantPistol picks the message.
                if (args.Length != 1) Write("Usage: pistol");
                else if (FindFirstObjectByType<PlayerBody>() is not { } body) Write("No human operator in this scene.");
                else Write(body.GrantPistol() ? $"Pistol available in toolbox. Hold {GameControls.Label(GameCommand.Toolbox)} to select; LMB fire, RMB aim, R reload." : "Pistol assets are not ready.");
            }
            else if (command == "orders" || command == "order")
            {
                // && binds tighter than ||, so the condition is invalid orders arguments or an
                // invalid order argument. Order numbers must parse and lie between 1 and 6.
                int order = 0;
                if (command == "orders" && args.Length != 1 || command == "order" && (args.Length != 2 || !int.TryParse(args[1], out order) || order is < 1 or > 6))
                    Write(command == "orders" ? "Usage: orders" : "Usage: order <1-6>");
                else if (FindFirstObjectByType<RepairMessagesApp>() is not { } inbox) Write("No repair inbox in this scene. Use this command in Operator.");
                else { bool success = command == "orders" ? inbox.DebugShowOrders(out string result) : inbox.DebugStartOrder(order, out result); Write(result); if (success) Close(); }
            }
            else if (command == "end")
            {
                // Like order, the end command closes the console only when the inbox reports
                // success.
                if (args.Length != 1) Write("Usage: end");
                else if (FindFirstObjectByType<RepairMessagesApp>() is not { } inbox) Write("No repair inbox in this scene. Use end in Operator.");
                else { bool success = inbox.DebugStartFinalOrder(out string result); Write(result); if (success) Close(); }
            }
            else if (command == "dismantle")
            {
                if (args.Length != 1) Write("Usage: dismantle");
                else
                {
                    // The robot comes from the active dropper. The checks then run in order:
                    // dismantling plan present, not being collected, not already complete, and a
                    // successful dismantle.
                    var robot = RepairRobotDropper.Active ? RepairRobotDropper.Active.CurrentRobot : null;
                    var plan = robot ? robot.GetComponent<AurinkoDismantling>() : null;
                    if (!plan) Write("No final AURINKO in the bay. Accept the seventh story order first.");
                    else if (robot.IsBeingCollected) Write("The crane is already collecting this robot.");
                    else if (plan.Complete) Write("AURINKO is already dismantled. Call the crane.");
                    else if (!plan.DebugDismantleAll()) Write("Wait for AURINKO to land and finish preparing.");
                    else { Write("AURINKO dismantled. Call the crane at the red button."); Close(); }
                }
            }
            else if (command == "repair")
            {
                if (args.Length != 1) Write("Usage: repair");
                else
                {
                    // Repair requires a robot that is present, not being collected and settled.
                    var robot = RepairRobotDropper.Active ? RepairRobotDropper.Active.CurrentRobot : null;
                    if (!robot) Write("No repair robot in the bay. Accept a repair order first.");
                    else if (robot.IsBeingCollected) Write("The crane is already collecting this robot.");
                    else if (!robot.IsSettled) Write("Wait for the repair robot to land.");
                    else Write(robot.DebugRepairAll() ? "Robot fully repaired: all parts seated, bolts and screws complete." : "Robot could not be repaired.");
                }
            }
            else if (command == "speed")
            {
                // The third word selects the target, and the target defaults to bot. Because the
                // default applies to every shorter command, the bare speed status shown below is
                // only ever for the bot.
                var target = args.Length == 3 ? args[2].ToLowerInvariant() : "bot";
                if (args.Length > 3 || (target != "bot" && target != "player")) Write("Usage: speed <0.1-10|reset> [bot|player]");
                else { var bot = target == "bot" ? UnityEngine.Object.FindFirstObjectByType<ScavengerLink>() : null;
                    var drive = bot ? bot.Drive : null;
                    var person = target == "player" ? UnityEngine.Object.FindFirstObjectByType<FirstPersonController>() : null;
                    if ((target == "bot" && !drive) || (target == "player" && !person)) Write("Speed target not available: " + target);
                    else if (args.Length == 1) Write("Bot speed multiplier: x" + drive.DebugSpeedMultiplier.ToString("0.##", CultureInfo.InvariantCulture));
                    else { float multiplier = 1f; if (!args[1].Equals("reset", StringComparison.OrdinalIgnoreCase) && (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier) || float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier is < .1f or > 10f)) Write("Usage: speed <0.1-10|reset> [bot|player]"); else { if (drive) drive.DebugSpeedMultiplier = multiplier; else person.DebugSpeedMultiplier = multiplier; Write((target == "bot" ? "SCAV_BOT" : "Player") + " speed multiplier: x" + multiplier.ToString("0.##", CultureInfo.InvariantCulture)); } }
                }
            }
            else if (command == "weather")
            {
                // Prefers the active weather system and otherwise searches the scene for one.
                var system = MoonWeatherSystem.Active;
                if (!system) system = FindFirstObjectByType<MoonWeatherSystem>();
                if (!system) { Write("No weather system available in this scene."); return; }
                if (args.Length == 1)
                {
                    Write($"Weather: {MoonWeatherSystem.Name(system.Current)} ({Mathf.CeilToInt(system.Remaining)}s remaining)");
                    Write("Presets: " + string.Join(", ", weatherNames));
                    Write("Example: weather fog. Close console to resume simulation.");
                    return;
                }
                // Maps preset names and aliases to a weather kind. Unknown words, or more than one
                // argument, give null and print usage.
                var selected = (args.Length == 2 ? args[1].ToLowerInvariant() : "") switch
                {
                    "sunny" => WeatherKind.Sunny, "fog" or "dust" or "moondust" => WeatherKind.MoonDust,
                    "radiation" => WeatherKind.Radiation, "meteors" or "meteorite" or "meteoriterain" => WeatherKind.MeteoriteRain,
                    "night" or "deepnight" => WeatherKind.DeepNight, "cryogenic" or "cold" or "snow" or "cryo" => WeatherKind.CryogenicFront,
                    "ash" or "ashencalm" or "wind" => WeatherKind.AshenCalm, "horde" or "zombie" => WeatherKind.Horde, _ => (WeatherKind?)null
                };
                if (selected is not { } specific) { Write("Usage: weather <sunny|fog|radiation|meteors|night|cryogenic|ash|horde|zombie>"); return; }
                system.SetWeather(specific, -1, true);
                Write($"Weather set: {MoonWeatherSystem.Name(specific)}. Close console to resume simulation.");
                if (specific == WeatherKind.MeteoriteRain) Write("Meteors spawn outside shelters; impact markers warn at least 5 seconds before impact.");
            }
            else if (command == "balance" || command == "credits")
            {
                // A bare "credits" shows the balance just as "balance" does; adding credits needs
                // exactly one positive integer argument.
                var terminal = FindFirstObjectByType<PcMonitorTerminal>();
                if (!terminal) Write("No PC balance available in this scene.");
                else if (args.Length == 1) Write("Credits: " + terminal.Credits);
                else if (command != "credits" || args.Length != 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int credits) || credits <= 0)
                    Write("Usage: credits <positive integer>");
                else
                {
                    // The sum is done in long to catch overflow. Example: a balance of
                    // 2,147,483,000 plus 1,000 is more than int.MaxValue (2,147,483,647), so it is
                    // refused.
                    long total = (long)terminal.Credits + credits;
                    if (total > int.MaxValue) Write("Credit limit exceeded.");
                    else { terminal.SetCredits((int)total); Write("Added " + credits + " credits. Balance: " + terminal.Credits); }
                }
            }
            else if (command == "spawn" && args.Length >= 2 && args[1].Equals("zombie", StringComparison.OrdinalIgnoreCase))
            {
                // The zombie branch comes before the part branch so that "spawn zombie" is never
                // looked up as a part.
                if (args.Length != 2) Write("Usage: spawn zombie");
                else Write(ZombieSpawner.SpawnNearOperator() ? "Zombie spawned. Close the console to resume simulation." : "No clear floor near the operator, or Zombie prefab unavailable.");
            }
            else if (command == "spawn" || command == "deliver")
            {
                // The count is optional and defaults to 1; anything outside 1-20 is rejected
                // before any part is looked up.
                if (args.Length < 2 || args.Length > 3) { Write("Usage: " + command + " <part> [count]"); return; }
                int count = 1; if (args.Length == 3 && (!int.TryParse(args[2], out count) || count is < 1 or > 20)) { Write("Count must be 1-20."); return; }
                var parts = GetParts();
                // Looks up the normalized ID first, then falls back to matching a part's full
                // object name.
                if (!parts.TryGetValue(args[1], out var part)) part = parts.Values.FirstOrDefault(p => p.name.Equals(args[1], StringComparison.OrdinalIgnoreCase));
                if (!part) { Write("Unknown part. Type parts for IDs."); return; }
                var bay = RepairBay.Active;
                // Stops at the first failed spawn or delivery. Delivery fails at once when no
                // repair bay is active.
                int done = 0; for (int i = 0; i < count; i++) { if (!(command == "deliver" ? bay && bay.Deliver(part) : DeveloperPartSpawner.Spawn(part))) break; done++; }
                Write((command == "deliver" ? "Queued through pipe: " : "Spawned near operator: ") + done + " / " + count + " " + args[1]);
                // The tally, such as "3 / 5", is followed by a reason whenever fewer items than
                // requested were produced.
                if (done < count) Write(command == "deliver" ? "Repair pipe unavailable." : "No clear space near the operator.");
            }
            else Write("Unknown command or invalid arguments. Type help.");
        }

        /// <summary>
        /// Closing on disable restores the time scale and cursor instead of leaving the game
        /// paused.
        /// </summary>
        void OnDisable() { if (IsOpen) Close(); }
        /// <summary>
        /// The runtime panel settings asset is not cleaned up by scene unloads, so it is destroyed
        /// here.
        /// </summary>
        void OnDestroy() { if (panel) UnityEngine.Object.Destroy(panel); }
    }
}
