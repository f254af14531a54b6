using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using static NewUI.UITK;

namespace NewUI
{
    public static partial class UITK
    {
        // First on-screen document with styles, other than the excluded one.
        public static UIDocument FindScreenHostDocument(UIDocument exclude = null)
        {
            // Documents that render to a texture, or have no style sheets, are skipped. With no
            // match the result is null.
            return UnityEngine.Object.FindObjectsOfType<UIDocument>()
                .FirstOrDefault(d => d != exclude && d.panelSettings != null
                    && d.panelSettings.targetTexture == null
                    && d.rootVisualElement != null && d.rootVisualElement.styleSheets.count > 0);
        }

        // ScrollTo needs a resolved viewport; scrolling a detached element raises.
        public static void SafeScrollTo(ScrollView sv, VisualElement child)
        {
            if (sv == null || child == null) return;
            // A detached view, or a child outside its content, is ignored rather than scrolled.
            if (sv.panel == null || !sv.contentContainer.Contains(child)) return;
            // Until layout has resolved, the viewport size is NaN. The call retries on the next
            // scheduler tick until it is laid out or detached.
            if (float.IsNaN(sv.contentViewport.layout.width) || float.IsNaN(sv.contentViewport.layout.height))
            { sv.schedule.Execute(() => SafeScrollTo(sv, child)); return; }
            sv.ScrollTo(child);
        }
        // Reserved for the sheet layer's nav column.
        public const float TopBarHeight = 54f;
        // Reserved on touch sheets for the floating OS hints row.
        public const float HintsHeight = 0f;

        // Desktop reference resolution. Width and height are blended with the match value, so the
        // falloff stays gentle on screens that are not 16:9.
        private const float DesktopRefW = 1920f;
        private const float DesktopRefH = 1080f;
        private const float DesktopMatch = 0.5f; // blend between width & height scaling; 0.5 = balanced

        // Base desktop UI grow factor: above 1 the desktop UI is drawn larger.
        private const float DesktopUIGrowBase = 1.1f;

        // ---- Landscape layout --------------------
        // Lerp(log2 W, log2 H, match): lower match = more weight on height = flatter falloff.
        private const float LandscapeRefW = 932f;
        private const float LandscapeRefH = 430f;
        private const float LandscapeMatch = 0.3f;

        // Multiplies the landscape reference resolution, making the landscape UI smaller.
        public const float LandscapeUIShrink = 1.99f;

        public const float FightUIGrow = 1.2f;
        public const float RiftUIGrow = 1.35f;

        // Screen the aspect-fit scale is calibrated against.
        private const float CalibrationW = 1920f;
        private const float CalibrationH = 1080f;

        // An app document's canvas never gets smaller than these (divided by the text-size budget):
        // the UI stops growing where the screen has no more room for it.
        private const float MinAppCanvasW = 578f;
        private const float MinAppCanvasH = 600f;

        // Minimum canvas width of the landscape fight documents.
        private const float MinFightCanvasW = 900f;

        public const float SiteStackWidth = 992f;

        // Documents sorted at or above this are overlays; RaiseOverOpenDocuments stays below it.
        private const float OverlayOrderFloor = 2900f;

        // Portrait app reference resolution and match.
        public const int AppRefW = 430;
        public const int AppRefH = 932;
        public const float AppMatch = 0.7f;

        // width / height for the portrait (SAFE) phone layout — the target proportion.
        public const float REF_ASPECT = 0.4090909f;

        // Labels with this class are known to fit on one line and never marquee.
        private const string OneLineClass = "one-line";

        private const int LikeBurstHearts = 6;
        private const string MarqueeOnClass = "marquee-on";
        private static System.Reflection.PropertyInfo computedStyleProp;
        private static Dictionary<string, Sprite> s_sheet;
        private static Sprite _crownSprite;
        private static Sprite _rewardSprite;
        private static Sprite _ccpassSprite;
        public const string BackGoldClass = "back-gold";
        private static Sprite _clintzSprite;
        private static Sprite _creditsSprite;
        private const long WalletTweenMs = 350L;
        private const float NameShadowAngleDeg = -80f;
        private const float NameShadowSmallPx = 2f;
        private const float NameShadowLargePx = 3f;
        private const float NameShadowLargeFrom = 14f;
        public const string GoldReliefClass = "gold-relief";
        private const string GoldHeldClass = "gold-held";
        public const float DragSlop = 6f;
        private const string PillAutoClass = "pill-auto";
        private const float GRAY_LOW_MEMORY_MAX = 1024f;
        public const int STAGE_MSAA = 4;
        private static Dictionary<string, Sprite> _spriteByName;
        private static float screenTopInset;
        private const float DesktopWheelStep = 60f;
        public static float SimulatedKeyboardHeight;
        private static Transform _cardArtLoaders;

