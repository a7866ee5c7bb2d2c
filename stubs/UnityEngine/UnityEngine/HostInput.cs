// Stand-in for Unity (not Unity's API): the host side of input. The Player and the tests press and release keys,
// type text, move and click the mouse; the state reaches the Input System devices at the start of the next frame
// (InputBeginFrame), so wasPressedThisFrame/wasReleasedThisFrame, the mouse delta and the scroll hold for exactly
// that frame, and InputEndFrame clears them. Mouse positions are screen pixels, origin bottom-left.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using KeyId = UnityEngine.InputSystem.Key;

namespace UnityEngine
{
    public static partial class Host
    {
        // A pending change of a button (key, mouse button, gamepad button) in the order the host asked for it.
        struct PendingButton { public ButtonControl control; public bool down; }

        static readonly List<PendingButton> s_PendingButtons = new List<PendingButton>();
        static readonly List<char> s_PendingText = new List<char>();
        static Vector2? s_PendingMousePosition;
        static Vector2 s_PendingMouseDelta, s_PendingScroll;

        static partial void ResetInput()
        {
            s_PendingButtons.Clear(); s_PendingText.Clear();
            s_PendingMouseDelta = s_PendingScroll = Vector2.zero;
            Keyboard.current.ResetState();
            Keyboard.current.DropObjectListeners();
            Mouse.current.ResetState();
            Mouse.current.position.Set(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            s_PendingMousePosition = null;
            Gamepad.current = null;
            UnityEngine.InputSystem.InputSystem.ResetSettings();
        }

        static partial void InputBeginFrame()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            foreach (var p in s_PendingButtons)
            {
                p.control.SetPressed(p.down);
                if (p.control.device == keyboard) keyboard.UpdateSynthetic();
                if (p.control == mouse.leftButton) mouse.press.SetPressed(p.down);
            }
            s_PendingButtons.Clear();
            keyboard.UpdateAnyKeyFlags();

            if (s_PendingMousePosition.HasValue) mouse.position.Set(s_PendingMousePosition.Value);
            s_PendingMousePosition = null;
            mouse.delta.Set(s_PendingMouseDelta);
            s_PendingMouseDelta = Vector2.zero;
            float perNotch = UnityEngine.InputSystem.InputSystem.settings.scrollDeltaBehavior
                == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms ? 1f : 120f;
            mouse.scroll.Set(s_PendingScroll * perNotch);
            s_PendingScroll = Vector2.zero;

            GUI.s_TypedThisFrame = "";
            if (s_PendingText.Count > 0)
            {
                var text = s_PendingText.ToArray();
                s_PendingText.Clear();
                GUI.s_TypedThisFrame = new string(text);
                foreach (var c in text) keyboard.SendText(c);
            }
        }

        static partial void InputEndFrame()
        {
            Keyboard.current.EndFrameAll();
            Mouse.current.EndFrameAll();
            Gamepad.current?.EndFrameAll();
            GUI.s_TypedThisFrame = "";
        }

        // ---- the host-side API ----

        /// Holds a key or button down from the next frame on. Names: Key members (case-insensitive, "W", "F3",
        /// "LeftArrow", "Digit1" or "1"), "Esc", "Return"/"Enter", "Shift", "Ctrl", "Alt", "Up"/"Down"/"Left"/"Right",
        /// "LMB"/"Mouse0", "RMB"/"Mouse1", "MMB"/"Mouse2", a single character ("a", " ", ","), and with a gamepad
        /// connected its button names ("buttonSouth", "A", "start", "leftTrigger"...).
        public static void Press(string key) => s_PendingButtons.Add(new PendingButton { control = FindButton(key), down = true });

        /// Lets a key or button go at the next frame.
        public static void Release(string key) => s_PendingButtons.Add(new PendingButton { control = FindButton(key), down = false });

        /// Presses every key of "F3+F4" together for one frame, then releases them and steps one more frame.
        public static void Key(string combo)
        {
            var names = SplitCombo(combo);
            foreach (var n in names) Press(n);
            Frame(1);
            foreach (var n in names) Release(n);
            Frame(1);
        }

        /// Types text in one frame: every character reaches Keyboard.onTextInput, and the key of each character is
        /// pressed and released within that frame (so wasPressedThisFrame sees it); '\n' is Enter, '\b' Backspace.
        public static void Type(string text)
        {
            if (string.IsNullOrEmpty(text)) { Frame(1); return; }
            var keys = new List<ButtonControl>();
            foreach (char c in text)
            {
                var key = KeyOfChar(c);
                if (key != KeyId.None)
                {
                    var control = Keyboard.current[key];
                    if (!control.isPressed && !keys.Contains(control) && !IsPendingDown(control)) keys.Add(control);
                }
                if (c != '\n') s_PendingText.Add(c == '\r' ? '\r' : c);
            }
            foreach (var k in keys) s_PendingButtons.Add(new PendingButton { control = k, down = true });
            foreach (var k in keys) s_PendingButtons.Add(new PendingButton { control = k, down = false });
            Frame(1);
        }

        /// Moves the mouse to (x, y) screen pixels, origin bottom-left; the next frame sees the position and the delta.
        public static void MoveMouse(float x, float y)
        {
            var target = new Vector2(x, y);
            var from = s_PendingMousePosition ?? Mouse.current.position.ReadValue();
            s_PendingMouseDelta += target - from;
            s_PendingMousePosition = target;
        }

        /// A mouse motion for the next frame without moving the pointer (mouse look with a locked cursor).
        public static void MouseLook(float dx, float dy) { s_PendingMouseDelta += new Vector2(dx, dy); }

