// Stand-in for Unity (UnityEngine.UIElements): VisualTreeAsset with a small UXML reader (FromUxml: elements by local name,
// common attributes, inline style="..." with px/%/colors/keywords), CloneTree/Instantiate building a fresh copy each time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        sealed class Node
        {
            public string type;
            public readonly List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
            public readonly List<Node> children = new List<Node>();
        }

        readonly List<Node> m_Roots = new List<Node>();

        public VisualTreeAsset() { }

        // Reads UXML text: the children of the root <UXML> element (Style and Template tags are ignored).
        internal static VisualTreeAsset FromUxml(string text)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            if (string.IsNullOrWhiteSpace(text)) return asset;
            var doc = XDocument.Parse(text);
            var root = doc.Root;
            if (root == null) return asset;
            if (root.Name.LocalName == "UXML") { foreach (var child in root.Elements()) Read(child, asset.m_Roots); }
            else Read(root, asset.m_Roots);
            return asset;
        }

        static void Read(XElement x, List<Node> into)
        {
            string type = x.Name.LocalName;
            if (type == "Style" || type == "Template" || type == "AttributeOverrides") return;
            var node = new Node { type = type };
            foreach (var a in x.Attributes()) if (!a.IsNamespaceDeclaration) node.attributes.Add(new KeyValuePair<string, string>(a.Name.LocalName, a.Value));
            foreach (var child in x.Elements()) Read(child, node.children);
            into.Add(node);
        }

        public TemplateContainer Instantiate() { var tc = new TemplateContainer(name) { templateSource = this }; CloneTree(tc); return tc; }
        public TemplateContainer Instantiate(string bindingPath) { var tc = Instantiate(); tc.bindingPath = bindingPath; return tc; }
        public TemplateContainer CloneTree() => Instantiate();
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var n in m_Roots) target.Add(Build(n));
        }
        public void CloneTree(VisualElement target, out int firstElementIndex, out int elementAddedCount)
        {
            firstElementIndex = target.childCount; CloneTree(target); elementAddedCount = target.childCount - firstElementIndex;
        }

        static VisualElement Create(string type, Dictionary<string, string> a)
        {
            string Get(string key) => a.TryGetValue(key, out var v) ? v : null;
            switch (type)
            {
                case "Label": return new Label(Get("text") ?? "");
                case "Button": return new Button { text = Get("text") ?? "" };
                case "TextElement": return new TextElement { text = Get("text") ?? "" };
                case "Image": return new Image();
                case "TextField": return new TextField(Get("label"));
                case "Slider": return new Slider(Get("label"), F(Get("low-value"), 0f), F(Get("high-value"), 10f));
                case "SliderInt": return new SliderInt(Get("label"), (int)F(Get("low-value"), 0f), (int)F(Get("high-value"), 10f));
                case "Toggle": return new Toggle(Get("label")) { text = Get("text") };
                case "ScrollView":
                    return new ScrollView(Enum.TryParse<ScrollViewMode>(Get("mode") ?? "Vertical", true, out var mode) ? mode : ScrollViewMode.Vertical);
                // An Instance element becomes an empty TemplateContainer here, holding only the
                // template name; Unity clones the referenced template's tree into it.
                case "TemplateContainer": case "Instance": return new TemplateContainer(Get("template"));
                default: return new VisualElement();
            }
        }

        static VisualElement Build(Node n)
        {
            var a = new Dictionary<string, string>();
            foreach (var kv in n.attributes) a[kv.Key] = kv.Value;
            var e = Create(n.type, a);
            foreach (var kv in n.attributes)
            {
                string v = kv.Value;
                switch (kv.Key)
                {
                    case "name": e.name = v; break;
                    case "class": foreach (var c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                    case "view-data-key": e.viewDataKey = v; break;
                    case "picking-mode": if (Enum.TryParse<PickingMode>(v, true, out var pm)) e.pickingMode = pm; break;
                    case "tooltip": e.tooltip = v; break;
                    case "focusable": e.focusable = B(v); break;
                    case "tabindex": e.tabIndex = (int)F(v, 0f); break;
                    case "enabled": e.SetEnabled(B(v)); break;
                    case "style": UssInline.Apply(e.style, v); break;
                    case "enable-rich-text": if (e is TextElement te) te.enableRichText = B(v); break;
                    case "value":
                        if (e is TextField tf) tf.SetValueWithoutNotify(v);
                        else if (e is Slider sl) sl.SetValueWithoutNotify(F(v, 0f));
                        else if (e is SliderInt si) si.SetValueWithoutNotify((int)F(v, 0f));
                        else if (e is Toggle tg) tg.SetValueWithoutNotify(B(v));
                        break;
                    case "max-length": if (e is TextField tm) tm.maxLength = (int)F(v, -1f); break;
                    case "password": case "is-password-field": if (e is TextField tp) tp.isPasswordField = B(v); break;
                    case "mask-character": if (e is TextField tk && v.Length > 0) tk.maskChar = v[0]; break;
                    case "readonly": case "is-read-only": if (e is TextField tr) tr.isReadOnly = B(v); break;
                    case "multiline": if (e is TextField tl) tl.multiline = B(v); break;
                    case "direction": if (e is Slider sd && Enum.TryParse<SliderDirection>(v, true, out var dir)) sd.direction = dir; break;
                    case "inverted": if (e is Slider sv) sv.inverted = B(v); break;
                    case "show-input-field": if (e is Slider ss) ss.showInputField = B(v); break;
                    case "vertical-scroller-visibility": if (e is ScrollView s1 && Enum.TryParse<ScrollerVisibility>(v, true, out var vv)) s1.verticalScrollerVisibility = vv; break;
                    case "horizontal-scroller-visibility": if (e is ScrollView s2 && Enum.TryParse<ScrollerVisibility>(v, true, out var hv)) s2.horizontalScrollerVisibility = hv; break;
                    case "scale-mode": if (e is Image im && Enum.TryParse(typeof(ScaleMode), v.Replace("-", ""), true, out var sm)) im.scaleMode = (ScaleMode)sm; break;
                }
            }
            foreach (var child in n.children) e.Add(Build(child));
            return e;
        }

        static bool B(string v) => string.Equals(v?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        static float F(string v, float fallback) => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;
    }

    // Inline USS declarations ("left: 10px; color: #fff; display: none; ...") onto an element's inline style.
    internal static class UssInline
    {
        internal static void Apply(IStyle s, string declarations)
        {
            foreach (var decl in declarations.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                string prop = decl.Substring(0, colon).Trim().ToLowerInvariant(), value = decl.Substring(colon + 1).Trim();
                if (value.Length == 0) continue;
                try { Set(s, prop, value); } catch (FormatException) { }
            }
        }

        static void Set(IStyle s, string prop, string v)
        {
            var parts = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (prop)
            {
                case "left": s.left = Len(v); break;
                case "top": s.top = Len(v); break;
                case "right": s.right = Len(v); break;
                case "bottom": s.bottom = Len(v); break;
                case "width": s.width = Len(v); break;
                case "height": s.height = Len(v); break;
                case "min-width": s.minWidth = Len(v); break;
                case "min-height": s.minHeight = Len(v); break;
                case "max-width": s.maxWidth = Len(v); break;
                case "max-height": s.maxHeight = Len(v); break;
                case "margin": { var b = Four(parts); s.marginTop = b[0]; s.marginRight = b[1]; s.marginBottom = b[2]; s.marginLeft = b[3]; break; }
                case "margin-left": s.marginLeft = Len(v); break;
                case "margin-top": s.marginTop = Len(v); break;
                case "margin-right": s.marginRight = Len(v); break;
                case "margin-bottom": s.marginBottom = Len(v); break;
                case "padding": { var b = Four(parts); s.paddingTop = b[0]; s.paddingRight = b[1]; s.paddingBottom = b[2]; s.paddingLeft = b[3]; break; }
                case "padding-left": s.paddingLeft = Len(v); break;
                case "padding-top": s.paddingTop = Len(v); break;
                case "padding-right": s.paddingRight = Len(v); break;
                case "padding-bottom": s.paddingBottom = Len(v); break;
                case "border-width": { var b = Four(parts); s.borderTopWidth = Num(b[0]); s.borderRightWidth = Num(b[1]); s.borderBottomWidth = Num(b[2]); s.borderLeftWidth = Num(b[3]); break; }
                case "border-left-width": s.borderLeftWidth = Num(Len(v)); break;
                case "border-top-width": s.borderTopWidth = Num(Len(v)); break;
                case "border-right-width": s.borderRightWidth = Num(Len(v)); break;
                case "border-bottom-width": s.borderBottomWidth = Num(Len(v)); break;
                // The whole value is read as a single color in this stub, so a multi-color value
                // such as "red blue" throws FormatException and Apply drops the declaration; USS
                // border-color takes one to four colors, one per side.
                case "border-color": { var c = ParseColor(v); s.borderTopColor = s.borderRightColor = s.borderBottomColor = s.borderLeftColor = c; break; }
                case "border-left-color": s.borderLeftColor = ParseColor(v); break;
                case "border-top-color": s.borderTopColor = ParseColor(v); break;
                case "border-right-color": s.borderRightColor = ParseColor(v); break;
                case "border-bottom-color": s.borderBottomColor = ParseColor(v); break;
                // Only the first value is used and set on all four corners in this stub; USS
                // border-radius takes up to four values, one per corner.
                case "border-radius": { var r = Len(parts[0]); s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = r; break; }
                case "flex-grow": s.flexGrow = Float(v); break;
                case "flex-shrink": s.flexShrink = Float(v); break;
                case "flex-basis": s.flexBasis = Len(v); break;
                case "flex":
                    s.flexGrow = Float(parts[0]);
                    if (parts.Length > 1) s.flexShrink = Float(parts[1]);
                    if (parts.Length > 2) s.flexBasis = Len(parts[2]);
                    break;
                case "flex-direction": s.flexDirection = Enum<FlexDirection>(v); break;
                case "flex-wrap": s.flexWrap = Enum<Wrap>(v); break;
                case "align-items": s.alignItems = Enum<Align>(v); break;
                case "align-self": s.alignSelf = Enum<Align>(v); break;
                case "align-content": s.alignContent = Enum<Align>(v); break;
                case "justify-content": s.justifyContent = Enum<Justify>(v); break;
                case "position": s.position = Enum<Position>(v); break;
                case "display": s.display = Enum<DisplayStyle>(v); break;
                case "visibility": s.visibility = Enum<Visibility>(v); break;
                case "overflow": s.overflow = Enum<Overflow>(v); break;
                case "white-space": s.whiteSpace = Enum<WhiteSpace>(v); break;
                case "text-overflow": s.textOverflow = Enum<TextOverflow>(v); break;
                case "-unity-text-align": s.unityTextAlign = Enum<TextAnchor>(v); break;
                case "opacity": s.opacity = Float(v); break;
                case "color": s.color = ParseColor(v); break;
                case "background-color": s.backgroundColor = ParseColor(v); break;
                case "-unity-background-image-tint-color": s.unityBackgroundImageTintColor = ParseColor(v); break;
                case "-unity-text-outline-color": s.unityTextOutlineColor = ParseColor(v); break;
                case "-unity-text-outline-width": s.unityTextOutlineWidth = Num(Len(v)); break;
                case "font-size": s.fontSize = Len(v); break;
                case "letter-spacing": s.letterSpacing = Len(v); break;
                case "word-spacing": s.wordSpacing = Len(v); break;
                case "-unity-paragraph-spacing": s.unityParagraphSpacing = Len(v); break;
                case "translate": s.translate = new Translate(Len(parts[0]).value, parts.Length > 1 ? Len(parts[1]).value : new Length(0f)); break;
                case "rotate": s.rotate = new Rotate(ParseAngle(v)); break;
                case "scale": { float x = Float(parts[0]), y = parts.Length > 1 ? Float(parts[1]) : x; s.scale = new Scale(new Vector3(x, y, 1f)); break; }
            }
        }

        static StyleFloat Num(StyleLength l) => l.keyword == StyleKeyword.Undefined ? new StyleFloat(l.value.value) : new StyleFloat(l.keyword);

        static StyleLength[] Four(string[] p)
        {
            var v = new StyleLength[4];
            if (p.Length == 0) return new StyleLength[] { 0f, 0f, 0f, 0f };
            var a = Len(p[0]); var b = p.Length > 1 ? Len(p[1]) : a; var c = p.Length > 2 ? Len(p[2]) : a; var d = p.Length > 3 ? Len(p[3]) : b;
            v[0] = a; v[1] = b; v[2] = c; v[3] = d;
            return v;
        }

        internal static StyleLength Len(string v)
        {
            v = v.Trim().ToLowerInvariant();
            switch (v)
            {
                case "auto": return StyleKeyword.Auto;
                case "none": return StyleKeyword.None;
                case "initial": return StyleKeyword.Initial;
                case "null": return StyleKeyword.Null;
            }
            if (v.EndsWith("%")) return Length.Percent(Float(v.Substring(0, v.Length - 1)));
            if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            return new Length(Float(v));
        }

        static float Float(string v)
        {
            if (float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return f;
            throw new FormatException(v);
        }

        static Angle ParseAngle(string v)
        {
            v = v.Trim().ToLowerInvariant();
            if (v.EndsWith("deg")) return new Angle(Float(v.Substring(0, v.Length - 3)), AngleUnit.Degree);
            if (v.EndsWith("grad")) return new Angle(Float(v.Substring(0, v.Length - 4)), AngleUnit.Gradian);
            if (v.EndsWith("rad")) return new Angle(Float(v.Substring(0, v.Length - 3)), AngleUnit.Radian);
            if (v.EndsWith("turn")) return new Angle(Float(v.Substring(0, v.Length - 4)), AngleUnit.Turn);
            return new Angle(Float(v));
        }

        static StyleEnum<T> Enum<T>(string v) where T : struct, IConvertible
        {
            v = v.Trim();
            switch (v.ToLowerInvariant()) { case "initial": return StyleKeyword.Initial; case "null": return StyleKeyword.Null; }
            if (System.Enum.TryParse<T>(v.Replace("-", ""), true, out var r)) return r;
            throw new FormatException(v);
        }

        /// <summary>
        /// Only these names are known in this stub, so any other color keyword throws
        /// FormatException and its declaration is dropped; USS accepts the CSS color keywords.
        /// </summary>
        static readonly Dictionary<string, Color> s_Named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["black"] = new Color(0f, 0f, 0f, 1f), ["white"] = new Color(1f, 1f, 1f, 1f), ["red"] = new Color(1f, 0f, 0f, 1f),
            ["green"] = new Color(0f, 128f / 255f, 0f, 1f), ["lime"] = new Color(0f, 1f, 0f, 1f), ["blue"] = new Color(0f, 0f, 1f, 1f),
            ["yellow"] = new Color(1f, 1f, 0f, 1f), ["cyan"] = new Color(0f, 1f, 1f, 1f), ["aqua"] = new Color(0f, 1f, 1f, 1f),
            ["magenta"] = new Color(1f, 0f, 1f, 1f), ["fuchsia"] = new Color(1f, 0f, 1f, 1f), ["gray"] = new Color(0.5f, 0.5f, 0.5f, 1f),
            ["grey"] = new Color(0.5f, 0.5f, 0.5f, 1f), ["orange"] = new Color(1f, 165f / 255f, 0f, 1f), ["transparent"] = new Color(0f, 0f, 0f, 0f),
            ["clear"] = new Color(0f, 0f, 0f, 0f), ["silver"] = new Color(0.75f, 0.75f, 0.75f, 1f), ["maroon"] = new Color(0.5f, 0f, 0f, 1f),
            ["navy"] = new Color(0f, 0f, 0.5f, 1f), ["purple"] = new Color(0.5f, 0f, 0.5f, 1f), ["teal"] = new Color(0f, 0.5f, 0.5f, 1f),
            ["olive"] = new Color(0.5f, 0.5f, 0f, 1f),
        };

        internal static StyleColor ParseColor(string v)
        {
            v = v.Trim();
            if (string.Equals(v, "initial", StringComparison.OrdinalIgnoreCase)) return StyleKeyword.Initial;
            if (s_Named.TryGetValue(v, out var named)) return named;
            if (v.StartsWith("#"))
            {
                string h = v.Substring(1);
                if (h.Length == 3 || h.Length == 4) { var x = ""; foreach (char ch in h) x += new string(ch, 2); h = x; }
                if (h.Length != 6 && h.Length != 8) throw new FormatException(v);
                float C(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
                return new Color(C(0), C(2), C(4), h.Length == 8 ? C(6) : 1f);
            }
            int open = v.IndexOf('('), close = v.LastIndexOf(')');
            if (open > 0 && close > open)
            {
                var n = v.Substring(open + 1, close - open - 1).Split(',');
                if (n.Length < 3) throw new FormatException(v);
                return new Color(Float(n[0]) / 255f, Float(n[1]) / 255f, Float(n[2]) / 255f, n.Length > 3 ? Float(n[3]) : 1f);
            }
            throw new FormatException(v);
        }
    }
}
