using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    // The method halves of UITK.Builders' state classes, the field half of UITK.EnumsAndMarquee's
    // MarqueeHost, and the drag, wheel and keyboard-inset helpers of UITK.SheetsAndCardArt.
    public static partial class UITK
    {
        #region One-line labels

        /// <summary>The clipped, scrolling copy of a one-line label that overflows.</summary>
        private sealed class ClipState
        {
            public readonly VisualElement box = new VisualElement { pickingMode = PickingMode.Ignore };
            public readonly Label text = new Label { pickingMode = PickingMode.Ignore };
        }

        private sealed partial class OneLineState
        {
            const float Period = 8f;
            float startedAt;

            /// <summary>Scrolls the label's text when it overflows its box, stops when it fits.</summary>
            public void Layout()
            {
                if (t.panel == null || string.IsNullOrEmpty(t.text)) { Stop(); return; }
                float width = t.contentRect.width;
                // No layout yet: the current state is kept.
                if (float.IsNaN(width) || width <= 1f) return;
                float over = t.MeasureTextSize(t.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x - width;
                if (over <= 1f) { Stop(); return; }
                shift = over;
                if (clip == null) Start();
                else clip.text.text = t.text;
            }

            void Start()
            {
                var rs = t.resolvedStyle;
                ink = rs.color;
                ownInk = t.style.color;
                ownShade = t.style.textShadow;
                shade = ComputedShadow(t);
                idleShowsLabel = false;
                ownW = t.style.width;
                ownH = t.style.height;
                parentW = t.parent != null ? t.parent.layout.width : 0f;
                t.style.width = t.layout.width;
                t.style.height = t.layout.height;
                clip = new ClipState();
                var box = clip.box;
                box.style.position = Position.Absolute;
                box.style.left = rs.paddingLeft; box.style.right = rs.paddingRight;
                box.style.top = rs.paddingTop; box.style.bottom = rs.paddingBottom;
                box.style.overflow = Overflow.Hidden;
                var run = clip.text;
                run.text = t.text;
                run.style.position = Position.Absolute;
                run.style.left = 0; run.style.top = 0; run.style.bottom = 0;
                run.style.marginLeft = 0; run.style.marginRight = 0;
                run.style.paddingLeft = 0; run.style.paddingRight = 0; run.style.paddingTop = 0; run.style.paddingBottom = 0;
                run.style.whiteSpace = WhiteSpace.NoWrap;
                run.style.unityTextAlign = TextAnchor.MiddleLeft;
                run.style.color = ink;
                run.style.textShadow = shade;
                run.style.fontSize = rs.fontSize;
                run.style.unityFontDefinition = rs.unityFontDefinition;
                run.style.unityFontStyleAndWeight = rs.unityFontStyleAndWeight;
                run.style.letterSpacing = rs.letterSpacing;
                box.Add(run);
                t.Add(box);
                // Only the scrolling copy is drawn.
                t.style.color = new Color(ink.r, ink.g, ink.b, 0f);
                t.style.textShadow = new StyleTextShadow(new TextShadow { color = new Color(0f, 0f, 0f, 0f) });
                startedAt = Time.realtimeSinceStartup;
                StartTicker();
            }

            void Stop()
            {
                runner?.Pause();
                runner = null;
                if (clip == null) return;
                clip.box.RemoveFromHierarchy();
                clip = null;
                t.style.color = ownInk;
                t.style.textShadow = ownShade;
                t.style.width = ownW;
                t.style.height = ownH;
            }

            /// <summary>About 60 steps a second while the label scrolls and is on a panel.</summary>
            public void StartTicker()
            {
                if (clip == null || runner != null || t.panel == null) return;
                tick ??= Step;
                runner = t.schedule.Execute(tick).Every(16);
            }

            // Hold, ease to the end, hold, ease back, over one period.
            void Step()
            {
                if (clip == null) return;
                float u = Mathf.Repeat(Time.realtimeSinceStartup - startedAt, Period) / Period;
                float ease = u < 0.2f ? 0f : u < 0.6f ? Mathf.SmoothStep(0f, 1f, (u - 0.2f) / 0.4f) : u < 0.8f ? 1f : Mathf.SmoothStep(1f, 0f, (u - 0.8f) / 0.2f);
                clip.text.style.translate = new Translate(-shift * ease, 0);
            }

            public void OnGeometryChanged(GeometryChangedEvent e)
            {
                // A parent resize makes the pinned width stale: rebuilt on the next tick.
                if (clip != null && t.parent != null && Mathf.Abs(t.parent.layout.width - parentW) >= 0.5f)
                {
                    Stop();
                    run ??= Layout;
                    t.schedule.Execute(run);
                    return;
                }
                Layout();
            }

            public void OnTextChanged(ChangeEvent<string> e)
            {
                if (e.target != t) return;
                run ??= Layout;
                t.schedule.Execute(run);
            }

            public void OnAttach(AttachToPanelEvent e)
            {
                watched = t.parent;
                Layout();
                StartTicker();
            }

            public void OnDetach(DetachFromPanelEvent e)
            {
                watched = null;
                Stop();
            }
        }

        #endregion

        #region Deck meta, countdown, wallet

        private sealed partial class DeckMetaState
        {
            /// <summary>Cards, stars, power and damages, and the deck's clans in the clan host.</summary>
            public void Refresh()
            {
                row.Clear();
                row.Add(DeckStat(Resources.Load<Sprite>("UITK/CardCountIcon"), d.NbCards));
                row.Add(DeckStat(SheetSprite("star"), d.Stars));
                row.Add(DeckStat(SheetSprite("strenght_centered_icon"), d.Power));
                row.Add(DeckStat(SheetSprite("damage_icon"), d.Damages));
                if (clansHost == null) return;
                clansHost.Clear();
                var seen = new HashSet<int>();
                foreach (var c in cards)
                {
                    var clan = c?.Clan;
                    if (clan == null || !seen.Add(clan.ID)) continue;
                    var ic = E("deck-clan");
                    var sp = ClansMng.Instance != null ? ClansMng.Instance.GetClanSpriteLow(clan, false) : null;
                    if (sp != null) ic.style.backgroundImage = new StyleBackground(sp);
                    clansHost.Add(ic);
                }
            }

            /// <summary>Redrawn once every card's data is in.</summary>
            public void OnCardLoaded()
            {
                if (--pending <= 0) Refresh();
            }
        }

        private sealed partial class CountdownState
        {
            /// <summary>The figures from the largest unit left, at most maxUnits of them (minutes and
            /// seconds always show at the end).</summary>
            public void Refresh()
            {
                long left = Math.Max(0L, endTimestamp - AcuteUtils.Timestamp);
                long[] v = { left / 86400, left % 86400 / 3600, left % 3600 / 60, left % 60 };
                int first = 0;
                while (first < 2 && v[first] == 0) first++;
                int last = Math.Min(3, first + Math.Max(1, maxUnits) - 1);
                for (int i = 0; i < 4; i++)
                {
                    bool shown = i >= first && i <= last;
                    cases[i].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                    if (shown) figs[i].text = i == 0 ? v[i].ToString() : v[i].ToString("00");
                }
            }
        }

        static event Action WalletsRefreshed;

        /// <summary>Every bound wallet label reads its balance again: an override of the shown
        /// balance (TopBarView.ClintzOverride) changes with no money change.</summary>
        public static void RefreshWallets() => WalletsRefreshed?.Invoke();

        private sealed partial class WalletBinding
        {
            long from, to;
            float startedAt;

            /// <summary>The label counts to the new balance.</summary>
            public void OnMoneyChanged()
            {
                long v = SafeGet(getter);
                if (v == (anim != null ? to : shown)) return;
                anim?.Pause();
                from = shown; to = v;
                startedAt = Time.realtimeSinceStartup;
                anim = lbl.schedule.Execute(() =>
                {
                    float k = Mathf.Clamp01((Time.realtimeSinceStartup - startedAt) * 1000f / WalletTweenMs);
                    shown = from + (long)Math.Round((to - from) * (double)k);
                    lbl.text = format(shown);
                    if (k >= 1f) { anim?.Pause(); anim = null; }
                }).Every(16);
            }

            public void OnDetach(DetachFromPanelEvent e)
            {
                Player.MoneyChanged -= OnMoneyChanged;
                WalletsRefreshed -= OnMoneyChanged;
                anim?.Pause();
                anim = null;
            }
        }

        #endregion

        #region Marquee

        private sealed partial class MarqueeHost
        {
            public Label t;
            public Label run;
            public float shift;
            public Color ink;
            public StyleColor ownInk;
            public StyleTextShadow ownShade;
            public TextShadow shade;
            public bool idleShowsLabel;
            public StyleLength ownW;
            public StyleLength ownH;
            public float parentW;
            public VisualElement clip;
            public MarqueeConductor.Runner runner;
            public IVisualElementScheduledItem tick;
            public VisualElement watched;

            /// <summary>Starts the marquee when the text overflows by more than a pixel, ends it
            /// when it fits or is gone; keeps the state while there is no layout yet.</summary>
            public void Refresh()
            {
                if (t.panel != null && !string.IsNullOrEmpty(t.text))
                {
                    float width = t.contentRect.width;
                    if (float.IsNaN(width) || width <= 1f) return;
                    float over = t.MeasureTextSize(t.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x - width;
                    if (over > 1f)
                    {
                        shift = over;
                        if (run == null) Enable();
                        else run.text = t.text;
                    }
                    else if (run != null) Disable();
                }
                else if (run != null) Disable();
            }
        }

        static readonly ConditionalWeakTable<Label, MarqueeHost> marquees = new ConditionalWeakTable<Label, MarqueeHost>();

        /// <summary>Fits the label's marquee to its text and box; the host is made on first use.</summary>
        internal static void RefitMarquee(Label l)
        {
            // One-line labels scroll by themselves.
            if (l == null || l.ClassListContains(OneLineClass)) return;
            if (!marquees.TryGetValue(l, out var host))
            {
                host = new MarqueeHost { t = l };
                marquees.Add(l, host);
                l.RegisterCallback<AttachToPanelEvent>(host.OnAttach);
                l.RegisterCallback<DetachFromPanelEvent>(host.OnDetach);
                if (l.panel != null) host.UpdateWatch();
            }
            host.Refresh();
        }

        #endregion

        #region Clint City clock

        /// <summary>The city's time with a sun or a moon; the host gets "night" at night. The
        /// callback hears each change between day and night (not the first reading).</summary>
        public static VisualElement ClintCityClock(string classes, Action<bool> onDayNightChanged = null)
        {
            var host = E("ccclock");
            AddClasses(host, classes);
            var ico = L("fa ccclock-ic", "");
            var time = L("ccclock-t komik", "");
            host.Add(ico);
            host.Add(time);
            bool? night = null;
            void Refresh()
            {
                if (DaytimeMng.Instance == null) return;
                time.text = DaytimeMng.Instance.ClintCityTime();
                bool now = !DaytimeMng.Instance.IsDay();
                if (night == now) return;
                bool first = !night.HasValue;
                night = now;
                ico.text = now ? "\uf186" : "\uf185";
                ico.EnableInClassList("fas", !now);
                host.EnableInClassList("night", now);
                if (!first) onDayNightChanged?.Invoke(now);
            }
            Refresh();
            host.schedule.Execute(Refresh).Every(1000);
            return host;
        }

        #endregion

        #region Drag and wheel scrolling


        // The pointer a drag holds (the mouse, or the first touch).
        static readonly int trackId = PointerId.mousePointerId;
        // Presses in the first moments of the program only become drags once they move.
        static readonly float PressSinceStart = 0f;
        const float PressZone = 0.3f;
        // The share of the wheel distance left that each 16 ms step covers; under PressThreshold
        // steps of it a gesture counts as spent.
        const float WheelPush = 0.22f;
        const float PressThreshold = 4f;
        static IVisualElementScheduledItem schedWheel;
        static Action SchedBurst;

        static Vector2 _offset(ScrollView sv) => sv.scrollOffset;
        static Vector2 _scrollMin(ScrollView sv) => Vector2.zero;
        static Vector2 _scrollMax(ScrollView sv)
            => new Vector2(Mathf.Max(0f, sv.horizontalScroller.highValue), Mathf.Max(0f, sv.verticalScroller.highValue));

        /// <summary>Past an edge the content follows the finger at a third of its pace.</summary>
        static float _band(float v, float min, float max)
        {
            if (v < min) return min - (min - v) / 3f;
            if (v > max) return max + (v - max) / 3f;
            return v;
        }

        /// <summary>Content banded past an edge slides back to it.</summary>
        static void _snapBack(VisualElement content, float off, float max)
        {
            // off is read from the content's translate: the overshoot eases out to nothing.
            float over = off < 0f ? off : off - max;
            content.experimental.animation.Start(0f, 1f, 220, (e, k) =>
                e.style.translate = new Translate(0, -over * (1f - k) * (1f - k)));
        }

        /// <summary>Release momentum: the offset keeps going with the finger's velocity, which loses
        /// the deceleration's size (the pair's last value, its sign aside) every step, until it
        /// stops or meets an edge.</summary>
        static void _flick(ScrollView sv, Vector2 from, Vector2 velocity, Func<(float, float)> decel, Action<IVisualElementScheduledItem> set)
        {
            Vector2 offset = from, v = velocity;
            double last = Time.realtimeSinceStartupAsDouble;
            IVisualElementScheduledItem item = null;
            item = sv.schedule.Execute(() =>
            {
                double now = Time.realtimeSinceStartupAsDouble;
                float dt = Mathf.Max(0.001f, (float)(now - last));
                last = now;
                offset -= v * dt;
                Vector2 max = _scrollMax(sv);
                offset = new Vector2(Mathf.Clamp(offset.x, 0f, max.x), Mathf.Clamp(offset.y, 0f, max.y));
                sv.scrollOffset = offset;
                float speed = v.magnitude - Mathf.Abs(decel().Item2) * dt * 60f;
                if (speed <= 15f || (offset.y <= 0f || offset.y >= max.y) && Mathf.Abs(v.y) > Mathf.Abs(v.x)) { item.Pause(); return; }
                v = v.normalized * speed;
            });
            set(item);
        }

        /// <summary>A wheel notch eases the offset toward its target, a share of the distance left
        /// each step.</summary>
        static void _wheel(ScrollView sv, Vector2 from, Vector2 delta, Func<float> push, Action<IVisualElementScheduledItem> set)
        {
            bool horizontal = sv.mode == ScrollViewMode.Horizontal;
            Vector2 step = (horizontal ? new Vector2(delta.y != 0f && delta.x == 0f ? delta.y : delta.x, 0f) : new Vector2(delta.x, delta.y)) * DesktopWheelStep;
            Vector2 max = _scrollMax(sv);
            Vector2 target = new Vector2(Mathf.Clamp(from.x + step.x, 0f, max.x), Mathf.Clamp(from.y + step.y, 0f, max.y));
            if ((target - from).sqrMagnitude < 0.25f) { set(null); return; }
            IVisualElementScheduledItem item = null;
            item = sv.schedule.Execute(() =>
            {
                Vector2 cur = sv.scrollOffset;
                Vector2 next = Vector2.Lerp(cur, target, push());
                if ((target - next).sqrMagnitude < 0.25f) { next = target; item.Pause(); }
                sv.scrollOffset = next;
            });
            set(item);
        }

        /// <summary>Pins the view to the end of its content.</summary>
        static void ScrollToEnd(ScrollView sv)
        {
            Vector2 max = _scrollMax(sv);
            sv.contentContainer.style.translate = new Translate(0, 0);
            sv.scrollOffset = sv.mode == ScrollViewMode.Horizontal ? new Vector2(max.x, sv.scrollOffset.y) : new Vector2(sv.scrollOffset.x, max.y);
        }

        #endregion

        #region Keyboard inset

        /// <summary>Touch scroll views show no scrollbars.</summary>
        static void MarkTouch(ScrollView sv)
        {
            if (sv.ClassListContains("touch-scroll")) return;
            sv.AddToClassList("touch-scroll");
            sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        }

        /// <summary>The text field being typed in on the panel, or null.</summary>
        static TextField LiveTextField(VisualElement tree)
        {
            var f = tree?.panel?.focusController?.focusedElement as VisualElement;
            if (f == null) return null;
            return f as TextField ?? f.GetFirstAncestorOfType<TextField>();
        }

        /// <summary>Room above the keyboard: an adapting sheet rises by its height and shrinks to
        /// what is left of the screen, another gets the room at the end of its scroll; the field
        /// typed in is scrolled into view. Returns the inset applied.</summary>
        static float AboveKeyboard(VisualElement sheet, ScrollView sv, float h, ref VisualElement revealed)
        {
            if (h <= 0f) return 0f;
            if (sheet.ClassListContains("sheet-adapt"))
            {
                float room = (sheet.panel?.visualTree?.layout.height ?? 0f) - h - ScreenTopInset;
                sheet.style.marginBottom = h;
                sheet.style.maxHeight = Mathf.Max(120f, room);
            }
            else if (sv != null) sv.contentContainer.style.paddingBottom = h;
            revealed = LiveTextField(sheet.panel?.visualTree);
            var field = revealed;
            if (sv != null && field != null && sv.contentContainer.Contains(field)) Once(sv, () => sv.ScrollTo(field), 60L);
            return h;
        }

        /// <summary>Undoes AboveKeyboard on the sheet that holds the revealed field.</summary>
        static void UnapplyInset(float applied, VisualElement revealed, StyleLength restMargin, StyleLength restMaxHeight)
        {
            if (applied <= 0f || revealed == null) return;
            for (var p = revealed.parent; p != null; p = p.parent)
            {
                if (p.ClassListContains("sheet-adapt")) { p.style.marginBottom = restMargin; p.style.maxHeight = restMaxHeight; return; }
                if (p is ScrollView sv) sv.contentContainer.style.paddingBottom = StyleKeyword.Null;
            }
        }

        #endregion
    }

    /// <summary>Auto-marquee entry point of the labels (UITK.AutoMarquee).</summary>
    public static class UrMarquee
    {
        public static void Refit(Label l) => UITK.RefitMarquee(l);
    }

    /// <summary>Gesture thresholds shared by the sliders and drags.</summary>
    public static class BD
    {
        /// <summary>Squared distance a press may move and still count as a tap.</summary>
        public const float TouchSlopSq = UITK.DragSlop * UITK.DragSlop;
    }

    /// <summary>An in-app keyboard bound to a text field (held in the field's userData).</summary>
    public sealed class KeyboardAvoid
    {
        public readonly VisualElement Board;
        public KeyboardAvoid(VisualElement board) { Board = board; }
    }

    /// <summary>Whether an in-app keyboard is up, for the views that make room for it.</summary>
    public static class KeyboardHost
    {
        public static bool AppVisible { get; private set; }
        public static event Action<bool> AppVisibleChanged;

        public static void SetAppVisible(bool visible)
        {
            if (AppVisible == visible) return;
            AppVisible = visible;
            AppVisibleChanged?.Invoke(visible);
        }
    }

    /// <summary>Images of the UI by resource name ("name_l,t,r,b" names a nine-sliced one: the
    /// slices are ignored when loading).</summary>
    public sealed class Ld
    {
        readonly string name;
        Ld(string name) { this.name = name; }

        public static Ld Url(string name) => new Ld(name);

        /// <summary>The image as a background, or none when the art is missing.</summary>
        public StyleBackground BackgroundImage()
        {
            string path = "UITK/" + (System.Text.RegularExpressions.Regex.IsMatch(name, @"_\d+(,\d+){3}$") ? name.Substring(0, name.LastIndexOf('_')) : name);
            var sp = Resources.Load<Sprite>(path);
            if (sp != null) return new StyleBackground(sp);
            var tex = Resources.Load<Texture2D>(path);
            return tex != null ? new StyleBackground(tex) : new StyleBackground(StyleKeyword.None);
        }
    }

    /// <summary>Glyphs of the icon font used by the pickers.</summary>
    public static class Icon
    {
        public const string FilterArrow = "\uf0d7";
    }
}
