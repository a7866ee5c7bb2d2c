/*
 * Keeps one pause and settings menu object in every loaded scene and drives it from Escape or the
 * Menu command. Update sends each press to HandleBack, which cancels a key capture, steps back a
 * page, closes the menu, or opens it if no other focused screen is active. Open saves the player
 * controller, cursor and time scale, then pauses. Close restores them and marks the frame so
 * gameplay ignores the press that closed the menu. The UI is built in code with home, controls and
 * quit pages. It covers key rebinding read from the keyboard in Update and comfort sliders tied to
 * ComfortSettings through read and write delegates.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Computer;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Weather;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace MoonThemedGame.Interactions
{
    /// <summary>
    /// A very low execution order makes Update run before default-order scripts, so IsOpen and
    /// consumedFrame are already set when gameplay scripts read BlockGameplayInput in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class GameSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Frame on which the menu last closed, or -1 for none. BlockGameplayInput stays true for
        /// that whole frame, so the Escape that closed the menu does not also trigger a gameplay
        /// action.
        /// </summary>
        static int consumedFrame = -1;

        public static bool IsOpen { get; private set; }
        /// <summary>
        /// True while the menu is open, on the frame it closed, or while the console, an operator
        /// sequence or the story flow blocks input.
        /// </summary>
        public static bool BlockGameplayInput => IsOpen || consumedFrame == Time.frameCount || DeveloperConsole.BlockGameplayInput || OperatorWakeUp.IsPlaying || OperatorRadioBriefing.IsPlaying || StationStoryFlow.IsBlocking;
        public VisualElement Root => root;
        public PanelSettings Panel => panel;
        public bool IsCapturing => capturing.HasValue;
        public GameCommand? Capturing => capturing;

        enum Page { Home, Controls, Quit }

        /// <summary>
        /// State captured by Open and put back by Close.
        /// </summary>
        FirstPersonController player;
        bool restorePlayer;
        bool cursorVisible;
        bool returningToMenu;
        CursorLockMode cursorLock;
        float timeScale;
        PanelSettings panel;
        UIDocument document;
        Page page;
        VisualElement root, homePanel, controlsPanel, comfortPanel, quitPanel;
        Label bindStatus;
        /// <summary>
        /// Each comfort label keeps both its English and Russian text, so RefreshComfort can pick
        /// one from Loc.Russian.
        /// </summary>
        readonly List<(Label label, string en, string ru)> comfortLabels = new List<(Label, string, string)>();
        /// <summary>
        /// The read delegate lets RefreshComfort move each slider and its percentage label back in
        /// line with the current setting.
        /// </summary>
        readonly List<(Slider slider, Label value, System.Func<float> read)> comfortSliders = new List<(Slider, Label, System.Func<float>)>();
        readonly Dictionary<GameCommand, Button> bindingButtons = new Dictionary<GameCommand, Button>();
        readonly Dictionary<GameCommand, Label> bindingNames = new Dictionary<GameCommand, Label>();
        /// <summary>
        /// Command waiting for a new key, or null when no rebind is in progress.
        /// </summary>
        GameCommand? capturing;
        /// <summary>
        /// Frame on which capture began. Update reads no keys on that frame, so a press in the same
        /// frame is not taken as the new binding.
        /// </summary>
        int captureFrame;

        /// <summary>
        /// Builds the UI at once. Open calls BuildUI again if root is still null.
        /// </summary>
        void Awake() => BuildUI();

        /// <summary>
        /// Removing the handler before adding it keeps a single sceneLoaded subscription even if
        /// Install runs more than once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            EnsureInstalled();
        }

        static void Loaded(Scene scene, LoadSceneMode mode) => EnsureInstalled();

        /// <summary>
        /// Static state outlives scenes, so a menu destroyed with its scene while open would leave
        /// IsOpen true. The flags are reset only when a new instance is created.
        /// </summary>
        static void EnsureInstalled()
        {
            if (FindAnyObjectByType<GameSettingsMenu>()) return;
            IsOpen = false;
            consumedFrame = -1;
            // Applies the saved master volume, with a default of 0.8, before any slider exists.
            AudioListener.volume = PlayerPrefs.GetFloat("audio.master", .8f);
            var owner = new GameObject("Settings / Escape priority");
            owner.AddComponent<GameSettingsMenu>();
        }

        void Update()
        {
            // While any blocking sequence runs, no input is read here at all.
            if (StationStoryFlow.IsBlocking)
                return;
            else if (OperatorWakeUp.IsPlaying || OperatorRadioBriefing.IsPlaying)
                return;
            else if (DeveloperConsole.BlockGameplayInput)
                return;
            else if (IsOpen && capturing.HasValue)
            {
                // Keyboard.current is null when no keyboard is connected.
                if (Time.frameCount <= captureFrame || Keyboard.current == null) return;
                // During capture Escape cancels through HandleBack. Any other key pressed this
                // frame becomes the binding, and only the first one found is used.
                if (Keyboard.current.escapeKey.wasPressedThisFrame) HandleBack();
                else foreach (var c in Keyboard.current.allKeys)
                        if (c.wasPressedThisFrame) { AcceptRebind(c.keyCode); break; }
            }
            else if (!GameControls.Pressed(GameCommand.Menu) && !(Keyboard.current is { escapeKey: { wasPressedThisFrame: true } })) { }
            else HandleBack();
        }

        /// <summary>
        /// Checks run in priority order. For example, on the controls page the first Escape returns
        /// to Home and the second closes the menu. When the menu is closed it only opens if no main
        /// menu, terminal, weather monitor, note or scavenger link is focused or active.
        /// </summary>
        public void HandleBack()
        {
            if (OperatorWakeUp.IsPlaying || OperatorRadioBriefing.IsPlaying)
            {
            }
            else if (DeveloperConsole.BlockGameplayInput)
            {
            }
            else if (IsOpen && capturing.HasValue)
                CancelRebind();
            else if (IsOpen)
            {
                if (page != Page.Home) ShowPage(Page.Home);
                else Close();
            }
            else if (MainMenuController.Active && MainMenuController.Active.IsFocused) { }
            else if (FindObjectsByType<PcMonitorTerminal>(FindObjectsSortMode.None) is PcMonitorTerminal[] terminals && terminals.Any(terminal => terminal.IsFocused)) { }
            else if (FindObjectsByType<WeatherMonitorDisplay>(FindObjectsSortMode.None) is WeatherMonitorDisplay[] monitors && monitors.Any(monitor => monitor.IsFocused)) { }
            else if (FindObjectsByType<NoteInspectable>(FindObjectsSortMode.None) is NoteInspectable[] notes && notes.Any(note => note.Viewing)) { }
            else if (FindObjectsByType<ScavengerLink>(FindObjectsSortMode.None) is ScavengerLink[] activeLinks && activeLinks.Any(link => link.Connected)) { }
            else
                Open();
        }

        /// <summary>
        /// Ignored while blocking sequences run or when the menu is already open.
        /// </summary>
        public void Open()
        {
            if (StationStoryFlow.IsBlocking)
            {
            }
            else if (OperatorWakeUp.IsPlaying || OperatorRadioBriefing.IsPlaying)
            {
            }
            else if (DeveloperConsole.BlockGameplayInput)
            {
            }
            else if (IsOpen) { }
            else
            {
                // State is captured before it is changed, so Close restores the previous time
                // scale and cursor rather than the paused values.
                player = FindFirstObjectByType<FirstPersonController>();
                // The player is re-enabled later only if it was enabled at this moment.
                restorePlayer = player && player.enabled;
                cursorLock = Cursor.lockState;
                cursorVisible = Cursor.visible;
                timeScale = Time.timeScale;
                if (restorePlayer) player.enabled = false;
                if (root == null) BuildUI();
                if (root != null) root.style.display = DisplayStyle.Flex;
                ShowPage(Page.Home);
                GameAudio.WireUi(root);
                RefreshBindings();
                IsOpen = true;
                Time.timeScale = 0;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Closing does nothing if the menu is not open.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            // Any pending key capture is dropped.
            capturing = null;
            if (root != null) root.style.display = DisplayStyle.None;
            ShowPage(Page.Home);
            IsOpen = false;
            // Close marks this frame as consumed so the same press does not reach gameplay.
            consumedFrame = Time.frameCount;
            Time.timeScale = timeScale;
            if (restorePlayer && player) player.enabled = true;
            Cursor.lockState = cursorLock;
            Cursor.visible = cursorVisible;
            // Writes the volume and other preferences set while the menu was open.
            PlayerPrefs.Save();
        }

        static VisualElement Box(string css) { var e = new VisualElement(); e.AddToClassList(css); return e; }
        /// <summary>
        /// The CSS string is split on spaces, so "section-title settings-heading" adds two classes.
        /// </summary>
        static Label Text(string value, string css) { var l = new Label(value); foreach (string c in css.Split(' ')) l.AddToClassList(c); return l; }
        /// <summary>
        /// The id becomes the element name, which RefreshComfort uses to find buttons with root.Q.
        /// </summary>
        static Button ActionButton(string value, System.Action action, string id = null) { var b = new Button(action) { text = value, name = id }; b.AddToClassList("sys-button"); return b; }

        /// <summary>
        /// Guarded by root, so the UI is built at most once. If the asset bundle cannot be loaded,
        /// it logs an error and root stays null.
        /// </summary>
        void BuildUI()
        {
            if (root != null) return;
            var assets = Resources.Load<SettingsMenuAssets>("SettingsMenuAssets");
            if (!assets) { Debug.LogError("SettingsMenuAssets is missing."); return; }
            // PanelSettings is created at runtime and hidden from saving. OnDestroy destroys it.
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.hideFlags = HideFlags.HideAndDontSave;
            panel.themeStyleSheet = assets.theme;
            // With match 1 the scale follows screen height only. An 1600-pixel-tall screen draws
            // the 1280x800 reference at twice its size.
            panel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            panel.referenceResolution = new Vector2Int(1280, 800);
            panel.match = 1;
            var owner = new GameObject("Station terminal / settings UI");
            owner.transform.SetParent(transform, false);
            document = owner.AddComponent<UIDocument>();
            document.panelSettings = panel;
            // Sorting order 1000 draws this document above UI documents with lower sorting orders.
            document.sortingOrder = 1000;
            root = document.rootVisualElement;
            root.style.display = DisplayStyle.None;
            root.style.flexGrow = 1;
            root.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            root.styleSheets.Add(assets.style);
            var scrim = Box("settings-scrim"); root.Add(scrim);
            var shell = Box("settings-shell"); scrim.Add(shell);
            var header = Box("settings-header"); shell.Add(header);
            header.Add(Text("PALE HORSE [STATION TERMINAL]", "settings-title"));
            header.Add(Text("LUNAR TECHNICAL STATION 7   BUILD_RUV", "station-caption"));
            var body = Box("settings-body"); shell.Add(body);
            homePanel = Box("settings-home"); homePanel.name = "settings-home"; body.Add(homePanel);
            homePanel.Add(Text("SETTINGS", "section-title settings-heading"));
            var audio = Box("audio-row"); homePanel.Add(audio);
            var audioLabel = Text("MASTER VOLUME", "audio-label"); audio.Add(audioLabel);
            // The slider starts from AudioListener.volume, which EnsureInstalled loaded from
            // PlayerPrefs.
            var slider = new Slider(0, 1) { name = "master-volume", value = AudioListener.volume };
            slider.AddToClassList("volume-slider");
            var volumeValue = Text(Mathf.RoundToInt(slider.value * 100) + "%", "volume-value");
            volumeValue.userData = slider; // left out of Loc.Stamp, so that a language switch keeps the current reading
            // Each change sets the live volume, stores it in PlayerPrefs and rounds the reading
            // for display. For example, 0.555 shows as 56%.
            slider.RegisterValueChangedCallback(evt =>
            {
                AudioListener.volume = evt.newValue;
                PlayerPrefs.SetFloat("audio.master", evt.newValue);
                volumeValue.text = Mathf.RoundToInt(evt.newValue * 100) + "%";
            });
            audio.Add(slider); audio.Add(volumeValue);
            homePanel.Add(ActionButton("LANGUAGE: ENGLISH", Loc.Toggle, "language"));
            homePanel.Add(ActionButton("CONTROLS  >", ShowControls, "controls"));
            homePanel.Add(ActionButton("RESUME", Close, "resume"));
            var mainMenu = ActionButton("MAIN MENU", ReturnToMainMenu, "main-menu");
            // Decided once when the UI is built. The button is hidden when the current scene is
            // the menu scene.
            mainMenu.style.display = MainMenuController.IsMenuScene ? DisplayStyle.None : DisplayStyle.Flex;
            homePanel.Add(mainMenu);
            homePanel.Add(ActionButton("EXIT GAME", RequestQuit, "quit"));

            controlsPanel = Box("settings-controls"); controlsPanel.name = "settings-controls"; body.Add(controlsPanel);
            controlsPanel.Add(Text("CONTROLS", "section-title"));
            bindStatus = Text("Select a key, then press its replacement.", "bind-status"); controlsPanel.Add(bindStatus);
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "key-bindings" }; scroll.AddToClassList("binding-scroll"); controlsPanel.Add(scroll);
            // One row per GameCommand that GameControls reports as available. The lambda passes
            // its own row's command to BeginRebind.
            foreach (GameCommand command in System.Enum.GetValues(typeof(GameCommand)))
            {
                if (!GameControls.IsAvailable(command)) continue;
                var row = Box("binding-row"); scroll.Add(row);
                var nameLabel = Text(GameControls.Name(command), "binding-name");
                bindingNames[command] = nameLabel;
                row.Add(nameLabel);
                var captured = command;
                var key = ActionButton(GameControls.Label(command), () => BeginRebind(captured), "bind-" + command);
                key.AddToClassList("binding-key");
                bindingButtons[command] = key;
                row.Add(key);
            }
            var controlsActions = Box("text-actions"); controlsPanel.Add(controlsActions);
            var reset = ActionButton("RESTORE DEFAULTS", () =>
            {
                // Capture is cleared before the reset, so a pending rebind does not carry over to
                // the default bindings.
                capturing = null;
                GameControls.ResetBindings();
                bindStatus.text = Loc.T("Default keys restored.");
            }, "reset-keys");
            reset.AddToClassList("small-action");
            controlsActions.Add(reset);
            var back = ActionButton("BACK", () => ShowPage(Page.Home), "back-controls");
            back.AddToClassList("small-action");
            controlsActions.Add(back);

            comfortPanel = Box("settings-preferences"); comfortPanel.name = "settings-preferences";
            // Index 2 places the comfort panel after the SETTINGS heading and the volume row, and
            // before the language button.
            homePanel.Insert(2, comfortPanel);
            comfortPanel.style.marginBottom = 8;
            ComfortSlider("human-sensitivity", "HUMAN CAMERA", "КАМЕРА ЧЕЛОВЕКА", .2f, 3, () => ComfortSettings.HumanSensitivity, value => ComfortSettings.HumanSensitivity = value);
            ComfortSlider("robot-sensitivity", "BOT CAMERA", "КАМЕРА БОТА", .2f, 3, () => ComfortSettings.RobotSensitivity, value => ComfortSettings.RobotSensitivity = value);
            ComfortSlider("tool-sensitivity", "TOOLS", "ИНСТРУМЕНТЫ", .2f, 3, () => ComfortSettings.ToolSensitivity, value => ComfortSettings.ToolSensitivity = value);
            ComfortSlider("dynamic-fov", "DYNAMIC FOV", "ИЗМЕНЕНИЕ FOV", 0, 1.5f, () => ComfortSettings.DynamicFov, value => ComfortSettings.DynamicFov = value);
            // These buttons start with empty text. RefreshComfort fills it in by name.
            comfortPanel.Add(ActionButton("", () => ComfortSettings.CameraShake = !ComfortSettings.CameraShake, "camera-shake"));
            comfortPanel.Add(ActionButton("", () => ComfortSettings.ToggleCrouch = !ComfortSettings.ToggleCrouch, "crouch-mode"));
            var resetComfort = ActionButton("", ComfortSettings.RestoreDefaults, "reset-comfort");
            resetComfort.AddToClassList("small-action");
            resetComfort.style.height = 24;
            comfortPanel.Add(resetComfort);

            quitPanel = Box("quit-confirm"); quitPanel.name = "quit-confirm"; body.Add(quitPanel);
            quitPanel.Add(Text("EXIT TO DESKTOP?", "section-title"));
            var quitActions = Box("text-actions"); quitPanel.Add(quitActions);
            quitActions.Add(ActionButton("CANCEL", () => ShowPage(Page.Home), "cancel-quit"));
            quitActions.Add(ActionButton("EXIT GAME", QuitGame, "confirm-quit"));

            shell.Add(Text("[ESC] BACK    CHANGES SAVED AUTOMATICALLY", "muted footer-note"));
            // Shows only the home page and keeps the whole menu hidden until Open.
            ShowPage(Page.Home);
            root.style.display = DisplayStyle.None;
            // OnDestroy removes these subscriptions.
            GameControls.Changed += RefreshBindings;
            Loc.Stamp(root); Loc.Apply(root); Loc.Changed += Relocalize;
            // The first RefreshComfort call fills the empty button texts and the slider
            // percentages.
            ComfortSettings.Changed += RefreshComfort; RefreshComfort();
        }

        Label ComfortText(string en, string ru, string css, VisualElement parent)
        {
            var label = Text(en, css); parent.Add(label); comfortLabels.Add((label, en, ru)); return label;
        }

        /// <summary>
        /// The slider callback only calls write. The slider position and the percentage label
        /// change only when RefreshComfort runs on ComfortSettings.Changed.
        /// </summary>
        void ComfortSlider(string id, string en, string ru, float min, float max, System.Func<float> read, System.Action<float> write)
        {
            var row = Box("audio-row"); comfortPanel.Add(row);
            ComfortText(en, ru, "audio-label", row);
            var slider = new Slider(min, max) { name = id, value = read() }; slider.AddToClassList("volume-slider"); row.Add(slider);
            var value = Text("", "volume-value"); row.Add(value);
            comfortSliders.Add((slider, value, read));
            slider.RegisterValueChangedCallback(evt => write(evt.newValue));
        }

        /// <summary>
        /// SetValueWithoutNotify moves each slider without calling its write delegate again. Values
        /// show as percentages, so a dynamic FOV of 1.5 reads 150% and a sensitivity of 0.2 reads
        /// 20%.
        /// </summary>
        void RefreshComfort()
        {
            if (root == null) return;
            foreach ((Label label, string en, string ru) in comfortLabels) label.text = Loc.Russian ? ru : en;
            foreach ((Slider slider, Label value, var read) in comfortSliders)
            {
                float amount = read();
                slider.SetValueWithoutNotify(amount);
                value.text = Mathf.RoundToInt(amount * 100) + "%";
            }
            root.Q<Button>("camera-shake").text = (Loc.Russian ? "ТРЯСКА КАМЕРЫ [" : "CAMERA SHAKE [") + (ComfortSettings.CameraShake ? (Loc.Russian ? "ВКЛ" : "ON") : (Loc.Russian ? "ВЫКЛ" : "OFF")) + "]";
            root.Q<Button>("crouch-mode").text = (Loc.Russian ? "ПРИСЕД [" : "CROUCH [") + (ComfortSettings.ToggleCrouch ? (Loc.Russian ? "НАЖАТИЕ" : "TOGGLE") : (Loc.Russian ? "УДЕРЖАНИЕ" : "HOLD")) + "]";
            root.Q<Button>("reset-comfort").text = Loc.Russian ? "СБРОСИТЬ ПАРАМЕТРЫ" : "RESET PREFERENCES";
            root.Q<Slider>("dynamic-fov").tooltip = Loc.Russian ? "0% отключает расширение FOV при разгоне." : "0% disables FOV widening at speed.";
            RefreshBindings();
        }

        /// <summary>
        /// Runs on Loc.Changed and reapplies localized text, then rewrites the binding labels and
        /// comfort text that are generated in code.
        /// </summary>
        void Relocalize() { Loc.Apply(root); RefreshBindings(); RefreshComfort(); }

        void ShowPage(Page next)
        {
            // Leaving the controls page cancels any pending capture, so no key is captured while
            // its row is hidden.
            if (next != Page.Controls && capturing.HasValue) CancelRebind();
            page = next;
            if (homePanel != null) homePanel.style.display = next == Page.Home ? DisplayStyle.Flex : DisplayStyle.None;
            if (controlsPanel != null) controlsPanel.style.display = next == Page.Controls ? DisplayStyle.Flex : DisplayStyle.None;
            if (quitPanel != null) quitPanel.style.display = next == Page.Quit ? DisplayStyle.Flex : DisplayStyle.None;
        }
        public void ShowControls() => ShowPage(Page.Controls);

        void RefreshBindings()
        {
            foreach (var pair in bindingButtons) pair.Value.text = GameControls.Label(pair.Key);
            foreach (var pair in bindingNames) pair.Value.text = GameControls.Name(pair.Key);
        }

        /// <summary>
        /// Switches to the controls page and starts capture for one available command.
        /// </summary>
        public void BeginRebind(GameCommand command)
        {
            if (!GameControls.IsAvailable(command)) return;
            ShowControls();
            capturing = command;
            captureFrame = Time.frameCount;
            // Removing focus from the button keeps the next key press from acting on it while
            // capture is active.
            bindingButtons[command].Blur();
            // Rewrites every binding button first, so any earlier "PRESS KEY..." text is cleared
            // before this one is set.
            RefreshBindings();
            bindingButtons[command].text = Loc.T("PRESS KEY...");
            bindStatus.text = Loc.F("Waiting: {0}. Press ESC to cancel.", GameControls.Name(command));
        }

        /// <summary>
        /// If SetBinding rejects the key, its message is shown and capture stays active so another
        /// key can be tried.
        /// </summary>
        public bool AcceptRebind(Key key)
        {
            if (!capturing.HasValue) return false;
            bool accepted = GameControls.SetBinding(capturing.Value, key, out string message);
            bindStatus.text = message;
            if (accepted) { capturing = null; RefreshBindings(); }
            return accepted;
        }

        void CancelRebind()
        {
            capturing = null;
            RefreshBindings();
            bindStatus.text = Loc.T("Assignment cancelled.");
        }

        /// <summary>
        /// Capture is cancelled before the quit confirmation page replaces the controls page.
        /// </summary>
        public void RequestQuit() { if (capturing.HasValue) CancelRebind(); ShowPage(Page.Quit); }
        public void QuitGame() { Close(); PlayerPrefs.Save(); Application.Quit(); }

        public void ReturnToMainMenu()
        {
            // The flag blocks repeated loads while the asynchronous load runs. Nothing happens in
            // the menu scene itself or when no scene named MENU can be loaded.
            if (returningToMenu || MainMenuController.IsMenuScene || !Application.CanStreamedLevelBeLoaded("MENU")) return;
            returningToMenu = true;
            Close();
            PlayerPrefs.Save();
            // Set after Close, which restored the time scale saved at Open, so the menu scene
            // always runs at normal speed.
            Time.timeScale = 1;
            FirstPersonController.LookFrozen = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            SceneManager.LoadSceneAsync("MENU");
        }

        /// <summary>
        /// Closing here restores the time scale, cursor and player if the component is disabled or
        /// destroyed while the menu is open.
        /// </summary>
        void OnDisable() { if (IsOpen) Close(); }
        /// <summary>
        /// Removes every event subscription made in BuildUI and destroys the runtime PanelSettings.
        /// </summary>
        void OnDestroy() { GameControls.Changed -= RefreshBindings; Loc.Changed -= Relocalize; ComfortSettings.Changed -= RefreshComfort; if (panel) Destroy(panel); }
    }
}