        /// Turns the mouse wheel by a number of notches for the next frame (positive: away from the user). The value
        /// read is 120 per notch under ScrollDeltaBehavior.SourceValues (Unity's default), 1 under UniformAcrossAllPlatforms.
        public static void Scroll(float notches) { s_PendingScroll += new Vector2(0f, notches); }

        /// The left button down for one frame, up the next.
        public static void MouseClick()
        {
            Press("LMB");
            Frame(1);
            Release("LMB");
            Frame(1);
        }

        /// Moves the mouse to (x, y), rests there for a frame, then clicks, as a hand does on a real mouse.
        internal static void PointAndClick(float x, float y)
        {
            MoveMouse(x, y);
            Frame(1);
            MouseClick();
        }

        /// Clicks a UI Toolkit element (Host.ClickUIElement) or else an IMGUI button drawn in the last frame whose text
        /// is nameOrText (case-insensitive; contains as a fallback): the mouse moves to its centre, rests and clicks.
        public static bool Click(string nameOrText)
        {
            if (ClickUIElement(nameOrText)) return true;
            if (!GUI.FindButton(nameOrText, out Rect rect)) return false;
            PointAndClick(rect.center.x, Screen.height - rect.center.y);
            return true;
        }

        // ---- names ----

        static List<string> SplitCombo(string combo)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(combo)) return names;
            if (combo.Length == 1) { names.Add(combo); return names; }
            foreach (var part in combo.Split('+'))
                if (part.Trim().Length > 0) names.Add(part.Trim());
            if (combo.EndsWith("++") || combo == "+") names.Add("+");
            return names;
        }

        static bool IsPendingDown(ButtonControl c)
        {
            bool down = c.isPressed;
            foreach (var p in s_PendingButtons) if (p.control == c) down = p.down;
            return down;
        }

        static ButtonControl FindButton(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("No key name");
            string n = name.Length == 1 ? name : name.Trim();
            var mouse = Mouse.current;
            switch (n.ToLowerInvariant())
            {
                case "lmb": case "mouse0": case "leftbutton": case "leftmouse": return mouse.leftButton;
                case "rmb": case "mouse1": case "rightbutton": case "rightmouse": return mouse.rightButton;
                case "mmb": case "mouse2": case "middlebutton": case "middlemouse": return mouse.middleButton;
            }
            var key = KeyOfName(n);
            if (key != KeyId.None) return Keyboard.current[key];
            if (Gamepad.current != null && Gamepad.current.TryGetChildControl(n) is ButtonControl padButton) return padButton;
            throw new ArgumentException("Unknown key '" + name + "'");
        }

        internal static KeyId KeyOfName(string name)
        {
            if (name.Length == 1) return KeyOfChar(name[0]);
            switch (name.ToLowerInvariant())
            {
                case "esc": return KeyId.Escape;
                case "return": return KeyId.Enter;
                case "shift": return KeyId.LeftShift;
                case "ctrl": case "control": case "leftcontrol": return KeyId.LeftCtrl;
                case "rightcontrol": return KeyId.RightCtrl;
                case "alt": return KeyId.LeftAlt;
                case "up": return KeyId.UpArrow;
                case "down": return KeyId.DownArrow;
                case "left": return KeyId.LeftArrow;
                case "right": return KeyId.RightArrow;
                case "del": return KeyId.Delete;
                case "ins": return KeyId.Insert;
                case "pgup": return KeyId.PageUp;
                case "pgdn": case "pgdown": return KeyId.PageDown;
                case "spacebar": return KeyId.Space;
                case "cmd": case "win": case "meta": return KeyId.LeftMeta;
                case "keypadenter": return KeyId.NumpadEnter;
            }
            if (Enum.TryParse(name, true, out KeyId key) && Enum.IsDefined(typeof(KeyId), key) && !char.IsDigit(name[0]) && name[0] != '-')
                return key;
            return KeyId.None;
        }

        // The key that types a character on a US layout (shifted characters give their base key).
        internal static KeyId KeyOfChar(char c)
        {
            if (c >= 'a' && c <= 'z') return KeyId.A + (c - 'a');
            if (c >= 'A' && c <= 'Z') return KeyId.A + (c - 'A');
            if (c >= '1' && c <= '9') return KeyId.Digit1 + (c - '1');
            switch (c)
            {
                case '0': case ')': return KeyId.Digit0;
                case '!': return KeyId.Digit1; case '@': return KeyId.Digit2; case '#': return KeyId.Digit3;
                case '$': return KeyId.Digit4; case '%': return KeyId.Digit5; case '^': return KeyId.Digit6;
                case '&': return KeyId.Digit7; case '*': return KeyId.Digit8; case '(': return KeyId.Digit9;
                case ' ': return KeyId.Space;
                case '\n': case '\r': return KeyId.Enter;
                case '\t': return KeyId.Tab;
                case '\b': return KeyId.Backspace;
                case '\u001b': return KeyId.Escape;
                case '`': case '~': return KeyId.Backquote;
                case '\'': case '"': return KeyId.Quote;
                case ';': case ':': return KeyId.Semicolon;
                case ',': case '<': return KeyId.Comma;
                case '.': case '>': return KeyId.Period;
                case '/': case '?': return KeyId.Slash;
                case '\\': case '|': return KeyId.Backslash;
                case '[': case '{': return KeyId.LeftBracket;
                case ']': case '}': return KeyId.RightBracket;
                case '-': case '_': return KeyId.Minus;
                case '=': case '+': return KeyId.Equals;
            }
            return KeyId.None;
        }
    }
}
