using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UR.UI.Foundation;
using Image = UnityEngine.UI.Image;

namespace NewUI
{
    public static partial class UITK
    {
        /// <summary>
        /// Touch/mouse drag scrolling with release momentum, plus mouse-wheel scrolling at
        /// <see cref="DesktopWheelStep"/>. Wired once per ScrollView; <see cref="StopDragScroll"/>
        /// stops a running gesture.
        /// </summary>
        public static void EnableDragScroll(ScrollView sv)
        {
            // Each ScrollView is wired only once; a second call would stack duplicate pointer and
            // wheel handlers.
            if (_dragScrollStop.TryGetValue(sv, out _))
                return;

            var t = sv.contentContainer;
            var startPos = Vector2.zero;
            var startOffset = Vector2.zero;
            var lastPos = Vector2.zero;
            var velocity = Vector2.zero;
            var lastTime = 0d;   // realtimeSinceStartupAsDouble, never the resetting frame clock
            var down = false;
            var dragging = false;
            IVisualElementScheduledItem momentum = null;
            bool horizontalOnly = sv.mode == ScrollViewMode.Horizontal;
            bool verticalOnly = sv.mode == ScrollViewMode.Vertical;

            void StopNow()
            {
                momentum?.Pause();
                if (dragging)
                {
                    t.ReleasePointer(trackId);
                    dragging = false;
                }
                down = false;
            }
            sv.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            // A deceleration rate of zero turns off the built-in inertia, so only the momentum
            // scheduled here moves the content after release.
            sv.scrollDecelerationRate = 0f;
            // Vertical scrolls must not spring sideways.
            if (verticalOnly)
                LockHorizontal(sv);
            _dragScrollStop.Add(sv, StopNow);

            t.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Presses that land on buttons or labels are left to them, so taps on controls
                // never start a scroll.
                if (evt.target is Button || evt.target is Label) return;
                startPos = evt.position;
                startOffset = sv.scrollOffset;
                lastPos = evt.position;
                velocity = Vector2.zero;
                lastTime = Time.realtimeSinceStartupAsDouble;
                down = true;
                momentum?.Pause();
                // The drag starts only for a non-negative pointer id with the primary button, and
                // only once PressZone seconds have passed since PressSinceStart; otherwise the
                // first PointerMove promotes the press into a drag.
                dragging = evt.pointerId >= 0 && evt.button == 0 && Time.realtimeSinceStartup - PressSinceStart > PressZone;
                if (dragging)
                    t.CapturePointer(evt.pointerId);
            });

            bool HDrag(Vector2 cur) => horizontalOnly || Math.Abs(cur.x - startPos.x) > Math.Abs(cur.y - startPos.y);

