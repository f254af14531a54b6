/*
 * Static helpers on the partial UITK class that wire input handling and build drawn visuals on UI
 * Toolkit elements. The click, long-press and slider helpers keep their state in local variables
 * captured by the registered callbacks, so each call gives that element its own independent state.
 * Gradient and grayscale textures are built on the CPU and kept in dictionaries keyed by spec
 * string or sprite, and a cached texture is reused until it has been destroyed. Gradient text and
 * glow add layered child elements that recompute their size and position on every
 * GeometryChangedEvent, so they follow the host after each layout pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    public static partial class UITK
    {
        public static void ApplyGoldRelief(VisualElement ve)
        {
            // Each call registers its callbacks again, so applying the relief twice to one element
            // stacks the shadow handler.
            CtaSweep.Register(ve);
            ApplyCtaNameShadow(ve);
            ve.AddToClassList(GoldReliefClass);
            UrSkin.WirePress(ve);
        }

        private static void ApplyCtaNameShadow(VisualElement ve)
        {
            // The flag is read once, when the handler is registered; elements wired while it is
            // false never get the shadow, even if it later becomes true.
            if (!CtaNameShadow) return;
            ve.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var r = ve.layout;
                // Skips layout passes before the element has a real size; after that the same
                // styles are written again on every later geometry change.
                if (r.width < 1f || r.height < 1f) return;
                ve.style.backgroundImage = Ld.Url("cta_of_shadow_4,8,12,8").BackgroundImage();
                ve.style.borderTopWidth = ve.style.borderRightWidth =
                    ve.style.borderBottomWidth = ve.style.borderLeftWidth = 0;
                ve.style.translate = new Translate(0f, 1f);
                ve.style.unityTextOutlineColor = new Color(0f, 0f, 0f, 0.55f);
                ve.style.unityTextOutlineWidth = 0.8f;
            });
        }

        public static void CardRowsOfThree(VisualElement grid)
        {
        }

        /// <summary>
        /// Elements with the spin--port class are scaled to 96% inline while held, and release sets
        /// the inline scale to StyleKeyword.Null so the stylesheet value applies again; other
        /// elements go through UrSkin. The held class is toggled in both cases.
        /// </summary>
        public static void SetGoldHeld(VisualElement ve, bool held)
        {
            if (ve == null) return;
            ve.EnableInClassList(GoldHeldClass, held);
            if (ve.ClassListContains("spin--port"))
                ve.style.scale = held ? new StyleScale(new Scale(new Vector2(0.96f, 0.96f))) : (StyleScale)StyleKeyword.Null;
            else
                UrSkin.SetPressed(ve, held);
        }

        public static void SetGoldPressed(VisualElement ve, bool pressed) { UrSkin.SetPressed(ve, pressed); }

        public static void MakeNavigable(VisualElement ve)
        {
            // Only elements that are not already focusable are changed, so an existing tabIndex on
            // a focusable element is kept.
            if (ve == null || ve.focusable) return;
            ve.focusable = true;
            ve.tabIndex = 0;
        }

        public static void SetNavKey(VisualElement ve, string key)
        {
            if (ve == null) return;
            // Removing first lets an element be given a new key, and passing a null key simply
            // clears its entry.
            navKeys.Remove(ve);
            if (key != null) navKeys.Add(ve, key);
        }

        /// <summary>
        /// Returns null both for a null element and for an element with no key.
        /// </summary>
        public static string GetNavKey(VisualElement ve) =>
            ve != null && navKeys.TryGetValue(ve, out var k) ? k : null;

        /// <summary>
        /// Each call adds its own pair of handlers, so calling it twice on one element runs the
        /// callback twice per click.
        /// </summary>
        public static void OnClick(VisualElement ve, System.Action cb)
        {
            Vector2 downAt = default;
            bool fromPointer = false;
            ve.RegisterCallback<PointerDownEvent>(e => { downAt = e.position; fromPointer = true; });
            ve.RegisterCallback<ClickEvent>(e =>
            {
                // A click landing more than 6 px from the press (36 is 6 squared) counts as a drag
                // and is dropped. For example, press at (100,100) and click at (104,105) gives
                // 16+25=41 and is dropped, while (103,104) gives 25 and fires. A click with no
                // recorded press always passes.
                bool dragged = fromPointer && ((Vector2)e.position - downAt).sqrMagnitude > 36f;
                // Cleared on every click so a later click without a fresh press does not compare
                // against an old press point.
                fromPointer = false;
                if (dragged) return;
                ClickSFX(ve);
                BdTip.NoteClick(ve);
                cb();
            });
            MakeNavigable(ve);
            CtaSweep.Register(ve);
            UrSkin.WirePress(ve);
        }

        /// <summary>
        /// Tracks one pointer at a time, and pid -1 means no pointer is held. Movement inside
        /// BD.TouchSlopSq of the press is ignored; once it is exceeded, every move sets the value.
        /// A press released without ever leaving the slop sets the value once, at the release
        /// point.
        /// </summary>
        public static void SliderPointer(VisualElement slider, System.Action<float> setFromLocalX)
        {
            int pid = -1;
            Vector2 downAt = default;
            bool pending = false;
            slider.RegisterCallback<PointerDownEvent>(e =>
            {
                // A second pointer that goes down while one is already held is ignored.
                if (pid != -1) return;
                pid = e.pointerId;
                downAt = e.position;
                pending = true;
            });
            slider.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId != pid) return;
                if (pending && ((Vector2)e.position - downAt).sqrMagnitude <= BD.TouchSlopSq) return;
                pending = false;
                // The pointer position is converted to the slider's local space, so the callback
                // receives x measured from the slider's own left edge.
                setFromLocalX(slider.WorldToLocal(e.position).x);
            });
            slider.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != pid) return;
                if (pending) setFromLocalX(slider.WorldToLocal(e.position).x);
                pid = -1;
            });
            slider.RegisterCallback<PointerCancelEvent>(e => { if (e.pointerId == pid) pid = -1; });
        }

        /// <summary>
        /// Each press pauses any earlier timer and schedules a new one for delayMs. Moving more
        /// than 18 px (324 is 18 squared), or releasing, leaving, cancelling or losing capture,
        /// pauses it before it fires.
        /// </summary>
        public static void OnLongPress(VisualElement ve, System.Action cb, long delayMs = 500)
        {
            IVisualElementScheduledItem timer = null;
            bool fired = false;
            Vector2 startPos = default;
            ScrollView scroller = null;
            Vector2 scrollAt = default;
            ve.RegisterCallback<PointerDownEvent>(e =>
            {
                fired = false;
                startPos = e.position;
                // The ScrollView ancestor and its offset are captured on every press, so the timer
                // can tell whether the list scrolled under the finger.
                scroller = ve.GetFirstAncestorOfType<ScrollView>();
                scrollAt = scroller != null ? scroller.scrollOffset : default;
                timer?.Pause();
                timer = Once(ve, () =>
                {
                    // If the enclosing scroller moved by more than 1 px since the press, the
                    // gesture was a scroll and the long press is skipped.
                    if (scroller != null && (scroller.scrollOffset - scrollAt).sqrMagnitude > 1f) return;
                    fired = true;
                    cb?.Invoke();
                }, delayMs);
            });
            ve.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (((Vector2)e.position - startPos).sqrMagnitude > 324f) timer?.Pause();
            });
            ve.RegisterCallback<PointerUpEvent>(_ => timer?.Pause());
            ve.RegisterCallback<PointerLeaveEvent>(_ => timer?.Pause());
            ve.RegisterCallback<PointerCancelEvent>(_ => timer?.Pause());
            ve.RegisterCallback<PointerCaptureOutEvent>(_ => timer?.Pause());
            // Registered in the trickle-down phase, so after a long press the click that follows
            // the release is stopped before it reaches this element's own click handlers. fired is
            // reset, so only that one click is swallowed.
            ve.RegisterCallback<ClickEvent>(e => { if (fired) { fired = false; e.StopImmediatePropagation(); } },
                TrickleDown.TrickleDown);
            MakeNavigable(ve);
        }

        public static void AddClasses(VisualElement ve, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            // Splits on single spaces; the empty pieces left by repeated spaces are skipped.
            foreach (var c in classes.Split(' '))
                if (!string.IsNullOrEmpty(c)) ve.AddToClassList(c);
        }

        public static void PillShape(VisualElement ve)
        {
            // Does nothing until the resolved top-left radius reaches 100, and then marks the
            // element with PillAutoClass. From then on the element stays a pill: each resize sets
            // all four radii to half its shorter side, so 240×60 gives 30.
            ve.RegisterCallback<GeometryChangedEvent>(e =>
            {
                if (!ve.ClassListContains(PillAutoClass))
                {
                    if (ve.resolvedStyle.borderTopLeftRadius < 100f) return;
                    ve.AddToClassList(PillAutoClass);
                }
                float r = Mathf.Min(e.newRect.width, e.newRect.height) * 0.5f;
                if (r <= 0f) return;
                ve.style.borderTopLeftRadius = r;
                ve.style.borderTopRightRadius = r;
                ve.style.borderBottomLeftRadius = r;
                ve.style.borderBottomRightRadius = r;
            });
        }

        public static Color Hex(string h)
        {
            // Input is trimmed and given a leading '#' when missing, so "ff8800" and " #ff8800"
            // parse the same way.
            ColorUtility.TryParseHtmlString(h.Trim().StartsWith("#") ? h.Trim() : "#" + h.Trim(), out var c);
            return c;
        }

        public static RenderTexture StageRT(int w, int h, string name = null)
        {
            // Uses a 24-bit depth buffer and 4x MSAA, with memoryless MSAA so the multisampled
            // buffer does not need to be stored after resolve.
            var rt = new RenderTexture(w, h, 24)
            {
                antiAliasing = 4,
                memorylessMode = RenderTextureMemoryless.MSAA
            };
            if (name != null) rt.name = name;
            return rt;
        }

        public static void AimStage(Camera cam, RenderTexture rt)
        {
            cam.targetTexture = rt;
            // MSAA is only switched on when a target is given; passing null detaches the texture
            // and leaves allowMSAA as it was.
            if (rt != null) cam.allowMSAA = true;
        }

        public static Texture2D Grayscale(Sprite sp)
        {
            if (sp == null) return null;
            // A cached texture that has been destroyed compares equal to null under Unity's
            // equality check, so it is rebuilt.
            if (_grayCache.TryGetValue(sp, out var cached) && cached != null) return cached;

            var tex = sp.texture;
            var rect = sp.textureRect;

            // On low-memory devices the sprite is scaled so its longer side is at most
            // GRAY_LOW_MEMORY_MAX, and it is never scaled up. For example, a 512×256 rect with a
            // limit of 256 gives a scale of 0.5.
            float scale = MemoryMng.IsLowMemoryDevice
                ? Mathf.Min(1f, GRAY_LOW_MEMORY_MAX / Mathf.Max(rect.width, rect.height))
                : 1f;

            // The whole source texture is blitted at the chosen scale into a temporary render
            // target, and only the sprite's scaled rect is read back from it. A 2048 atlas at
            // scale 0.5 becomes 1024, and the 512×256 rect is read as 256×128.
            var rt = RenderTexture.GetTemporary(Mathf.Max(1, Mathf.RoundToInt(tex.width * scale)),
                                                Mathf.Max(1, Mathf.RoundToInt(tex.height * scale)),
                                                0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The active render texture is saved and restored around ReadPixels so whatever was
            // rendering before is left untouched.
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            int outW = Mathf.Max(1, Mathf.RoundToInt(rect.width * scale));
            int outH = Mathf.Max(1, Mathf.RoundToInt(rect.height * scale));
            var small = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(Mathf.RoundToInt(rect.x * scale), Mathf.RoundToInt(rect.y * scale),
                                      outW, outH), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var px = small.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // Luma uses the 0.299/0.587/0.114 weights with alpha kept; for example,
                // (200,100,50) gives 59.8+58.7+5.7=124.2, which rounds to 124.
                byte g = (byte)Mathf.RoundToInt(px[i].r * .299f + px[i].g * .587f + px[i].b * .114f);
                px[i] = new Color32(g, g, g, px[i].a);
            }
            small.SetPixels32(px);
            // Passing true here drops the CPU-side copy once it is uploaded, so the texture cannot
            // be read back afterwards.
            small.Apply(false, true);
            small.wrapMode = TextureWrapMode.Clamp;
            _grayCache[sp] = small;
            return small;
        }

        public static Texture2D Gradient(string spec)
        {
            if (_gradCache.TryGetValue(spec, out var cached) && cached != null) return cached;
            // The spec is "colorA,colorB", and a single color gives a solid texture. s averages
            // the x fraction with the inverted y fraction; Unity textures start at the bottom row,
            // so A sits at the top-left and B at the bottom-right, and the centre is about
            // halfway.
            string[] p = spec.Split(',');
            var a = Hex(p[0]);
            var b = p.Length > 1 ? Hex(p[1]) : a;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float s = Mathf.Clamp01((x / 63f + (1f - y / 63f)) * 0.5f);
                    t.SetPixel(x, y, Color.Lerp(a, b, s));
                }
            t.Apply();
            _gradCache[spec] = t;
            return t;
        }

        public static Texture2D GradientV(string spec)
        {
            // The prefix keeps vertical entries in the shared cache from colliding with diagonal
            // or horizontal textures built from the same spec.
            string key = "V:" + spec;
            if (_gradCache.TryGetValue(key, out var cached) && cached != null) return cached;
            string[] p = spec.Split(',');
            var a = Hex(p[0]); var b = p.Length > 1 ? Hex(p[1]) : a;
            var t = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Row 63 is the top in texture space, so colorA runs at the top and colorB at the
            // bottom.
            for (int y = 0; y < 64; y++) t.SetPixel(0, y, Color.Lerp(a, b, 1f - y / 63f));
            t.Apply();
            _gradCache[key] = t;
            return t;
        }

        public static Texture2D GradientH(string spec)
        {
            string key = "H:" + spec;
            if (_gradCache.TryGetValue(key, out var cached) && cached != null) return cached;
            string[] p = spec.Split(',');
            var a = Hex(p[0]); var b = p.Length > 1 ? Hex(p[1]) : a;
            var t = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // colorA is at the left edge (x=0) and colorB at the right edge (x=63).
            for (int x = 0; x < 64; x++) t.SetPixel(x, 0, Color.Lerp(a, b, x / 63f));
            t.Apply();
            _gradCache[key] = t;
            return t;
        }

        /// <summary>
        /// Lays bands strips over the label, each clipping its own copy of the text, so each copy
        /// shows only its own horizontal slice in its own color. The original label stays
        /// underneath in the bottom color. The copies take crisp's text and classes at build time;
        /// later geometry changes update only their position and font size.
        /// </summary>
        public static VisualElement GradientText(Label crisp, Color top, Color mid, Color bottom,
            int bands = 14, float lift = 0f)
        {
            var group = E("text-gradient");
            group.pickingMode = PickingMode.Ignore;
            crisp.style.color = bottom;
            group.Add(crisp);
            var layer = new VisualElement { pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            group.Add(layer);
            var strips = new List<(VisualElement clip, Label paint)>();
            for (int i = 0; i < bands; i++)
            {
                var strip = new VisualElement { pickingMode = PickingMode.Ignore };
                strip.style.position = Position.Absolute;
                strip.style.left = 0f;
                strip.style.right = 0f;
                strip.style.overflow = Overflow.Hidden;
                var paint = new Label(crisp.text) { pickingMode = PickingMode.Ignore };
                foreach (var cls in crisp.GetClasses()) paint.AddToClassList(cls);
                paint.style.position = Position.Absolute;
                paint.style.left = 0f;
                paint.style.right = 0f;
                paint.style.marginLeft = paint.style.marginRight = paint.style.marginTop = paint.style.marginBottom = 0f;
                paint.style.translate = new Translate(0f, 0f);
                paint.style.unityTextOutlineWidth = 0f;
                paint.style.textShadow = new TextShadow();
                // Each band takes its color from its centre through a three-stop gradient. With 14
                // bands, band 0 has t≈0.036 (7% from top toward mid), and band 7 has t≈0.536 (7%
                // from mid toward bottom).
                float t = (i + 0.5f) / bands;
                paint.style.color = t < 0.5f ? Color.Lerp(top, mid, t * 2f) : Color.Lerp(mid, bottom, t * 2f - 1f);
                strip.Add(paint);
                layer.Add(strip);
                strips.Add((strip, paint));
            }
            crisp.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var r = crisp.layout;
                // The layer copies crisp's layout rect and translate, then rises by lift times the
                // font size.
                layer.style.left = r.x;
                layer.style.top = r.y;
                layer.style.width = r.width;
                layer.style.height = r.height;
                var off = crisp.resolvedStyle.translate;
                float up = lift * crisp.resolvedStyle.fontSize;
                layer.style.translate = new Translate(off.x, off.y - up);
                // Each strip is bh tall plus 0.5 px of overlap so no seams show, and its copy is
                // shifted up by the strip's top. For a 56 px label with 14 bands, strip 3 sits at
                // 12 with height 4.5, and its copy sits at -12.
                float bh = r.height / bands;
                for (int i = 0; i < strips.Count; i++)
                {
                    var (strip, paint) = strips[i];
                    strip.style.top = i * bh;
                    strip.style.height = bh + 0.5f;
                    paint.style.top = -i * bh;
                    paint.style.height = r.height;
                    paint.style.fontSize = crisp.resolvedStyle.fontSize;
                }
            });
            return group;
        }

        public static void GlowText(VisualElement glow, string text)
        {
            // Reaches every Label descendant, not only direct children.
            foreach (var l in glow.Query<Label>().ToList()) l.text = text;
        }

        public static void GlowFontSize(VisualElement glow, float px)
        {
            foreach (var l in glow.Query<Label>().ToList()) l.style.fontSize = px;
        }

        public static void GlowColor(VisualElement glow, Color neon)
        {
            // Only direct Label children are recolored. The last child becomes a core lerped 75%
            // toward white, and the others take neon's RGB while keeping the alpha they currently
            // resolve to.
            int n = glow.childCount;
            for (int i = 0; i < n; i++)
            {
                if (glow[i] is not Label l) continue;
                if (i == n - 1)
                {
                    l.style.color = Color.Lerp(neon, Color.white, 0.75f);
                    continue;
                }
                float a = l.resolvedStyle.color.a;
                l.style.color = new Color(neon.r, neon.g, neon.b, a);
            }
        }

        /// <summary>
        /// Inserted as the host's first child so it draws behind the other children. The element
        /// extends spread pixels past the host on every side, so its inner rect matches the host.
        /// </summary>
        public static VisualElement AddGlow(VisualElement host, Color color, float spread = 14f,
            float cornerRadius = 16f, float peakAlpha = 0.6f)
        {
            var el = E("glow");
            el.pickingMode = PickingMode.Ignore;
            el.style.left = -spread;
            el.style.top = -spread;
            el.style.right = -spread;
            el.style.bottom = -spread;
            el.generateVisualContent += ctx =>
            {
                var cr = el.contentRect;
                float iw = cr.width - 2f * spread, ih = cr.height - 2f * spread;
                // Builds three rings of 28 vertices, 7 per rounded corner. Going outward they sit
                // at radius r, r+0.35·spread and r+spread, with alpha of peak, 0.28·peak and 0.
                // Two bands of quads then join neighbouring rings, which accounts for 28·2·6
                // indices.
                if (iw < 1f || ih < 1f) return;
                const int SEGS = 28;
                var d = ctx.Allocate(SEGS * 3, SEGS * 2 * 6, null);
                // The corner radius is clamped to half the inner width and height, so small hosts
                // still get a valid rounded rectangle.
                float _r = Mathf.Min(cornerRadius, iw * 0.5f, ih * 0.5f);
                Vector2 c0 = new Vector2(spread + _r, spread + _r), c1 = new Vector2(spread + iw - _r, spread + _r),
                    c2 = new Vector2(spread + iw - _r, spread + ih - _r), c3 = new Vector2(spread + _r, spread + ih - _r);
                var alphas = new[] { peakAlpha, peakAlpha * 0.28f, 0f };
                var rads = new[] { 0f, spread * 0.35f, spread };
                for (int e = 0; e < 3; e++)
                {
                    var col32 = new Color(color.r, color.g, color.b, alphas[e]);
                    float rad = _r + rads[e];
                    for (int ci = 0; ci < 4; ci++)
                        for (int k = 0; k < SEGS / 4; k++)
                        {
                            // Corner ci starts at π+ci·π/2 and spans a quarter turn inclusive of
                            // both ends (6 steps of π/12). With y pointing down, this walks
                            // top-left, top-right, bottom-right and bottom-left in order.
                            float a = Mathf.PI + ci * Mathf.PI * 0.5f + k * (Mathf.PI * 0.5f) / (SEGS / 4 - 1f);
                            var p = (ci == 0 ? c0 : ci == 1 ? c1 : ci == 2 ? c2 : c3) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
                            d.SetNextVertex(new Vertex() { position = new Vector3(p.x, p.y, Vertex.nearZ), tint = col32 });
                        }
                }
                for (int band = 0; band < 2; band++)
                    for (int k = 0; k < SEGS; k++)
                    {
                        int i0 = band * SEGS + k, i1 = band * SEGS + (k + 1) % SEGS, o0 = i0 + SEGS, o1 = i1 + SEGS;
                        d.SetNextIndex((ushort)i0); d.SetNextIndex((ushort)o0); d.SetNextIndex((ushort)i1);
                        d.SetNextIndex((ushort)i1); d.SetNextIndex((ushort)o0); d.SetNextIndex((ushort)o1);
                    }
            };
            // The mesh depends on the element's size, so it is repainted after every layout
            // change.
            el.RegisterCallback<GeometryChangedEvent>(_ => el.MarkDirtyRepaint());
            host.Insert(0, el);
            return el;
        }

        public static void SetSelectionGlow(VisualElement host, bool on, Color color,
            float radius = 12f, float spread = 13f, float peakAlpha = 0.55f)
        {
            // Reuses the first child with the sel-glow class. Later calls only change its opacity,
            // so the color and sizes given when it was created are kept.
            if (host == null) return;
            VisualElement g = null;
            for (int i = 0; i < host.childCount; i++)
                if (host[i].ClassListContains("sel-glow")) { g = host[i]; break; }
            if (g == null)
            {
                // A glow is created only when turning it on, and turning it off hides it without
                // removing it.
                if (!on) return;
                g = AddGlow(host, color, spread, radius, peakAlpha);
                g.AddToClassList("sel-glow");
                g.style.opacity = 0f;
                // Created at opacity 0 and raised to 1 on a later scheduled tick, so it does not
                // appear at full opacity on its first frame.
                g.schedule.Execute(() => g.style.opacity = 1f);
                return;
            }
            g.style.opacity = on ? 1f : 0f;
        }
    }
}
