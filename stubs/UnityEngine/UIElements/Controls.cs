// Stand-in for Unity (UnityEngine.UIElements): controls: TextElement, Label, Button and Clickable, Image, BaseField, Slider,
// SliderInt, Toggle, TextField (typed text, Backspace/Delete, caret and selection), ScrollView and Scroller, TemplateContainer.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public class TextElement : BindableElement
    {
        string m_Text = string.Empty;
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get => m_Text; set { value ??= string.Empty; if (m_Text == value) return; m_Text = value; LayoutChanged(); } }
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; AddToClassList("unity-label"); }
    }

    public interface IManipulator { VisualElement target { get; set; } }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;
        public VisualElement target
        {
            get => m_Target;
            set { if (m_Target != null) UnregisterCallbacksFromTarget(); m_Target = value; if (m_Target != null) RegisterCallbacksOnTarget(); }
        }
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
    }

    public abstract class MouseManipulator : Manipulator { }
    public abstract class PointerManipulator : MouseManipulator { }

    // Invoked by the host's input dispatch when a press and release of the left button land on its target.
    public class Clickable : PointerManipulator
    {
        public event Action clicked;
        public event Action<EventBase> clickedWithEventInfo;
        public Clickable(Action handler) { clicked = handler; }
        public Clickable(Action<EventBase> handler) { clickedWithEventInfo = handler; }
        /// <summary>
        /// The delay and interval are ignored in this stub, so the handler fires once per click,
        /// unlike Unity, which repeats it while the button is held down.
        /// </summary>
        public Clickable(Action handler, long delay, long interval) : this(handler) { }
        protected override void RegisterCallbacksOnTarget() { }
        protected override void UnregisterCallbacksFromTarget() { }
        internal void Invoke(EventBase evt)
        {
            try { clicked?.Invoke(); clickedWithEventInfo?.Invoke(evt); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    public class Button : TextElement
    {
        Clickable m_Clickable;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            AddToClassList("unity-button");
            clickable = new Clickable(clickEvent);
        }
        public Clickable clickable
        {
            get => m_Clickable;
            set { if (m_Clickable != null) this.RemoveManipulator(m_Clickable); m_Clickable = value; if (value != null) this.AddManipulator(value); }
        }
        public event Action clicked
        {
            add { if (m_Clickable == null) clickable = new Clickable(value); else m_Clickable.clicked += value; }
            remove { if (m_Clickable != null) m_Clickable.clicked -= value; }
        }
        internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is NavigationSubmitEvent || evt is KeyDownEvent k && (k.keyCode.ToString() == "Return" || k.keyCode.ToString() == "KeypadEnter" || k.keyCode.ToString() == "Space"))
                m_Clickable?.Invoke(evt);
        }
    }

    public class Image : VisualElement
    {
        Texture m_Image; VectorImage m_VectorImage;
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get => m_Image; set { m_Image = value; if (value != null) m_VectorImage = null; MarkDirtyRepaint(); } }
        public VectorImage vectorImage { get => m_VectorImage; set { m_VectorImage = value; if (value != null) m_Image = null; MarkDirtyRepaint(); } }
        public Rect uv { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType m_Value;
        Label m_Label;
        protected BaseField(string label) { focusable = true; this.label = label; }

        public string label
        {
            get => m_Label?.text;
            set
            {
                if (string.IsNullOrEmpty(value)) { m_Label?.RemoveFromHierarchy(); m_Label = null; return; }
                if (m_Label == null) { m_Label = new Label { pickingMode = PickingMode.Ignore }; m_Label.AddToClassList("unity-base-field__label"); hierarchy.Insert(0, m_Label); }
                m_Label.text = value;
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, m_Value)) return;
                if (panel != null) EventDispatch.Dispatch(ChangeEvent<TValueType>.GetPooled(previous, m_Value), this);
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) { m_Value = newValue; LayoutChanged(); }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_Low, m_High;
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label)
        {
            m_Low = start; m_High = end; this.direction = direction; this.pageSize = pageSize;
            AddToClassList("unity-base-slider");
        }
        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(m_Value); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(m_Value); } }
        public TValueType range => Sub(m_High, m_Low);
        public float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public SliderDirection direction { get; set; }
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            TValueType min = m_Low.CompareTo(m_High) <= 0 ? m_Low : m_High, max = m_Low.CompareTo(m_High) <= 0 ? m_High : m_Low;
            if (newValue.CompareTo(min) < 0) newValue = min;
            if (newValue.CompareTo(max) > 0) newValue = max;
            base.SetValueWithoutNotify(newValue);
        }
        internal abstract TValueType Sub(TValueType a, TValueType b);
        internal abstract TValueType Lerp(float t);

        // A click on the slider's track sets the value at that point (the whole element is the track).
        internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is PointerDownEvent p && p.button == 0)
            {
                var r = worldBound;
                if (r.width <= 0f) return;
                float t = direction == SliderDirection.Horizontal ? (p.position.x - r.x) / r.width : (p.position.y - r.y) / Math.Max(1f, r.height);
                t = Math.Max(0f, Math.Min(1f, t));
                if (inverted) t = 1f - t;
                value = Lerp(t);
            }
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider"); }
        internal override float Sub(float a, float b) => a - b;
        internal override float Lerp(float t) => lowValue + (highValue - lowValue) * t;
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider-int"); }
        internal override int Sub(int a, int b) => a - b;
        internal override int Lerp(float t) => (int)Math.Round(lowValue + (highValue - lowValue) * t);
    }

    public class Toggle : BaseField<bool>
    {
        string m_Text;
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
        public string text { get => m_Text; set { m_Text = value; LayoutChanged(); } }
        internal void ToggleValue() { value = !value; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label) : base(label) { }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isReadOnly { get; set; }
        public bool multiline { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public virtual string text { get => ValueToString(m_Value); set => this.value = StringToValue(value); }
        internal abstract string ValueToString(TValueType v);
        internal abstract TValueType StringToValue(string s);
        public void SelectAll() { selectIndex = 0; cursorIndex = text.Length; }
        public void SelectRange(int cursorIndex, int selectionIndex) { int n = text.Length; this.cursorIndex = Math.Max(0, Math.Min(n, cursorIndex)); selectIndex = Math.Max(0, Math.Min(n, selectionIndex)); }
        internal string DisplayText => isPasswordField ? new string(maskChar, text.Length) : text;

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            int n = text.Length; cursorIndex = n; selectIndex = n;
        }

        // Typed text and editing keys (only while focused; the host routes them here).
        internal void Type(char c)
        {
            if (isReadOnly || c < ' ' && !(multiline && c == '\n') || c == 127) return;
            string s = text;
            int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex);
            a = Math.Min(a, s.Length); b = Math.Min(b, s.Length);
            string next = s.Substring(0, a) + c + s.Substring(b);
            if (maxLength >= 0 && next.Length > maxLength) return;
            SetText(next, a + 1);
        }
        void SetText(string next, int caret)
        {
            text = next;
            cursorIndex = selectIndex = Math.Max(0, Math.Min(caret, text.Length));
        }
        internal override void ExecuteDefaultAction(EventBase evt)
        {
            if (!(evt is KeyDownEvent k) || isReadOnly) return;
            string s = text; int n = s.Length;
            int a = Math.Min(Math.Min(cursorIndex, selectIndex), n), b = Math.Min(Math.Max(cursorIndex, selectIndex), n);
            // In this stub only these keys are handled: Shift does not extend the selection, and
            // copy, cut, paste and word jumps do nothing, unlike Unity's text field.
            switch (k.keyCode.ToString())
            {
                case "Backspace":
                    if (a != b) SetText(s.Remove(a, b - a), a);
                    else if (a > 0) SetText(s.Remove(a - 1, 1), a - 1);
                    break;
                case "Delete":
                    if (a != b) SetText(s.Remove(a, b - a), a);
                    else if (a < n) SetText(s.Remove(a, 1), a);
                    break;
                case "LeftArrow": cursorIndex = selectIndex = Math.Max(0, a == b ? a - 1 : a); break;
                case "RightArrow": cursorIndex = selectIndex = Math.Min(n, a == b ? b + 1 : b); break;
                case "Home": cursorIndex = selectIndex = 0; break;
                case "End": cursorIndex = selectIndex = n; break;
                case "A": if (k.ctrlKey || k.commandKey) SelectAll(); break;
            }
        }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label)
        {
            m_Value = string.Empty;
            this.maxLength = maxLength; this.multiline = multiline; this.isPasswordField = isPasswordField; this.maskChar = maskChar;
            AddToClassList("unity-text-field");
        }
        public override string value { get => m_Value ?? string.Empty; set => base.value = value ?? string.Empty; }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? string.Empty);
        internal override string ValueToString(string v) => v ?? string.Empty;
        internal override string StringToValue(string s) => s ?? string.Empty;
    }

    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; private set; }
        public VisualTreeAsset templateSource { get; set; }
    }

    public class Scroller : VisualElement
    {
        readonly ScrollView m_Owner; readonly bool m_Vertical;
        float m_Low, m_High, m_Value;
        public Scroller() { }
        internal Scroller(ScrollView owner, bool vertical) { m_Owner = owner; m_Vertical = vertical; }
        public event Action<float> valueChanged;
        public float lowValue { get { m_Owner?.ownerPanel?.EnsureLayout(); return m_Low; } set => m_Low = value; }
        public float highValue { get { m_Owner?.ownerPanel?.EnsureLayout(); return m_High; } set { m_High = value; } }
        public float value
        {
            get => m_Owner != null ? (m_Vertical ? m_Owner.scrollOffset.y : m_Owner.scrollOffset.x) : m_Value;
            set
            {
                if (m_Owner != null) { var o = m_Owner.scrollOffset; if (m_Vertical) o.y = value; else o.x = value; m_Owner.scrollOffset = o; }
                else m_Value = Math.Max(m_Low, Math.Min(m_High, value));
                valueChanged?.Invoke(this.value);
            }
        }
        internal void SetRange(float low, float high) { m_Low = low; m_High = high; }
    }

    // The viewport fills the scroll view; the content container is laid out at its natural size and shifted by -scrollOffset.
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Viewport, m_Content;
        Vector2 m_Offset;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToClassList("unity-scroll-view");
            m_Viewport = new VisualElement { name = "unity-content-viewport" };
            m_Viewport.AddToClassList("unity-scroll-view__content-viewport");
            m_Content = new VisualElement { name = "unity-content-container" };
            m_Content.AddToClassList("unity-scroll-view__content-container");
            hierarchy.Add(m_Viewport);
            m_Viewport.hierarchy.Add(m_Content);
            horizontalScroller = new Scroller(this, false);
            verticalScroller = new Scroller(this, true);
        }
        public ScrollViewMode mode { get; set; }
        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport => m_Viewport;
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                ownerPanel?.EnsureLayout();
                var v = new Vector2(Clamp(value.x, horizontalScroller), Clamp(value.y, verticalScroller));
                if (v.x == m_Offset.x && v.y == m_Offset.y) return;
                m_Offset = v;
                LayoutChanged();
            }
        }
        static float Clamp(float v, Scroller s) => float.IsNaN(v) ? 0f : Math.Max(s.lowValue, Math.Min(Math.Max(s.lowValue, s.highValue), v));
        internal Vector2 rawOffset { get => m_Offset; set => m_Offset = value; }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !m_Content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            ownerPanel?.EnsureLayout();
            var view = m_Viewport.worldBound; var box = child.worldBound;
            if (float.IsNaN(view.height) || float.IsNaN(box.height)) return;
            var o = m_Offset;
            if (box.yMin < view.yMin) o.y -= view.yMin - box.yMin;
            else if (box.yMax > view.yMax) o.y += Math.Min(box.yMax - view.yMax, box.yMin - view.yMin);
            if (box.xMin < view.xMin) o.x -= view.xMin - box.xMin;
            else if (box.xMax > view.xMax) o.x += Math.Min(box.xMax - view.xMax, box.xMin - view.xMin);
            scrollOffset = o;
        }
    }
}
