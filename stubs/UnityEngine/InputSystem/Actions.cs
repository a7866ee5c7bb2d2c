// Stand-in for Unity (UnityEngine.InputSystem): input actions, plain. An action reads its bindings each time it is
// asked: the actuated binding with the largest magnitude drives the value (and is activeControl), as in Unity.
// Bindings are kept as strings (serialized, so JSON placements and Instantiate carry them):
//   a control path   "<Keyboard>/w", "<Mouse>/delta", "<Gamepad>/leftStick", "<Mouse>/leftButton", "<Gamepad>/leftStick/x"
//   a composite      "2DVector(up=<Keyboard>/w|<Keyboard>/upArrow, down=<Keyboard>/s, left=<Keyboard>/a, right=<Keyboard>/d)"
//                    "1DAxis(negative=<Keyboard>/q, positive=<Keyboard>/e)", "OneModifier(modifier=<Keyboard>/leftCtrl, binding=<Keyboard>/s)"
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public string action { get; set; }
        public string groups { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name;
            overridePath = null; isComposite = false; isPartOfComposite = false;
        }
        public override string ToString() => name ?? effectivePath;
    }

    [Serializable]
    public sealed class InputAction
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal InputActionType m_Type;
        [SerializeField] internal string m_ExpectedControlType;
        [SerializeField] internal string[] m_Bindings = new string[0];
        [NonSerialized] bool m_Enabled;
        [NonSerialized] internal InputActionMap m_Map;

        public InputAction() { }
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            m_Name = name; m_Type = type; m_ExpectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) m_Bindings = new[] { binding };
        }

        public string name => m_Name;
        public InputActionType type => m_Type;
        public string expectedControlType { get => m_ExpectedControlType; set => m_ExpectedControlType = value; }
        public bool enabled => m_Enabled || (m_Map != null && m_Map.enabled);
        public void Enable() { m_Enabled = true; }
        /// <summary>
        /// In this stub the action stays enabled while its map is enabled, because enabled also
        /// follows the map; in Unity, Disable turns off this one action even inside an enabled map.
        /// </summary>
        public void Disable() { m_Enabled = false; }

        public ReadOnlyArray<InputBinding> bindings
        {
            get
            {
                var list = new List<InputBinding>();
                foreach (var b in Parsed())
                {
                    if (b.parts == null) { list.Add(new InputBinding(b.path, m_Name)); continue; }
                    list.Add(new InputBinding(b.composite, m_Name) { isComposite = true, name = b.composite });
                    foreach (var p in b.parts) list.Add(new InputBinding(p.path, m_Name) { isPartOfComposite = true, name = p.part });
                }
                return new ReadOnlyArray<InputBinding>(list.ToArray());
            }
        }

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (var b in Parsed())
                {
                    if (b.parts == null) { var c = Resolve(b.path); if (c != null) list.Add(c); }
                    else foreach (var p in b.parts) { var c = Resolve(p.path); if (c != null) list.Add(c); }
                }
                return new ReadOnlyArray<InputControl>(list.ToArray());
            }
        }

        void Append(string binding)
        {
            var list = new List<string>(m_Bindings ?? new string[0]) { binding };
            m_Bindings = list.ToArray();
        }

        // The control that drives the action now (null when nothing bound is actuated or the action is disabled).
        public InputControl activeControl { get { Evaluate(out _, out var control, out _); return control; } }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            Evaluate(out var value, out _, out _);
            object boxed;
            // Each of these types is read from the one Vector2 value here, and a float read from a
            // Vector2 gives its magnitude; Unity throws when TValue does not match the value type
            // of the driving control or composite.
            if (typeof(TValue) == typeof(Vector2)) boxed = value;
            else if (typeof(TValue) == typeof(float)) boxed = value.y == 0f ? value.x : value.magnitude;
            else if (typeof(TValue) == typeof(Vector3)) boxed = new Vector3(value.x, value.y, 0f);
            else if (typeof(TValue) == typeof(double)) boxed = (double)(value.y == 0f ? value.x : value.magnitude);
            else if (typeof(TValue) == typeof(int)) boxed = Mathf.RoundToInt(value.y == 0f ? value.x : value.magnitude);
            else throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from action '" + m_Name + "'");
            return (TValue)boxed;
        }

        public object ReadValueAsObject() { Evaluate(out var v, out var c, out _); return c == null ? null : c is Vector2Control ? (object)v : v.x; }

        // ---- evaluation ----
        struct Part { public string part, path; }
        class Parsed_ { public string path, composite; public List<Part> parts; }

        [NonSerialized] string[] m_ParsedFrom;
        [NonSerialized] List<Parsed_> m_Parsed;

        List<Parsed_> Parsed()
        {
            var src = m_Bindings ?? new string[0];
            if (m_Parsed != null && ReferenceEquals(m_ParsedFrom, src)) return m_Parsed;
            var result = new List<Parsed_>();
            foreach (var raw in src)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string s = raw.Trim();
                int open = s.IndexOf('(');
                if (open > 0 && s.EndsWith(")") && !s.StartsWith("<"))
                {
                    var b = new Parsed_ { composite = s.Substring(0, open).Trim(), parts = new List<Part>() };
                    foreach (var item in s.Substring(open + 1, s.Length - open - 2).Split(','))
                    {
                        int eq = item.IndexOf('=');
                        if (eq <= 0) continue;
                        string part = item.Substring(0, eq).Trim().ToLowerInvariant();
                        foreach (var path in item.Substring(eq + 1).Split('|'))
                            if (path.Trim().Length > 0) b.parts.Add(new Part { part = part, path = path.Trim() });
                    }
                    result.Add(b);
                }
                else result.Add(new Parsed_ { path = s });
            }
            m_ParsedFrom = src; m_Parsed = result;
            return result;
        }

        // Resolves "<Layout>/control[/x]" against the current devices (null when the device or control is absent).
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.Trim();
            string layout, rest;
            if (p.StartsWith("<")) { int close = p.IndexOf('>'); if (close < 0) return null; layout = p.Substring(1, close - 1); rest = p.Substring(close + 1); }
            else { p = p.TrimStart('/'); int slash = p.IndexOf('/'); if (slash < 0) return null; layout = p.Substring(0, slash); rest = p.Substring(slash); }
            rest = rest.Trim('/');
            InputDevice device;
            // Only these layouts resolve in this stub, each to its single current device; Unity
            // matches a path against all added devices and also takes other layouts, usages and
            // wildcards.
            switch (layout.ToLowerInvariant())
            {
                case "keyboard": device = Keyboard.current; break;
                case "mouse": case "pointer": device = Mouse.current; break;
                case "gamepad": case "xinputcontroller": case "dualshockgamepad": device = Gamepad.current; break;
                default: return null;
            }
            return device?.TryGetChildControl(rest);
        }

        static float Axis(InputControl c) => c is AxisControl a ? a.ReadValue() : c is Vector2Control v ? v.ReadValue().magnitude : 0f;

        void Evaluate(out Vector2 value, out InputControl control, out float magnitude)
        {
            value = Vector2.zero; control = null; magnitude = 0f;
            if (!enabled) return;
            foreach (var b in Parsed())
            {
                Vector2 v; InputControl c = null;
                if (b.parts == null)
                {
                    c = Resolve(b.path);
                    if (c == null) continue;
                    v = c is Vector2Control vc ? vc.ReadValue() : new Vector2(Axis(c), 0f);
                }
                else v = EvaluateComposite(b, out c);
                float m = v.magnitude;
                if (c != null && m > magnitude) { value = v; control = c; magnitude = m; }
            }
        }

        static Vector2 EvaluateComposite(Parsed_ b, out InputControl control)
        {
            control = null;
            var sums = new Dictionary<string, float>();
            foreach (var p in b.parts)
            {
                var c = Resolve(p.path);
                if (c == null) continue;
                float a = Axis(c);
                sums.TryGetValue(p.part, out float old);
                if (a > old) sums[p.part] = a;
                if (a > 0f && control == null) control = c;
            }
            float Get(string n) => sums.TryGetValue(n, out float f) ? f : 0f;
            switch (b.composite.ToLowerInvariant())
            {
                case "2dvector": case "dpad":
                    var v = new Vector2(Get("right") - Get("left"), Get("up") - Get("down"));
                    return v.sqrMagnitude > 1f ? v.normalized : v;
                case "1daxis": case "axis":
                    return new Vector2(Get("positive") - Get("negative"), 0f);
                case "onemodifier": case "buttonwithonemodifier":
                    return Get("modifier") >= 0.5f ? new Vector2(Mathf.Max(Get("binding"), Get("button")), 0f) : Vector2.zero;
                default:
                    return Vector2.zero;
            }
        }

        public override string ToString() => (m_Map != null ? m_Map.name + "/" : "") + m_Name;

        public struct CompositeSyntax
        {
            readonly InputAction m_Action; readonly int m_Index;
            internal CompositeSyntax(InputAction action, int index) { m_Action = action; m_Index = index; }
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                string s = m_Action.m_Bindings[m_Index];
                string inner = s.Substring(s.IndexOf('(') + 1, s.Length - s.IndexOf('(') - 2);
                inner = (inner.Length > 0 ? inner + ", " : "") + name.ToLowerInvariant() + "=" + binding;
                m_Action.m_Bindings[m_Index] = s.Substring(0, s.IndexOf('(')) + "(" + inner + ")";
                m_Action.m_ParsedFrom = null;
                return this;
            }
        }
    }

    [Serializable]
    public sealed class InputActionMap
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal InputAction[] m_Actions = new InputAction[0];
        [NonSerialized] bool m_Enabled;

        public InputActionMap() { }
        public InputActionMap(string name) { m_Name = name; }

        public string name => m_Name;
        public bool enabled => m_Enabled;
        public ReadOnlyArray<InputAction> actions { get { Link(); return new ReadOnlyArray<InputAction>(m_Actions ?? new InputAction[0]); } }
        public void Enable() { m_Enabled = true; }
        public void Disable() { m_Enabled = false; foreach (var a in actions) a.Disable(); }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            // Only names are compared in this stub; Unity also finds an action by its id.
            foreach (var a in actions) if (string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("No action '" + nameOrId + "' in map '" + m_Name + "'");
            return null;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        void Link() { if (m_Actions != null) foreach (var a in m_Actions) if (a != null) a.m_Map = this; }
    }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] internal InputActionMap[] m_ActionMaps = new InputActionMap[0];

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(m_ActionMaps ?? new InputActionMap[0]);
        public bool enabled { get { foreach (var m in actionMaps) if (m.enabled) return true; return false; } }
        public void Enable() { foreach (var m in actionMaps) m.Enable(); }
        public void Disable() { foreach (var m in actionMaps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var m in actionMaps) if (string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return m;
            if (throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "'");
            return null;
        }

        // "Map/Action" or a bare action name (the first map that has it).
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (!string.IsNullOrEmpty(actionNameOrId))
            {
                int slash = actionNameOrId.IndexOf('/');
                if (slash > 0) { var a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1)); if (a != null) return a; }
                else foreach (var m in actionMaps) { var a = m.FindAction(actionNameOrId); if (a != null) return a; }
            }
            if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return null;
        }

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
    }

    // A reference to an action: either an action of an asset (m_Asset + m_ActionId, "Map/Action" or a name), or,
    // in this stand-in, an action held by the reference itself (m_Action, e.g. from a JSON placement).
    public class InputActionReference : ScriptableObject
    {
        [SerializeField] internal InputActionAsset m_Asset;
        [SerializeField] internal string m_ActionId;
        [SerializeField] internal InputAction m_Action;

        public InputActionAsset asset => m_Asset;

        public InputAction action
        {
            get
            {
                if (m_Asset != null && !string.IsNullOrEmpty(m_ActionId))
                {
                    var found = m_Asset.FindAction(m_ActionId);
                    if (found != null) return found;
                }
                // With neither an asset action nor a held action, this stub makes an unbound
                // action named after the reference; Unity's reference gives null.
                if (m_Action == null) m_Action = new InputAction(name);
                return m_Action;
            }
        }

        /// <summary>
        /// This stub holds any loose action; Unity throws unless the action belongs to a map inside
        /// an asset.
        /// </summary>
        public void Set(InputAction action) { m_Action = action; m_Asset = null; m_ActionId = null; }
        public void Set(InputActionAsset asset, string mapName, string actionName) { m_Asset = asset; m_ActionId = mapName + "/" + actionName; }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public static implicit operator InputAction(InputActionReference reference) => reference?.action;
    }
}