        public static float CurrentRailWidth => UiKit.CurrentRailWidth;

        // Text-size setting index → scale factor.
        public static float TextSizeScale
        {
            get
            {
                var s = SettingsMng.Instance;
                if (s == null) return 1f;
                // The clamp keeps an out-of-range stored index from throwing. A missing settings
                // instance counts as scale 1.
                return TextSizeFactors[Mathf.Clamp(s.CurrentTextSizeIndex, 0, TextSizeFactors.Length - 1)];
            }
        }

        public static float DesktopUIGrow => DesktopUIGrowBase * TextSizeScale;

        public static void ApplyLandscapeUIShrink(UIDocument doc) => ApplyLandscapeUIShrink(doc, 1f);

        public static void ApplyLandscapeUIShrink(UIDocument doc, float grow)
        {
            if (doc == null || doc.panelSettings == null) return;
            var ps = doc.panelSettings;
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            ps.match = LandscapeMatch;
            // The floor keeps a zero or negative grow from dividing by zero.
            float factor = Mathf.Max(0.01f, grow);
            // Example: with grow 1 the reference is 1855x856 (932 and 430 times 1.99). A grow of
            // 1.2 divides that to 1546x713, which draws the UI larger.
            ps.referenceResolution = new Vector2Int(
                Mathf.RoundToInt(LandscapeRefW * LandscapeUIShrink / factor),
                Mathf.RoundToInt(LandscapeRefH * LandscapeUIShrink / factor));
            ApplyScaleRange(ps, new Vector2(MinFightCanvasW, 0f));
        }

        /// <summary>
        /// Scale is blended in log2 space, which makes it a weighted geometric mean. Example: a
        /// 1920x1080 screen against a 1745x982 reference gives about 1.1 for any match. A
        /// degenerate size yields 1.
        /// </summary>
        static float ScaleFor(float screenW, float screenH, Vector2Int reference, float match)
        {
            if (reference.x <= 0 || reference.y <= 0 || screenW <= 0f || screenH <= 0f) return 1f;
            // A zero screen size was rejected above, so the logarithm argument is always positive
            // here.
            float byW = Mathf.Log(screenW / reference.x, 2f);
            float byH = Mathf.Log(screenH / reference.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(byW, byH, match));
        }

        // scaleMode is ScaleWithScreenSize, so ScaleFor(screen, reference) is the scale UI Toolkit
        // applies by itself. The wanted scale is at least that, and at most the calibrated aspect-fit
        // scale, unless the minimum canvas size caps it lower.
        static float ResolveScale(Vector2Int reference, float match, Vector2 minCanvas)
        {
            // UI Toolkit already applies this scale on its own because scaleMode is
            // ScaleWithScreenSize; a zero or negative result falls back to 1.
            float s = ScaleFor(Screen.width, Screen.height, reference, match);
            if (s <= 0f) return 1f;
            // Windowed displays raise the upper bound, so a window on a large or high-DPI monitor
            // may grow up to twice the calibrated scale.
            float aspUI = ScaleFor(CalibrationW, CalibrationH, reference, match) * WindowedDisplayFactor;
            float budget = BudgetScaleFor(reference);
            // Without a minimum width, the aspect-fit scale is the only cap. Example: a 1200 px
            // wide screen with a 578 minimum and a budget of 1 allows at most about 2.08.
            float minUI = minCanvas.x > 0f ? Screen.width * budget / minCanvas.x : aspUI;
            if (minCanvas.y > 0f) minUI = Mathf.Min(minUI, Screen.height * budget / minCanvas.y);
            // The smaller of the two caps wins, but the result never drops below UI Toolkit's own
            // scale, so the canvas is never larger than the reference would give.
            return Mathf.Max(s, Mathf.Min(aspUI, minUI));
        }

