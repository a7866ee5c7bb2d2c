// Stand-in for Unity (UnityEngine.UIElements): the runtime panels' update, driven by the host once a frame before Update:
// scheduled items, keyboard and typed text to the focused element, the mouse (hover, press, click) to the topmost panel,
// generateVisualContent of dirty elements; the screen text of the panels, and clicking an element by name or text.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    internal static class UIRuntime
    {
        static readonly List<Panel> s_Panels = new List<Panel>();
        internal static Panel s_FocusedPanel;
        static Keyboard s_Keyboard;
        static readonly List<char> s_Typed = new List<char>();
        static VisualElement s_Pressed;
        static readonly List<VisualElement> s_HoverChain = new List<VisualElement>();
        static Vector2 s_LastMouse = new Vector2(float.NaN, float.NaN);

        internal static void Register(Panel p) { if (!s_Panels.Contains(p)) s_Panels.Add(p); }

        internal static void Reset()
        {
            s_Panels.Clear();
            s_FocusedPanel = null;
            if (s_Keyboard != null) s_Keyboard.onTextInput -= OnText;
            s_Keyboard = null;
            s_Typed.Clear();
            s_Pressed = null;
            s_HoverChain.Clear();
            s_LastMouse = new Vector2(float.NaN, float.NaN);
            ScheduledItem.s_Items.Clear();
            VisualElement.LayoutChanged();
        }

        static void OnText(char c) => s_Typed.Add(c);

        static bool IsLive(Panel p)
        {
            if (p.settings == null) return false;
            foreach (var d in p.documents) if (d && d.isActiveAndEnabled && d.attachedPanel == p && d.m_Root != null) return true;
            return false;
        }

        // The live panels, back to front (or front to back): by PanelSettings.sortingOrder, then UIDocument.sortingOrder.
        static List<Panel> Ordered(bool frontFirst)
        {
            s_Panels.RemoveAll(p => p.settings == null);
            var list = new List<Panel>();
            foreach (var p in s_Panels) if (IsLive(p)) list.Add(p);
            var index = new Dictionary<Panel, int>();
            for (int i = 0; i < list.Count; i++) index[list[i]] = i;
            list.Sort((a, b) => { int c = a.sortingOrder.CompareTo(b.sortingOrder); return c != 0 ? c : index[a].CompareTo(index[b]); });
            if (frontFirst) list.Reverse();
            return list;
        }

        internal static void Frame()
        {
            var keyboard = Keyboard.current;
            if (keyboard != s_Keyboard)
            {
                if (s_Keyboard != null) s_Keyboard.onTextInput -= OnText;
                s_Keyboard = keyboard;
                if (keyboard != null) keyboard.onTextInput += OnText;
            }
            ScheduledItem.RunAll();
            DispatchKeyboard(keyboard);
            DispatchMouse(Mouse.current);
            Repaint();
        }

        static VisualElement FocusedElement()
        {
            var p = s_FocusedPanel;
            if (p == null || !IsLive(p)) return null;
            return p.focusController.focusedElement as VisualElement;
        }

        static readonly Dictionary<string, string> s_KeyNames = new Dictionary<string, string>
        {
            ["Enter"] = "Return", ["NumpadEnter"] = "KeypadEnter", ["LeftCtrl"] = "LeftControl", ["RightCtrl"] = "RightControl",
            ["NumpadPlus"] = "KeypadPlus", ["NumpadMinus"] = "KeypadMinus", ["NumpadMultiply"] = "KeypadMultiply",
            ["NumpadDivide"] = "KeypadDivide", ["NumpadPeriod"] = "KeypadPeriod", ["NumpadEquals"] = "KeypadEquals",
            ["Backquote"] = "BackQuote", ["PrintScreen"] = "Print", ["ContextMenu"] = "Menu", ["LeftMeta"] = "LeftCommand",
            ["RightMeta"] = "RightCommand", ["LeftWindows"] = "LeftWindows", ["RightWindows"] = "RightWindows",
        };

        // The legacy KeyCode of an Input System key, by name.
        internal static KeyCode ToKeyCode(Key key)
        {
            string name = key.ToString();
            if (s_KeyNames.TryGetValue(name, out var mapped)) name = mapped;
            else if (name.StartsWith("Digit") && name.Length == 6) name = "Alpha" + name[5];
            else if (name.StartsWith("Numpad") && name.Length == 7 && char.IsDigit(name[6])) name = "Keypad" + name[6];
            return Enum.TryParse(typeof(KeyCode), name, false, out var result) ? (KeyCode)result : default;
        }

        static void DispatchKeyboard(Keyboard keyboard)
        {
            var target = FocusedElement();
            if (keyboard == null || target == null) { s_Typed.Clear(); return; }
            bool shift = keyboard.shiftKey.isPressed, ctrl = keyboard.ctrlKey.isPressed, alt = keyboard.altKey.isPressed;
            foreach (var key in keyboard.allKeys)
            {
                if (key.wasPressedThisFrame) { EventDispatch.Dispatch(KeyDownEvent.GetPooled('\0', ToKeyCode(key.keyCode), shift, ctrl, alt), target); target = FocusedElement(); if (target == null) break; }
            }
            target = FocusedElement();
            if (target != null)
                foreach (var key in keyboard.allKeys)
                    if (key.wasReleasedThisFrame) EventDispatch.Dispatch(KeyUpEvent.GetPooled('\0', ToKeyCode(key.keyCode), shift, ctrl, alt), target);
            var typed = s_Typed.ToArray();
            s_Typed.Clear();
            foreach (char c in typed)
            {
                target = FocusedElement();
                if (target == null) break;
                var evt = KeyDownEvent.GetPooled(c, default(KeyCode), shift, ctrl, alt);
                EventDispatch.Dispatch(evt, target);
                if (!evt.isDefaultPrevented && target is TextInputBaseField<string> field && target.enabledInHierarchy) field.Type(c);
            }
        }

        // The topmost panel element under a screen point (Input System pixels, origin bottom-left).
        static VisualElement PickTop(Vector2 screen, out Vector2 panelPoint)
        {
            panelPoint = default;
            foreach (var p in Ordered(true))
            {
                var pp = p.ScreenToPanel(screen);
                if (!pp.HasValue) continue;
                var hit = p.Pick(pp.Value);
                if (hit != null) { panelPoint = pp.Value; return hit; }
            }
            return null;
        }

        static void DispatchMouse(Mouse mouse)
        {
            if (mouse == null) return;
            var screen = mouse.position.ReadValue();
            var hit = PickTop(screen, out var pp);
            UpdateHover(hit, pp);
            bool moved = screen.x != s_LastMouse.x || screen.y != s_LastMouse.y;
            s_LastMouse = screen;
            if (moved && hit != null) { EventDispatch.Dispatch(PointerMoveEvent.Make(pp, -1, hit), hit); EventDispatch.Dispatch(MouseMoveEvent.Make(pp, -1, hit), hit); }
            // Only the left mouse button is read here, so right and middle presses give no pointer
            // or mouse down and up events, unlike Unity's runtime panels, which dispatch them for
            // every button.
            if (mouse.leftButton.wasPressedThisFrame)
            {
                s_Pressed = hit;
                if (hit != null)
                {
                    EventDispatch.Dispatch(PointerDownEvent.Make(pp, 0, hit), hit);
                    EventDispatch.Dispatch(MouseDownEvent.Make(pp, 0, hit), hit);
                    for (var e = hit; e != null; e = e.parent)
                        if (e.focusable && e.canGrabFocus) { e.Focus(); break; }
                }
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                var pressed = s_Pressed;
                s_Pressed = null;
                if (hit == null) return;
                EventDispatch.Dispatch(PointerUpEvent.Make(pp, 0, hit), hit);
                EventDispatch.Dispatch(MouseUpEvent.Make(pp, 0, hit), hit);
                if (pressed == null || !(hit == pressed || pressed.Contains(hit) || hit.Contains(pressed))) return;
                // The click count is always 1, so a double-click arrives as two ClickEvents that
                // each report clickCount 1, unlike Unity, which counts consecutive clicks.
                var click = ClickEvent.Make(pp, 0, hit, 1);
                EventDispatch.Dispatch(click, hit);
                for (var e = hit; e != null; e = e.parent)
                {
                    if (!e.enabledInHierarchy) break;
                    Clickable clickable = null;
                    if (e.m_Manipulators != null) foreach (var m in e.m_Manipulators) if (m is Clickable c) { clickable = c; break; }
                    if (clickable != null) { clickable.Invoke(click); break; }
                    if (e is Toggle toggle) { toggle.ToggleValue(); break; }
                }
            }
        }

        static void UpdateHover(VisualElement hit, Vector2 pp)
        {
            var chain = new List<VisualElement>();
            for (var e = hit; e != null; e = e.parent) chain.Add(e);
            foreach (var old in s_HoverChain.ToArray())
                if (!chain.Contains(old)) { EventDispatch.Dispatch(PointerLeaveEvent.Make(pp, -1, old), old); EventDispatch.Dispatch(MouseLeaveEvent.Make(pp, -1, old), old); }
            for (int i = chain.Count - 1; i >= 0; i--)
                if (!s_HoverChain.Contains(chain[i])) { EventDispatch.Dispatch(PointerEnterEvent.Make(pp, -1, chain[i]), chain[i]); EventDispatch.Dispatch(MouseEnterEvent.Make(pp, -1, chain[i]), chain[i]); }
            s_HoverChain.Clear();
            s_HoverChain.AddRange(chain);
        }

        // generateVisualContent of displayed elements marked dirty (new ones, or MarkDirtyRepaint); the painter only records.
        static void Repaint()
        {
            foreach (var p in Ordered(false)) { p.EnsureLayout(); RepaintIn(p.visualTree); }
        }
        static void RepaintIn(VisualElement e)
        {
            if (!e.IsDisplayedSelf) return;
            if (e.m_RepaintDirty)
            {
                e.m_RepaintDirty = false;
                var draw = e.generateVisualContent;
                if (draw != null)
                {
                    try { draw(new MeshGenerationContext(e)); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
            foreach (var c in e.childList.ToArray()) RepaintIn(c);
        }

        // ---- Screen text ----
        static bool Overlaps(Rect a, Rect clip)
            => a.xMin < clip.xMax && Math.Max(a.xMax, a.xMin + 0.01f) > clip.xMin && a.yMin < clip.yMax && Math.Max(a.yMax, a.yMin + 0.01f) > clip.yMin;

        static bool Shown(VisualElement e, Rect? clip)
        {
            if (e.Inherited(s => s.visibility, Visibility.Visible) != Visibility.Visible) return false;
            var wb = e.worldBound;
            return !clip.HasValue || !float.IsNaN(wb.width) && Overlaps(wb, clip.Value);
        }

        static string TextOf(VisualElement e)
        {
            string t = e switch
            {
                TextElement te => Layout.PlainText(te),
                TextInputBaseField<string> f => f.DisplayText,
                Toggle g => (g.value ? "[x] " : "[ ] ") + (g.text ?? ""),
                _ => null
            };
            if (t == null) return null;
            t = t.Replace("\r\n", "\n").Trim().Replace("\n", " | ");
            return t.Length == 0 ? null : t;
        }

        // Walks the displayed elements (not faded out, not clipped away by a scroll view or overflow: hidden).
        static void Walk(VisualElement e, Rect? clip, Action<VisualElement> visit)
        {
            if (!e.IsDisplayedSelf) return;
            var o = e.inlineStyle.opacity;
            if (o.keyword == StyleKeyword.Undefined && o.value <= 0.01f) return;
            if (Shown(e, clip)) visit(e);
            if (Layout.Clips(e))
            {
                var wb = e.worldBound;
                if (float.IsNaN(wb.width)) return;
                clip = clip.HasValue ? Intersect(clip.Value, wb) : wb;
            }
            foreach (var c in e.childList.ToArray()) Walk(c, clip, visit);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin), x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        internal static void CollectText(List<string> lines)
        {
            foreach (var p in Ordered(false))
            {
                p.EnsureLayout();
                Walk(p.visualTree, null, e => { var t = TextOf(e); if (t != null) lines.Add(t); });
            }
        }

        // ---- Clicking an element by name or text ----
        internal static bool Click(string nameOrText)
        {
            string key = nameOrText?.Trim();
            if (string.IsNullOrEmpty(key)) return false;
            foreach (bool exact in new[] { true, false })
            {
                Panel foundPanel = null; VisualElement found = null; bool foundClickable = false;
                foreach (var p in Ordered(true))
                {
                    p.EnsureLayout();
                    Walk(p.visualTree, null, e =>
                    {
                        if (!e.enabledInHierarchy || e == p.visualTree) return;
                        string t = TextOf(e);
                        bool match = exact
                            ? string.Equals(e.name?.Trim(), key, StringComparison.OrdinalIgnoreCase) || t != null && string.Equals(t, key, StringComparison.OrdinalIgnoreCase)
                            : t != null && t.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 || e.name != null && e.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!match) return;
                        bool clickable = IsClickable(e);
                        if (found == null || clickable && !foundClickable) { found = e; foundPanel = p; foundClickable = clickable; }
                    });
                    if (found != null && foundClickable) break;
                }
                if (found != null) return ClickAt(foundPanel, found);
            }
            return false;
        }

        static bool IsClickable(VisualElement e)
        {
            for (var x = e; x != null; x = x.parent)
            {
                if (x is Button || x is Toggle || x.focusable) return true;
                if (x.m_Manipulators != null && x.m_Manipulators.Exists(m => m is Clickable)) return true;
            }
            return false;
        }

        static bool ClickAt(Panel panel, VisualElement element)
        {
            var wb = element.worldBound;
            if (float.IsNaN(wb.width) || float.IsNaN(wb.height)) return false;
            var centre = wb.center;
            float s = panel.Scale; if (s <= 0f) s = 1f;
            if (!panel.onTexture)
            {
                Host.PointAndClick(centre.x * s, Screen.height - centre.y * s);
                return true;
            }
            var tex = panel.settings.targetTexture;
            float u = centre.x * s / Math.Max(1, tex.width), v = 1f - centre.y * s / Math.Max(1, tex.height);
            if (!TryTextureToScreen(tex, u, v, out var screenPoint))
                screenPoint = new Vector2(u * Screen.width, v * Screen.height);   // shown full screen (e.g. blitted), as a last resort
            Host.PointAndClick(screenPoint.x, screenPoint.y);
            return true;
        }

        // Finds a renderer whose material shows the texture, the mesh triangle whose UVs hold (u, v), and projects the point.
        static bool TryTextureToScreen(Texture tex, float u, float v, out Vector2 screen)
        {
            screen = default;
            var cam = Camera.main;
            if (!cam) return false;
            bool found = false;
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r || !r.enabled || !r.gameObject.activeInHierarchy || !ShowsTexture(r, tex)) continue;
                var filter = r.GetComponent<MeshFilter>();
                var mesh = filter ? filter.sharedMesh : null;
                if (!mesh) continue;
                var uvs = mesh.uv; var verts = mesh.vertices; var tris = mesh.triangles;
                if (uvs == null || verts == null || tris == null || uvs.Length != verts.Length) continue;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (!Barycentric(new Vector2(u, v), uvs[a], uvs[b], uvs[c], out float wa, out float wb, out float wc)) continue;
                    var local = verts[a] * wa + verts[b] * wb + verts[c] * wc;
                    var world = r.transform.TransformPoint(local);
                    var sp = cam.WorldToScreenPoint(world);
                    if (sp.z <= 0f) continue;
                    var candidate = new Vector2(sp.x, sp.y);
                    bool onScreen = sp.x >= 0f && sp.y >= 0f && sp.x <= Screen.width && sp.y <= Screen.height;
                    if (onScreen) { screen = candidate; return true; }
                    if (!found) { screen = candidate; found = true; }
                }
            }
            return found;
        }

        static bool ShowsTexture(Renderer r, Texture tex)
        {
            var mats = r.sharedMaterials;
            if (mats == null) return false;
            foreach (var m in mats)
                if (m != null) foreach (var t in m.props.textures.Values) if (ReferenceEquals(t, tex)) return true;
            return false;
        }

        static bool Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out float wa, out float wb, out float wc)
        {
            wa = wb = wc = 0f;
            float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
            if (Math.Abs(d) < 1e-12f) return false;
            wa = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / d;
            wb = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / d;
            wc = 1f - wa - wb;
            const float eps = -1e-5f;
            return wa >= eps && wb >= eps && wc >= eps;
        }
    }
}
