// Stand-in for the engine's UI Toolkit layout engine (its flexbox pass): a plain pass over a panel's
// tree, run in the frame when the panel changed, that gives every displayed element its layout rect
// from the inline styles and the tree. No style sheets are read and no fonts are measured. The panel's
// root has the screen's size; a width/height set in px or % (of the parent's content box) is used;
// else an element in a column takes its parent's content width (align stretch) or its content's width,
// and its children's height; a text element with no children is one line per line of its text (0.55 em
// a character, 1.2 em a line). Rows and columns (reversed too), wrap, grow and shrink, flex-basis,
// justify and align, margins, padding, borders, min/max sizes and absolute children are followed;
// left/top/right/bottom place absolute elements only (no offsets in the flow: with no sheets read, an
// element the sheets would make absolute stays in the flow, and its offsets would push it on every frame).
// Positions and sizes are rounded to whole points.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        internal Rect layoutRect;
        internal LayoutPass.Styles layoutStyles;
        // sizes measured in one pass: the width of the content (max-content), and the content's height at one width
        internal int measuredPass = -1, heightPass = -1;
        internal float measuredWidth, heightAtWidth, measuredHeight;
    }

    internal static partial class LayoutPass
    {
        static int pass;

        /// <summary>Lays the whole panel out: its root gets the screen's size.</summary>
        internal static void Run(Panel p)
        {
            pass++;
            float s = p.scaledPixelsPerPoint > 0 ? p.scaledPixelsPerPoint : 1f;
            Place(p.visualTree, 0, 0, Screen.width / s, Screen.height / s);
        }

        // ---- styles as the layout reads them: read from the inline style once an element and pass ----
        internal sealed class Styles
        {
            public int pass = -1;
            public Length? width, height, minWidth, minHeight, maxWidth, maxHeight, left, top, right, bottom, basis;
            public Length? marginLeft, marginTop, marginRight, marginBottom, paddingLeft, paddingTop, paddingRight, paddingBottom;
            public float borderLeft, borderTop, borderRight, borderBottom, grow, shrink;
            public FlexDirection direction; public Wrap wrap; public Align alignItems, alignSelf; public Justify justify;
            public bool hidden, absolute, hasText, scrollsX;
            public Vector2 text;
        }

        static Length? L(object o) => o is StyleLength s && s.keyword == StyleKeyword.Undefined && !s.value.IsAuto() && !s.value.IsNone() ? s.value : null;
        static float F(object o, float def) => o is StyleFloat f && f.keyword == StyleKeyword.Undefined ? f.value : def;
        static T E<T>(object o, T def) where T : struct, IConvertible => o is StyleEnum<T> x && x.keyword == StyleKeyword.Undefined ? x.value : def;

        static Styles Of(VisualElement e)
        {
            var s = e.layoutStyles ??= new Styles();
            if (s.pass == pass) return s;
            s.pass = pass;
            s.width = s.height = s.minWidth = s.minHeight = s.maxWidth = s.maxHeight = s.left = s.top = s.right = s.bottom = s.basis = null;
            s.marginLeft = s.marginTop = s.marginRight = s.marginBottom = s.paddingLeft = s.paddingTop = s.paddingRight = s.paddingBottom = null;
            s.borderLeft = s.borderTop = s.borderRight = s.borderBottom = 0;
            // the engine's own sheet for the scroll view: the viewport fills it, the content does not shrink
            // (and runs in a row, as wide as it needs, when the view scrolls horizontally)
            var content = e.hierarchy.parent?.hierarchy.parent is ScrollView sv && sv.contentContainer == e ? sv : null;
            s.grow = e.hierarchy.parent is ScrollView v && v.contentViewport == e ? 1 : 0;
            s.shrink = content != null ? 0 : 1;
            s.direction = content?.mode == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            s.scrollsX = content != null && content.mode != ScrollViewMode.Vertical;
            s.wrap = Wrap.NoWrap; s.alignItems = Align.Stretch; s.alignSelf = Align.Auto; s.justify = UIElements.Justify.FlexStart;
            s.hidden = s.absolute = false;
            foreach (var kv in e.inlineStyle.values)
                switch (kv.Key)
                {
                    case "width": s.width = L(kv.Value); break;
                    case "height": s.height = L(kv.Value); break;
                    case "minWidth": s.minWidth = L(kv.Value); break;
                    case "minHeight": s.minHeight = L(kv.Value); break;
                    case "maxWidth": s.maxWidth = L(kv.Value); break;
                    case "maxHeight": s.maxHeight = L(kv.Value); break;
                    case "left": s.left = L(kv.Value); break;
                    case "top": s.top = L(kv.Value); break;
                    case "right": s.right = L(kv.Value); break;
                    case "bottom": s.bottom = L(kv.Value); break;
                    case "flexBasis": s.basis = L(kv.Value); break;
                    case "marginLeft": s.marginLeft = L(kv.Value); break;
                    case "marginTop": s.marginTop = L(kv.Value); break;
                    case "marginRight": s.marginRight = L(kv.Value); break;
                    case "marginBottom": s.marginBottom = L(kv.Value); break;
                    case "paddingLeft": s.paddingLeft = L(kv.Value); break;
                    case "paddingTop": s.paddingTop = L(kv.Value); break;
                    case "paddingRight": s.paddingRight = L(kv.Value); break;
                    case "paddingBottom": s.paddingBottom = L(kv.Value); break;
                    case "borderLeftWidth": s.borderLeft = F(kv.Value, 0); break;
                    case "borderTopWidth": s.borderTop = F(kv.Value, 0); break;
                    case "borderRightWidth": s.borderRight = F(kv.Value, 0); break;
                    case "borderBottomWidth": s.borderBottom = F(kv.Value, 0); break;
                    case "flexGrow": s.grow = F(kv.Value, s.grow); break;
                    case "flexShrink": s.shrink = F(kv.Value, s.shrink); break;
                    case "flexDirection": s.direction = E(kv.Value, s.direction); break;
                    case "flexWrap": s.wrap = E(kv.Value, Wrap.NoWrap); break;
                    case "alignItems": s.alignItems = E(kv.Value, Align.Stretch); break;
                    case "alignSelf": s.alignSelf = E(kv.Value, Align.Auto); break;
                    case "justifyContent": s.justify = E(kv.Value, UIElements.Justify.FlexStart); break;
                    case "display": s.hidden = E(kv.Value, DisplayStyle.Flex) == DisplayStyle.None; break;
                    case "position": s.absolute = E(kv.Value, Position.Relative) == Position.Absolute; break;
                }
            s.hasText = e.children.Count == 0 && e is TextElement;
            if (s.hasText) s.text = TextSize((TextElement)e);
            return s;
        }

        static bool Len(Length? l, float basis, out float v)
        {
            v = 0;
            if (l == null) return false;
            if (l.Value.unit == LengthUnit.Percent) { if (float.IsNaN(basis)) return false; v = basis * l.Value.value / 100f; }
            else v = l.Value.value;
            return true;
        }
        static float Len0(Length? l, float basis) => Len(l, basis, out var v) ? v : 0f;
        static bool Row(Styles s) => s.direction == FlexDirection.Row || s.direction == FlexDirection.RowReverse;
        static Align AlignOf(Styles c, Align parentItems) => c.alignSelf == Align.Auto ? parentItems : c.alignSelf;

        static float ClampW(Styles e, float w, float basis)
        {
            if (Len(e.maxWidth, basis, out var max)) w = Math.Min(w, max);
            if (Len(e.minWidth, basis, out var min)) w = Math.Max(w, min);
            return Math.Max(0, w);
        }
        static float ClampH(Styles e, float h, float basis)
        {
            if (Len(e.maxHeight, basis, out var max)) h = Math.Min(h, max);
            if (Len(e.minHeight, basis, out var min)) h = Math.Max(h, min);
            return Math.Max(0, h);
        }

        struct Box { public float l, t, r, b; }
        static Box Margins(Styles e, float basis)
            => new Box { l = Len0(e.marginLeft, basis), t = Len0(e.marginTop, basis), r = Len0(e.marginRight, basis), b = Len0(e.marginBottom, basis) };
        static Box Borders(Styles e) => new Box { l = e.borderLeft, t = e.borderTop, r = e.borderRight, b = e.borderBottom };
        static Box Insets(Styles e, float basis)
            => new Box { l = e.borderLeft + Len0(e.paddingLeft, basis), t = e.borderTop + Len0(e.paddingTop, basis), r = e.borderRight + Len0(e.paddingRight, basis), b = e.borderBottom + Len0(e.paddingBottom, basis) };

        /// <summary>A text's size: one line per line, rich-text tags left out.</summary>
        static Vector2 TextSize(TextElement t)
        {
            var text = t.text ?? "";
            float fs = t.resolvedStyle.fontSize, longest = 0, chars = 0;
            int lines = 1;
            bool inTag = false;
            foreach (var ch in text)
            {
                if (ch == '\n') { longest = Math.Max(longest, chars); chars = 0; lines++; }
                else if (t.enableRichText && ch == '<') inTag = true;
                else if (inTag) { if (ch == '>') inTag = false; }
                else chars++;
            }
            longest = Math.Max(longest, chars);
            return new Vector2(longest * fs * 0.55f, lines * fs * 1.2f);
        }

        static List<VisualElement> InFlow(VisualElement e)
        {
            var list = new List<VisualElement>(e.children.Count);
            foreach (var c in e.children)
            {
                var s = Of(c);
                if (!s.absolute) { if (!s.hidden) list.Add(c); else c.layoutRect = default; }
            }
            return list;
        }

        /// <summary>The width of the element's content on one line (border box).</summary>
        static float MeasureW(VisualElement e)
        {
            if (e.measuredPass == pass) return e.measuredWidth;
            var s = Of(e);
            float w;
            if (Len(s.width, float.NaN, out var set)) w = set;
            else
            {
                var ins = Insets(s, 0);
                float inner = 0;
                if (s.hasText) inner = s.text.x;
                else
                    foreach (var c in InFlow(e))
                    {
                        var m = Margins(Of(c), 0);
                        float cw = MeasureW(c) + m.l + m.r;
                        inner = Row(s) ? inner + cw : Math.Max(inner, cw);
                    }
                w = inner + ins.l + ins.r;
            }
            w = ClampW(s, w, float.NaN);
            e.measuredPass = pass; e.measuredWidth = w;
            return w;
        }

        /// <summary>The element's height at that width when its content decides it (border box).</summary>
        static float MeasureH(VisualElement e, float w)
        {
            if (e.heightPass == pass && e.heightAtWidth == w) return e.measuredHeight;
            float h = Flow(e, w, float.NaN, false);
            e.heightPass = pass; e.heightAtWidth = w; e.measuredHeight = h;
            return h;
        }

        /// <summary>Gives the element its rect (in its parent's space) and lays out its subtree.</summary>
        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            h = Flow(e, w, h, true);
            // rounded to whole points, as the engine rounds its layout to pixels
            float l = MathF.Round(x), t = MathF.Round(y);
            e.layoutRect = new Rect(l, t, MathF.Round(x + w) - l, MathF.Round(y + h) - t);
        }

        /// <summary>Lays the children out in a box w wide and h high (NaN: as high as the content), placing them
        /// when asked; returns the box's height.</summary>
        static float Flow(VisualElement e, float w, float h, bool place)
        {
            var s = Of(e);
            var ins = Insets(s, w);
            float cw = Math.Max(0, w - ins.l - ins.r), ch = float.IsNaN(h) ? float.NaN : Math.Max(0, h - ins.t - ins.b);
            float content;
            if (s.hasText) content = s.text.y;
            else if (e.children.Count == 0) content = 0;
            else
            {
                bool reverse = s.direction == FlexDirection.RowReverse || s.direction == FlexDirection.ColumnReverse;
                content = Row(s) ? FlowRow(e, s, cw, ch, ins, reverse, place) : FlowColumn(e, s, cw, ch, ins, reverse, place);
            }
            float outer = float.IsNaN(h) ? content + ins.t + ins.b : h;
            if (place) PlaceAbsolute(e, s, w, outer);
            return outer;
        }

        static void Justify(Justify j, float free, int n, out float start, out float gap)
        {
            start = 0; gap = 0;
            if (float.IsNaN(free)) return;
            switch (j)
            {
                case UIElements.Justify.Center: start = free / 2; break;
                case UIElements.Justify.FlexEnd: start = free; break;
                case UIElements.Justify.SpaceBetween: if (free > 0 && n > 1) gap = free / (n - 1); break;
                case UIElements.Justify.SpaceAround: if (free > 0 && n > 0) { gap = free / n; start = gap / 2; } break;
                case UIElements.Justify.SpaceEvenly: if (free > 0) { gap = free / (n + 1); start = gap; } break;
            }
        }

        static float Cross(Align a, float space, float size, float m0, float m1)
            => a == Align.Center ? (space - size - m0 - m1) / 2 + m0 : a == Align.FlexEnd ? space - size - m1 : m0;

        /// <summary>
        /// Columns never wrap here: flexWrap is read, but only FlowRow uses it. A wrapping column
        /// keeps all its children in one column that may overflow, while the engine's flexbox
        /// starts new columns.
        /// </summary>
        static float FlowColumn(VisualElement e, Styles s, float cw, float ch, Box ins, bool reverse, bool place)
        {
            var kids = InFlow(e);
            int n = kids.Count;
            var W = new float[n]; var H = new float[n]; var M = new Box[n]; var S = new Styles[n];
            float used = 0, grow = 0, shrink = 0;
            for (int i = 0; i < n; i++)
            {
                var c = kids[i]; var k = S[i] = Of(c); var m = M[i] = Margins(k, cw);
                if (Len(k.width, cw, out var sw)) W[i] = sw;
                else W[i] = AlignOf(k, s.alignItems) == Align.Stretch ? cw - m.l - m.r : Math.Min(MeasureW(c), cw - m.l - m.r);
                if (k.scrollsX) W[i] = Math.Max(W[i], MeasureW(c));
                W[i] = ClampW(k, W[i], cw);
                if (Len(k.basis, ch, out var fb) || Len(k.height, ch, out fb)) H[i] = fb;
                else H[i] = MeasureH(c, W[i]);
                H[i] = ClampH(k, H[i], ch);
                used += H[i] + m.t + m.b; grow += k.grow; shrink += k.shrink * H[i];
            }
            if (!float.IsNaN(ch))
            {
                float free = ch - used;
                for (int i = 0; i < n; i++)
                {
                    // Each child's grow or shrink share is clamped on its own. Space cut off by a
                    // min or max size is lost here, while the engine's flexbox hands it to the
                    // other flexible children.
                    if (free > 0 && grow > 0) H[i] = ClampH(S[i], H[i] + free * S[i].grow / grow, ch);
                    else if (free < 0 && shrink > 0) H[i] = ClampH(S[i], H[i] + free * S[i].shrink * H[i] / shrink, ch);
                }
            }
            float total = 0;
            for (int i = 0; i < n; i++) total += H[i] + M[i].t + M[i].b;
            if (!place) return total;
            float space = float.IsNaN(ch) ? total : ch;
            Justify(s.justify, space - total, n, out var y, out var gap);
            for (int i = 0; i < n; i++)
            {
                var m = M[i];
                float x = ins.l + Cross(AlignOf(S[i], s.alignItems), cw, W[i], m.l, m.r);
                float top = reverse ? space - y - m.t - H[i] - m.b : y;
                Place(kids[i], x, ins.t + top + m.t, W[i], H[i]);
                y += H[i] + m.t + m.b + gap;
            }
            return total;
        }

        static float FlowRow(VisualElement e, Styles s, float cw, float ch, Box ins, bool reverse, bool place)
        {
            var kids = InFlow(e);
            int n = kids.Count;
            var W = new float[n]; var H = new float[n]; var M = new Box[n]; var S = new Styles[n];
            bool wrap = s.wrap != Wrap.NoWrap;
            float used = 0, grow = 0, shrink = 0;
            for (int i = 0; i < n; i++)
            {
                var c = kids[i]; var k = S[i] = Of(c); var m = M[i] = Margins(k, cw);
                if (Len(k.basis, cw, out var fb) || Len(k.width, cw, out fb)) W[i] = fb;
                else W[i] = MeasureW(c);
                W[i] = ClampW(k, W[i], cw);
                used += W[i] + m.l + m.r; grow += k.grow; shrink += k.shrink * W[i];
            }
            // With wrapping on, children here keep their set or measured widths and neither grow
            // nor shrink, while the engine flexes each wrapped line.
            if (!wrap)
            {
                float free = cw - used;
                for (int i = 0; i < n; i++)
                {
                    if (free > 0 && grow > 0) W[i] = ClampW(S[i], W[i] + free * S[i].grow / grow, cw);
                    else if (free < 0 && shrink > 0) W[i] = ClampW(S[i], W[i] + free * S[i].shrink * W[i] / shrink, cw);
                }
            }
            // lines: one, or as many as wrapping needs; each as high as its highest child
            var lineOf = new int[n]; var lineH = new List<float> { 0 }; var lineW = new List<float> { 0 };
            for (int i = 0; i < n; i++)
            {
                var k = S[i]; var m = M[i];
                float ow = W[i] + m.l + m.r;
                // WrapReverse counts as Wrap here, so new lines always stack downward, while the
                // engine stacks wrapped lines in reverse cross order.
                if (wrap && lineW[^1] > 0 && lineW[^1] + ow > cw + 0.01f) { lineH.Add(0); lineW.Add(0); }
                lineOf[i] = lineH.Count - 1;
                lineW[^1] += ow;
                if (Len(k.height, ch, out var sh)) H[i] = sh;
                else if (AlignOf(k, s.alignItems) == Align.Stretch && !wrap && !float.IsNaN(ch)) H[i] = ch - m.t - m.b;
                else H[i] = MeasureH(kids[i], W[i]);
                H[i] = ClampH(k, H[i], ch);
                lineH[^1] = Math.Max(lineH[^1], H[i] + m.t + m.b);
            }
            float total = 0;
            foreach (var lh in lineH) total += lh;
            if (!place) return total;
            float lineTop = 0;
            for (int line = 0, i = 0; line < lineH.Count; line++)
            {
                int count = 0;
                for (int k = i; k < n && lineOf[k] == line; k++) count++;
                // An inline alignContent is never read. Lines sit one after another from the top,
                // and only a single unwrapped line takes the container's full height, while the
                // engine spreads the lines by alignContent.
                float lh = !wrap && !float.IsNaN(ch) ? ch : lineH[line];
                Justify(s.justify, cw - lineW[line], count, out var x, out var gap);
                for (; i < n && lineOf[i] == line; i++)
                {
                    var k = S[i]; var m = M[i];
                    var a = AlignOf(k, s.alignItems);
                    float h = a == Align.Stretch && k.height == null ? ClampH(k, lh - m.t - m.b, ch) : H[i];
                    float left = reverse ? cw - x - m.l - W[i] - m.r : x;
                    Place(kids[i], ins.l + left + m.l, ins.t + lineTop + Cross(a, lh, h, m.t, m.b), W[i], h);
                    x += W[i] + m.l + m.r + gap;
                }
                lineTop += lh;
            }
            return total;
        }

        /// <summary>Absolute children: against the padding box, by left/top/right/bottom, else where the content starts.</summary>
        static void PlaceAbsolute(VisualElement e, Styles s, float w, float h)
        {
            foreach (var c in e.children)
            {
                var k = Of(c);
                if (!k.absolute) continue;
                if (k.hidden) { c.layoutRect = default; continue; }
                var bd = Borders(s); var ins = Insets(s, w);
                float pw = Math.Max(0, w - bd.l - bd.r), ph = Math.Max(0, h - bd.t - bd.b);
                var m = Margins(k, pw);
                bool hl = Len(k.left, pw, out var l), hr = Len(k.right, pw, out var r);
                bool ht = Len(k.top, ph, out var t), hb = Len(k.bottom, ph, out var b);
                float cw;
                if (Len(k.width, pw, out var sw)) cw = sw;
                else if (hl && hr) cw = pw - l - r - m.l - m.r;
                else cw = Math.Min(MeasureW(c), pw - (hl ? l : hr ? r : 0) - m.l - m.r);
                cw = ClampW(k, cw, pw);
                float chh;
                if (Len(k.height, ph, out var sh)) chh = sh;
                else if (ht && hb) chh = ph - t - b - m.t - m.b;
                else chh = MeasureH(c, cw);
                chh = ClampH(k, chh, ph);
                float x = hl ? bd.l + l + m.l : hr ? w - bd.r - r - cw - m.r : ins.l + m.l;
                float y = ht ? bd.t + t + m.t : hb ? h - bd.b - b - chh - m.b : ins.t + m.t;
                Place(c, x, y, cw, chh);
            }
        }
    }
}
