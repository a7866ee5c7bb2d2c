// Stand-in for Unity (UnityEngine.InputSystem): the devices. Keyboard.current and Mouse.current always exist;
// Gamepad.current is null unless the host connects one (Host.ConnectGamepad). Their state comes from the host.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        static int s_NextId = 1;
        readonly List<InputControl> m_Controls = new List<InputControl>();
        readonly Dictionary<string, InputControl> m_ByName = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        protected InputDevice(string deviceName)
        {
            m_Name = deviceName; displayName = deviceName; m_Device = this;
            deviceId = s_NextId++;
        }

        public int deviceId { get; }
        /// <summary>
        /// Always true in this stub; in Unity a device can be disabled and then reports false.
        /// </summary>
        public bool enabled => true;
        public bool added { get; internal set; } = true;
        public override object ReadValueAsObject() => null;

        // Finds a control by its name (or by a path such as "leftStick/x"), case-insensitive.
        public InputControl TryGetChildControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Trim('/');
            if (m_ByName.TryGetValue(path, out var c)) return c;
            int slash = path.IndexOf('/');
            if (slash > 0 && m_ByName.TryGetValue(path.Substring(0, slash), out var p) && p is Vector2Control v)
            {
                string rest = path.Substring(slash + 1).ToLowerInvariant();
                return rest == "x" ? v.x : rest == "y" ? v.y : null;
            }
            return null;
        }

        protected T Add<T>(T control, string controlName, string display = null, params string[] aliases) where T : InputControl
        {
            control.m_Name = controlName;
            control.displayName = display ?? controlName;
            control.m_Device = this;
            control.m_Parent = this;
            if (control is Vector2Control v) v.Attach(this);
            m_Controls.Add(control);
            m_ByName[controlName] = control;
            foreach (var a in aliases) if (!m_ByName.ContainsKey(a)) m_ByName[a] = control;
            return control;
        }

        internal void EndFrameAll()
        {
            foreach (var c in m_Controls)
            {
                c.EndFrame();
                if (c is Vector2Control v) { v.x.EndFrame(); v.y.EndFrame(); }
            }
        }

        internal void ResetState()
        {
            foreach (var c in m_Controls)
            {
                if (c is ButtonControl b) { b.m_Pressed = false; b.m_Value = 0f; }
                else if (c is AxisControl a) a.m_Value = 0f;
                else if (c is Vector2Control v) v.Set(Vector2.zero);
            }
            EndFrameAll();
        }
    }

    public class Pointer : InputDevice
    {
        protected Pointer(string deviceName) : base(deviceName)
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new DeltaControl(), "delta", "Delta");
            press = Add(new ButtonControl(), "press", "Press");
        }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }
        /// <summary>
        /// Always the mouse in this stub; in Unity it is the pointer used or added most recently,
        /// which may be a pen or touchscreen.
        /// </summary>
        public static Pointer current => Mouse.current;
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// A mouse exists from the start in this stub; in Unity Mouse.current is null until a mouse
        /// is added.
        /// </summary>
        static Mouse s_Current = new Mouse();
        public static new Mouse current { get => s_Current; internal set => s_Current = value; }

        internal Mouse() : base("Mouse")
        {
            scroll = Add(new DeltaControl(), "scroll", "Scroll", "scrollWheel");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "left", "lmb", "mouse0");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "right", "rmb", "mouse1");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "middle", "mmb", "mouse2");
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward", "mouse4");
            backButton = Add(new ButtonControl(), "backButton", "Back", "mouse3");
        }

        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        /// <summary>
        /// Only 0 or 1 here, from whether the left button is held; Unity's clickCount is an integer
        /// control that counts consecutive clicks.
        /// </summary>
        public int clickCount => leftButton.isPressed ? 1 : 0;
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = 123;
        /// <summary>
        /// A keyboard exists from the start in this stub; in Unity Keyboard.current is null until a
        /// keyboard is added.
        /// </summary>
        static Keyboard s_Current = new Keyboard();
        public static Keyboard current { get => s_Current; internal set => s_Current = value; }

        readonly KeyControl[] m_Keys = new KeyControl[KeyCount + 1];
        readonly KeyControl[] m_AllKeys;
        Action<char> m_TextInput;

        internal Keyboard() : base("Keyboard")
        {
            anyKey = Add(new AnyKeyControl { synthetic = true }, "anyKey", "Any Key");
            var all = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                string controlName = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                var kc = Add(new KeyControl { keyCode = k }, controlName, DisplayName(k), n);
                m_Keys[(int)k] = kc;
                all.Add(kc);
            }
            m_AllKeys = all.ToArray();
            shiftKey = Add(new ButtonControl { synthetic = true }, "shift", "Shift");
            ctrlKey = Add(new ButtonControl { synthetic = true }, "ctrl", "Control");
            altKey = Add(new ButtonControl { synthetic = true }, "alt", "Alt");
        }

        /// <summary>
        /// Fixed names in this stub; Unity takes key display names from the current keyboard
        /// layout.
        /// </summary>
        static string DisplayName(Key k)
        {
            string n = k.ToString();
            if (n.StartsWith("Digit")) return n.Substring(5);
            switch (k)
            {
                case Key.Backquote: return "`"; case Key.Quote: return "'"; case Key.Semicolon: return ";";
                case Key.Comma: return ","; case Key.Period: return "."; case Key.Slash: return "/";
                case Key.Backslash: return "\\"; case Key.LeftBracket: return "["; case Key.RightBracket: return "]";
                case Key.Minus: return "-"; case Key.Equals: return "=";
            }
            return n;
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= m_Keys.Length || m_Keys[i] == null) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(m_AllKeys);
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public event Action<char> onTextInput { add => m_TextInput += value; remove => m_TextInput -= value; }

        // Host side: sends typed text to the listeners; an exception in one is logged, as Unity does.
        internal void SendText(char c)
        {
            if (m_TextInput == null) return;
            foreach (Action<char> handler in m_TextInput.GetInvocationList())
            {
                try { handler(c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Host side: drops the listeners that belong to game objects (a new boot); others (the UI's) stay.
        internal void DropObjectListeners()
        {
            if (m_TextInput == null) return;
            foreach (Action<char> handler in m_TextInput.GetInvocationList())
                if (handler.Target is Object) m_TextInput -= handler;
        }

        // The keys held together: shift, ctrl, alt and anyKey follow the keys.
        internal void UpdateSynthetic()
        {
            shiftKey.SetPressed(leftShiftKey.isPressed || rightShiftKey.isPressed);
            ctrlKey.SetPressed(leftCtrlKey.isPressed || rightCtrlKey.isPressed);
            altKey.SetPressed(leftAltKey.isPressed || rightAltKey.isPressed);
            bool any = false;
            foreach (var k in m_AllKeys) if (k.isPressed) { any = true; break; }
            anyKey.SetPressed(any);
        }

        internal void UpdateAnyKeyFlags()
        {
            // A key pressed and released within one frame still counts as "any key pressed this frame".
            foreach (var k in m_AllKeys) if (k.wasPressedThisFrame) { anyKey.m_PressedThisFrame = true; break; }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        /// <summary>
        /// Lists at most the current gamepad here; Unity's Gamepad.all lists every connected
        /// gamepad.
        /// </summary>
        public static ReadOnlyArray<Gamepad> all => current == null ? new ReadOnlyArray<Gamepad>(new Gamepad[0]) : new ReadOnlyArray<Gamepad>(new[] { current });

        internal Gamepad() : base("Gamepad")
        {
            // Sticks here have only x and y children and no deadzone; Unity's StickControl also
            // has up, down, left and right buttons and applies a deadzone by default.
            leftStick = Add(new StickControl(), "leftStick", "Left Stick");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick");
            // Likewise the d-pad has only x and y here; Unity's DpadControl also has up, down,
            // left and right buttons.
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "lt");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "rt");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "lb");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "rb");
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "A", "a", "cross");
            buttonEast = Add(new ButtonControl(), "buttonEast", "B", "b", "circle");
            buttonWest = Add(new ButtonControl(), "buttonWest", "X", "x", "square");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Y", "y", "triangle");
            startButton = Add(new ButtonControl(), "start", "Start", "startButton");
            selectButton = Add(new ButtonControl(), "select", "Select", "selectButton");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press", "leftStickButton");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "rightStickButton");
        }

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
    }
}
