using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// DALRARIX GAME UI SKIN (UITK) — bakes the border + drop shadow of skinned
    /// game-UI elements into a 9-sliced texture. The look comes from --skin-* custom
    /// properties: radius, outline/gap/ring widths and colors, fill gradient, drop
    /// shadow offset and color.
    ///
    /// Pressed state drops the shadow and sinks the element by the shadow offset.
    /// Elements carrying their own background art (USS, code, sprite, render texture,
    /// vector image) count as foreign and are never touched.
    /// </summary>
    public static class UrSkin
    {
        // ── Triggers ── (class names that opt an element into the skin)
        private static readonly string[] Triggers =
        {
            "btn", "gbtn", "sh-close", "back-gold", "card", "go", "gold-relief",
            "ur-skin", "qb", "mks-buy", "dks-btn", "bcbuy", "dkm-act", "menu-btn",
            "chud-gg-btn", "w-arrow", "smiley-btn", "st-more"
        };

        private static readonly CustomStyleProperty<float> PRadius =
            new CustomStyleProperty<float>("--skin-radius");
        private static readonly CustomStyleProperty<float> POutline =
            new CustomStyleProperty<float>("--skin-outline");
        private static readonly CustomStyleProperty<float> PGap = new CustomStyleProperty<float>("--skin-gap");
        private static readonly CustomStyleProperty<float> PRing = new CustomStyleProperty<float>("--skin-ring");
        private static readonly CustomStyleProperty<float> PShadowX =
            new CustomStyleProperty<float>("--skin-shadow-x");
        private static readonly CustomStyleProperty<float> PShadowY =
            new CustomStyleProperty<float>("--skin-shadow-y");
        private static readonly CustomStyleProperty<Color> COutline =
            new CustomStyleProperty<Color>("--skin-outline-color");
        private static readonly CustomStyleProperty<Color> CGap = new CustomStyleProperty<Color>("--skin-gap-color");
        private static readonly CustomStyleProperty<Color> CRing =
            new CustomStyleProperty<Color>("--skin-ring-color");
        private static readonly CustomStyleProperty<Color> CFillTop =
            new CustomStyleProperty<Color>("--skin-fill-top");
        private static readonly CustomStyleProperty<Color> CFillBottom =
            new CustomStyleProperty<Color>("--skin-fill-bottom");
        private static readonly CustomStyleProperty<Color> CShadow =
            new CustomStyleProperty<Color>("--skin-shadow-color");

        // ── Border look ──
        private struct Look
        {
            /// <summary>
            /// Widths and offsets are in CSS px; any left unset in the style stays 0, so its band
            /// or shadow is skipped.
            /// </summary>
            public float Radius, Outline, Gap, Ring, ShadowX, ShadowY;
            public Color OutlineColor, GapColor, RingColor, FillTop, FillBottom, ShadowColor;

            /// <summary>
            /// Cache identity for a bake: floats are rounded to 0.1px, so looks that differ by less
            /// share one texture.
            /// </summary>
            public string Key()
            {
                return $"{Radius:0.0}|{Outline:0.0}|{Gap:0.0}|{Ring:0.0}|{ShadowX:0.0}|{ShadowY:0.0}|"
                    + ColorUtility.ToHtmlStringRGBA(OutlineColor) + "|" + ColorUtility.ToHtmlStringRGBA(GapColor)
                    + "|" + ColorUtility.ToHtmlStringRGBA(RingColor) + "|" + ColorUtility.ToHtmlStringRGBA(FillTop)
                    + "|" + ColorUtility.ToHtmlStringRGBA(FillBottom) + "|" + ColorUtility.ToHtmlStringRGBA(ShadowColor);
            }
        }

        /// <summary>
        /// Per-element skin state, held weakly so a dropped element takes its state with it.
        /// </summary>
        private sealed class State
        {
            public bool HasLook;
            public bool Foreign;                 // own background art → untouched
            public bool Pressed;
            public bool TranslateSet;
            public Look Look;
            public Texture2D Mine;
            /// <summary>
            /// Key of the texture now assigned; Apply returns early when it is unchanged, so
            /// geometry events don't rebake or restyle.
            /// </summary>
            public string AppliedKey;
            /// <summary>
            /// Captured on press only, so the pressed translate adds the shadow offset to the
            /// authored one rather than stacking presses.
            /// </summary>
            public Vector3 RestTranslate;        // pre-press translate
            public StyleTranslate RestInline;    // pre-press inline translate
        }

        private static readonly ConditionalWeakTable<VisualElement, State> states = new();
        /// <summary>
        /// Bakes are shared by every element with the same key and are never evicted; Apply rebakes
        /// an entry whose texture has been destroyed.
        /// </summary>
        private static readonly Dictionary<string, Baked> cache = new();

        public const string PressedClass = "ur-pressed";
        public const string PressFeelClass = "is-pressed";
        private sealed class Baked { public Texture2D Tex; public int L, T, R, B; }
        /// <summary>
        /// Textures are baked at 3x, and slice scale 1/3 maps them back, so a 1px rim spans 3
        /// texture pixels.
        /// </summary>
        private const int Supersample = 3;       // px physiques par px CSS
        private const float BodyX = 0f, BodyY = 0f;

        /// <summary>Attach the skin when one of the element's space-separated
        /// classes is a trigger.</summary>
        public static void AttachIfSkinnable(VisualElement ve, string classes)
        {
            if (ve == null || string.IsNullOrEmpty(classes))
                return;
            // Exact match per class token; a double space yields an empty token that matches no
            // trigger.
            foreach (string cls in classes.Split(' '))
                for (int i = 0; i < Triggers.Length; i++)
                    if (cls == Triggers[i])
                    {
                        Attach(ve);
                        return;
                    }
        }

        public static void Attach(VisualElement ve)
        {
            // Attaching twice is a no-op, so callbacks are never registered twice.
            if (ve == null || states.TryGetValue(ve, out _))
                return;

            states.Add(ve, new State());
            ve.RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            ve.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        /// <summary>Flip the baked pressed look.</summary>
        public static void SetPressed(VisualElement ve, bool pressed)
        {
            // Unskinned or unchanged elements are ignored, which lets the release handlers call
            // this unconditionally.
            if (ve == null || !states.TryGetValue(ve, out State st) || st.Pressed == pressed)
                return;
            if (pressed)
            {
                st.RestTranslate = ve.resolvedStyle.translate;   // remember authored offset
                st.RestInline = ve.style.translate;
            }
            st.Pressed = pressed;
            ve.EnableInClassList(PressedClass, pressed);
            Apply(ve, st);
        }

        public static bool IsSkinned(VisualElement ve)
        {
            return ve != null && states.TryGetValue(ve, out State st) && st.HasLook && !st.Foreign;
        }

        /// <summary>Wire the press feel on an element (attaching the skin too):
        /// skinned elements are pressed via <see cref="SetPressed"/>; everything
        /// else gets the quiet <see cref="PressFeelClass"/> class. Release, leave
        /// and capture loss undo both. Call once per element.</summary>
        public static void WirePress(VisualElement ve)
        {
            if (ve == null || pressWired.TryGetValue(ve, out _))
                return;
            // Marks the element before registering, so a repeated call adds no second set of
            // handlers.
            pressWired.Add(ve, null);
            Attach(ve);
            ve.RegisterCallback<PointerDownEvent>(_ =>
            {
                if (IsSkinned(ve)) SetPressed(ve, true);
                else ve.AddToClassList(PressFeelClass);
            });
            ve.RegisterCallback<PointerUpEvent>(_ => { SetPressed(ve, false); ve.RemoveFromClassList(PressFeelClass); });
            ve.RegisterCallback<PointerLeaveEvent>(_ => { SetPressed(ve, false); ve.RemoveFromClassList(PressFeelClass); });
            ve.RegisterCallback<PointerCaptureOutEvent>(_ => { SetPressed(ve, false); ve.RemoveFromClassList(PressFeelClass); });
        }

        private static readonly ConditionalWeakTable<VisualElement, object> pressWired = new();

        // ── Style resolution: read the look, detect foreign art ──
        private static void OnStyleResolved(CustomStyleResolvedEvent e)
        {
            var ve = (VisualElement)e.currentTarget;
            if (!states.TryGetValue(ve, out State st))
                return;
            var cs = e.customStyle;

            // The outline property is the marker for a skin look: without it nothing else is read.
            if (!cs.TryGetValue(POutline, out float outline))
            {
                // The look classes were removed (style swap / reused element) — drop
                // the baked border so the element never keeps a stale pill over art.
                if (st.HasLook)
                    Clear(ve, st);
                st.HasLook = false;
                return;
            }

            // Foreign art wins permanently for this resolve; a look already baked is cleared, the
            // look is left unread and Apply stays off.
            st.Foreign = HasForeignArt(ve, st);
            if (st.Foreign)
            {
                if (st.AppliedKey != null)
                    Clear(ve, st);
                return;
            }

            var look = new Look { Outline = outline };
            cs.TryGetValue(PRadius, out look.Radius);
            cs.TryGetValue(PGap, out look.Gap);
            cs.TryGetValue(PRing, out look.Ring);
            cs.TryGetValue(PShadowX, out look.ShadowX);
            cs.TryGetValue(PShadowY, out look.ShadowY);
            look.OutlineColor = Read(cs, COutline);
            look.GapColor = Read(cs, CGap);
            look.RingColor = Read(cs, CRing);
            look.FillTop = Read(cs, CFillTop);
            // A missing bottom color gives a flat fill of the top color rather than a fade to
            // clear.
            look.FillBottom = cs.TryGetValue(CFillBottom, out Color fb) ? fb : look.FillTop;
            look.ShadowColor = Read(cs, CShadow);
            st.Look = look;
            st.HasLook = true;
            Apply(ve, st);
        }

        private static Color Read(ICustomStyle cs, CustomStyleProperty<Color> p)
        {
            return cs.TryGetValue(p, out Color c) ? c : Color.clear;
        }

        /// <summary>True when something OTHER than our own baked texture occupies
        /// background-image — own USS art, a made-in-code Background, or a class
        /// toggled after init. Checks both the inline style and the resolved style.</summary>
        private static bool HasForeignArt(VisualElement ve, State st)
        {
            bool Other(Background bg, Texture2D mine)
            {
                // Our own baked texture is excluded, otherwise the skin would flag itself as
                // foreign after the first bake.
                return bg.texture != null && bg.texture != mine
                    || bg.sprite != null
                    || bg.renderTexture != null
                    || bg.vectorImage != null;
            }

            StyleBackground inline = ve.style.backgroundImage;
            // Inline style is checked only when it holds an explicit value; keyword states carry
            // no image.
            if (inline.keyword == StyleKeyword.Undefined && Other(inline.value, st.Mine))
                return true;
            return Other(ve.resolvedStyle.backgroundImage, st.Mine);
        }

        // ── Bake ──
        private static void OnGeometryChanged(GeometryChangedEvent e)
        {
            var ve = (VisualElement)e.currentTarget;
            if (states.TryGetValue(ve, out State st) && st.HasLook && !st.Foreign)
                Apply(ve, st);
        }

        private static void Apply(VisualElement ve, State st)
        {
            if (!st.HasLook || st.Foreign)
                return;
            // Foreign check again at apply time: classes can be toggled after Init
            // and a Background can arrive via a rule the hooks missed.
            if (HasForeignArt(ve, st))
            {
                if (st.AppliedKey != null)
                    Clear(ve, st);
                st.Foreign = true;
                return;
            }

            Vector2 layout = ve.layout.size;
            // Unlaid or sub-pixel layouts are skipped; a later GeometryChanged retries.
            if (float.IsNaN(layout.x) || float.IsNaN(layout.y) || layout.x < 1f || layout.y < 1f)
                return;   // relayout will fire GeometryChanged again

            // Rest state: drop foot. Pressed: no foot, the element sinks by the
            // shadow offset instead.
            Look k = st.Look;
            float footX = st.Pressed ? 0f : k.ShadowX;
            float footY = st.Pressed ? 0f : k.ShadowY;

            // Radius clamped to half the face size (or the border stack), rounded to 0.5px.
            float fit = layout.x - k.ShadowX, fit2 = layout.y - k.ShadowY;
            // The clamp cap is the larger of half the face's short side minus 0.5px and the border
            // stack, so a small element keeps a radius at least as wide as its bands. E.g. face
            // 40x20, stack 3: cap = max(3, 9.5) = 9.5.
            float stack = Mathf.Max(k.Outline + k.Gap + k.Ring, Mathf.Min(fit, fit2) * 0.5f - 0.5f);
            // Rounding to 0.5px keeps the cache key stable across tiny size changes.
            k.Radius = Mathf.Round(Mathf.Clamp(k.Radius, 0f, stack) * 2f) / 2f;
            k.ShadowX = footX;
            k.ShadowY = footY;

            // Pressed and rest get separate keys; the foot is zeroed when pressed, so the suffix
            // only separates looks whose shadow is already zero.
            string key = k.Key() + (st.Pressed ? "|p" : "");
            if (key == st.AppliedKey)
                return;

            if (!cache.TryGetValue(key, out Baked baked) || baked.Tex == null)
            {
                // The original shadow offset is passed as the foot so the pressed bake keeps the
                // same slice sizes as the rest bake.
                baked = Bake(k, st.Look.ShadowX, st.Look.ShadowY);
                cache[key] = baked;
            }

            st.Mine = baked.Tex;
            st.AppliedKey = key;
            ve.style.backgroundImage = Background.FromTexture2D(baked.Tex);
            ve.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            ve.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            ve.style.unitySliceLeft = baked.L;
            ve.style.unitySliceTop = baked.T;
            ve.style.unitySliceRight = baked.R;
            ve.style.unitySliceBottom = baked.B;
            ve.style.unitySliceScale = 1f / Supersample;
            // Fill and border are baked, so the USS background color and borders are cleared.
            ve.style.backgroundColor = Color.clear;
            // Border widths are zeroed so USS borders don't draw over or inset the baked ring.
            ve.style.borderLeftWidth = 0f;
            ve.style.borderTopWidth = 0f;
            ve.style.borderRightWidth = 0f;
            ve.style.borderBottomWidth = 0f;

            if (st.Pressed)
            {
                ve.style.translate = new StyleTranslate(new Translate(
                    st.RestTranslate.x + st.Look.ShadowX,
                    st.RestTranslate.y + st.Look.ShadowY));
                st.TranslateSet = true;
            }
            else if (st.TranslateSet)
            {
                // Only restores a translate this class set; an authored inline translate is left
                // alone when never pressed.
                ve.style.translate = st.RestInline;
                st.TranslateSet = false;
            }
        }

        private static void Clear(VisualElement ve, State st)
        {
            // Styles are reset unconditionally, but the image only when it is still our texture.
            if (st.Mine)
                if (ve.style.backgroundImage.value.texture == st.Mine)   // someone else's art → leave it
                    ve.style.backgroundImage = StyleKeyword.Null;
            ve.style.backgroundSize = StyleKeyword.Null;
            ve.style.backgroundRepeat = StyleKeyword.Null;
            ve.style.unitySliceLeft = StyleKeyword.Null;
            ve.style.unitySliceTop = StyleKeyword.Null;
            ve.style.unitySliceRight = StyleKeyword.Null;
            ve.style.unitySliceBottom = StyleKeyword.Null;
            ve.style.unitySliceScale = StyleKeyword.Null;
            ve.style.backgroundColor = StyleKeyword.Null;
            ve.style.borderLeftWidth = StyleKeyword.Null;
            ve.style.borderTopWidth = StyleKeyword.Null;
            ve.style.borderRightWidth = StyleKeyword.Null;
            ve.style.borderBottomWidth = StyleKeyword.Null;
            if (st.TranslateSet)
            {
                ve.style.translate = st.RestInline;
                st.TranslateSet = false;
            }

            st.Mine = null;
            st.AppliedKey = null;
        }

        private static Baked Bake(Look k, float footX, float footY)
        {
            // Slices cover the radius and the outline + gap + ring stack; the
            // right/bottom slices also hold the drop foot.
            float ringCss = Mathf.Max(k.Radius, k.Outline + k.Gap + k.Ring);
            // Left/top slices hold the corner or band stack, whichever is wider; right/bottom add
            // the foot. E.g. radius 6, stack 3, foot 2: L=T=6, R=B=8.
            int L = Mathf.CeilToInt(ringCss), T = L;
            int R = Mathf.CeilToInt(ringCss + footX), B = Mathf.CeilToInt(ringCss + footY);
            // The extra 1px column/row is the stretchable center between slices.
            int w = L + R + 1, h = T + B + 1;            // ≥ 2L+1, 2T+1 (valid slices)

            int pw = w * Supersample, ph = h * Supersample;
            var px = new Color32[pw * ph];
            float a = k.Outline, b = k.Outline + k.Gap, c = k.Outline + k.Gap + k.Ring;
            // The foot is the part of the texture outside the face rect; with a zero foot the face
            // fills the texture.
            float fw = w - footX, fh = h - footY;        // face rect (drop foot outside)

            for (int py = 0; py < ph; py++)
            {
                float y = (py + 0.5f) / Supersample;     // CSS px, top-left origin
                for (int x = 0; x < pw; x++)
                {
                    float cx = (x + 0.5f) / Supersample;
                    Color col = Color.clear;

                    // Drop shadow: the face shape offset by the shadow.
                    if (k.ShadowColor.a > 0f && (k.ShadowX > 0f || k.ShadowY > 0f))
                    {
                        float sd = SdRoundRect(cx - BodyX - k.ShadowX, y - BodyY - k.ShadowY, fw, fh, k.Radius);
                        float cover = Coverage(sd);
                        if (cover > 0f)
                            col = new Color(k.ShadowColor.r, k.ShadowColor.g, k.ShadowColor.b, cover * k.ShadowColor.a);
                    }

                    // Body.
                    float d = SdRoundRect(cx - BodyX, y - BodyY, fw, fh, k.Radius);
                    float bodyCover = Coverage(d);
                    if (bodyCover > 0f)
                    {
                        // Bands are laid inward from the edge: outline to a, gap to b, ring to c,
                        // then fill.
                        float depth = -d;                // distance from the edge, CSS px
                        // Fill gradient: top to bottom between 42% and 62% of the face height.
                        float fy = Mathf.Clamp01((y - BodyY) / fh);
                        // E.g. at 50% of face height the gradient blend is 0.4 before smoothing.
                        float num = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.42f, 0.62f, fy));
                        Color fill = Color.Lerp(k.FillTop, k.FillBottom, num);
                        Color bm = Color.Lerp(k.RingColor, fill, Step(depth, c));
                        bm = Color.Lerp(k.GapColor, bm, Step(depth, b));
                        bm = Color.Lerp(k.OutlineColor, bm, Step(depth, a));
                        bm.a *= bodyCover;
                        col = Over(bm, col);
                    }

                    // Rows are flipped because the texture origin is bottom-left while y runs from
                    // the top.
                    px[(ph - 1 - py) * pw + x] = col;
                }
            }

            var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released, so the pixels cannot be read back.
            tex.Apply(false, true);                      // immutable, GPU-only
            return new Baked { Tex = tex, L = L * Supersample, T = T * Supersample, R = R * Supersample, B = B * Supersample };
        }

        /// <summary>1-physical-px anti-aliasing from a signed distance (negative inside).</summary>
        private static float Coverage(float d)
        {
            // Coverage ramps across one physical pixel: d=0 gives 0.5, d=±1/6 CSS px gives 1 or 0.
            return Mathf.Clamp01(0.5f - d * Supersample);
        }

        /// <summary>Inside this band counts fully (edge crisp: antialiasing must
        /// never eat the 1px rim).</summary>
        private static float Step(float depth, float edge)
        {
            // A zero-width band is skipped fully, so its color never bleeds in.
            if (edge <= 0f)
                return 1f;
            return Mathf.Clamp01((depth - edge) * Supersample + 0.5f);
        }

        /// <summary>Straight-alpha over.</summary>
        private static Color Over(Color top, Color under)
        {
            float outA = top.a + under.a * (1f - top.a);
            if (outA <= 0f)
                return Color.clear;
            // Colors are weighted by alpha and divided back by the result alpha to stay straight
            // (non-premultiplied).
            Vector4 rgb = ((Vector4)top * top.a + (Vector4)under * (under.a * (1f - top.a))) / outA;
            return new Color(rgb.x, rgb.y, rgb.z, outA);
        }

        /// <summary>Signed distance to a round rect (x/y relative to the rect's
        /// top-left corner, negative inside).</summary>
        private static float SdRoundRect(float x, float y, float w, float h, float r)
        {
            // Radius capped at half the shorter side keeps the distance field valid.
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            float dx = Mathf.Abs(x - w * 0.5f) - (w * 0.5f - r);
            float dy = Mathf.Abs(y - h * 0.5f) - (h * 0.5f - r);
            float ax = Mathf.Max(dx, 0f), ay = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(ax * ax + ay * ay) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }
    }
}
