// Stand-in for Unity (UnityEngine.UIElements): panels (IPanel, FocusController), PanelSettings, UIDocument, the asset types
// (StyleSheet, ThemeStyleSheet, VectorImage) and Painter2D/MeshGenerationContext (strokes are recorded, nothing is drawn).
// One panel per PanelSettings; a UIDocument's root is a child of its panel's root, stretched over it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        readonly Panel m_Panel;
        Focusable m_Focused;
        internal FocusController(Panel panel) { m_Panel = panel; }

        // The focused element while it is still on this panel, displayed and enabled.
        public Focusable focusedElement
        {
            get
            {
                if (m_Focused is VisualElement ve && (ve.panel != m_Panel || !ve.IsDisplayedInHierarchy() || !ve.enabledInHierarchy)) m_Focused = null;
                return m_Focused;
            }
        }

        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next) return;
            m_Focused = next;
            if (next != null) UIRuntime.s_FocusedPanel = m_Panel;
            if (previous is VisualElement p)
            {
                EventDispatch.Dispatch(FocusOutEvent.Make(next), p);
                EventDispatch.Dispatch(BlurEvent.Make(next), p);
            }
            if (next is VisualElement n)
            {
                EventDispatch.Dispatch(FocusInEvent.Make(previous), n);
                EventDispatch.Dispatch(FocusEvent.Make(previous), n);
                // Focusing a TextField here only puts the cursor at the end with nothing selected,
                // whereas Unity's TextField selects all of its text on focus by default.
                if (n is TextField tf) tf.SelectRange(tf.text.Length, tf.text.Length);
            }
        }
    }

    internal sealed class Panel : IPanel
    {
        internal readonly PanelSettings settings;
        internal readonly List<UIDocument> documents = new List<UIDocument>();
        readonly VisualElement m_Root;
        int m_LayoutVersion = -1;
        Vector2 m_LayoutSize;

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            m_Root = new VisualElement { name = (settings != null ? settings.name : "Panel") + "-root", pickingMode = PickingMode.Ignore };
            m_Root.m_OwnerPanel = this;
            focusController = new FocusController(this);
        }

        public VisualElement visualTree => m_Root;
        public FocusController focusController { get; }
        public void Dispose() { }

        internal float sortingOrder
        {
            get { float order = settings != null ? settings.sortingOrder : 0f; float doc = float.MinValue; foreach (var d in documents) if (d) doc = Math.Max(doc, d.sortingOrder); return doc == float.MinValue ? order : order * 100000f + doc; }
        }
        internal bool onTexture => settings != null && settings.targetTexture != null;

        internal float Scale => settings != null ? settings.ResolveScale() : 1f;

        // Panel size in panel points: the target texture's size, or the screen's, divided by the scale.
        internal Vector2 Size
        {
            get
            {
                float s = Scale; if (s <= 0f || float.IsNaN(s)) s = 1f;
                if (onTexture) return new Vector2(settings.targetTexture.width / s, settings.targetTexture.height / s);
                return new Vector2(Screen.width / s, Screen.height / s);
            }
        }

        internal void EnsureLayout()
        {
            var size = Size;
            if (m_LayoutVersion == VisualElement.s_LayoutVersion && size.x == m_LayoutSize.x && size.y == m_LayoutSize.y) return;
            m_LayoutVersion = VisualElement.s_LayoutVersion;
            m_LayoutSize = size;
            Layout.Run(m_Root, size.x, size.y);
            m_LayoutVersion = VisualElement.s_LayoutVersion; // the layout itself may clamp scroll offsets
        }

        internal void Attach(UIDocument doc, VisualElement root)
        {
            if (!documents.Contains(doc)) documents.Add(doc);
            documents.Sort((a, b) => (a ? a.sortingOrder : 0f).CompareTo(b ? b.sortingOrder : 0f));
            if (root.parent != m_Root) m_Root.hierarchy.Add(root);
            foreach (var d in documents) if (d && d.m_Root != null && d.m_Root.parent == m_Root) d.m_Root.BringToFront();
        }

        internal void Detach(UIDocument doc, VisualElement root)
        {
            documents.Remove(doc);
            if (root != null && root.parent == m_Root) m_Root.hierarchy.Remove(root);
        }

        // Screen point (Input System: pixels, origin bottom-left) to panel point; null when it misses the panel.
        internal Vector2? ScreenToPanel(Vector2 screen)
        {
            Vector2 p;
            var topLeft = new Vector2(screen.x, Screen.height - screen.y);
            if (settings != null && settings.m_ScreenToPanel != null)
            {
                try { p = settings.m_ScreenToPanel(topLeft); }
                catch (Exception ex) { Debug.LogException(ex); return null; }
            }
            else { float s = Scale; if (s <= 0f) s = 1f; p = new Vector2(topLeft.x / s, topLeft.y / s); }
            var size = Size;
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || p.x < 0f || p.y < 0f || p.x > size.x || p.y > size.y) return null;
            return p;
        }

        public VisualElement Pick(Vector2 point) { EnsureLayout(); return PickIn(m_Root, point, null); }

        static VisualElement PickIn(VisualElement e, Vector2 p, List<VisualElement> all)
        {
            if (!e.IsDisplayedSelf) return null;
            var wb = e.worldBound;
            bool inside = !float.IsNaN(wb.width) && p.x >= wb.xMin && p.x < wb.xMax && p.y >= wb.yMin && p.y < wb.yMax;
            if (!inside && Layout.Clips(e)) return null;
            VisualElement found = null;
            var kids = e.childList;
            for (int i = kids.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(kids[i], p, all);
                if (hit != null && found == null) { found = hit; if (all == null) return found; }
            }
            bool visible = e.Inherited(s => s.visibility, Visibility.Visible) == Visibility.Visible;
            if (inside && visible && e.pickingMode == PickingMode.Position) { all?.Add(e); if (found == null) found = e; }
            return found;
        }
    }

    public class PanelSettings : ScriptableObject
    {
        internal Func<Vector2, Vector2> m_ScreenToPanel;
        internal Panel m_Panel;
        internal Panel panel => m_Panel ??= new Panel(this);

        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
        public float match { get; set; }
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;

        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction) { m_ScreenToPanel = screentoPanelSpaceFunction; }

        // Unity's scale rules: constant pixel size (scale), physical size (dpi: 1 here), or scaled with the screen size.
        internal float ResolveScale()
        {
            float s = scale <= 0f ? 1f : scale;
            if (scaleMode != PanelScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0 || referenceResolution.y <= 0) return s;
            float w = targetTexture != null ? targetTexture.width : Screen.width, h = targetTexture != null ? targetTexture.height : Screen.height;
            float rw = w / referenceResolution.x, rh = h / referenceResolution.y;
            float factor = screenMatchMode switch
            {
                PanelScreenMatchMode.Shrink => Math.Min(rw, rh),
                PanelScreenMatchMode.Expand => Math.Max(rw, rh),
                _ => (float)Math.Pow(2.0, Lerp(Math.Log(rw, 2.0), Math.Log(rh, 2.0), Math.Max(0f, Math.Min(1f, match))))
            };
            return factor <= 0f || float.IsNaN(factor) ? s : s * factor;
        }
        static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }

    [DisallowMultipleComponent]
    public sealed class UIDocument : MonoBehaviour
    {
        PanelSettings m_PanelSettings;
        VisualTreeAsset m_VisualTreeAsset;
        float m_SortingOrder;
        internal VisualElement m_Root;
        Panel m_AttachedTo;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; DetachFromPanel(); m_PanelSettings = value; if (isActiveAndEnabled) AttachToPanel(); }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set { m_VisualTreeAsset = value; if (m_Root != null) { m_Root.Clear(); m_VisualTreeAsset?.CloneTree(m_Root); } }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set { m_SortingOrder = value; if (m_AttachedTo != null && m_Root != null) m_AttachedTo.Attach(this, m_Root); }
        }

        // The root of this document: a copy of visualTreeAsset, made on first use, on the panel while the document is enabled.
        public VisualElement rootVisualElement
        {
            get
            {
                EnsureRoot();
                if (m_AttachedTo == null && isActiveAndEnabled) AttachToPanel();
                return m_Root;
            }
        }

        void EnsureRoot()
        {
            if (m_Root != null) return;
            m_Root = new TemplateContainer(gameObject.name + "-container") { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            m_Root.m_FillsParent = true;
            m_VisualTreeAsset?.CloneTree(m_Root);
        }

        void AttachToPanel()
        {
            if (m_PanelSettings == null) return;
            EnsureRoot();
            var p = m_PanelSettings.panel;
            if (m_AttachedTo != null && m_AttachedTo != p) DetachFromPanel();
            m_AttachedTo = p;
            p.Attach(this, m_Root);
            UIRuntime.Register(p);
        }

        void DetachFromPanel()
        {
            if (m_AttachedTo == null) return;
            m_AttachedTo.Detach(this, m_Root);
            m_AttachedTo = null;
        }

        internal Panel attachedPanel => m_AttachedTo;

        void OnEnable() { if (m_PanelSettings != null) AttachToPanel(); }
        void OnDisable() { DetachFromPanel(); }
        void OnDestroy() { DetachFromPanel(); }
    }

    public class StyleSheet : ScriptableObject
    {
    }

    public class ThemeStyleSheet : StyleSheet { }

    public class VectorImage : ScriptableObject
    {
        public float width { get; set; }
        public float height { get; set; }
    }

    // ---- Drawing: generateVisualContent receives a context whose painter records what is drawn ----
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; painter2D = new Painter2D(); }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public class Painter2D : IDisposable
    {
        internal readonly List<string> commands = new List<string>();
        public Painter2D() { }
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public void BeginPath() => commands.Add("BeginPath");
        public void ClosePath() => commands.Add("ClosePath");
        public void MoveTo(Vector2 pos) => commands.Add("MoveTo " + pos);
        public void LineTo(Vector2 pos) => commands.Add("LineTo " + pos);
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => commands.Add("ArcTo " + p1 + " " + p2 + " " + radius);
        /// <summary>
        /// The direction argument is ignored and not recorded, so clockwise and counter-clockwise
        /// arcs give the same command; Unity draws the arc in the given direction.
        /// </summary>
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
            => commands.Add("Arc " + center + " " + radius + " " + startAngle + " " + endAngle);
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => commands.Add("BezierCurveTo " + p3);
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) => commands.Add("QuadraticCurveTo " + p2);
        public void Stroke() => commands.Add("Stroke");
        public void Fill(FillRule fillRule = FillRule.NonZero) => commands.Add("Fill");
        public void Clear() => commands.Clear();
        public void Dispose() { }
    }
}