        internal static float WindowedDisplayFactor
        {
            get
            {
                if (Screen.fullScreen) return 1f;
                // Example: a 2160-pixel-high monitor gives 2. A 144 dpi screen gives 1.5. The
                // result is clamped to the range 1 to 2.
                float byRes = Screen.currentResolution.height / CalibrationH;
                float byDpi = Screen.dpi > 0f ? Screen.dpi / 96f : 1f;
                return Mathf.Clamp(Mathf.Max(byRes, byDpi), 1f, 2f);
            }
        }

        static float BudgetScaleFor(Vector2Int reference)
        {
            // Only the desktop reference is widened by the text-size setting. Any other reference,
            // such as landscape, uses a budget of 1.
            if (reference != DesktopReference) return 1f;
            return TextSizeScale;
        }

        static void ApplyScaleRange(PanelSettings ps, Vector2 minCanvas)
        {
            float s = ScaleFor(Screen.width, Screen.height, ps.referenceResolution, ps.match);
            if (s <= 0f) { ps.scale = 1f; return; }
            // ps.scale multiplies UI Toolkit's built-in scale, so dividing by s makes the final
            // on-screen scale equal the resolved one.
            ps.scale = ResolveScale(ps.referenceResolution, ps.match, minCanvas) / s;
            // Remembering the minimum canvas per panel lets the refresh methods reapply the same
            // rule later. Panels that were never passed through here are skipped by them.
            panelMinCanvas[ps] = minCanvas;
            // Keep a watcher running that re-applies the scale when the window changes.
            if (Application.isPlaying) UIScaleWatcher.Ensure();
        }

        // Width of the app canvas in UI units.
        public static float CanvasWidth => Screen.width / ResolveScale(DesktopReference, DesktopMatch, AppMinCanvas);

        // Desktop reference resolution shrunk by the desktop grow factor.
        private static Vector2Int DesktopReference => new Vector2Int(
            Mathf.RoundToInt(DesktopRefW / DesktopUIGrow), Mathf.RoundToInt(DesktopRefH / DesktopUIGrow));

        // Canvas width at the desktop reference; narrower canvases are compact.
        public static float CompactCanvasWidth => DesktopRefW / DesktopUIGrow;

        // True when the app canvas is narrower than the desktop reference width.
        public static bool IsCompact => CanvasWidth < CompactCanvasWidth - 1f;

        // Fires when document scales are re-applied, so CanvasWidth/IsCompact may have changed.
        // Subscribers should drop every cached CanvasWidth/IsCompact-derived sizing and re-query.
        public static event Action OnCompactChanged;
        internal static void RaiseCompactChanged() { if (OnCompactChanged != null) OnCompactChanged(); }

        // Re-run ApplyScaleRange for every open document whose panel was scaled before.
        internal static void RefreshScaleForOpenDocuments()
        {
            var applied = new System.Collections.Generic.HashSet<PanelSettings>();
            foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>(true))
            {
                if (d == null || d.panelSettings == null) continue;
                // Several documents can share one PanelSettings, so each panel is rescaled once.
                if (!applied.Add(d.panelSettings)) continue;
                Vector2 minC;
                if (panelMinCanvas.TryGetValue(d.panelSettings, out minC))
                    ApplyScaleRange(d.panelSettings, minC);
            }
        }

        // Desktop content rail placement for sheet screens.
        public static void ApplyScreenLandscape(ScrollView scroll)
        {
            if (scroll == null) return;
            scroll.style.marginLeft = CurrentRailWidth;
            scroll.style.marginBottom = 0f;
            scroll.contentContainer.AddToClassList("screen-content--land");
            if (IsCompact) scroll.contentContainer.AddToClassList("screen-content--compact");
        }

        // Desktop scale for app documents: the desktop reference shrunk by the grow factor,
        // with the app's minimum canvas size.
        public static void ApplyDesktopUIScale(UIDocument doc)
        {
            if (doc == null || doc.panelSettings == null) return;
            if (doc.rootVisualElement != null) doc.rootVisualElement.AddToClassList("ui--land");
            var ps = doc.panelSettings;
            ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            ps.match = DesktopMatch;   // geometric-mean: visible ratio = (h/W)^0.5
            ps.referenceResolution = new Vector2Int(
                Mathf.RoundToInt(DesktopRefW / DesktopUIGrow), Mathf.RoundToInt(DesktopRefH / DesktopUIGrow));
            ApplyScaleRange(ps, AppMinCanvas);
        }

