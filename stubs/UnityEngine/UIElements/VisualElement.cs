// Stand-in for Unity (UnityEngine.UIElements): CallbackEventHandler, Focusable and VisualElement: a real tree with names, classes,
// queries, inline styles, enabled state, focus, scheduling, event callbacks and a plain layout (see Layout.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry { public Type type; public Delegate callback; public Action<EventBase> invoke; public TrickleDown phase; }
        List<Entry> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            m_Callbacks ??= new List<Entry>();
            foreach (var e in m_Callbacks) if (e.callback.Equals(callback) && e.phase == useTrickleDown && e.type == typeof(TEventType)) return;
            m_Callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, phase = useTrickleDown, invoke = evt => callback((TEventType)evt) });
        }

        // Runs the callbacks of one phase for the event's type; honours StopImmediatePropagation.
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (m_Callbacks == null) return;
            var type = evt.GetType();
            foreach (var e in m_Callbacks.ToArray())
            {
                if (e.type != type || e.phase != phase) continue;
                if (evt.isImmediatePropagationStopped) return;
                try { e.invoke(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // Default actions of controls (text editing, sliders...), run after the callbacks unless PreventDefault was called.
        internal virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual FocusController focusController => (this as VisualElement)?.panel?.focusController;
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public virtual bool canGrabFocus => focusable && this is VisualElement ve && ve.panel != null && ve.enabledInHierarchy && ve.IsDisplayedInHierarchy();
        public virtual void Focus() { if (canGrabFocus) focusController?.SwitchFocus(this); }
        public virtual void Blur() { var fc = focusController; if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null); }
    }

    public class VisualElement : Focusable
    {
        // ---- Layout bookkeeping (Layout.cs fills these) ----
        internal static int s_LayoutVersion;
        internal static void LayoutChanged() => s_LayoutVersion++;
        internal Rect m_Layout = new Rect(0f, 0f, float.NaN, float.NaN);
        internal bool m_FillsParent;      // the UIDocument root: absolute, stretched over the panel unless its style says otherwise
        internal Panel m_OwnerPanel;      // set on a panel's root element only
        internal bool m_RepaintDirty = true;

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        VisualElement m_Parent;
        string m_Name;
        bool m_EnabledSelf = true;
        InlineStyle m_Style;

        public VisualElement() { focusable = false; }

        public string name { get => m_Name; set => m_Name = value; }
        public object userData { get; set; }
        public string viewDataKey { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => m_Style ??= new InlineStyle(this);
        internal InlineStyle inlineStyle => m_Style ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        internal List<StyleSheet> m_StyleSheets;

        // ---- Hierarchy ----
        public VisualElement parent => m_Parent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public IPanel panel { get { var e = this; while (e.m_Parent != null) e = e.m_Parent; return e.m_OwnerPanel; } }
        internal Panel ownerPanel => panel as Panel;

        public void Add(VisualElement child) { var c = contentContainer; if (c == this) hierarchy.Add(child); else c?.Add(child); }
        public void Insert(int index, VisualElement element) { var c = contentContainer; if (c == this) hierarchy.Insert(index, element); else c?.Insert(index, element); }
        public void Remove(VisualElement element) { var c = contentContainer; if (c == this) hierarchy.Remove(element); else c?.Remove(element); }
        public void RemoveAt(int index) { var c = contentContainer; if (c == this) hierarchy.RemoveAt(index); else c?.RemoveAt(index); }
        public void Clear() { var c = contentContainer; if (c == this) hierarchy.Clear(); else c?.Clear(); }
        public int IndexOf(VisualElement element) { var c = contentContainer; return c == this ? hierarchy.IndexOf(element) : c?.IndexOf(element) ?? -1; }
        public VisualElement this[int key] { get { var c = contentContainer; return c == this ? m_Children[key] : c[key]; } }
        public int childCount { get { var c = contentContainer; return c == this ? m_Children.Count : c?.childCount ?? 0; } }
        public IEnumerable<VisualElement> Children() { var c = contentContainer; return c == this ? m_Children.ToArray() : c?.Children() ?? Array.Empty<VisualElement>(); }
        public bool Contains(VisualElement child) { for (var e = child; e != null; e = e.m_Parent) if (e == this) return true; return false; }
        public void Sort(Comparison<VisualElement> comp) { var c = contentContainer; if (c == this) hierarchy.Sort(comp); else c?.Sort(comp); }

        public void RemoveFromHierarchy() { m_Parent?.hierarchy.Remove(this); }
        public void BringToFront() { if (m_Parent == null) return; var list = m_Parent.m_Children; list.Remove(this); list.Add(this); LayoutChanged(); }

        internal List<VisualElement> childList => m_Children;

        public struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public VisualElement parent => m_Owner.m_Parent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int key] => m_Owner.m_Children[key];
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToArray();
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public void Add(VisualElement child) => Insert(m_Owner.m_Children.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == m_Owner || child.Contains(m_Owner)) throw new ArgumentException("Cannot insert an element into itself or its descendant.");
                if (child.m_Parent == m_Owner) { int old = m_Owner.m_Children.IndexOf(child); m_Owner.m_Children.RemoveAt(old); if (old < index) index--; }
                else child.m_Parent?.hierarchy.Remove(child);
                if (index < 0 || index > m_Owner.m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
                // Attaching an element here only relinks it and bumps the layout version; no
                // AttachToPanelEvent is sent, unlike Unity, which sends one when the element joins
                // a tree that has a panel.
                m_Owner.m_Children.Insert(index, child);
                child.m_Parent = m_Owner;
                LayoutChanged();
            }
            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_Parent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                // No DetachFromPanelEvent is sent on removal, unlike Unity, which sends one when
                // an element leaves a panel's tree; RemoveAt and Clear below behave the same way.
                m_Owner.m_Children.Remove(child); child.m_Parent = null; LayoutChanged();
            }
            public void RemoveAt(int index) { var c = m_Owner.m_Children[index]; m_Owner.m_Children.RemoveAt(index); c.m_Parent = null; LayoutChanged(); }
            public void Clear() { foreach (var c in m_Owner.m_Children) c.m_Parent = null; m_Owner.m_Children.Clear(); LayoutChanged(); }
            public void Sort(Comparison<VisualElement> comp) { m_Owner.m_Children.Sort(comp); LayoutChanged(); }
        }

        // ---- Classes ----
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className); }
        public void RemoveFromClassList(string className) { m_Classes.Remove(className); }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        // ---- Enabled state, visibility ----
        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy { get { for (var e = this; e != null; e = e.m_Parent) if (!e.m_EnabledSelf) return false; return true; } }
        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList("unity-disabled", !value);
        }
        public bool visible
        {
            // Only this element's own inline visibility is read, so a child of a hidden parent
            // still reports true, unlike Unity, whose visible reflects the resolved, inherited
            // visibility.
            get => inlineStyle.visibility.keyword != StyleKeyword.Undefined || inlineStyle.visibility.value == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        internal bool IsDisplayedSelf => inlineStyle.display.keyword != StyleKeyword.Undefined || inlineStyle.display.value != DisplayStyle.None;
        internal bool IsDisplayedInHierarchy() { for (var e = this; e != null; e = e.m_Parent) if (!e.IsDisplayedSelf) return false; return true; }

        // Inherited computed values.
        internal float ComputedFontSize()
        {
            for (var e = this; e != null; e = e.m_Parent)
            {
                var fs = e.inlineStyle.fontSize;
                if (fs.keyword == StyleKeyword.Undefined && fs.value.unit == LengthUnit.Pixel) return fs.value.value;
            }
            return 12f;
        }
        internal T Inherited<T>(Func<InlineStyle, StyleEnum<T>> get, T fallback) where T : struct, IConvertible
        {
            for (var e = this; e != null; e = e.m_Parent) { var v = get(e.inlineStyle); if (v.keyword == StyleKeyword.Undefined) return v.value; }
            return fallback;
        }
        internal Color ComputedColor()
        {
            for (var e = this; e != null; e = e.m_Parent) { var v = e.inlineStyle.color; if (v.keyword == StyleKeyword.Undefined) return v.value; }
            return Color.black;
        }

        // ---- Geometry ----
        public Rect layout { get { ownerPanel?.EnsureLayout(); return m_Layout; } }
        public Rect contentRect
        {
            get
            {
                var l = layout; var s = inlineStyle;
                float left = Layout.Px(s.paddingLeft) + Layout.Num(s.borderLeftWidth), top = Layout.Px(s.paddingTop) + Layout.Num(s.borderTopWidth);
                float right = Layout.Px(s.paddingRight) + Layout.Num(s.borderRightWidth), bottom = Layout.Px(s.paddingBottom) + Layout.Num(s.borderBottomWidth);
                return new Rect(left, top, Math.Max(0f, l.width - left - right), Math.Max(0f, l.height - top - bottom));
            }
        }
        internal Vector2 TranslateOffset()
        {
            var t = inlineStyle.translate;
            if (t.keyword != StyleKeyword.Undefined) return default;
            var v = t.value;
            float x = v.x.unit == LengthUnit.Percent ? v.x.value * 0.01f * m_Layout.width : v.x.value;
            float y = v.y.unit == LengthUnit.Percent ? v.y.value * 0.01f * m_Layout.height : v.y.value;
            return new Vector2(float.IsNaN(x) ? 0f : x, float.IsNaN(y) ? 0f : y);
        }
        /// <summary>
        /// Sums only each ancestor's layout position and translate, so scale and rotate never move
        /// or resize the world rectangle, unlike Unity, whose world bounds apply the full
        /// transform.
        /// </summary>
        internal Vector2 WorldOrigin()
        {
            float x = 0f, y = 0f;
            for (var e = this; e != null; e = e.m_Parent)
            {
                var t = e.TranslateOffset();
                x += e.m_Layout.x + t.x; y += e.m_Layout.y + t.y;
            }
            return new Vector2(x, y);
        }
        /// <summary>
        /// Reading layout here runs the panel's layout on demand through EnsureLayout, so positions
        /// are current right after a change, unlike Unity, where layout and worldBound keep their
        /// old values until the next layout pass.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (float.IsNaN(l.width) || float.IsNaN(l.height)) return l;
                var o = WorldOrigin();
                return new Rect(o.x, o.y, l.width, l.height);
            }
        }

        // ---- Scheduling, drawing ----
        public IVisualElementScheduler schedule => new ElementScheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() { m_RepaintDirty = true; }

        // ---- Manipulators (Clickable) ----
        internal List<IManipulator> m_Manipulators;

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) { var o = ele.worldBound; return new Vector2(p.x - o.x, p.y - o.y); }
        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) { var o = ele.worldBound; return new Vector2(p.x + o.x, p.y + o.y); }
        public static Rect WorldToLocal(this VisualElement ele, Rect r) { var p = ele.WorldToLocal(r.position); return new Rect(p.x, p.y, r.width, r.height); }
        public static Rect LocalToWorld(this VisualElement ele, Rect r) { var p = ele.LocalToWorld(r.position); return new Rect(p.x, p.y, r.width, r.height); }
        public static void AddManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator == null) return;
            manipulator.target = ele;
            (ele.m_Manipulators ??= new List<IManipulator>()).Add(manipulator);
        }
        public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator)
        {
            if (manipulator == null) return;
            ele.m_Manipulators?.Remove(manipulator);
            if (manipulator.target == ele) manipulator.target = null;
        }
    }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement m_Element;
        internal VisualElementStyleSheetSet(VisualElement element) { m_Element = element; }
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            var list = m_Element.m_StyleSheets ??= new List<StyleSheet>();
            if (!list.Contains(styleSheet)) list.Add(styleSheet);
        }
        public bool Remove(StyleSheet styleSheet) => m_Element.m_StyleSheets != null && m_Element.m_StyleSheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => m_Element.m_StyleSheets != null && m_Element.m_StyleSheets.Contains(styleSheet);
        public void Clear() => m_Element.m_StyleSheets?.Clear();
        public int count => m_Element.m_StyleSheets?.Count ?? 0;
        public StyleSheet this[int index] => m_Element.m_StyleSheets[index];
    }

    // ---- Resolved style: the values in use after layout (inline style, inherited values, defaults) ----
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        Color color { get; }
        Color backgroundColor { get; }
        float fontSize { get; }
        FlexDirection flexDirection { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        Position position { get; }
        WhiteSpace whiteSpace { get; }
        TextAnchor unityTextAlign { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        Translate translate { get; }
    }

    sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        InlineStyle s => e.inlineStyle;
        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public DisplayStyle display => e.IsDisplayedSelf ? DisplayStyle.Flex : DisplayStyle.None;
        public Visibility visibility => e.Inherited(st => st.visibility, Visibility.Visible);
        public float opacity => s.opacity.keyword == StyleKeyword.Undefined ? s.opacity.value : 1f;
        public Color color => e.ComputedColor();
        public Color backgroundColor => s.backgroundColor.keyword == StyleKeyword.Undefined ? s.backgroundColor.value : Color.clear;
        public float fontSize => e.ComputedFontSize();
        public FlexDirection flexDirection => s.flexDirection.keyword == StyleKeyword.Undefined ? s.flexDirection.value : FlexDirection.Column;
        public float flexGrow => Layout.Num(s.flexGrow);
        public float flexShrink => s.flexShrink.keyword == StyleKeyword.Undefined ? s.flexShrink.value : 1f;
        public Position position => s.position.keyword == StyleKeyword.Undefined ? s.position.value : Position.Relative;
        public WhiteSpace whiteSpace => e.Inherited(st => st.whiteSpace, WhiteSpace.NoWrap);
        public TextAnchor unityTextAlign => e.Inherited(st => st.unityTextAlign, TextAnchor.UpperLeft);
        public float marginLeft => Layout.Px(s.marginLeft);
        public float marginTop => Layout.Px(s.marginTop);
        public float marginRight => Layout.Px(s.marginRight);
        public float marginBottom => Layout.Px(s.marginBottom);
        public float paddingLeft => Layout.Px(s.paddingLeft);
        public float paddingTop => Layout.Px(s.paddingTop);
        public float paddingRight => Layout.Px(s.paddingRight);
        public float paddingBottom => Layout.Px(s.paddingBottom);
        public float borderLeftWidth => Layout.Num(s.borderLeftWidth);
        public float borderTopWidth => Layout.Num(s.borderTopWidth);
        public float borderRightWidth => Layout.Num(s.borderRightWidth);
        public float borderBottomWidth => Layout.Num(s.borderBottomWidth);
        public Translate translate => s.translate.keyword == StyleKeyword.Undefined ? s.translate.value : Translate.None();
    }
}
