/*
 * Puts a login gate in front of the scene's PC monitor terminal. After each scene load, a static
 * hook finds one terminal and adds this component to it if it has none. Once the terminal exposes
 * a UI root, Update builds a full-screen overlay and runs a small state machine. Typing fills the
 * user or password field, Enter advances or submits, a timed verifying stage checks the
 * credentials, and a timed granted stage removes the overlay. IsUnlocked lets other code ask
 * whether the terminal may be used.
 */
using System;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    [DisallowMultipleComponent]
    public sealed class PcLogin : MonoBehaviour
    {
        /// <summary>
        /// Waiting is the only stage that takes input. Verifying and Granted end when stageTime
        /// passes their time limits. Done makes Update exit at once.
        /// </summary>
        enum Stage { Waiting, Verifying, Granted, Done }

        PcMonitorTerminal terminal;
        VisualElement overlay, cursor;
        Label userField, passwordField, status;
        string user = "", password = "";
        Stage stage;
        bool editingPassword;
        /// <summary>
        /// Seconds since the last SetStage call; only Verifying and Granted read it.
        /// </summary>
        float stageTime;
        [Min(1)] public int maxLength = 16;
        public float verifyTime = 1.1f, grantedTime = 0.9f;
        /// <summary>
        /// SetStatus compares against these exact values to pick the confirm or error sound, so
        /// status colours must come from these fields.
        /// </summary>
        static readonly Color Text = new(.94f, .96f, .97f), Muted = new(.58f, .64f, .67f),
                              Good = new(.55f, 1f, .6f), Alarm = new(1, .38f, .3f);

        public bool Unlocked => stage == Stage.Done;

        /// <summary>
        /// Returns true when the terminal is missing or has no PcLogin, so only an existing login
        /// that has not reached Done locks it.
        /// </summary>
        public static bool IsUnlocked(PcMonitorTerminal terminal)
            => !terminal || !terminal.TryGetComponent(out PcLogin login) || login.Unlocked;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void InstallOnLoad()
        {
            // Removing the handler before adding it keeps a single subscription if this runs more
            // than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Install();
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Install();

        static void Install()
        {
            PcMonitorTerminal terminal = FindAnyObjectByType<PcMonitorTerminal>();
            // Terminals that already carry a login are skipped, so repeated scene loads don't add
            // another one.
            if (terminal && !terminal.GetComponent<PcLogin>())
                terminal.gameObject.AddComponent<PcLogin>();
        }

        void Awake() => terminal = GetComponent<PcMonitorTerminal>();
        void Start()
        {
            Loc.Changed += Relocalize;
            Relocalize();
        }

        void OnDestroy() => Loc.Changed -= Relocalize;

        void Relocalize()
        {
            if (terminal) terminal.SetLanguage(Loc.Russian
                ? TerminalLanguage.Russian : TerminalLanguage.English);
            // The overlay is relocalized only while Waiting; in the later stages Update and
            // SetStatus write the status text themselves.
            if (overlay != null && stage == Stage.Waiting) Loc.Apply(overlay);
        }

        void OnEnable()
        {
            // Keyboard.current is null when no keyboard exists; the handler added here is removed
            // in OnDisable.
            if (Keyboard.current != null) Keyboard.current.onTextInput += OnText;
        }

        void OnDisable()
        {
            if (Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
        }

        /// <summary>
        /// Gates both typed characters and the Enter, Backspace and Tab handling, so nothing is
        /// taken while the terminal is unfocused or mid-transition.
        /// </summary>
        bool Accepting => stage == Stage.Waiting && overlay != null && terminal
            && terminal.IsFocused && !terminal.IsTransitioning;

        void OnText(char c)
        {
            // Control characters are dropped so keys that Update reads as key presses don't also
            // get inserted as text.
            if (!Accepting || char.IsControl(c) || MoonThemedGame.Interactions.DeveloperConsole.BlockGameplayInput) return;
            GameAudio.Ui(Sound.Keyboard);
            // Characters past maxLength are ignored, but the key sound above still plays; with
            // maxLength 16, a 17th character only clicks.
            if (editingPassword) { if (password.Length < maxLength) password += c; }
            else if (user.Length < maxLength) user += c;
            // Any new character clears an earlier error message.
            status.text = "";
        }

        void Update()
        {
            if (MoonThemedGame.Interactions.DeveloperConsole.BlockGameplayInput) return;
            if (stage == Stage.Done || !terminal) return;
            // The terminal's Root may not exist yet, so building is retried each frame until it
            // does.
            if (overlay == null && terminal.Root != null) Build();
            if (overlay == null) return;
            // Raised every frame so terminal content added later stays beneath the overlay, with
            // the screen cursor kept above it.
            overlay.BringToFront();
            cursor?.BringToFront();

            bool enter = false, back = false, tab = false;
            if (Keyboard.current != null)
            {
                enter = Keyboard.current.enterKey.wasPressedThisFrame
                    || Keyboard.current.numpadEnterKey.wasPressedThisFrame;
                back = Keyboard.current.backspaceKey.wasPressedThisFrame;
                tab = Keyboard.current.tabKey.wasPressedThisFrame;
            }

            stageTime += Time.deltaTime;
            switch (stage)
            {
                case Stage.Waiting:
                    if (Accepting)
                    {
                        // Backspace on an empty password moves focus back to the user field
                        // instead of deleting anything.
                        if (back)
                        {
                            if (editingPassword && password.Length > 0) password = password[..^1];
                            else if (editingPassword) editingPassword = false;
                            else if (user.Length > 0) user = user[..^1];
                        }
                        // Tab is checked first, so if Tab and Enter land in the same frame, only
                        // the field switch happens.
                        if (tab) editingPassword = !editingPassword;
                        else if (enter && !editingPassword)
                        {
                            if (user.Length == 0) SetStatus(Loc.T("USER REQUIRED"), Alarm);
                            else editingPassword = true;
                        }
                        else if (enter)
                        {
                            // Tab allows submitting with an empty user name; focus is then sent
                            // back to the user field.
                            if (user.Length == 0) { editingPassword = false; SetStatus(Loc.T("USER REQUIRED"), Alarm); }
                            else if (password.Length == 0) SetStatus(Loc.T("PASSWORD REQUIRED"), Alarm);
                            else { SetStage(Stage.Verifying); SetStatus(Loc.T("VERIFYING"), Muted); }
                        }
                    }
                    break;
                case Stage.Verifying:
                    // Shows 1 to 3 cycling dots: at stageTime 0.3, floor(1.2)=1 gives 2 dots; at
                    // 0.5 the value is 2, giving 3 dots; at 0.75 it is 3, which wraps to 1 dot.
                    status.text = Loc.T("VERIFYING") + new string('.', 1 + Mathf.FloorToInt(stageTime * 4) % 3);
                    if (stageTime >= verifyTime)
                    {
                        if (Valid)
                        {
                            SetStage(Stage.Granted);
                            SetStatus(Loc.F("ACCESS GRANTED - WELCOME, {0}", user.ToUpperInvariant()), Good);
                        }
                        else
                        {
                            SetStage(Stage.Waiting);
                            SetStatus(Loc.T("ACCESS DENIED - INVALID USER OR PASSWORD"), Alarm);
                            // On failure the user name is kept, the password is cleared, and focus
                            // stays on the password field.
                            password = "";
                            editingPassword = true;
                        }
                    }
                    break;
                case Stage.Granted:
                    // Returns at once so the field refresh below never touches the removed
                    // overlay.
                    if (stageTime >= grantedTime) { SetStage(Stage.Done); overlay.RemoveFromHierarchy(); return; }
                    break;
            }

            // The caret blinks only while Waiting, with a 0.5 s period: Time.time of 0.1 gives
            // 0.2, which is visible, and 0.3 gives 0.6, which is hidden.
            bool beat = stage == Stage.Waiting && Mathf.Repeat(Time.time * 2f, 1f) < .5f;
            userField.text = user + (beat && !editingPassword ? "_" : " ");
            // The password shows as one asterisk per character, never as its text.
            passwordField.text = new string('*', password.Length) + (beat && editingPassword ? "_" : " ");
            userField.style.color = editingPassword ? Muted : Text;
            passwordField.style.color = editingPassword ? Text : Muted;
        }

        /// <summary>
        /// The user name is trimmed and compared without regard to case; the password must match
        /// exactly.
        /// </summary>
        bool Valid => string.Equals(user.Trim(), "Apple", StringComparison.OrdinalIgnoreCase) && password == "12345";

        /// <summary>
        /// Every stage change restarts the stage timer.
        /// </summary>
        void SetStage(Stage value) { stage = value; stageTime = 0; }
        void SetStatus(string value, Color color)
        {
            if (color == Good) GameAudio.Ui(Sound.Confirm);
            else if (color == Alarm) GameAudio.Ui(Sound.Error);
            status.text = value;
            status.style.color = color;
        }

        void Build()
        {
            // When the screen cursor exists, the overlay joins the cursor's parent so the
            // BringToFront calls in Update can order the two.
            cursor = terminal.Root.Q("screen-cursor");
            VisualElement parent = cursor != null ? cursor.parent : terminal.Root;
            // Every element here ignores picking, so the overlay never intercepts pointer events
            // meant for the terminal.
            overlay = new VisualElement { name = "login", pickingMode = PickingMode.Ignore };
            overlay.style.position = Position.Absolute;
            // Absolute position with all insets at zero makes the overlay fill its parent.
            overlay.style.top = overlay.style.left = overlay.style.right = overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(.012f, .024f, .031f, 1);
            overlay.style.paddingLeft = 120;
            overlay.style.paddingTop = 92;

            overlay.Add(MakeLabel("PALE HORSE [STATION TERMINAL]", 22, Text));
            overlay.Add(MakeLabel("LUNAR TECHNICAL STATION 7   BUILD_RUV", 13, Muted));
            overlay.Add(Space(36));
            overlay.Add(MakeLabel("OPERATOR LOGIN", 18, Text));
            overlay.Add(Space(14));
            userField = MakeLabel("_", 18, Text);
            overlay.Add(Field("USER", userField));
            passwordField = MakeLabel(" ", 18, Muted);
            overlay.Add(Field("PASSWORD", passwordField));
            overlay.Add(Space(18));
            overlay.Add(MakeLabel("[ENTER] NEXT / LOG IN    [TAB] SWITCH FIELD", 13, Muted));
            overlay.Add(Space(10));
            status = MakeLabel("", 16, Muted);
            overlay.Add(status);
            parent.Add(overlay);
            Loc.Stamp(overlay);
            Loc.Apply(overlay);
        }

        static VisualElement Field(string name, Label value)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginBottom = 6;
            Label label = MakeLabel(name, 18, Muted);
            label.style.width = 150;
            row.Add(label);
            row.Add(value);
            return row;
        }

        static VisualElement Space(float height) => new()
        { pickingMode = PickingMode.Ignore, style = { height = height } };

        static Label MakeLabel(string value, int size, Color color)
        {
            var label = new Label(value) { pickingMode = PickingMode.Ignore };
            label.style.fontSize = size;
            label.style.color = color;
            // Margins and padding are zeroed so vertical spacing comes only from Space elements
            // and the field rows' bottom margin.
            label.style.marginLeft = label.style.marginRight =
            label.style.marginTop = label.style.marginBottom = 0;
            label.style.paddingLeft = label.style.paddingRight =
            label.style.paddingTop = label.style.paddingBottom = 0;
            return label;
        }
    }
}