        // Re-apply scale to every open document, then notify OnCompactChanged.
        public static void ReapplyDesktopUIScale()
        {
            var applied = new System.Collections.Generic.HashSet<PanelSettings>();
            foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>(true))
            {
                if (d == null || d.panelSettings == null) continue;
                if (!applied.Add(d.panelSettings)) continue; // several documents
                                                             // can share one panel
                Vector2 minC;
                if (!panelMinCanvas.TryGetValue(d.panelSettings, out minC)) continue;
                // App panels go back through ApplyDesktopUIScale, so a changed text-size setting
                // rebuilds their reference resolution and does not only rescale it.
                if (minC == AppMinCanvas) ApplyDesktopUIScale(d);
                else ApplyScaleRange(d.panelSettings, minC);
            }
            // This is raised after every panel is updated, so subscribers re-query values that are
            // already current.
            RaiseCompactChanged();
        }

        public static bool WideLayout => !IsCompact;
        public static bool PhoneLayout => TouchFirst && !DisplayProfile.IsTabletScreen();
        public static bool TouchFirst => false;

        // Moves the document onto the open sheet's panel; returns the panel it had, or null if nothing changed.
        public static PanelSettings JoinOpenSheetPanel(UIDocument doc)
        {
            var sheet = MessagingView.OpenSheetDocument;
            if (doc == null || sheet == null) return null;
            // Null is returned when nothing moved, which LeaveSheetPanel then treats as nothing to
            // undo.
            if (sheet.panelSettings == null || sheet.panelSettings == doc.panelSettings) return null;
            var previous = doc.panelSettings;
            doc.panelSettings = sheet.panelSettings;
            return previous;
        }

        // Sorts the document above every visible, pickable document on its panel, staying below the overlays.
        public static void RaiseOverOpenDocuments(UIDocument doc, float baseOrder)
        {
            if (doc == null) return;
            float order = baseOrder;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            {
                // Overlays and documents on other panels do not affect the order.
                if (d == doc || d.panelSettings != doc.panelSettings || d.sortingOrder >= OverlayOrderFloor) continue;
                var root = d.rootVisualElement;
                if (root != null && root.panel != null && root.pickingMode != PickingMode.Ignore
                    && root.resolvedStyle.display != DisplayStyle.None)
                    order = Mathf.Max(order, d.sortingOrder + 1f);
            }
            // The clamp keeps the raised document below the overlay floor even when the open
            // documents already sit close to it.
            doc.sortingOrder = Mathf.Min(order, OverlayOrderFloor - 1f);
        }

        // Undoes JoinOpenSheetPanel.
        public static void LeaveSheetPanel(UIDocument doc, ref PanelSettings previous)
        {
            if (previous == null) return;
            if (doc != null) doc.panelSettings = previous;
            // Clearing the caller's field makes a second call a no-op. The panel is restored only
            // once.
            previous = null;
        }

        public static void ApplyAppPanelContract(UIDocument doc)
        {
            ApplyDesktopUIScale(doc);
        }

        // Vertical sheet scroller with hidden scrollbars and drag scrolling.
        public static ScrollView SheetScroll(string extraContentClasses = null)
        {
            var sv = new ScrollView(ScrollViewMode.Vertical)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            sv.contentContainer.AddToClassList("sheet-content");
            AddClasses(sv.contentContainer, extraContentClasses);
            EnableDragScroll(sv);
            return sv;
        }

        public static float AspectScale => UiKit.AspectScale;

        public static VisualElement E(string classes = null, params VisualElement[] children)
        {
            var ve = new VisualElement();
            AddClasses(ve, classes);
            foreach (var c in children) if (c != null) ve.Add(c);
            KeepCapsule(ve);
            UrSkin.AttachIfSkinnable(ve, classes);
            return ve;
        }

        // Mark a row's two outer children so the theme can soften only the outer corners. Call once after the
        // last child is in place.
        public static void MarkEnds(VisualElement row)
        {
            if (row == null) return;
            int n = row.childCount;
            for (int i = 0; i < n; i++)
            {
                // Every child is rewritten, so calling this again after children change corrects
                // stale first or last marks. A single child gets both.
                row[i].EnableInClassList("first", i == 0);
                row[i].EnableInClassList("last", i == n - 1);
            }
        }

        // A rounded shape stays a capsule: on every GeometryChanged the radius is clamped to half the smaller
        // side, so a pill is exactly half its height, yet a radius smaller than the cap stays as it was set.
        static void KeepCapsule(VisualElement ve)
        {
            ve.RegisterCallback<GeometryChangedEvent>(ClampRadius);
        }

        static void ClampRadius(GeometryChangedEvent e)
        {
            var ve = (VisualElement)e.currentTarget;
            float cap = Mathf.Min(e.newRect.height, e.newRect.width) * 0.5f;
            // The negated comparison also rejects NaN sizes before the first layout.
            if (!(cap > 0f)) return;
            var r = ve.resolvedStyle;
            float a = r.borderTopLeftRadius, b = r.borderTopRightRadius, c = r.borderBottomLeftRadius, d = r.borderBottomRightRadius;

            RadiusClamp st;
            if (!_radii.TryGetValue(ve, out st))
            {
                // Elements whose radii already fit are not tracked at all, so plain boxes cost no
                // state.
                if (a <= cap + 0.01f && b <= cap + 0.01f && c <= cap + 0.01f && d <= cap + 0.01f) return;
                st = new RadiusClamp();
                _radii.Add(ve, st);
            }
            // Our own writes change the resolved radius, so a reading matching our last write says nothing new;
            // only a reading that isn't that is a fresh authored radius.
            if (st.Set == null || Mathf.Abs(a - st.Set[0]) > 0.01f || Mathf.Abs(b - st.Set[1]) > 0.01f ||
                Mathf.Abs(c - st.Set[2]) > 0.01f || Mathf.Abs(d - st.Set[3]) > 0.01f)
                st.Own = new[] { a, b, c, d };

            // Clamping from Own, not from the current reading, lets a radius grow back to its
            // authored value when the element gets larger. Example: authored 40, height 20 gives
            // 10; height 100 gives 40 again.
            st.Set = new[] { Mathf.Min(st.Own[0], cap), Mathf.Min(st.Own[1], cap), Mathf.Min(st.Own[2], cap), Mathf.Min(st.Own[3], cap) };
            ve.style.borderTopLeftRadius = st.Set[0]; ve.style.borderTopRightRadius = st.Set[1];
            ve.style.borderBottomLeftRadius = st.Set[2]; ve.style.borderBottomRightRadius = st.Set[3];
        }

        // Online/offline dot, styled by uss (.pdot, .on).
        public static VisualElement PresenceDot(bool online, string extraClasses = null)
        {
            var d = E("pdot" + (online ? " on" : ""));
            AddClasses(d, extraClasses);
            d.tooltip = online ? T._("Online") : T._("Offline");
            return d;
        }

        // Small friend badge; null when the player is not a friend.
        public static VisualElement FriendBadge(Player p, bool withLabel = false, string extraClasses = null)
        {
            if (p == null || !p.IsFriend) return null;
            var d = L("fa friend-badge", "\uF500" + (withLabel ? " " + T._("Friend") : ""));
            AddClasses(d, extraClasses);
            d.tooltip = T._("Friend");
            return d;
        }

        public static Label L(string classes, string text = "")
        {
            var l = new Label(text);
            AddClasses(l, classes);
            KeepCapsule(l);
            AutoMarquee(l);
            UrSkin.AttachIfSkinnable(l, classes);
            return l;
        }

        // Arms a label whose text may outgrow its box, recomputing on each layout pass and each text change.
        // No-op on labels that opt out with the one-line class.
        // Called by L(); for a label that already existed, call this once after it is in the tree.
        public static void AutoMarquee(Label l)
        {
            // A label that gets the one-line class after this call stays armed.
            if (l == null || l.ClassListContains(OneLineClass)) return;
            EventCallback<GeometryChangedEvent> check = null;
            EventCallback<ChangeEvent<string>> retext = null;
            // Both layout changes and text changes refit, because either can make the text
            // overflow.
            check = evt => UrMarquee.Refit(l);
            retext = evt => UrMarquee.Refit(l);
            l.RegisterCallback(check);
            l.RegisterCallback(retext);
        }

        // Clicks that close something play the close cue, so opening and closing sound different.
        public static void ClickSFX() { ClickSFX(null); }
        public static void ClickSFX(VisualElement button)
        {
            if (SoundMng.Instance == null) return;
            // Deck action buttons play no click sound here.
            if (button != null && button.ClassListContains("cc-act-deck")) return;
            SoundMng.Instance.PlaySFX(button != null && IsCloseControl(button) ? "ui_close" : "ui_btn", 1f);
        }

        static bool IsCloseControl(VisualElement b)
        {
            // Info badges play the plain UI cue, not the close cue.
            if (b.ClassListContains("sh-info") || b.ClassListContains("slot-info")) return false;
            foreach (var cl in b.GetClasses())
                if (cl == "sh-close" || cl == "back-gold" || cl.EndsWith("-close") || cl.EndsWith("-back")) return true;
            return false;
        }

        // Keeps a spaced ? ! : ; from wrapping onto a line of its own: the space before it becomes a
        // no-break space.
        public static string KeepPunctuation(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only a single ASCII space directly before the mark is replaced. Example: "Prêt ?"
            // becomes "Prêt" followed by a no-break space and "?".
            return s.Replace(" ?", "\u00A0?").Replace(" !", "\u00A0!")
                    .Replace(" :", "\u00A0:").Replace(" ;", "\u00A0;");
        }

        // Button that opens an emoji picker; the choice is inserted at the target's caret.
        public static Label SmileyButton(TextField target)
        {
            // btn is declared first so the click handler can anchor the tip to the button it
            // belongs to.
            Label btn = null;
            btn = Btn("smiley-btn", "\uF118", () =>
            {
                // The grid is rebuilt on every click, so the staff codes reflect the current
                // player each time.
                var grid = E("smiley-grid");
                foreach (var s in PickerSmileys)
                {
                    var face = s;
                    var cell = L("smiley-cell", face);
                    OnClick(cell, () => InsertAtCaret(target, face));
                    grid.Add(cell);
                }
                // Staff smileys are codes: the cell shows them rendered and inserts the code itself.
                var me = PlayerMng.Instance != null ? PlayerMng.Instance.Player : null;
                foreach (var code in StaffSmileys.CodesFor(me))
                {
                    var c = code;
                    var cell = E("smiley-cell smiley-cell--staff");
                    cell.Add(StaffSmileys.LinkedRichText("smiley-staff", c, me, 14));
                    // Spaces around the code keep it separate from the surrounding words.
                    OnClick(cell, () => InsertAtCaret(target, " " + c + " "));
                    grid.Add(cell);
                }
                BdTip.ShowCustom(btn, null, grid);
            });
            return btn;
        }

        // Inserts at the caret when the target has one (otherwise appends), then puts the caret just after the
        // inserted text.
        static void InsertAtCaret(TextField field, string text)
        {
            var v = field.value ?? "";
            int i = field.cursorIndex;
            // A caret at 0 or past the end appends, so the first insert into a field that was
            // never focused goes to the end.
            if (i <= 0 || i > v.Length) i = v.Length;
            field.value = v.Insert(i, text);
            field.Focus();
            int caret = i + text.Length;
            // An empty range places the caret after the inserted text without selecting it.
            field.SelectRange(caret, caret);
        }

        public static VisualElement Countdown(Func<long> secondsLeft, bool compact = false, string classes = null, Action onZero = null)
        {
            var row = E(string.IsNullOrEmpty(classes) ? "cd" : "cd " + classes);
            Label[] nums = new Label[3], units = new Label[3];
            var boxes = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                boxes[i] = E("cd-box");
                nums[i] = L("cd-n komik", "");
                units[i] = L("cd-u", "");
                boxes[i].Add(nums[i]);
                boxes[i].Add(units[i]);
                row.Add(boxes[i]);
            }
            bool fired = false;
            Action hmr = () =>
            {
                // Negative remaining time shows as zero. onZero fires once, on the first tick at
                // or below zero, including the first synchronous call.
                long t = Math.Max(0L, secondsLeft());
                if (!fired && t <= 0) { fired = true; if (onZero != null) onZero(); }
                long h = t / 3600, m = (t % 3600) / 60, s = t % 60;
                string n;
                // Example: 59 seconds shows "0:59", 3725 shows "1:02:05", and 90000 shows "1d".
                if (t < 60) n = s.ToString("0:00");
                else if (t < 3600) n = m + ":" + s.ToString("00");
                else if (t < 24 * 3600) n = h + ":" + m.ToString("00") + ":" + s.ToString("00");
                else {
                    long d = t / 86400;
                    // Hours are recomputed within the day here. The hour and minute boxes in the
                    // days layout show "·" placeholders rather than numbers.
                    h = (t % 86400) / 3600;
                    // Two digits bound the width (99d).
                    n = Math.Min(d, 99) + "d";
                }
                nums[0].text = n;
                // With compact set, only the first number is updated. Units and box visibility
                // stay as the last non-compact tick left them.
                if (!compact && t < 60) { units[0].text = T._("Seconds"); units[1].text = "\u00B7"; units[2].text = "\u00B7"; return; }
                if (compact) return;
                if (t < 3600) { units[0].text = T._("Minutes"); boxes[1].style.display = DisplayStyle.None; boxes[2].style.display = DisplayStyle.None; return; }
                if (t < 24 * 3600) { units[0].text = T._("Hours"); nums[1].text = m.ToString("00"); units[1].text = T._("Minutes"); boxes[1].style.display = DisplayStyle.Flex; boxes[2].style.display = DisplayStyle.None; }
                else { nums[1].text = "\u00B7"; nums[2].text = "\u00B7"; units[0].text = T._("Days"); units[1].text = T._("Hours"); units[2].text = T._("Minutes"); boxes[1].style.display = DisplayStyle.Flex; boxes[2].style.display = DisplayStyle.Flex; }
            };
            // The first call fills the labels right away, so the row never shows empty for its
            // first second.
            hmr();
            // The scheduler is tied to the row, so ticking only runs while the row is attached to
            // a panel.
            row.schedule.Execute(hmr).Every(1000);
            return row;
        }

        // Every like gets a little burst: the tapped heart jumps while light hearts rise from
        // behind it and fade — pointer-transparent, and removed afterwards.
        public static void LikeBurst(VisualElement heart)
        {
            // A detached heart has no panel root to climb to, so no burst is shown.
            if (heart == null || heart.panel == null) return;

            heart.AddToClassList("like-pop");
            // 220 ms matches the pop class's own short animation, after which the class is cleared
            // so the next like can replay it.
            heart.schedule.Execute(() => heart.RemoveFromClassList("like-pop")).StartingIn(220);

            var host = heart;                       // climb to the child of the panel root
            while (host.parent != null && host.parent != heart.panel.visualTree)   // so the fliers
                host = host.parent;                 // are not clipped by the heart's containers
            Vector2 c = heart.worldBound.center;
            // The fliers are positioned in the host's local space, so the heart's world center is
            // converted first.
            Vector3 p = host.WorldToLocal(c);

            // Plain text with the "fas" class, no rich text.
            for (int i = 0; i < LikeBurstHearts; i++)
            {
                // Ignoring picking keeps the fliers from catching taps meant for the heart or the
                // content under it.
                var x = new Label("\uF004") { pickingMode = PickingMode.Ignore };
                x.AddToClassList("fas");
                x.AddToClassList("like-fly");
                x.style.left = p.x;
                x.style.top = p.y;
                host.Add(x);
                // A negative dy makes every flier rise. Example: dx 20 and dy -100 end 20 right
                // and 100 up, offset by the -8 centering shift.
                float dx = UnityEngine.Random.Range(-38f, 38f), dy = UnityEngine.Random.Range(-70f, -120f);
                float size = UnityEngine.Random.Range(0.6f, 1.15f);
                int dur = UnityEngine.Random.Range(560, 820);
                x.experimental.animation.Start(0f, 1f, dur, (e, t) =>
                {
                    // 1-(1-t)^2 starts fast and slows down. At t=0.5 it is already 75% of the way.
                    float u = 1f - (1f - t) * (1f - t);   // ease-out rise
                    e.style.translate = new Translate(-8f + dx * u, -8f + dy * u);
                    // The size grows in over the first 20% of the time. The opacity fades linearly
                    // from 55% to fully clear at the end.
                    float s = size * (t < 0.2f ? t / 0.2f : 1f);
                    e.style.scale = new Scale(new Vector2(s, s));
                    e.style.opacity = t < 0.55f ? 1f : 1f - (t - 0.55f) / 0.45f;
                }).OnCompleted(() => x.RemoveFromHierarchy());
            }
        }

    }
}
