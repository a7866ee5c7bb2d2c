/*
 * Runs the station's end-of-run screens: a fading caption when the finale robot is thanked, a
 * paused credits screen after it is collected, and a paused "fired" screen when the scavenger
 * robot is offline and evacuation is unaffordable. A single instance creates itself when the
 * "Operator" scene loads and publishes itself through the static Active property. Show saves the
 * time scale and cursor state, pauses the game and builds a UI Toolkit overlay. Dismiss restores
 * that state and tears the overlay down through ClearDisplay. The credits and fired screens render
 * into an offscreen texture. LateUpdate passes it through a CRT material onto a full-screen image,
 * and UpdateCreditsPointer maps the mouse into that warped image by hand.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using MoonThemedGame.Repair;
using MoonThemedGame.Scavenger;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Cursor = UnityEngine.Cursor;

namespace MoonThemedGame.Computer
{
    public sealed class StationStoryFlow : MonoBehaviour
    {
        /// <summary>
        /// None means no overlay exists; Credits and Fired are the paused CRT screens, while Thanks
        /// is only a caption over live gameplay.
        /// </summary>
        private enum Screen
        {
            None,
            Thanks,
            Credits,
            Fired
        }

        /// <summary>
        /// Set in Awake and OnEnable, and cleared in OnDestroy only while it still points at this
        /// instance.
        /// </summary>
        public static StationStoryFlow Active { get; private set; }
        /// <summary>
        /// True only while a credits or fired screen is up; the Thanks caption does not block.
        /// </summary>
        public static bool IsBlocking => Active && Active.UsesCrt;
        /// <summary>
        /// True from BeginAurinko until RestoreBot runs.
        /// </summary>
        public static bool BotUnavailable => Active && Active.botAbsent;
        public bool Fired => screen == Screen.Fired;
        public bool CreditsVisible => screen == Screen.Credits;
        private bool UsesCrt => screen == Screen.Credits || screen == Screen.Fired;
        public StoryFinaleContent content;
        /// <summary>
        /// Rows in the order of content.credits; Update staggers their reveal by index.
        /// </summary>
        readonly List<VisualElement> creditRows = new();
        /// <summary>
        /// Filled only for CRT screens, whose panel never receives real pointer input, so
        /// UpdateCreditsPointer hit-tests these buttons and invokes the stored callbacks itself.
        /// </summary>
        readonly List<(Button button, System.Action action)> creditActions = new();

        Screen screen;
        PcMonitorTerminal terminal;
        ScavengerLink link;
        AurinkoDismantling aurinko;
        /// <summary>
        /// botWasActive holds the robot's activeSelf from before BeginAurinko hid it, so RestoreBot
        /// can put back exactly that state.
        /// </summary>
        bool botAbsent, botWasActive;
        /// <summary>
        /// started uses unscaled time because CRT screens set Time.timeScale to 0;
        /// previousTimeScale is what Dismiss restores.
        /// </summary>
        float started, previousTimeScale;
        CursorLockMode previousLock;
        bool previousVisible;
        PanelSettings panel;
        GameObject overlay;
        VisualElement root, card, actions;
        Label title, subtitle;
        /// <summary>
        /// creditsSource receives the UI panel's output; creditsDisplay holds the CRT-warped copy
        /// that the player actually sees.
        /// </summary>
        RenderTexture creditsSource, creditsDisplay;
        Material creditsTube;
        PanelSettings creditsPresentationPanel;
        GameObject creditsPresentation;
        VisualElement creditsPresentationRoot;
        Image creditsSurface;

        /// <summary>
        /// Chooses the Russian or English string from the current Loc setting.
        /// </summary>
        static string T(string en, string ru) => Loc.Russian ? ru : en;

        /// <summary>
        /// Clears the static instance and handler at startup so neither carries over between play
        /// sessions when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset()
        {
            Active = null;
            SceneManager.sceneLoaded -= Loaded;
        }
        /// <summary>
        /// Unsubscribing first keeps the handler attached at most once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Watch()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }
        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Spawns only in the "Operator" scene, and only when no instance already exists.
            if (scene.name == "Operator" && !FindFirstObjectByType<StationStoryFlow>())
                new GameObject("Station / Run and story finale").AddComponent<StationStoryFlow>();
        }

        void Awake()
        {
            Active = this;
            // Falls back to an empty default asset so later reads of content fields never touch a
            // null reference.
            content = Resources.Load<StoryFinaleContent>("StoryFinaleContent");
            if (!content) content = ScriptableObject.CreateInstance<StoryFinaleContent>();
        }
        void OnEnable() { Active = this; }
        /// <summary>
        /// Lazy lookup retried on every call, because the terminal may not exist yet when this
        /// object starts.
        /// </summary>
        void Resolve()
        {
            if (!terminal) terminal = FindFirstObjectByType<PcMonitorTerminal>();
            if (terminal && !link) link = terminal.GetComponent<ScavengerLink>();
        }

        void Update()
        {
            Resolve();
            // A screen is set but its UI tree is gone, so leftovers are cleared and the overlay
            // rebuilt; if Build throws, BuildSafely dismisses and screen becomes None, hence the
            // early return.
            if (screen != Screen.None && root == null)
            {
                ClearDisplay(); BuildSafely();
                if (screen == Screen.None) return;
            }
            if (screen == Screen.None)
            {
                // The fired check is skipped while the Aurinko robot is out, and it triggers only
                // when the robot is offline, evacuation is unaffordable and the LanriRaApp
                // purchase has not been made.
                if (!botAbsent && link && link.state && link.state.Status == RobotStatus.Offline && !link.state.CanAffordEvacuation(terminal) && !(terminal.GetComponent<LanriRaApp>()?.Purchased ?? false))
                    Show(Screen.Fired);
                return;
            }
            // Seconds since Show, in unscaled time, so the animations run while the game is
            // paused.
            float age = Time.unscaledTime - started;
            if (screen == Screen.Thanks)
            {
                // Reassigned every frame so a language switch takes effect at once.
                title.text = Loc.Russian ? content.thanksRussian : content.thanksEnglish;
                // Opacity is the lesser of a 0.7 s fade-in and a fade-out ending at 4 s: age 0.35
                // gives 0.5, age 2 gives 1, and age 3.65 gives 0.5.
                root.style.opacity = Mathf.Clamp01(Mathf.Min(age / .7f, (4f - age) / .7f));
                if (age >= 4f) Dismiss();
            }
            else if (screen == Screen.Credits)
            {
                var heading = T("THANK YOU FOR PLAYING PALE HORSE", "СПАСИБО ЗА ИГРУ В PALE HORSE");
                // Types out the heading at 25 characters per second; at age 0.4 the first 10
                // characters are shown.
                title.text = heading[..Mathf.Min(heading.Length, Mathf.FloorToInt(age * 25f))];
                for (int i = 0; i < creditRows.Count; i++)
                {
                    // Row i starts at 1.4 + 1.15·i seconds and fades in over 0.8 s while sliding
                    // up from 16 px; row 2 starts at 3.7 s and is fully shown at 4.5 s.
                    float reveal = Mathf.Clamp01((age - 1.4f - i * 1.15f) / .8f);
                    creditRows[i].style.opacity = reveal;
                    creditRows[i].style.translate = new Translate(0, (1f - reveal) * 16f);
                }
                // The buttons fade in between 6 and 7 seconds and become clickable at 6; Escape
                // only works from then on as well.
                actions.style.opacity = Mathf.Clamp01(age - 6f); actions.SetEnabled(age >= 6f);
                if (age >= 6f) UpdateCreditsPointer();
                if (age >= 6f && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Dismiss();
            }
            else if (screen == Screen.Fired) UpdateCreditsPointer();
        }

        /// <summary>
        /// Disconnects the link and hides the scavenger robot while the Aurinko robot is in play;
        /// botAbsent also suppresses the fired check in Update.
        /// </summary>
        public void BeginAurinko(AurinkoDismantling robot)
        {
            Resolve();
            aurinko = robot;
            if (link)
            {
                link.Disconnect();
                if (link.robot)
                {
                    botWasActive = link.robot.gameObject.activeSelf;
                    link.robot.gameObject.SetActive(false);
                }
            }
            botAbsent = true;
        }
        public void CancelAurinko() { aurinko = null; RestoreBot(); }
        void RestoreBot()
        {
            // Guarded by botAbsent, so a second call does not reapply a stale botWasActive.
            if (botAbsent && link && link.robot) link.robot.gameObject.SetActive(botWasActive);
            botAbsent = false;
        }
        /// <summary>
        /// Ignores robots other than the one passed to BeginAurinko.
        /// </summary>
        public void Thank(AurinkoDismantling robot) { if (robot == aurinko) Show(Screen.Thanks); }

        /// <summary>
        /// Acts only for the current Aurinko robot once it is Complete; it unlocks and enters
        /// endless mode, then shows credits. The hidden robot comes back when the credits are
        /// dismissed.
        /// </summary>
        public void Collected(AurinkoDismantling robot)
        {
            if (robot != aurinko || !robot.Complete) return;
            StationRun.UnlockEndless();
            StationRun.ContinueEndless();
            terminal.GetComponent<RepairMessagesApp>()?.FinaleCollected();
            aurinko = null;
            Show(Screen.Credits);
        }

        void Show(Screen next)
        {
            Resolve();
            // Dismissing the old screen first restores its time scale and cursor, so the values
            // saved below are not the paused ones.
            if (screen != Screen.None) Dismiss(false);
            // The Thanks caption neither pauses the game nor changes the cursor, so it skips the
            // save and the pause entirely.
            if (next == Screen.Thanks)
            {
                screen = next; started = Time.unscaledTime; BuildSafely(); return;
            }
            // Closes the console and settings menu, drops the link and leaves terminal focus so
            // none of them compete with the paused screen.
            FindFirstObjectByType<DeveloperConsole>()?.Close();
            var settings = FindFirstObjectByType<GameSettingsMenu>();
            if (GameSettingsMenu.IsOpen && settings) settings.Close();
            if (link) link.Disconnect();
            if (terminal) terminal.ExitFocus(true);
            // Captured before the time scale and cursor are changed, and restored by Dismiss.
            previousTimeScale = Time.timeScale; previousLock = Cursor.lockState; previousVisible = Cursor.visible;
            screen = next; started = Time.unscaledTime;
            Time.timeScale = 0f; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            BuildSafely();
        }

        public void Dismiss() { Dismiss(true); }
        void Dismiss(bool restoreBot)
        {
            if (screen == Screen.None) return;
            // Screen becomes None first, so reentrant calls made during teardown return at the
            // guard above.
            var previous = screen; screen = Screen.None;
            // Thanks never changed time or cursor, so nothing is restored for it.
            if (previous != Screen.Thanks) { Time.timeScale = previousTimeScale; Cursor.lockState = previousLock; Cursor.visible = previousVisible; }
            ClearDisplay();
            // Only leaving the credits brings the hidden robot back; the fired screen leaves the
            // bot alone here.
            if (restoreBot && previous == Screen.Credits) RestoreBot();
        }

        /// <summary>
        /// Hides and then destroys both UI documents, their panel settings, the render textures and
        /// the CRT material. Every reference is nulled, so Update's root check and RenderCredits'
        /// guard see no screen.
        /// </summary>
        void ClearDisplay()
        {
            if (root != null) root.style.display = DisplayStyle.None;
            if (panel) panel.targetTexture = null;
            if (creditsPresentationRoot != null) creditsPresentationRoot.style.display = DisplayStyle.None;
            if (creditsSurface != null) creditsSurface.image = null;
            if (creditsPresentation) Destroy(creditsPresentation);
            if (creditsPresentationPanel) Destroy(creditsPresentationPanel);
            creditsPresentation = null; creditsPresentationPanel = null; creditsPresentationRoot = null; creditsSurface = null;
            if (overlay) Destroy(overlay); if (panel) Destroy(panel);
            root = null; creditRows.Clear(); overlay = null; panel = null; title = subtitle = null; actions = null; card = null;
            creditActions.Clear();
            // Release frees the GPU memory before Destroy removes the texture object.
            if (creditsSource) { creditsSource.Release(); Destroy(creditsSource); creditsSource = null; }
            if (creditsDisplay) { creditsDisplay.Release(); Destroy(creditsDisplay); creditsDisplay = null; }
            if (creditsTube) { Destroy(creditsTube); creditsTube = null; }
        }

        /// <summary>
        /// If Build fails partway, Dismiss restores the time and cursor and ClearDisplay removes
        /// whatever objects were already created.
        /// </summary>
        void BuildSafely()
        {
            try { Build(); }
            catch (System.Exception exception) { Dismiss(); Debug.LogException(exception, this); }
        }

        /// <summary>
        /// Does nothing when the scene cannot be loaded. Reloading "Operator" first reselects the
        /// current run mode. RestoreBot follows Dismiss because leaving the fired screen does not
        /// restore the bot, and the time scale is forced back to 1 for the new scene.
        /// </summary>
        void Load(string scene)
        {
            if (!Application.CanStreamedLevelBeLoaded(scene)) return;
            if (scene == "Operator") StationRun.Select(StationRun.Mode);
            Dismiss(); RestoreBot(); Time.timeScale = 1f; SceneManager.LoadSceneAsync(scene);
        }

        void Build()
        {
            var assets = Resources.Load<SettingsMenuAssets>("SettingsMenuAssets");
            panel = ScriptableObject.CreateInstance<PanelSettings>();
            // The 1280×800 reference matches the render-texture size; a match of 0.5 weights width
            // and height equally.
            panel.themeStyleSheet = assets.theme; panel.scaleMode = PanelScaleMode.ScaleWithScreenSize; panel.referenceResolution = new Vector2Int(1280, 800); panel.match = 0.5f;
            overlay = new GameObject("Station / " + screen + " screen"); overlay.transform.SetParent(transform, false);
            var document = overlay.AddComponent<UIDocument>();
            // A high sorting order so this document draws above documents with lower order.
            document.panelSettings = panel; document.sortingOrder = 10000f; root = document.rootVisualElement;
            root.style.flexGrow = 1f;
            root.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            if (screen == Screen.Thanks)
            {
                // The caption ignores picking so clicks reach the game; it starts transparent and
                // Update fades it in.
                root.pickingMode = PickingMode.Ignore; root.style.opacity = 0f;
                title = new Label(Loc.Russian ? content.thanksRussian : content.thanksEnglish) { pickingMode = PickingMode.Ignore };
                title.style.position = Position.Absolute; title.style.left = Length.Percent(5); title.style.right = Length.Percent(5); title.style.bottom = Length.Percent(14);
                title.style.fontSize = 24f; title.style.color = new Color(.94f, .96f, .94f); title.style.whiteSpace = WhiteSpace.Normal; title.style.unityTextAlign = TextAnchor.MiddleCenter; title.style.unityTextOutlineWidth = 1.5f; title.style.unityTextOutlineColor = new Color(0, 0, 0, .9f);
                root.Add(title); return;
            }
            root.style.backgroundColor = new Color(.006f, .011f, .012f); root.style.justifyContent = Justify.Center; root.style.alignItems = Align.Center;
            card = new VisualElement(); card.style.width = Length.Percent(82); card.style.maxWidth = 960f; root.Add(card);

            bool tube = UsesCrt;
            if (tube)
            {
                // The source texture has a depth buffer for UI rendering; the display texture is
                // only a blit target and needs none.
                creditsSource = new RenderTexture(1280, 800, 24) { name = screen + " / terminal content", filterMode = FilterMode.Bilinear };
                creditsSource.Create();
                creditsDisplay = new RenderTexture(1280, 800, 0) { name = screen + " / curved CRT", filterMode = FilterMode.Bilinear };
                creditsDisplay.Create();
                var shader = Resources.Load<Shader>("StoryCreditsCRT");
                // The material is created only when the shader exists and is supported; otherwise
                // RenderCredits copies the image without warping.
                if (shader && shader.isSupported) { creditsTube = new Material(shader); creditsTube.SetTexture("_BaseMap", creditsSource); }
                panel.targetTexture = creditsSource; panel.clearColor = true; panel.colorClearValue = Color.black;
                // Maps every screen point far outside the panel, so UI Toolkit's own pointer
                // handling never hits these elements.
                panel.SetScreenToPanelSpaceFunction(_ => new Vector2(-10000f, -10000f));
                // Fixes the root at the texture size so the layout fills the 1280×800 target
                // exactly.
                root.style.width = 1280f; root.style.height = 800f; root.style.backgroundColor = new Color(.004f, .006f, .002f);
                // A second, constant-pixel-size panel shows creditsDisplay stretched over the
                // whole screen and ignores picking.
                creditsPresentationPanel = ScriptableObject.CreateInstance<PanelSettings>();
                creditsPresentationPanel.themeStyleSheet = assets.theme;
                creditsPresentationPanel.sortingOrder = 10000f;
                creditsPresentationPanel.scaleMode = PanelScaleMode.ConstantPixelSize;
                creditsPresentation = new GameObject("Station / " + screen + " screen presentation");
                creditsPresentation.transform.SetParent(transform, false);
                var presentation = creditsPresentation.AddComponent<UIDocument>();
                presentation.panelSettings = creditsPresentationPanel;
                creditsPresentationRoot = presentation.rootVisualElement;
                creditsPresentationRoot.style.flexGrow = 1f;
                creditsPresentationRoot.style.width = Length.Percent(100f);
                creditsPresentationRoot.style.height = Length.Percent(100f);
                creditsPresentationRoot.style.backgroundColor = Color.black;
                creditsPresentationRoot.pickingMode = PickingMode.Ignore;
                creditsSurface = new Image { image = creditsDisplay, scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
                creditsSurface.style.position = Position.Absolute;
                creditsSurface.style.left = creditsSurface.style.right = 0f;
                creditsSurface.style.top = creditsSurface.style.bottom = 0f;
                creditsPresentationRoot.Add(creditsSurface);
            }
            var phosphor = tube ? new Color(.92f, .88f, .72f) : new Color(.67f, .83f, .77f);
            var dim = tube ? new Color(.53f, .5f, .35f) : new Color(.32f, .47f, .45f);
            var accent = tube ? new Color(.96f, .9f, .66f) : new Color(.86f, .72f, .43f);
            // Adds a wrapping label to the card and returns it for further styling.
            Label Text(string text, int size, Color color)
            {
                var element = new Label(text); element.style.fontSize = size; element.style.color = color; element.style.whiteSpace = WhiteSpace.Normal; card.Add(element); return element;
            }
            Text(T("PALE.HORSE [LUNAR TECHNICAL STATION 7]", "PALE.HORSE [ЛУННАЯ ТЕХНИЧЕСКАЯ СТАНЦИЯ 7]"), 15, dim).style.marginBottom = 26f;
            if (screen == Screen.Credits && content.logo)
            {
                var logo = new Image { vectorImage = content.logo, scaleMode = ScaleMode.ScaleToFit };
                logo.style.width = 100f; logo.style.height = 100f; logo.style.marginBottom = 24f; card.Add(logo);
            }
            // The fired title is large and uses the accent colour; the credits title starts empty
            // because Update types it out.
            title = Text(screen == Screen.Fired ? T("YOU ARE FIRED", "ВЫ УВОЛЕНЫ") : screen == Screen.Thanks ? Loc.Russian ? content.thanksRussian : content.thanksEnglish : "", screen == Screen.Fired ? 56 : 36, screen == Screen.Fired ? accent : phosphor);
            subtitle = Text(screen == Screen.Credits ? T("ENDLESS MODE OPENED", "БЕСКОНЕЧНЫЙ РЕЖИМ ОТКРЫТ") : screen == Screen.Fired ? T("CONTRACT TERMINATED [RECOVERY FUNDS UNAVAILABLE]", "КОНТРАКТ РАСТОРГНУТ [НЕТ СРЕДСТВ НА ЭВАКУАЦИЮ]") : "SCAV_BOT_AURINKO [SIGNAL CLOSED]", 15, dim);
            subtitle.style.marginTop = 12f; subtitle.style.marginBottom = 26f;

            if (screen == Screen.Credits)
            {
                // One row per credit entry, each starting invisible until Update reveals it.
                for (int i = 0; i < content.credits.Length; i++)
                {
                    var credit = content.credits[i];
                    var row = new VisualElement(); row.style.flexDirection = FlexDirection.Row; row.style.marginBottom = 20f; row.style.opacity = 0f; card.Add(row); creditRows.Add(row);
                    var name = new Label(credit.name); name.style.width = 280f; name.style.fontSize = 20f; name.style.color = accent; row.Add(name);
                    var role = new Label(Loc.Russian ? credit.russianRole : credit.englishRole); role.style.fontSize = 15f; role.style.color = phosphor; role.style.whiteSpace = WhiteSpace.Normal; row.Add(role);
                }
                var closing = Text(Loc.Russian ? content.closingRussian : content.closingEnglish, 15, dim); closing.style.marginTop = 8f;
            }

            actions = new VisualElement(); actions.style.flexDirection = FlexDirection.Row; actions.style.marginTop = 28f;
            card.Add(actions);
            // Builds a borderless text button; on CRT screens it also records the button for
            // manual hit-testing.
            Button Command(string label, System.Action callback)
            {
                var button = new Button(callback) { text = label };
                button.style.backgroundColor = Color.clear; button.style.color = phosphor; button.style.fontSize = 17f;
                button.style.borderTopWidth = button.style.borderBottomWidth = button.style.borderLeftWidth = button.style.borderRightWidth = 0f;
                button.style.marginRight = 30f; button.style.paddingLeft = 0f;
                actions.Add(button);
                if (tube) creditActions.Add((button, callback));
                return button;
            }
            if (screen == Screen.Credits) Command(T("[CONTINUE / ENDLESS]", "[ПРОДОЛЖИТЬ / БЕСКОНЕЧНЫЙ]"), () => Dismiss());
            if (screen == Screen.Fired) Command(T("[START AGAIN]", "[НАЧАТЬ ЗАНОВО]"), () => Load("Operator"));
            if (screen != Screen.Thanks) Command(T("[RETURN TO MENU]", "[В МЕНЮ]"), () => Load("MENU"));
            // Credits buttons start hidden and disabled, and Update reveals them at 6 s.
            if (screen == Screen.Credits) { actions.style.opacity = 0f; actions.SetEnabled(false); }
        }

        /// <summary>
        /// Converts the mouse to normalized screen UV and warps it with the same curvature as the
        /// CRT material, if one exists. It then scales to panel pixels with y flipped, because
        /// input's origin is bottom-left and the panel's is top-left. A mouse at the centre of any
        /// screen maps to (640, 400).
        /// </summary>
        void UpdateCreditsPointer()
        {
            var mouse = Mouse.current; if (mouse == null) return;
            var position = mouse.position.ReadValue(); var uv = new Vector2(position.x / UnityEngine.Screen.width, position.y / UnityEngine.Screen.height);
            if (creditsTube) uv = PcMonitorTerminal.WarpUV(uv, Time.unscaledTime, creditsTube);
            var panelPosition = new Vector2(uv.x * 1280f, (1f - uv.y) * 800f);
            VisualElement hovered = null;
            foreach (var entry in creditActions)
            {
                bool inside = entry.button.worldBound.Contains(panelPosition);
                // The non-hover colour matches the CRT phosphor colour the buttons were built
                // with.
                entry.button.style.color = inside ? Color.white : new Color(.92f, .88f, .72f);
                if (inside) hovered = entry.button;
                // Stops iterating after the callback, because Dismiss or Load clears creditActions
                // during this foreach.
                if (inside && mouse.leftButton.wasPressedThisFrame) { GameAudio.Ui(Sound.Icon); entry.action(); break; }
            }
            // Passes null when no button is under the pointer.
            GameAudio.Hover(this, hovered, Sound.Icon);
        }

        /// <summary>
        /// Copies the panel output to the display texture, through the CRT material when one
        /// exists. RenderTexture.active is restored afterwards because Blit changes it.
        /// </summary>
        internal void RenderCredits()
        {
            if (!creditsSource || !creditsDisplay) return;
            var previous = RenderTexture.active;
            try
            {
                // _PreviewTime gives the shader unscaled time, so the tube keeps animating while
                // the game is paused.
                if (creditsTube) { creditsTube.SetFloat("_PreviewTime", Time.unscaledTime); Graphics.Blit(creditsSource, creditsDisplay, creditsTube); }
                else Graphics.Blit(creditsSource, creditsDisplay);
            }
            finally { RenderTexture.active = previous; }
        }
        /// <summary>
        /// Refreshes the warped image every frame while a CRT screen is up.
        /// </summary>
        void LateUpdate() { if (UsesCrt) RenderCredits(); }

        /// <summary>
        /// A live screen is dismissed without restoring the bot, so the time scale and cursor
        /// return and the GPU resources are freed.
        /// </summary>
        void OnDestroy() { if (screen != Screen.None) Dismiss(false); if (Active == this) Active = null; }
    }
}
