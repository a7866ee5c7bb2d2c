// Stand-in for Unity (UnityEngine.UIElements): the plain layout that gives `layout`, `contentRect` and `worldBound` real
// rectangles. Absolute elements are placed from left/top/right/bottom/width/height (px or % of the parent); the others are
// stacked in a column (or a row with flexDirection Row, wrapping with flexWrap Wrap), with margins, paddings and borders,
// flexGrow/flexShrink sharing the free space, justifyContent and alignItems/alignSelf. Text is sized from its font size:
// width = 0.6 * fontSize per character, height = 1.2 * fontSize per line (wrapped when whiteSpace is Normal). An Image is
// sized from its texture (or vector image) when its style gives no size.
// Style sheets (USS) are not read: only inline styles count. display None takes no room and hides the subtree.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    internal static class Layout
    {
        const float CharWidth = 0.6f, LineHeight = 1.2f;

        internal static float Px(StyleLength s) => s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel ? s.value.value : 0f;
        internal static float Num(StyleFloat s) => s.keyword == StyleKeyword.Undefined ? s.value : 0f;
        static float? Len(StyleLength s, float basis)
        {
            if (s.keyword != StyleKeyword.Undefined) return null;
            if (s.value.unit == LengthUnit.Percent) return float.IsNaN(basis) ? (float?)null : basis * s.value.value * 0.01f;
            return s.value.value;
        }
        static float Edge(StyleLength s, float basis) => Len(s, basis) ?? 0f;
        static float Grow(InlineStyle s) => Math.Max(0f, Num(s.flexGrow));
        static float Shrink(InlineStyle s) => s.flexShrink.keyword == StyleKeyword.Undefined ? Math.Max(0f, s.flexShrink.value) : 1f;
        static bool IsRow(InlineStyle s) => s.flexDirection.keyword == StyleKeyword.Undefined && (s.flexDirection.value == FlexDirection.Row || s.flexDirection.value == FlexDirection.RowReverse);
        static bool IsReverse(InlineStyle s) => s.flexDirection.keyword == StyleKeyword.Undefined && (s.flexDirection.value == FlexDirection.RowReverse || s.flexDirection.value == FlexDirection.ColumnReverse);
        static bool IsAbsolute(VisualElement e)
        {
            var p = e.inlineStyle.position;
            return p.keyword == StyleKeyword.Undefined ? p.value == Position.Absolute : e.m_FillsParent;
        }
        static Align AlignOf(VisualElement c, Align parentAlign)
        {
            var a = c.inlineStyle.alignSelf;
            return a.keyword == StyleKeyword.Undefined && a.value != Align.Auto ? a.value : parentAlign;
        }
        internal static bool Clips(VisualElement e)
        {
            var o = e.inlineStyle.overflow;
            if (o.keyword == StyleKeyword.Undefined && o.value == Overflow.Hidden) return true;
            return e.parent is ScrollView sv && sv.contentViewport == e;
        }

        static float ClampW(VisualElement c, float v, float basis)
        {
            var s = c.inlineStyle;
            var max = Len(s.maxWidth, basis); if (max.HasValue && v > max.Value) v = max.Value;
            var min = Len(s.minWidth, basis); if (min.HasValue && v < min.Value) v = min.Value;
            return Math.Max(0f, v);
        }
        static float ClampH(VisualElement c, float v, float basis)
        {
            var s = c.inlineStyle;
            var max = Len(s.maxHeight, basis); if (max.HasValue && v > max.Value) v = max.Value;
            var min = Len(s.minHeight, basis); if (min.HasValue && v < min.Value) v = min.Value;
            return Math.Max(0f, v);
        }

        struct Box { public float l, t, r, b; }
        static Box Inner(InlineStyle s, float basis) => new Box
        {
            l = Edge(s.paddingLeft, basis) + Num(s.borderLeftWidth), t = Edge(s.paddingTop, basis) + Num(s.borderTopWidth),
            r = Edge(s.paddingRight, basis) + Num(s.borderRightWidth), b = Edge(s.paddingBottom, basis) + Num(s.borderBottomWidth)
        };
        static Box Margins(InlineStyle s, float basis) => new Box
        {
            l = Edge(s.marginLeft, basis), t = Edge(s.marginTop, basis), r = Edge(s.marginRight, basis), b = Edge(s.marginBottom, basis)
        };

        // ---- Text measure ----
        static readonly Regex s_Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);
        internal static string PlainText(TextElement t) => t.enableRichText ? s_Tags.Replace(t.text ?? "", "") : t.text ?? "";

        internal static Vector2 TextSize(VisualElement e, string text, float availableWidth)
        {
            float fs = e.ComputedFontSize(), cw = CharWidth * fs;
            var ws = e.Inherited(s => s.whiteSpace, WhiteSpace.NoWrap);
            bool wrap = (ws == WhiteSpace.Normal || ws == WhiteSpace.PreWrap) && !float.IsNaN(availableWidth) && availableWidth > 0f;
            int capacity = wrap ? Math.Max(1, (int)Math.Floor(availableWidth / cw + 1e-3)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = ws == WhiteSpace.Normal || ws == WhiteSpace.NoWrap ? Regex.Replace(raw, @"\s+", " ") : raw;
                if (!wrap || line.Length <= capacity) { lines++; widest = Math.Max(widest, line.Length); continue; }
                int len = 0;
                foreach (var word in line.Split(' '))
                {
                    int w = word.Length;
                    if (len == 0) len = w;
                    else if (len + 1 + w <= capacity) len += 1 + w;
                    else { lines++; widest = Math.Max(widest, Math.Min(len, capacity)); len = w; }
                    while (len > capacity) { lines++; widest = capacity; len -= capacity; }
                }
                lines++; widest = Math.Max(widest, len);
            }
            return new Vector2(widest * cw, Math.Max(1, lines) * LineHeight * fs);
        }

        // The element's own content (text, field, slider), null for plain containers.
        static Vector2? OwnContent(VisualElement e, float availableWidth)
        {
            switch (e)
            {
                case TextElement t: return TextSize(e, PlainText(t), availableWidth);
                case TextInputBaseField<string> f: return TextSize(e, f.text.Length > 0 ? f.DisplayText : " ", f.multiline ? availableWidth : float.NaN);
                case Toggle g: { var s = TextSize(e, g.text ?? "", availableWidth); return new Vector2(s.x + 16f, Math.Max(16f, s.y)); }
                case BaseSlider<float> _: case BaseSlider<int> _: return new Vector2(0f, 18f);
                case Image i: return i.image != null ? new Vector2(i.image.width, i.image.height) : i.vectorImage != null ? new Vector2(i.vectorImage.width, i.vectorImage.height) : (Vector2?)null;
                default: return null;
            }
        }

        static IEnumerable<VisualElement> Flow(VisualElement e)
        {
            foreach (var c in e.childList) if (c.IsDisplayedSelf && !IsAbsolute(c)) yield return c;
        }

        // ---- Intrinsic sizes (border box, without margins) ----
        static float IntrinsicWidth(VisualElement e)
        {
            var s = e.inlineStyle;
            var fixedW = Len(s.width, float.NaN);
            if (fixedW.HasValue) return ClampW(e, fixedW.Value, float.NaN);
            var inner = Inner(s, float.NaN);
            float content = 0f;
            bool row = IsRow(s);
            foreach (var c in Flow(e))
            {
                var m = Margins(c.inlineStyle, float.NaN);
                float w = IntrinsicWidth(c) + m.l + m.r;
                content = row ? content + w : Math.Max(content, w);
            }
            var own = OwnContent(e, float.NaN);
            if (own.HasValue) content = Math.Max(content, own.Value.x);
            return ClampW(e, content + inner.l + inner.r, float.NaN);
        }

        static float IntrinsicHeight(VisualElement e, float width)
        {
            var s = e.inlineStyle;
            var fixedH = Len(s.height, float.NaN);
            if (fixedH.HasValue) return ClampH(e, fixedH.Value, float.NaN);
            var inner = Inner(s, width);
            float cw = Math.Max(0f, width - inner.l - inner.r), content = 0f;
            bool row = IsRow(s), wrap = row && s.flexWrap.keyword == StyleKeyword.Undefined && s.flexWrap.value != Wrap.NoWrap;
            var align = s.alignItems.keyword == StyleKeyword.Undefined && s.alignItems.value != Align.Auto ? s.alignItems.value : Align.Stretch;
            float lineW = 0f, lineH = 0f;
            foreach (var c in Flow(e))
            {
                var cs = c.inlineStyle; var m = Margins(cs, cw);
                float w;
                if (row) w = Len(cs.width, cw) ?? IntrinsicWidth(c);
                else w = Len(cs.width, cw) ?? (AlignOf(c, align) == Align.Stretch ? cw - m.l - m.r : Math.Min(IntrinsicWidth(c), Math.Max(0f, cw - m.l - m.r)));
                w = ClampW(c, w, cw);
                float h = IntrinsicHeight(c, w) + m.t + m.b;
                if (!row) { content += h; continue; }
                if (wrap && lineW > 0f && lineW + w + m.l + m.r > cw) { content += lineH; lineW = 0f; lineH = 0f; }
                lineW += w + m.l + m.r; lineH = Math.Max(lineH, h);
            }
            if (row) content += lineH;
            var own = OwnContent(e, cw);
            if (own.HasValue) content = Math.Max(content, own.Value.y);
            return ClampH(e, content + inner.t + inner.b, float.NaN);
        }

        // ---- Arrangement ----
        internal static void Run(VisualElement root, float width, float height)
        {
            root.m_Layout = new Rect(0f, 0f, width, height);
            Arrange(root, width, height);
        }

        static void Hide(VisualElement e)
        {
            e.m_Layout = new Rect(0f, 0f, 0f, 0f);
            foreach (var c in e.childList) Hide(c);
        }

        static void Arrange(VisualElement e, float W, float H)
        {
            var s = e.inlineStyle;
            var inner = Inner(s, W);
            float cw = Math.Max(0f, W - inner.l - inner.r), ch = Math.Max(0f, H - inner.t - inner.b);
            if (e is ScrollView sv) { ArrangeScroll(sv, inner, cw, ch); return; }
            var flow = new List<VisualElement>();
            var absolute = new List<VisualElement>();
            foreach (var c in e.childList)
            {
                if (!c.IsDisplayedSelf) Hide(c);
                else if (IsAbsolute(c)) absolute.Add(c);
                else flow.Add(c);
            }
            if (flow.Count > 0) ArrangeFlow(e, flow, inner, cw, ch);
            float bl = Num(s.borderLeftWidth), bt = Num(s.borderTopWidth), br = Num(s.borderRightWidth), bb = Num(s.borderBottomWidth);
            foreach (var c in absolute) ArrangeAbsolute(c, W, H, bl, bt, br, bb, inner);
        }

        static void ArrangeAbsolute(VisualElement c, float W, float H, float bl, float bt, float br, float bb, Box inner)
        {
            var s = c.inlineStyle;
            float pw = Math.Max(0f, W - bl - br), ph = Math.Max(0f, H - bt - bb);
            float? fill = c.m_FillsParent ? 0f : (float?)null;
            float? l = Len(s.left, pw) ?? fill, r = Len(s.right, pw) ?? fill, t = Len(s.top, ph) ?? fill, b = Len(s.bottom, ph) ?? fill;
            var m = Margins(s, pw);
            float w = Len(s.width, pw) ?? (l.HasValue && r.HasValue ? pw - l.Value - r.Value - m.l - m.r
                : Math.Min(IntrinsicWidth(c), Math.Max(0f, pw - (l ?? r ?? 0f) - m.l - m.r)));
            w = ClampW(c, w, pw);
            float h = Len(s.height, ph) ?? (t.HasValue && b.HasValue ? ph - t.Value - b.Value - m.t - m.b : IntrinsicHeight(c, w));
            h = ClampH(c, h, ph);
            float x = l.HasValue ? bl + l.Value + m.l : r.HasValue ? W - br - r.Value - m.r - w : inner.l + m.l;
            float y = t.HasValue ? bt + t.Value + m.t : b.HasValue ? H - bb - b.Value - m.b - h : inner.t + m.t;
            c.m_Layout = new Rect(x, y, w, h);
            Arrange(c, w, h);
        }

        static void ArrangeFlow(VisualElement e, List<VisualElement> flow, Box inner, float cw, float ch)
        {
            var s = e.inlineStyle;
            bool row = IsRow(s);
            // Reversed directions only reverse the order of the items here, so with FlexStart they
            // still pack from the left or top edge, whereas Unity packs RowReverse and
            // ColumnReverse items from the end edge, the right or the bottom.
            if (IsReverse(s)) flow.Reverse();
            // WrapReverse is handled the same as Wrap in this stub, so the lines still stack from
            // the top, whereas Unity stacks wrapped lines from the cross-end edge.
            bool wrap = row && s.flexWrap.keyword == StyleKeyword.Undefined && s.flexWrap.value != Wrap.NoWrap;
            if (!wrap) { ArrangeLine(e, flow, inner, cw, ch, row, 0f, row ? ch : cw, false); return; }
            // Rows that wrap: break where the next item would overflow, lines stacked at their natural height.
            float crossPos = 0f;
            var line = new List<VisualElement>(); float used = 0f;
            void Flush()
            {
                if (line.Count == 0) return;
                float lineH = 0f;
                foreach (var c in line)
                {
                    var cs = c.inlineStyle; var m = Margins(cs, cw);
                    float w = ClampW(c, Len(cs.width, cw) ?? IntrinsicWidth(c), cw);
                    lineH = Math.Max(lineH, ClampH(c, Len(cs.height, ch) ?? IntrinsicHeight(c, w), ch) + m.t + m.b);
                }
                ArrangeLine(e, line, inner, cw, ch, true, crossPos, lineH, true);
                crossPos += lineH; line.Clear(); used = 0f;
            }
            foreach (var c in flow)
            {
                var cs = c.inlineStyle; var m = Margins(cs, cw);
                float w = ClampW(c, Len(cs.width, cw) ?? IntrinsicWidth(c), cw) + m.l + m.r;
                if (line.Count > 0 && used + w > cw) Flush();
                line.Add(c); used += w;
            }
            Flush();
        }

        static void ArrangeLine(VisualElement e, List<VisualElement> items, Box inner, float cw, float ch, bool row, float crossStart, float crossSize, bool noShrink)
        {
            var s = e.inlineStyle;
            int n = items.Count;
            var main = new float[n]; var cross = new float[n]; var margins = new Box[n];
            float mainSize = row ? cw : ch;
            var align = s.alignItems.keyword == StyleKeyword.Undefined && s.alignItems.value != Align.Auto ? s.alignItems.value : Align.Stretch;
            for (int i = 0; i < n; i++)
            {
                var c = items[i]; var cs = c.inlineStyle; var m = margins[i] = Margins(cs, cw);
                if (row)
                {
                    float basis = Len(cs.flexBasis, cw) ?? Len(cs.width, cw) ?? IntrinsicWidth(c);
                    main[i] = ClampW(c, basis, cw);
                }
                else
                {
                    float w = Len(cs.width, cw) ?? (AlignOf(c, align) == Align.Stretch ? cw - m.l - m.r : Math.Min(IntrinsicWidth(c), Math.Max(0f, cw - m.l - m.r)));
                    cross[i] = w = ClampW(c, w, cw);
                    float basis = Len(cs.flexBasis, ch) ?? Len(cs.height, ch) ?? IntrinsicHeight(c, w);
                    main[i] = ClampH(c, basis, ch);
                }
            }
            // Share the free space: grow into it, or shrink (weighted by the basis) when the items overflow.
            float used = 0f;
            for (int i = 0; i < n; i++) used += main[i] + (row ? margins[i].l + margins[i].r : margins[i].t + margins[i].b);
            float free = mainSize - used;
            if (free > 0f)
            {
                float total = 0f; foreach (var c in items) total += Grow(c.inlineStyle);
                if (total > 0f) for (int i = 0; i < n; i++) main[i] = Clamp(items[i], row, main[i] + free * Grow(items[i].inlineStyle) / total, cw, ch);
            }
            else if (free < 0f && !noShrink)
            {
                float total = 0f; for (int i = 0; i < n; i++) total += Shrink(items[i].inlineStyle) * main[i];
                if (total > 0f) for (int i = 0; i < n; i++) main[i] = Clamp(items[i], row, Math.Max(0f, main[i] + free * Shrink(items[i].inlineStyle) * main[i] / total), cw, ch);
            }
            if (row)
                for (int i = 0; i < n; i++)
                {
                    var c = items[i]; var cs = c.inlineStyle; var m = margins[i];
                    float h = Len(cs.height, ch) ?? (AlignOf(c, align) == Align.Stretch ? crossSize - m.t - m.b : IntrinsicHeight(c, main[i]));
                    cross[i] = ClampH(c, h, ch);
                }
            used = 0f;
            for (int i = 0; i < n; i++) used += main[i] + (row ? margins[i].l + margins[i].r : margins[i].t + margins[i].b);
            free = mainSize - used;
            float pos = 0f, gap = 0f;
            var justify = s.justifyContent.keyword == StyleKeyword.Undefined ? s.justifyContent.value : Justify.FlexStart;
            switch (justify)
            {
                case Justify.FlexEnd: pos = free; break;
                case Justify.Center: pos = free * 0.5f; break;
                case Justify.SpaceBetween: if (n > 1 && free > 0f) gap = free / (n - 1); break;
                case Justify.SpaceAround: if (free > 0f) { gap = free / n; pos = gap * 0.5f; } break;
                case Justify.SpaceEvenly: if (free > 0f) { gap = free / (n + 1); pos = gap; } break;
            }
            for (int i = 0; i < n; i++)
            {
                var c = items[i]; var m = margins[i];
                float mainStart = row ? m.l : m.t, mainEnd = row ? m.r : m.b, crossMs = row ? m.t : m.l, crossMe = row ? m.b : m.r;
                float crossPos;
                switch (AlignOf(c, align))
                {
                    case Align.Center: crossPos = (crossSize - cross[i] - crossMs - crossMe) * 0.5f + crossMs; break;
                    case Align.FlexEnd: crossPos = crossSize - cross[i] - crossMe; break;
                    default: crossPos = crossMs; break;
                }
                pos += mainStart;
                float w = row ? main[i] : cross[i], h = row ? cross[i] : main[i];
                float x = row ? inner.l + pos : inner.l + crossStart + crossPos;
                float y = row ? inner.t + crossStart + crossPos : inner.t + pos;
                c.m_Layout = new Rect(x, y, w, h);
                Arrange(c, w, h);
                pos += main[i] + mainEnd + gap;
            }
        }

        static float Clamp(VisualElement c, bool row, float v, float cw, float ch) => row ? ClampW(c, v, cw) : ClampH(c, v, ch);

        static void ArrangeScroll(ScrollView sv, Box inner, float cw, float ch)
        {
            var viewport = sv.contentViewport; var content = sv.contentContainer;
            // Scrollbars get no room here: every child except the viewport is hidden and the
            // viewport fills the whole content box, whereas Unity shows the scrollers (by default
            // when the content overflows) and narrows the viewport to make room for them.
            foreach (var c in sv.childList) if (c != viewport) Hide(c);
            viewport.m_Layout = new Rect(inner.l, inner.t, cw, ch);
            foreach (var c in viewport.childList) if (c != content) Hide(c);
            bool horizontal = sv.mode != ScrollViewMode.Vertical;
            bool vertical = sv.mode != ScrollViewMode.Horizontal;
            float contentW = horizontal ? Math.Max(cw, IntrinsicWidth(content)) : cw;
            float contentH = vertical ? IntrinsicHeight(content, contentW) : ch;
            sv.verticalScroller.SetRange(0f, Math.Max(0f, contentH - ch));
            sv.horizontalScroller.SetRange(0f, Math.Max(0f, contentW - cw));
            var o = sv.rawOffset;
            o = new Vector2(Math.Max(0f, Math.Min(Math.Max(0f, contentW - cw), o.x)), Math.Max(0f, Math.Min(Math.Max(0f, contentH - ch), o.y)));
            sv.rawOffset = o;
            content.m_Layout = new Rect(-o.x, -o.y, contentW, contentH);
            Arrange(content, contentW, contentH);
        }
    }
}