            t.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!down) return;
                if (!dragging)
                {
                    if (evt.pointerId < 0 || (evt.pressedButtons & 1) == 0)
                        return;
                    dragging = true;
                    t.CapturePointer(evt.pointerId);
                    evt.StopPropagation();
                }
                double now = Time.realtimeSinceStartupAsDouble;
                float dt = (float)(now - lastTime);
                // Two events with the same timestamp would divide by zero, so those keep the
                // previous velocity.
                if (dt > 0f)
                {
                    // Instantaneous velocity is in pixels per second. Blending at 0.7 weights the
                    // newest sample, so a move of 10 px in 0.02 s gives 500 px/s, which pulls a
                    // zero velocity to 350.
                    var inst = ((Vector2)evt.position - lastPos) / dt;
                    velocity = Vector2.Lerp(velocity, inst, 0.7f);
                }
                lastPos = evt.position; lastTime = now;
                var cur = lastPos;
                Vector2 toApply;
                {
                    Vector2 max = _scrollMax(sv), min = _scrollMin(sv);
                    // The offset follows the finger from the press point: dragging down 40 px from
                    // startOffset.y = 100 gives raw.y = 60, which is then banded against the
                    // scroll limits.
                    var raw = startOffset - (cur - startPos);
                    // The cross axis stays at startOffset unless the drag is mostly along it. A
                    // horizontal-only view never changes y and always moves x.
                    toApply = new Vector2(HDrag(cur) ? _band(raw.x, min.x, max.x) : startOffset.x, horizontalOnly ? startOffset.y : _band(raw.y, min.y, max.y));
                }
                sv.scrollOffset = toApply;
                // StopImmediatePropagation keeps the ScrollView's own touch handling from applying
                // a second, competing offset.
                evt.StopImmediatePropagation();
            });

            t.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!down) return;
                down = false;
                if (dragging) { if (evt.pointerId >= 0) t.ReleasePointer(evt.pointerId); dragging = false; }
                Vector2 max = _scrollMax(sv), min = _scrollMin(sv);
                var m = t.resolvedStyle;
                // The content's current translate is read back as a scroll position; a value below
                // 0 or above the maximum means the content was banded past an edge.
                float off = sv.mode == ScrollViewMode.Horizontal ? -m.translate.x : -m.translate.y;
                float mx = sv.mode == ScrollViewMode.Horizontal ? max.x : max.y;
                if (momentum != null) { momentum.Pause(); momentum = null; }
                // Overscroll snaps back rather than flicking, so momentum always starts inside the
                // limits.
                if (off < 0f || off > mx)
                    _snapBack(t, off, mx);
                else if (velocity.magnitude > 0.05f)
                {
                    const float startupDecel = 85f;
                    float decel = startupDecel;
                    // The deceleration starts at 85 and grows by 500 per second of unscaled frame
                    // time. The tuple returns the negated value without changing decel's sign.
                    _flick(sv, _offset(sv), velocity, () => (decel += 500f * Time.unscaledDeltaTime, -decel), mom => momentum = mom);
                    if (momentum != null)
                        momentum.Every(16);
                }
                else
                {
                    // When the content is within half a pixel of either end it is pinned exactly
                    // to that end, so no sub-pixel gap is left.
                    if (off <= 0.5f)      t.style.translate = new StyleTranslate(new Translate(0, 0));
                    else if (off >= mx - 0.5f) ScrollToEnd(sv);
                }
                // Velocity is cleared so a later tap with no movement cannot reuse this flick.
                velocity = Vector2.zero;
            });

            // Another element took the capture, so the gesture is dropped without momentum; the
            // capture already belongs elsewhere, so it is not released here.
            t.RegisterCallback<PointerCaptureOutEvent>(_ => { if (down) { down = false; dragging = false; velocity = Vector2.zero; } });
            // Mouse wheel / trackpad.
            sv.mouseWheelScrollSize = DesktopWheelStep;
            sv.RegisterCallback<WheelEvent>(evt =>
            {
                Vector2 delta = evt.delta;
                Vector2 leftover = sv.scrollOffset - _offset(sv);
                // A new wheel event cancels the running wheel animation and its pending
                // carry-over, so bursts do not add up.
                if (schedWheel != null) { schedWheel.Pause(); schedWheel = null; SchedBurst = null; }
                // When the wheel gesture has no leftover distance worth keeping, a fresh carry is
                // built from this event's delta scaled by the wheel step. Horizontal views flip
                // only x.
                if (leftover.magnitude < WheelPush * PressThreshold)
                    leftover = (sv.mode == ScrollViewMode.Horizontal ? new Vector2(-delta.x, delta.y) : -delta) * DesktopWheelStep;
                _wheel(sv, _offset(sv), delta, () => WheelPush, mom => schedWheel = mom);
                evt.StopPropagation();
                if (schedWheel == null) return;
                schedWheel.Every(16);
                var carryRef = schedWheel;
                // About 2.9 s later, if the same wheel animation is still running, the leftover
                // distance is fed into a second wheel pass.
                sv.schedule.Execute(() => SchedBurst?.Invoke()).StartingIn(2880);
                SchedBurst = () => { if (!carryRef.isActive) return; _wheel(sv, _offset(sv), leftover, () => WheelPush, mom => schedWheel = mom); };
            },
            TrickleDown.NoTrickleDown);
            // A horizontal row still scrolls with a vertical wheel gesture.
            if (horizontalOnly)
            {
                sv.RegisterCallback<WheelEvent>(evt =>
                {
                    // This handler takes only mostly-vertical wheel input with some x component;
                    // pure vertical and mostly-horizontal input go to the general wheel handler.
                    if (Mathf.Approximately(evt.delta.x, 0f) || Mathf.Abs(evt.delta.y) <= Mathf.Abs(evt.delta.x))
                        return;
                    float min = _scrollMin(sv).y;
                    float max = _scrollMax(sv).y;
                    // No vertical range means there is nothing to scroll, so the event goes on to
                    // the general handler.
                    if (min >= max)
                        return;
                    var offset = _offset(sv);
                    var bounded = new Vector2(offset.x, Mathf.Clamp(-offset.y + evt.delta.y, min, max));
                    // When the clamped position does not move, the event is not consumed and can
                    // scroll an outer container.
                    if (Mathf.Approximately(bounded.y, offset.y))
                        return;
                    sv.scrollOffset = bounded;
                    evt.StopImmediatePropagation();
                },
                TrickleDown.TrickleDown);
            }
        }

        /// <summary>
        /// Stops the drag gesture and momentum on a ScrollView wired by <see cref="EnableDragScroll"/>.
        /// </summary>
        public static void StopDragScroll(ScrollView sv)
        {
            if (sv != null && _dragScrollStop.TryGetValue(sv, out var stop))
                stop();
        }

        /// <summary>
        /// Horizontally centres an absolutely-positioned bottom-sheet: `left:0;right:0` spans the
        /// whole screen, so its content sits flush against the left edge on a wide screen and only
        /// looks centred on a phone. Insetting both sides by the leftover width keeps the sheet
        /// full-width on a phone and centres a capped ~430px column on a tablet / TV, while the
        /// background dim still covers the full screen (the scrim is its parent).
        /// </summary>
        public static void CenterAbsoluteSheet(VisualElement sheet, float maxWidth = 430f, float minSide = 0f)
        {
            if (sheet == null)
                return;
            sheet.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                var parent = sheet.parent;
                if (parent == null)
                    return;
                float pw = parent.resolvedStyle.width;
                // A parent width of 1 px or less means layout has not resolved yet.
                if (pw <= 1f)
                    return;
                // The side inset is half the leftover width, and never less than minSide. With a
                // 1030 px parent and maxWidth 430 each side gets 300; a 390 px phone gives a
                // negative value, which becomes minSide.
                float side = Mathf.Max(minSide, (pw - maxWidth) * 0.5f);
                // Writing left and right fires GeometryChanged again; once the value is within
                // half a pixel the handler stops, which ends the loop.
                if (Mathf.Abs(sheet.resolvedStyle.left - side) < 0.5f)
                    return; // guard re-entrancy after writing styles
                sheet.style.left = side;
                sheet.style.right = side;
            });
        }

        /// <summary>Run an action after delayMs, once. Returns the scheduled item.</summary>
        public static IVisualElementScheduledItem Once(VisualElement ve, Action action, long delayMs = 0) => UiKit.Once(ve, action, delayMs);
        /// <summary>Fade a list row out and remove it afterwards. Kept as the named entry point; the shared kit helper carries the fade itself.</summary>
        public static void FadeCutRow(VisualElement row) => UiKit.FadeCutRow(row);
        /// <summary>
        /// Runs refresh() once right away and then every second while ve is attached.
        /// </summary>
        public static IVisualElementScheduledItem Countdown(VisualElement ve, Func<long> refresh)
        {
            if (ve == null || refresh == null) return null;
            var interval = -1L;
            IVisualElementScheduledItem tick = null;
            // refresh returns the remaining amount; zero or less stops the ticking for good.
            void Tick() { if (refresh() <= 0) tick?.Pause(); }
            tick = ve.schedule.Execute(Tick).Every(1000);
            // The first refresh runs at once, so the display is correct before the first
            // one-second tick.
            Tick();
            ve.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                // The tick resumes on re-attach only if it was still running when detached, so a
                // finished countdown stays stopped.
                interval = tick != null && tick.isActive ? 1000 : -1;
                tick?.Pause();
            });
            ve.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                if (interval < 0) return;
                tick?.Resume();
            });
            return tick;
        }
        /// <summary>
        /// Releases pointer captures held by elements outside `takingOver`, leaving
        /// captures on `takingOver` and its descendants alone.
        /// </summary>
        private static void ReleaseCapturesOutside(VisualElement takingOver)
        {
            var panel = takingOver?.panel;
            if (panel == null)
                return;
            for (int i = 0; i < PointerId.maxPointers; i++)
            {
                if (PointerCaptureHelper.GetCapturingElement(panel, i) is not VisualElement cap)
                    continue;
                // Captures inside the sheet that is taking over are kept so a gesture already
                // running in it is not cut off.
                if (cap == takingOver || takingOver.Contains(cap))
                    continue;
                PointerCaptureHelper.ReleasePointer(cap, i);
            }
        }
        /// <summary>Cancels any pending close and clears the inline opacity so a reopened sheet stays visible.</summary>
        public static void CancelClose(VisualElement sheet)
        {
            if (sheet == null)
                return;
            ReleaseCapturesOutside(sheet);
            // Bumping the per-sheet close version makes any close timer still pending for this
            // sheet see a stale version and skip its onDone.
            _closeVer.GetValue(sheet, _ => new[] { 0 })[0]++;
            UR.UI.Foundation.ExpandableBottomSheet bs;
            if (UR.UI.Foundation.ExpandableBottomSheet.TryGet(sheet, out bs))
                bs.AbortClose();
            // Clearing the inline opacity undoes the fade set by a modal close, so a reopened
            // sheet shows again.
            sheet.style.opacity = StyleKeyword.Null;
        }

        /// <summary>
        /// Close with takeover-safety: onDone is skipped if the close was cancelled by
        /// <see cref="CancelClose"/> or superseded by a newer close before the timer completed.
        /// Pass `scrim` whenever one covers the sheet.
        /// </summary>
        public static void CloseSheet(VisualElement scrim, VisualElement sheet, Action onDone, int durationMs = 240)
        {
            if (sheet == null) { onDone?.Invoke(); return; }
            var cell = _closeVer.GetValue(sheet, _ => new[] { 0 });
            // This close takes the next version; each deferred callback below compares against it,
            // so a later CancelClose or CloseSheet on the same sheet wins.
            int v = ++cell[0];
            // ExpandableBottomSheet-backed overlays own their close timing.
            if (ExpandableBottomSheet.TryGet(sheet, out var bs))
            {
                bs.Close(() =>
                {
                    // A newer close or a CancelClose changed the version while the sheet animated
                    // out, so this callback leaves the scrim and onDone to whoever superseded it.
                    if (cell[0] != v) return;
                    scrim?.RemoveFromClassList("on");
                    onDone?.Invoke();
                });
                return;
            }
            scrim?.RemoveFromClassList("on");
            if (sheet.ClassListContains("gp-modal"))
            {
                // Unified modal: there is no translate track — fade the sheet out.
                sheet.style.opacity = 0f;
                // The version check runs before onDone, and the inline opacity is cleared
                // afterwards so the stylesheet controls it again on the next open.
                Once(sheet, () => { if (cell[0] != v) return; onDone?.Invoke(); sheet.RemoveFromClassList("on"); sheet.style.opacity = StyleKeyword.Null; }, durationMs);
                return;
            }
            float sheetH = sheet.resolvedStyle.height;
            // With a resolved height the sheet slides exactly its own height down; before layout
            // the height is 0 or less, so 100% of its own size is used instead.
            var translate = sheetH > 0f
                ? new StyleTranslate(new Translate(0, sheetH))
                : new StyleTranslate(new Translate(0, Length.Percent(100f)));
            // Setting the off-screen translate one 16 ms tick later lets the current layout settle
            // first; the version check stops it from hiding a sheet that was reopened meanwhile.
            Once(sheet, () => { if (cell[0] == v) sheet.style.translate = translate; }, 16);
            // onDone fires after the slide has had durationMs to finish, counted from the 16 ms
            // kick-off, so 240 gives 256 ms in total.
            Once(sheet, () => { if (cell[0] == v) onDone?.Invoke(); }, 16 + durationMs);
        }

        // ---- Unified modal ------------------------------------------

        static void MarkModal(VisualElement sheet)
        {
            if (sheet == null)
                return;
            // Expandable sheets handle their own frame and never get the modal classes.
            if (IsExpandableSheet(sheet))
                return;
            sheet.AddToClassList("gp-modal");
            if (sheet.hierarchy.parent != null)
                sheet.hierarchy.parent.AddToClassList("gp-modal");
            // The wrapper class is added again on every attach, because the sheet can be
            // re-parented under a new wrapper.
            sheet.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                if (IsExpandableSheet(sheet))
                    return;
                sheet.hierarchy.parent?.AddToClassList("gp-modal");
            });
            // The inset class marks that Apply is already bound, so repeated calls do not register
            // it twice.
            if (sheet.ClassListContains("gp-modal-inset"))
                return;
            // The gp-modal max-height frame below the screen-top inset.
            // It is a CEILING: a short sheet still shrink-wraps by its own content height.
            sheet.AddToClassList("gp-modal-inset");
            void Apply()
            {
                var wrap = sheet.hierarchy.parent;
                if (wrap == null || IsExpandableSheet(sheet))
                    return;
                // With no screen-top inset, padding and the height cap are reset to their
                // stylesheet values.
                if (screenTopInset <= 0f)
                {
                    wrap.style.paddingTop = 0f;
                    sheet.style.maxHeight = StyleKeyword.Null;
                    return;
                }
                var top = ScreenTop(wrap);
                wrap.style.paddingTop = top;
                var avail = wrap.layout.height - top;
                if (!float.IsNaN(avail) && avail > 0f)
                    sheet.style.maxHeight = avail * 0.94f;
            }
            BindScreenTop(sheet, Apply);
            sheet.RegisterCallback<GeometryChangedEvent>(_ => Apply());
        }

        /// <summary>
        /// True when the element opts into <see cref="ExpandableBottomSheet"/> via the `ebs-sheet` class.
        /// </summary>
        static bool IsExpandableSheet(VisualElement sheet)
        {
            return sheet.ClassListContains("ebs-sheet");
        }

        /// <summary>Unified modal forms, kept as named entry points.</summary>
        public static void MarkWideModal(VisualElement sheet) => MarkModal(sheet);
        public static void MarkSheetModal(VisualElement sheet) => MarkModal(sheet);

        public static void EnableSheetSwipe(ScrollView sv, VisualElement sheet, Action onDismiss)
        {
            if (sv == null || sheet == null) return;
            if (sv.mode == ScrollViewMode.Vertical)
                LockHorizontal(sv);
            // The modal frame applies on desktop only.
            if (!DisplayProfile.IsTouch)
                MarkModal(sheet);
            sv.mouseWheelScrollSize = DesktopWheelStep;
            EnableDragScroll(sv);
            AvoidKeyboard(sheet, sv);
        }

        public static void SheetIn(VisualElement sheet)
        {
            if (sheet == null) return;
            // ExpandableBottomSheet owns the entry transition; bypass the raw translate path.
            if (ExpandableBottomSheet.TryGet(sheet, out var bs))
            {
                bs.Open();
                return;
            }
            // The sheet starts a full height below, and the translate to zero is set one tick
            // later so the transition has a start value to animate from.
            sheet.style.translate = new StyleTranslate(new Translate(0, Length.Percent(100f)));
            Once(sheet, () =>
                sheet.style.translate = new StyleTranslate(new Translate(0, 0)), 16);
        }

        // Touch-only: keeps a sheet's focused text field above the on-screen keyboard,
        // re-checked every 100 ms while the sheet is attached.
        static void AvoidKeyboard(VisualElement sheet, ScrollView sv)
        {
            if (sheet == null || !DisplayProfile.IsTouch)
                return;
            float applied = 0f;
            VisualElement revealed = null;
            StyleLength restMargin = StyleKeyword.Null;
            StyleLength restMaxHeight = StyleKeyword.Null;
            var tick = sheet.schedule.Execute(() =>
            {
                if (sv != null)
                    MarkTouch(sv);
                var keyboard = LiveTextField(sheet.panel?.visualTree)?.userData as KeyboardAvoid;
                bool hasKeyboard = keyboard != null
                    && keyboard.Board.ClassListContains("input-surface")
                    && sheet.panel?.visualTree != null;
                KeyboardHost.SetAppVisible(hasKeyboard);
                // Only a live text field whose keyboard board carries the input-surface class
                // counts; the board's laid-out height is the inset to make room for.
                float h = hasKeyboard ? keyboard.Board.layout.height : 0f;
                // A transient NaN after a panel hide counts as no keyboard.
                if (float.IsNaN(h))
                    h = 0f;
                if (float.IsNaN(applied))
                    applied = 0f;

                // The previous inset is undone before a new one is applied, so changes in keyboard
                // height never stack.
                if (h != applied)
                {
                    if (applied > 0f)
                        UnapplyInset(applied, revealed, restMargin, restMaxHeight);
                    applied = h;
                    // The sheet's own margin and max height are saved before they are changed, so
                    // unapplying restores them.
                    if (sheet.ClassListContains("sheet-adapt"))
                    {
                        restMargin = sheet.style.marginBottom;
                        restMaxHeight = sheet.style.maxHeight;
                    }
                    applied = AboveKeyboard(sheet, sv, applied, ref revealed);
                }

                if (ExpandableBottomSheet.TryGet(sheet, out var target))
                    target.SetManualBottomInset(applied > 0f && target.SheetType == ExpandableBottomSheet.SheetTypes.FullscreenBackground ? applied : 0f);
            });
            tick.Every(100);
            // Polling pauses while the sheet is detached, so a hidden sheet does no work.
            sheet.RegisterCallback<DetachFromPanelEvent>(_ => tick.Pause());
            sheet.RegisterCallback<AttachToPanelEvent>(_ => tick.Resume());
        }

        /// <summary>
        /// Kept as a named entry point; marks the sheet as a unified modal.
        /// </summary>
        public static void SwipeToClose(VisualElement sheet, ScrollView scroll, Action onDismiss) => MarkModal(sheet);
        /// <summary>Determinate progress bar (pct → fill width%).</summary>
        public static VisualElement Bar(int pct)
        {
            var bar = E("bar");
            var fill = E("fill");
            // pct is clamped to 0–100, so out-of-range values give an empty or full bar.
            fill.style.width = Length.Percent(Mathf.Clamp(pct, 0, 100));
            bar.Add(fill);
            return bar;
        }
        /// <summary>UR.bar(ratio01): ratio * 100, clamped.</summary>
        public static VisualElement Bar(float ratio01) => Bar(Mathf.RoundToInt(Mathf.Clamp01(ratio01) * 100f));

        /// <summary>
        /// Low-memory devices keep at most 32 decoded sprites; other devices keep 128.
        /// </summary>
        private static int CardArtCacheMax => MemoryMng.IsLowMemoryDevice ? 32 : 128;

        /// <summary>Read-through LRU lookup; a hit refreshes recency by moving its node to the head.</summary>
        private static Sprite CardArtCacheGet(string url)
        {
            if (!_cardArtCache.TryGetValue(url, out var node)) return null;
            // A destroyed sprite compares equal to null, so its entry is removed and the lookup
            // counts as a miss.
            if (node.Value.Value == null) { _cardArtLru.Remove(node); _cardArtCache.Remove(url); return null; }
            _cardArtLru.Remove(node);
            _cardArtLru.AddFirst(node);
            return node.Value.Value;
        }

        /// <summary>
        /// Insert/replace a decoded card-art sprite as most-recently-used, evicting from the LRU tail while over
        /// the platform cap. Eviction also drops the matching grayscale entry.
        /// </summary>
        private static void CardArtCachePut(string url, Sprite sprite)
        {
            if (sprite == null) return;
            // Replacing an existing url removes its old node first, so the list and the dictionary
            // stay one-to-one.
            if (_cardArtCache.TryGetValue(url, out var existing)) { _cardArtLru.Remove(existing); _cardArtCache.Remove(url); }
            _cardArtCache[url] = _cardArtLru.AddFirst(new KeyValuePair<string, Sprite>(url, sprite));
            while (_cardArtCache.Count > CardArtCacheMax)
            {
                var tail = _cardArtLru.Last;
                _cardArtLru.RemoveLast();
                _cardArtCache.Remove(tail.Value.Key);
                // Grayscale copies are keyed by sprite, so evicting the sprite also drops its gray
                // copy.
                if (tail.Value.Value != null) _grayCache.Remove(tail.Value.Value);
            }
        }

        /// <summary>
        /// Drops the whole art cache and its grayscale copies.
        /// </summary>
        public static void ClearCaches()
        {
            _cardArtCache.Clear();
            _cardArtLru.Clear();
            _grayCache.Clear();
        }

        /// <summary>Grayscale copy of a card-art Texture2D, for locked slots. Cached per Sprite; a non-empty
        /// url registers the wrapping sprite in the art cache so <see cref="ClearCaches"/> purges it too.</summary>
        public static Texture2D GrayscaleArt(string url, Texture2D tex)
        {
            if (tex == null) return null;
            var sprite = string.IsNullOrEmpty(url) ? null : CardArtCacheGet(url);
            if (sprite == null)
            {
                // The sprite covers the whole texture with a centred pivot; it exists only to key
                // the grayscale cache.
                sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                if (!string.IsNullOrEmpty(url)) CardArtCachePut(url, sprite);
            }
            return Grayscale(sprite);
        }

        /// <summary>Persistent invisible Transform hosting card-art load GameObjects, so async loads survive the sheet/slot they were triggered from.</summary>
        static Transform CardArtLoaders()
        {
            if (_cardArtLoaders == null)
            {
                var go = new GameObject("CardArtLoaders");
                // The host survives scene loads, so a load started from a screen that gets
                // unloaded can still complete.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cardArtLoaders = go.transform;
            }
            return _cardArtLoaders;
        }

        static string CardArtUrl(Card card, int level)
        {
            if (card == null) return null;
            // A level of 0 or less uses the card's maximum level.
            var evo = card.GetEvo(level > 0 ? level : card.LevelMax);
            if (evo == null) return null;
            bool night = DaytimeMng.Instance != null && !DaytimeMng.Instance.IsDay();
            // The HD URLs are tried only when the HD setting index is above 0; an empty HD URL
            // falls through to the normal URLs.
            if (SettingsMng.Instance != null && SettingsMng.Instance.CurrentHDCharactersIndex > 0)
            {
                if (night && !string.IsNullOrEmpty(evo.HDPictureURLNight)) return evo.HDPictureURLNight;
                if (!string.IsNullOrEmpty(evo.HDPictureURL)) return evo.HDPictureURL;
            }
            return night && !string.IsNullOrEmpty(evo.NormalPictureURLNight) ? evo.NormalPictureURLNight : evo.NormalPictureURL;
        }

        static void ApplyClanFallback(VisualElement target, Card card)
        {
            var cs = card != null && card.Clan != null ? ClansMng.Instance.GetClanSpriteLow(card.Clan, false) : null;
            if (cs == null) return;
            target.style.backgroundImage = new StyleBackground(cs);
            target.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
        }

        /// <summary>
        /// Load card art via ImageAPI (cached by url). Prefers the HD URL when HD characters are on (settings index>0),
        /// night URL at night; falls back to the normal URL, then to a clan-sprite fill.
        /// </summary>
        /// <param name="framedByStyle">True when the target's own stylesheet class frames the background.</param>
        public static void LoadCardArt(VisualElement target, Card card, int level, bool gray = false, bool framedByStyle = false)
        {
            if (target == null) return;
            var url = CardArtUrl(card, level);
            if (string.IsNullOrEmpty(url)) { ApplyClanFallback(target, card); return; }
            var cached = CardArtCacheGet(url);
            // A cache hit applies the art at once and creates no loader object.
            if (cached != null) { apply(cached); return; }
            var go = new GameObject("cardart", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(CardArtLoaders(), false);
            var img = go.GetComponent<Image>();
            img.enabled = false;
            ImageAPI.LoadImage(go, url, img, () =>
            {
                // The loader may already be destroyed, for example by a scene teardown, before the
                // callback runs.
                if (go == null) return;
                var sp = img.sprite;
                if (sp != null) { CardArtCachePut(url, sp); apply(sp); }
                // The Image only carried the download; the sprite now lives in the cache, so the
                // GameObject is destroyed.
                UnityEngine.Object.Destroy(go);
            }, true);
            void apply(Sprite sp) => target.style.backgroundImage = gray ? new StyleBackground(GrayscaleArt(url, sp.texture)) : new StyleBackground(sp);
        }

        /// <summary>Standard card thumb (.card-thumb).</summary>
        public static VisualElement CardThumb(Card card, int level, string extraClasses = null, bool gray = false)
        {
            var t = E("card-thumb");
            AddClasses(t, extraClasses);
            LoadCardArt(t, card, level, gray);
            return t;
        }

        /// <summary>Rarity ribbon (UR.rarityIcon): ScaleToFit fills the 16px slot. null when unresolvable.</summary>
        public static VisualElement RarityIcon(Card card)
        {
            if (card == null || CommonAssetsMng.Instance == null) return null;
            var sprite = CommonAssetsMng.Instance.GetRarityIcon(card.IsLeader, card.IsOculus, card.Rarity);
            if (sprite == null) return null;
            var e = E("card-rarity");
            e.style.backgroundImage = new StyleBackground(sprite);
            e.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            return e;
        }

        /// <summary>Star glyph (UR.starIcon), ScaleToFit. null when unresolvable.</summary>
        public static VisualElement StarIcon(Card card, string state)
        {
            if (card == null || CommonAssetsMng.Instance == null) return null;
            var sprite = CommonAssetsMng.Instance.GetStarSprite(card.Rarity, state);
            if (sprite == null) return null;
            var e = E("card-star");
            e.style.backgroundImage = new StyleBackground(sprite);
            e.style.unityBackgroundScaleMode = ScaleMode.ScaleToFit;
            return e;
        }

        /// <summary>
        /// Card tile (.cc): thumb + meta panel (name / star row at the card's level + rarity ribbon).
        /// Default tap opens the card info sheet; onTap overrides for selection grids.
        /// </summary>
        public static VisualElement CardTile(Card card, int level, string state, Action onTap = null)
        {
            var root = E("cc");
            root.Add(CardThumb(card, level));
            var meta = E("meta");
            // A null card still gives a tile, with an empty name.
            meta.Add(L("nm", card != null ? card.Name : ""));
            var ft = E("ft");
            // Stars are drawn for level 1 at least, even when level is 0.
            ft.Add(UITKCards.StarRow(card, state, Mathf.Max(1, level), "ic-ow-stars cc-stars", "ic-ow-star"));
            var rarity = RarityIcon(card);
            if (rarity != null) ft.Add(rarity);
            meta.Add(ft);
            root.Add(meta);
            OnClick(root, onTap ?? (() => { if (card != null) InfoCardView.Instance.ShowCardInfos(card, "#infos", level, state, false, null); }));
            return root;
        }

        /// <summary>Card tile at the card's max level, with no state.</summary>
        public static VisualElement CardTile(Card card) => CardTile(card, card != null ? card.LevelMax : 1, "");

        // ---- Remote card art -------------------------------------------

        /// <summary>
        /// Load a web image into any VisualElement (UR.loadRemote) through ImageAPI. No-op on a null target/url.
        /// `priority` moves the load to the front of the queue.
        /// `onFailed` fires when the load ends with no sprite.
        /// </summary>
        public static void LoadRemote(string url, VisualElement target, Action onLoaded = null, bool priority = false, Action onFailed = null)
        {
            if (target == null || string.IsNullOrEmpty(url)) return;
            bool isGif = ImageAPI.IsGifUrl(url);
            var go = new GameObject("avloader", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(CardArtLoaders(), false);
            var img = go.GetComponent<Image>();
            img.enabled = false;
            ImageAPI.LoadImage(go, url, img, () =>
            {
                if (go == null) return;
                var gif = isGif ? go.GetComponent<GifImage>() : null;
                // A ready GIF keeps its GameObject alive to animate; binding waits until the
                // target is on a panel, so detach cleanup can later run.
                if (gif != null && gif.IsReady)
                {
                    if (target.panel != null)
                        BindGif(gif, go, target, onLoaded);
                    else
                        target.RegisterCallback<AttachToPanelEvent>(_ => BindGif(gif, go, target, onLoaded));
                    return;
                }
                var sp = img != null ? img.sprite : null;
                // A still image is copied into the style, so the loader is destroyed whether or
                // not the load succeeded.
                if (sp != null) { target.style.backgroundImage = new StyleBackground(sp); onLoaded?.Invoke(); }
                else onFailed?.Invoke();
                UnityEngine.Object.Destroy(go);
            }, true, priority);
        }

        static void BindGif(GifImage gif, GameObject go, VisualElement target, Action onLoaded)
        {
            Sprite last = null;
            IVisualElementScheduledItem tick = null;
            tick = target.schedule.Execute(() =>
            {
                if (gif == null) { tick?.Pause(); return; }
                var sp = gif.CurrentSprite;
                // The background is rewritten only when the GIF frame changes; the check runs
                // every 33 ms, about 30 fps.
                if (sp != null && sp != last) { last = sp; target.style.backgroundImage = new StyleBackground(sp); }
            }).Every(33);
            target.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                tick?.Pause();
                // Detaching destroys the GIF's loader, so the animation stops and the tick is not
                // resumed.
                if (go != null) UnityEngine.Object.Destroy(go);
            });
            onLoaded?.Invoke();
        }

        public static Sprite FlagSprite(string country)
        {
            // Lookups are case-insensitive; an empty or null country uses the WO flag.
            string code = string.IsNullOrEmpty(country) ? "WO" : country.ToUpperInvariant();
            if (_flags.TryGetValue(code, out var cached)) return cached;
            var s = Resources.Load<Sprite>("Flags/" + code) ?? Resources.Load<Sprite>("Flags/WO");
            // The fallback, and a null result as well, is cached under the requested code, so a
            // missing flag is loaded only once.
            _flags[code] = s;
            return s;
        }

        /// <summary>UR.flag(): small round country flag. Resolved once and cached; missing flags fall back to the WO flag.</summary>
        public static VisualElement Flag(string country, string classes = null)
        {
            var e = E("pi-flag");
            AddClasses(e, classes);
            var s = FlagSprite(country);
            if (s != null) e.style.backgroundImage = new StyleBackground(s);
            else e.style.visibility = Visibility.Hidden;
            return e;
        }

        public static Sprite CertificationSprite(int level)
        {
            // Level 0 or less means no certification and never touches Resources.
            if (level <= 0) return null;
            if (_certs.TryGetValue(level, out var cached)) return cached;
            var s = Resources.Load<Sprite>("Certifications/" + level);
            // A missing sprite is cached as null, so later calls for that level skip the Resources
            // lookup.
            _certs[level] = s;
            return s;
        }

        /// <summary>UR.certBadge(): certification image badge, null when level 0 (no badge).</summary>
        public static VisualElement CertBadge(Player p, string classes = null)
        {
            var sprite = p != null ? CertificationSprite(p.CertificationLevel) : null;
            if (sprite == null) return null;
            var e = E("pi-cert");
            AddClasses(e, classes);
            e.style.backgroundImage = new StyleBackground(sprite);
            return e;
        }
    }
}
