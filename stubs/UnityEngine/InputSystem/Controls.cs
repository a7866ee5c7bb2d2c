// Stand-in for Unity (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls): controls, the values of a device.
// The host (HostInput.cs) sets their state at the start of each frame; per-frame flags are cleared at its end.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name;
        internal InputDevice m_Device;
        internal InputControl m_Parent;

        public string name => m_Name;
        public string displayName { get; internal set; }
        public InputDevice device => m_Device;
        public InputControl parent => m_Parent;
        public string path => m_Device == null || m_Device == this ? "/" + m_Name
            : m_Parent != null && m_Parent != m_Device ? m_Parent.path + "/" + m_Name : "/" + m_Device.name + "/" + m_Name;
        public bool synthetic { get; internal set; }

        public abstract object ReadValueAsObject();

        // How far the control is actuated (0 when at rest); used by actions to pick the driving control.
        public virtual float EvaluateMagnitude() => 0f;

        // Start-of-frame and end-of-frame steps (the host calls them for every control of every device).
        internal virtual void EndFrame() { }

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        public override float ReadValue() => m_Value;
        public override float EvaluateMagnitude() => Mathf.Abs(m_Value);
    }

    public class ButtonControl : AxisControl
    {
        internal bool m_Pressed, m_PressedThisFrame, m_ReleasedThisFrame;
        public float pressPoint = 0.5f;
        public bool isPressed => m_Pressed;
        public bool wasPressedThisFrame => m_PressedThisFrame;
        public bool wasReleasedThisFrame => m_ReleasedThisFrame;

        // A change of state within the frame; press and release in one frame leave both flags set.
        internal void SetPressed(bool down)
        {
            if (down == m_Pressed) return;
            m_Pressed = down;
            m_Value = down ? 1f : 0f;
            if (down) m_PressedThisFrame = true; else m_ReleasedThisFrame = true;
        }

        // An analogue value (triggers): pressed past pressPoint.
        internal void SetValue(float v) { SetPressed(v >= pressPoint); m_Value = v; }

        internal override void EndFrame() { m_PressedThisFrame = false; m_ReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl { m_Name = "x", displayName = "X" };
        public AxisControl y { get; } = new AxisControl { m_Name = "y", displayName = "Y" };

        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        public override float EvaluateMagnitude() => ReadValue().magnitude;
        internal void Set(Vector2 v) { x.m_Value = v.x; y.m_Value = v.y; }

        internal void Attach(InputDevice device)
        {
            x.m_Device = y.m_Device = device;
            x.m_Parent = y.m_Parent = this;
        }
    }

    // Mouse delta and scroll: they hold for one frame.
    public class DeltaControl : Vector2Control
    {
        internal override void EndFrame() => Set(Vector2.zero);
    }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control { }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array == null ? 0 : m_Array.Length;
        public TValue this[int index] => m_Array[index];
        public TValue[] ToArray() => m_Array == null ? new TValue[0] : (TValue[])m_Array.Clone();
        public int IndexOf(Predicate<TValue> predicate) { for (int i = 0; i < Count; i++) if (predicate(m_Array[i])) return i; return -1; }
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_Array[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
