// Stand-in for Unity (UnityEngine.InputSystem): the InputSystem class and its settings.
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static InputSettings s_Settings;

        public static InputSettings settings
        {
            get { if (s_Settings == null) s_Settings = new InputSettings(); return s_Settings; }
            set { s_Settings = value; }
        }

        public static ReadOnlyArray<InputDevice> devices
        {
            get
            {
                var list = new List<InputDevice> { Keyboard.current, Mouse.current };
                if (Gamepad.current != null) list.Add(Gamepad.current);
                return new ReadOnlyArray<InputDevice>(list.ToArray());
            }
        }

        internal static void ResetSettings() { s_Settings = null; }
    }

    public class InputSettings : ScriptableObject
    {
        public enum ScrollDeltaBehavior
        {
            UniformAcrossAllPlatforms = 0,
            SourceValues = 1,
        }

        // Unity's default: scroll deltas as the platform gives them (120 per wheel notch on Windows).
        public ScrollDeltaBehavior scrollDeltaBehavior { get; set; } = ScrollDeltaBehavior.SourceValues;
    }
}
