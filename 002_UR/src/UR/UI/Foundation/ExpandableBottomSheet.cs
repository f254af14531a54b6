using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace UR.UI.Foundation
{
    /// <summary>
    /// Bottom sheet with two detents - a collapsed peek and an expanded full height - that is opened and
    /// closed explicitly by its caller.
    ///
    /// The caller owns the element and its scroll view. The sheet drives its own height, translate and
    /// scale with a spring, stretches elastically past its full height, and hands vertical travel to the
    /// scroll view once it is fully raised.
    ///
    /// Usage (C# host): ExpandableBottomSheet.Attach(root, scroll, onDismiss) once, then Open / Close.
    /// The physics themselves are consts at the top, not styles.
    /// </summary>
    public sealed class ExpandableBottomSheet
    {
        /// <summary>The sheet surface - the element passed as the first Attach argument.</summary>
        public const string SheetClass = "ebs-sheet";

        /// <summary>Held by the element in the expanded detent.</summary>
        public const string ExpandedClass = "ebs-expanded";
        // Not a dependency on one consumer's styling - any sheet gets the styled handle for free when
        // the class is there, and gets exactly what it styles otherwise.
        private const string HandleClass = "grab";

        // Gesture tuning.
        private const float Slop = 6f;          // travel before the drag engages
        private const float CloseDistance = 90f;
        private const float CloseSpeed = 1100f;
        private const float FlingSpeed = 450f;
        private const float StillBeforeLift = 0.08f; // seconds without movement before the release speed counts as zero
        private const float StretchSpan = 44f;
        private const float TwoDetentRatio = 1.2f;  // expanded over collapsed; under it the collapsed height is the expanded height

        // Wheel travel accumulated within one burst before it unfolds or folds the sheet.
        private const float WheelUnfoldAt = 8f;
        private const float WheelFoldAt = 40f;
        private const float WheelBurstGap = 0.2f;

        // Spring: omega is the undamped angular frequency, zeta the damping ratio.
        private const float SnapOmega = 16f;
        private const float SnapZeta = 0.8f;
        private const float OpenOmega = 15f;
        private const float OpenZeta = 0.86f;
        private const float CloseOmega = 19f;
        private const float CloseZeta = 1f;

        private enum Motion { None, Spring, Momentum }

        // --ebs-collapsed / --ebs-top-gap / --ebs-min-peek / --ebs-collapsed-dim
        private static readonly CustomStyleProperty<float> CollapsedProp = new CustomStyleProperty<float>("--ebs-collapsed");
        private static readonly CustomStyleProperty<float> TopGapProp = new CustomStyleProperty<float>("--ebs-top-gap");
        private static readonly CustomStyleProperty<float> MinPeekProp = new CustomStyleProperty<float>("--ebs-min-peek");
        private static readonly CustomStyleProperty<float> DimProp = new CustomStyleProperty<float>("--ebs-collapsed-dim");

        // One controller per sheet element; the weak table lets a discarded sheet take its controller
        // with it.
        private static readonly ConditionalWeakTable<VisualElement, ExpandableBottomSheet> attached =
            new ConditionalWeakTable<VisualElement, ExpandableBottomSheet>();

        public static bool TryGet(VisualElement sheet, out ExpandableBottomSheet ebs)
        {
            ebs = null;
            return sheet != null && attached.TryGetValue(sheet, out ebs);
        }

        public static ExpandableBottomSheet Attach(VisualElement sheet, ScrollView scroll, System.Action onDismiss,
            System.Func<VisualElement, float> topReserve = null)
        {
            if (sheet == null || scroll == null) return null;
            if (attached.TryGetValue(sheet, out var existing)) return existing;
            var ebs = new ExpandableBottomSheet(sheet, scroll, onDismiss, topReserve);
            attached.Add(sheet, ebs);
            return ebs;
        }

        private readonly VisualElement sheet;
        private readonly ScrollView scroll;
        private readonly System.Action onDismiss;
        private readonly System.Func<VisualElement, float> topReserve;
        private readonly List<VisualElement> footers = new List<VisualElement>(4);

        private VisualElement host;
        private readonly EventCallback<GeometryChangedEvent> onHostGeometry;

        // Geometry: the two detent heights and what the caller knows about its host and reserves.
        private float share = 0.34f;
        private float topGap = 32f;
        private float minPeek = 96f;
        private float collapsedDim = 0.7f;
        private float collapsedH;
        private float expandedH;
        private VisualElement backdrop;
        private float appliedH = -1f;
        private float appliedMax = -1f;
        private float heldNatural;
        private float keyboardInset;      // points of keyboard the caller reports
        private bool metricsValid;

        // State.
        private bool isOpen;
        private bool expanded;
        private bool live;
        private bool opening;
        private bool closing;
        private bool stretched;
        private bool anchored;
        private float vis;
        private float liveH;
        private System.Action closeDone;

        // Press.
        private bool down;
        private bool dragging;
        private bool abandoned;
        private bool waiting;
        private bool inScroll;
        private bool scrolledLast;
        private int pointerId = -1;
        private Vector2 startPos, lastPos, pressOffset;
        private double lastTime;
        private float velY;
        private float rawStretch;
        private bool pressInStrip;
        private readonly List<VisualElement> pressHolders = new List<VisualElement>(4);
        private VisualElement pressRoot;
        private readonly EventCallback<PointerMoveEvent> onPressMove;
        private readonly EventCallback<PointerUpEvent> onPressUp;
        private readonly EventCallback<PointerCancelEvent> onPressCancel;
        private readonly EventCallback<PointerCaptureEvent> onPressCapture;
        private float resumeTo = -1f;

        // Wheel.
        private double lastWheel;
        private float wheelAcc;
        private bool burstAtTop;

        // Motion.
        private Motion motion;
        private readonly IVisualElementScheduledItem tick;
        private float springFrom, springTo, springV0;
        private float springOmega, springZeta;
        private float springT;
        private bool springToExpanded, springCloses, resumeToExpanded;
        private float momentumV;

        private bool TwoDetents => expandedH > collapsedH + 0.5f;

        private float RestHeight => !expanded && TwoDetents ? collapsedH : expandedH;

        private ExpandableBottomSheet(VisualElement sheet, ScrollView scroll, System.Action onDismiss,
            System.Func<VisualElement, float> topReserve)
        {
            this.sheet = sheet;
            this.scroll = scroll;
            this.onDismiss = onDismiss;
            this.topReserve = topReserve;
            onHostGeometry = _ => Recompute();
            onPressMove = e =>
            { if (Follows(e.currentTarget)) OnMove(e); };
            onPressUp = e =>
            { if (e.pointerId == pointerId && Follows(e.currentTarget)) End(); };
            onPressCancel = e =>
            { if (e.pointerId == pointerId && Follows(e.currentTarget)) End(); };
            onPressCapture = e =>
            {
                if (e.pointerId != pointerId) return;
                var ve = e.target as VisualElement;
                if (ve == null || ve == pressRoot) return;
                FollowCapture(ve);
            };

            sheet.AddToClassList(SheetClass);
            EnsureHandle();

            // Lifts, relax and the expansion are our spring. An inherited transition on top of it
            // would move the element under the spring.
            sheet.style.transitionDuration = new System.Collections.Generic.List<TimeValue> { new TimeValue(0) };

            // The elastic stretch grows upward from the bottom edge.
            sheet.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));

            // The scroll takes the height the panel leaves over and yields it when it must.
            // minHeight:0 lets flexShrink act on a ScrollView below its content height.
            scroll.style.flexGrow = 1;
            scroll.style.flexShrink = 1;
            scroll.style.minHeight = 0;
            // The sheet supplies the elastic overscroll itself, so the scroll clamps at its ends.
            scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;

            // Every(0) runs once per panel update; the tick is paused while nothing moves.
            tick = sheet.schedule.Execute(Step).Every(0);
            tick.Pause();

            sheet.RegisterCallback<CustomStyleResolvedEvent>(OnCustomStyle);
            sheet.RegisterCallback<GeometryChangedEvent>(OnSheetGeometry);
            // The detents follow the content's own size, not only the viewport's.
            scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => Recompute());
            sheet.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                BindHost();

                // A motion interrupted by a detach resumes on reattach.
                if (motion != Motion.None)
                {
                    // Pause then Resume restarts the tick on the newly attached panel's scheduler.
                    tick.Pause();
                    tick.Resume();
                }
            });
            sheet.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                CancelGesture();
                UnbindHost();
            });
            BindHost();

            sheet.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
            sheet.RegisterCallback<PointerCaptureOutEvent>(e =>
            { if (dragging && e.pointerId == pointerId) End(); });
            // The wheel drives the same spring as the drag: it unfolds the collapsed sheet, and folds
            // the expanded one from the top of the content.
            sheet.RegisterCallback<WheelEvent>(OnWheel, TrickleDown.TrickleDown);
            scroll.contentContainer.RegisterCallback<FocusInEvent>(_ =>
            {
                // Focus inside the content of a collapsed, resting sheet expands it so the focused
                // field has room.
                if (isOpen && !live && !expanded && TwoDetents) AnimateTo(true, 0f);
            }, TrickleDown.TrickleDown);
        }

        /// <summary>Shows the sheet, rising from its bottom edge.</summary>
        public void Open()
        {
            isOpen = true;
            closing = false;
            closeDone = null;
            expanded = false;
            heldNatural = 0f;
            sheet.RemoveFromClassList(ExpandedClass);
            FindBackdrop();

            // A sheet still on screen mid-motion springs back from where it is; otherwise it starts
            // below its edge and rises once measured.
            bool mounted = sheet.layout.height > 1f && !float.IsNaN(sheet.layout.height);

            // Reopened while still live, for example mid-close, the sheet springs back from its
            // present height rather than jumping below its edge.
            if (mounted && live) { Recompute(); StartSpring(RestHeight, 0f, false, false, OpenOmega, OpenZeta); }
            else
            {
                StopMotion();
                live = false;
                opening = true;
                metricsValid = false;
                // Parked fully below its bottom edge until Recompute has detents and StartOpen
                // lifts it.
                sheet.style.translate = new StyleTranslate(new Translate(0, Length.Percent(100)));
                if (backdrop != null) backdrop.style.opacity = 0;
                if (mounted) Recompute();
            }
        }

        /// <summary>Closes the sheet and calls done at the end of its close animation.</summary>
        public void Close(System.Action done)
        {
            // A sheet not on a panel, not laid out, not measured or not open cannot animate, so it
            // closes at once and calls done synchronously.
            if (sheet.panel == null || sheet.layout.height <= 1f || float.IsNaN(sheet.layout.height) || !metricsValid || !isOpen)
            { FinishClose(done); return; }
            closing = true;
            closeDone = done;
            CancelGesture();
            // A sheet still waiting to rise closes from fully hidden, otherwise from its resting
            // height.
            if (!live) EnterLive(opening ? 0f : RestHeight);
            opening = false;
            StartSpring(0f, 0f, false, true, CloseOmega, CloseZeta);
        }

        /// <summary>Cancels a close still in flight, leaving the sheet where it is.</summary>
        public void AbortClose()
        {
            if (!closing) return;
            closing = false;
            closeDone = null;
            StopMotion();
        }

        /// <summary>
        /// The height, in points, the on-screen keyboard takes over the panel's bottom edge - zero when
        /// none is up.
        /// </summary>
        public void SetKeyboardInset(float points)
        {
            points = Mathf.Max(0, points);

            // Below the dead band nothing is written, so the style keeps its last value.
            if (Mathf.Abs(points - keyboardInset) < 1f) return;
            keyboardInset = points;

            // The inset lifts the sheet as a bottom margin; none clears the inline value.
            sheet.style.marginBottom = points > 0 ? (StyleLength)points : StyleKeyword.Null;
            heldNatural = 0f;
            Recompute();
        }

        /// <summary>How the sheet meets the bottom edge: Standard is lifted by the keyboard inset; a
        /// FullscreenBackground sheet keeps its surface down to the edge and takes a manual bottom
        /// inset instead.</summary>
        public enum SheetTypes { Standard, FullscreenBackground }

        public SheetTypes SheetType { get; set; }

        private float manualBottomInset;

        /// <summary>
        /// Points kept clear at the bottom inside the sheet (as padding, so its surface still reaches
        /// the edge) - zero clears the inline value.
        /// </summary>
        public void SetManualBottomInset(float points)
        {
            points = Mathf.Max(0, points);
            if (Mathf.Abs(points - manualBottomInset) < 1f) return;
            manualBottomInset = points;
            sheet.style.paddingBottom = points > 0 ? (StyleLength)points : StyleKeyword.Null;
            heldNatural = 0f;
            Recompute();
        }

        /// <summary>Stops a fling at the hand, keeping the reached height.</summary>
        public void StopMomentum() { if (motion == Motion.Momentum) StopMotion(); }

        private void FinishClose(System.Action done)
        {
            StopMotion();
            closing = false;
            closeDone = null;
            isOpen = false;
            opening = false;
            CancelGesture();
            if (live) { vis = 0f; Apply(); }
            live = false;
            ClearFooters();
            if (backdrop != null && done != null) backdrop.style.opacity = StyleKeyword.Null;
            done?.Invoke();
        }

        private void OnCustomStyle(CustomStyleResolvedEvent e)
        {
            var cs = e.customStyle;
            // Shares of 0.05 or less are ignored and the last value stays.
            if (cs.TryGetValue(CollapsedProp, out float pct) && pct > 0.05f) share = pct;
            if (cs.TryGetValue(TopGapProp, out float up)) topGap = Mathf.Max(0, up);
            if (cs.TryGetValue(MinPeekProp, out float mn)) minPeek = Mathf.Max(0, mn);
            if (cs.TryGetValue(DimProp, out float dim)) collapsedDim = Mathf.Clamp01(dim);
            Recompute();
        }

        private void OnSheetGeometry(GeometryChangedEvent e)
        {
            bool wasVisible = e.oldRect.height > 0.5f && !float.IsNaN(e.oldRect.height);
            bool isVisible = e.newRect.height > 0.5f && !float.IsNaN(e.newRect.height);
            if (wasVisible && !isVisible)
            {
                // Hidden mid-close: the close completes now, since the spring will not run to its
                // end.
                if (closing) { FinishClose(closeDone); return; }
                CancelGesture();
                StopMotion();
                if (live) Settle(expanded);
                if (!isOpen && backdrop != null) backdrop.style.opacity = StyleKeyword.Null;
            }
            else if (!wasVisible && isVisible)
            {
                // Displayed without Open(): enter through the one entry point.
                if (!isOpen) Open();
                Recompute();
            }
            else Recompute();
        }

        // The host is found by walking the parent chain, and a layout that re-roots this sheet under a
        // different ancestor would leave the old host's callback registered while the sheet resized
        // against the new one - rebinding on a changed parent and on panel attach keeps the callback
        // on the element the sheet actually sits in.
        private void BindHost()
        {
            var parent = sheet.hierarchy.parent;
            if (parent == host) return;
            UnbindHost();
            host = parent;
            host?.RegisterCallback(onHostGeometry);
        }

        private void UnbindHost()
        {
            host?.UnregisterCallback(onHostGeometry);
            host = null;
        }

        private void Recompute()
        {
            if (sheet.panel == null) return;
            if (host != sheet.hierarchy.parent) BindHost();
            if (host == null) return;
            float hostH = host.contentRect.height;
            float sheetH = sheet.layout.height;
            float viewportH = scroll.layout.height;
            if (float.IsNaN(hostH) || hostH < 60 || float.IsNaN(sheetH) || sheetH < 1 || float.IsNaN(viewportH)) return;

            // An absolutely positioned sheet releases its top once, so it sits on its bottom edge.
            if (!anchored && sheet.resolvedStyle.position == Position.Absolute)
            {
                anchored = true;
                sheet.style.top = StyleKeyword.Auto;
            }
            float chrome = Mathf.Max(0f, sheetH - viewportH);
            float reserve = topReserve?.Invoke(sheet) ?? 0f;
            // The ceiling never falls below the chrome plus 40 points, so a tall keyboard or
            // reserve still leaves a little scrollable room.
            float ceiling = Mathf.Max(chrome + WheelFoldAt, hostH - reserve - topGap - keyboardInset);
            float natural = Mathf.Min(chrome + ContentHeight(), ceiling);

            // The expanded detent holds the tallest the content has been since the last open or
            // keyboard change, instead of the measure dropping with the content.
            if (natural > heldNatural) heldNatural = natural;
            natural = Mathf.Min(heldNatural, ceiling);

            // Collapsed height is the style share of the host, at least chrome plus minPeek, and
            // never above the ceiling: for a host of 800 and share 0.34, that is 272 points.
            float collapsed = Mathf.Clamp(hostH * share, Mathf.Min(chrome + minPeek, ceiling), ceiling);

            // Two detents only when the content clearly exceeds the collapsed height, and none while
            // a keyboard is up.
            bool twoDetents = keyboardInset <= 0 && natural > collapsed * TwoDetentRatio;

            expandedH = natural;
            collapsedH = twoDetents ? collapsed : natural;
            if (!twoDetents) expanded = false;
            metricsValid = true;
            SetMax(ceiling);

            // While live the spring owns the height.
            if (!live) SetHeight(RestHeight);
            // The rise starts only once the metrics are valid, which is why Open defers it when
            // the sheet is not yet measured.
            if (opening && !live) StartOpen();
        }

        private float ContentHeight()
        {
            var content = scroll.contentContainer;
            float bottom = 0f;
            for (int i = 0; i < content.childCount; i++)
            {
                var child = content[i];
                if (child.resolvedStyle.display == DisplayStyle.None) continue;
                float y = child.layout.yMax + child.resolvedStyle.marginBottom;
                if (!float.IsNaN(y) && y > bottom) bottom = y;
            }
            bottom += content.resolvedStyle.paddingBottom + content.resolvedStyle.borderBottomWidth;

            // A scrolling content is at least the viewport plus its scroll range.
            float viewportH = scroll.contentViewport.layout.height;
            float scrollRange = scroll.verticalScroller.highValue - scroll.verticalScroller.lowValue;
            // When the layout has not placed all rows, the scroller's range is the lower bound: a
            // 300 point viewport with a 500 point range counts as 800 of content.
            if (!float.IsNaN(viewportH) && scrollRange > 0.5f) bottom = Mathf.Max(bottom, viewportH + scrollRange);
            return bottom;
        }

        private void SetHeight(float h)
        {
            // Writes under half a point are skipped so geometry callbacks do not feed small height
            // changes back into new layout passes.
            if (Mathf.Abs(h - appliedH) < 0.5f) return;
            appliedH = h;
            sheet.style.height = h;
        }

        private void SetMax(float m)
        {
            if (Mathf.Abs(m - appliedMax) < 0.5f) return;
            appliedMax = m;
            sheet.style.maxHeight = m;
        }

        private void StartOpen()
        {
            opening = false;
            EnterLive(0f);
            StartSpring(RestHeight, 0f, false, false, OpenOmega, OpenZeta);
        }

        private void EnterLive(float fromVisible)
        {
            CollectFooters();
            live = true;
            // The element is held at its expanded height while live; the detents are reached by
            // translating it down, so the content does not reflow during the motion.
            liveH = expandedH;
            SetHeight(liveH);
            vis = fromVisible;
            Apply();
        }

        private void Apply()
        {
            // Delta above zero is stretch past the live height, shown as a vertical scale from the
            // bottom edge; below zero it is the amount the sheet is pushed down by translate.
            float delta = vis - liveH;
            float under = delta > 0 ? 0f : -delta;
            sheet.style.translate = new StyleTranslate(new Translate(0, under));
            if (delta > 0)
            {
                sheet.style.scale = new StyleScale(new Scale(new Vector2(1f, 1f + delta / Mathf.Max(1f, liveH))));
                stretched = true;
            }
            else if (stretched)
            {
                sheet.style.scale = StyleKeyword.Null;
                stretched = false;
            }
            // Footers are lifted by the hidden part, but no further than the gap between live and
            // collapsed height, so they stay on screen down to the peek and then go down with the
            // sheet.
            float fold = Mathf.Clamp(under, 0f, Mathf.Max(0f, liveH - collapsedH));
            for (int i = 0; i < footers.Count; i++)
                footers[i].style.translate = new StyleTranslate(new Translate(0, -fold));
            if (backdrop != null) backdrop.style.opacity = DimAt(Mathf.Min(vis, liveH));
        }

        private float DimAt(float visible)
        {
            // With one detent the dim ramps from 0 to 1 over the collapsed height; with two it
            // reaches collapsedDim at the peek and 1 at full height.
            if (!TwoDetents) return Mathf.Clamp01(visible / Mathf.Max(1f, collapsedH));
            if (visible <= collapsedH) return collapsedDim * Mathf.Clamp01(visible / Mathf.Max(1f, collapsedH));
            return Mathf.Lerp(collapsedDim, 1f, (visible - collapsedH) / Mathf.Max(1f, expandedH - collapsedH));
        }

        private void Settle(bool toExpanded)
        {
            expanded = toExpanded && TwoDetents;
            live = false;
            sheet.EnableInClassList(ExpandedClass, expanded);
            SetHeight(RestHeight);
            sheet.style.translate = new StyleTranslate(new Translate(0, 0));
            if (stretched) { sheet.style.scale = StyleKeyword.Null; stretched = false; }
            ClearFooters();
            if (backdrop != null) backdrop.style.opacity = DimAt(RestHeight);
        }

        // What's below the scroll view - footers, chrome - travels with the sheet's bottom edge while
        // the element is live and rests after it.
        private void CollectFooters()
        {
            footers.Clear();
            int from = -1;
            for (int i = 0; i < sheet.hierarchy.childCount; i++)
            {
                var child = sheet.hierarchy[i];
                if (from < 0)
                {
                    // Footers are the siblings after the child holding the scroll; absolute or
                    // hidden ones are left in place.
                    if (child == scroll || child.Contains(scroll)) from = i;
                    continue;
                }
                if (child.resolvedStyle.display != DisplayStyle.None && child.resolvedStyle.position != Position.Absolute)
                    footers.Add(child);
            }
        }

        private void ClearFooters()
        {
            for (int i = 0; i < footers.Count; i++) footers[i].style.translate = StyleKeyword.Null;
            footers.Clear();
        }

        // The backdrop is the scrim inside the host container that holds the sheet - found, not wired.
        private void FindBackdrop()
        {
            backdrop = null;
            var parent = sheet.hierarchy.parent;
            if (parent == null) return;
            for (int i = 0; i < parent.hierarchy.childCount; i++)
            {
                var child = parent.hierarchy[i];
                if (child == sheet) continue;
                // The first sibling with a "scrim" class or one ending in "-scrim" becomes the
                // backdrop; none leaves the dimming off.
                foreach (var cls in child.GetClasses())
                    if (cls == "scrim" || cls.EndsWith("-scrim", System.StringComparison.Ordinal))
                    { backdrop = child; return; }
            }
        }

        // The handle strip is added only when the sheet carries none, so it is never doubled up. The
        // strip is empty: the visible form comes from the ".grab" rule in the host's stylesheet.
        private void EnsureHandle()
        {
            for (int i = 0; i < sheet.hierarchy.childCount; i++)
                if (sheet.hierarchy[i].ClassListContains(HandleClass)) return;
            var grip = new VisualElement() { pickingMode = PickingMode.Ignore };
            grip.AddToClassList(HandleClass);
            sheet.hierarchy.Insert(0, grip);
        }

        private void OnDown(PointerDownEvent e)
        {
            // Only one press at a time; a second pointer is ignored until the first ends.
            if (!isOpen || closing || !metricsValid || down) return;
            // Mouse presses other than the left button are ignored; touch and pen presses always
            // count.
            if (e.pointerType == PointerType.mouse && e.button != (int)MouseButton.LeftMouse) return;
            pressRoot = sheet.panel?.visualTree;
            if (pressRoot == null) return;

            // Root listeners that live exactly one gesture.
            pressRoot.RegisterCallback(onPressMove, TrickleDown.TrickleDown);
            pressRoot.RegisterCallback(onPressUp, TrickleDown.TrickleDown);
            pressRoot.RegisterCallback(onPressCancel, TrickleDown.TrickleDown);
            pressRoot.RegisterCallback(onPressCapture, TrickleDown.TrickleDown);

            pointerId = e.pointerId;
            down = true;
            dragging = false;
            abandoned = false;
            waiting = false;
            scrolledLast = false;
            startPos = lastPos = e.position;
            lastTime = Time.realtimeSinceStartupAsDouble;
            velY = 0f;
            rawStretch = 0f;
            inScroll = scroll.contentViewport.worldBound.Contains(e.position);
            pressOffset = scroll.scrollOffset;

            // A press inside a nested non-vertical scroller belongs to that scroller's sideways drag.
            pressInStrip = false;
            // Walks up only as far as the scroll or the sheet; a horizontal or two-axis scroller
            // in between marks the press as belonging to that scroller.
            for (var n = e.target as VisualElement; n != null && n != scroll && n != sheet; n = n.hierarchy.parent)
                if (n is ScrollView sv && sv.mode != ScrollViewMode.Vertical)
                { pressInStrip = true; break; }

            // Grabbing a sliding sheet keeps its destination for a release without a drag.
            resumeTo = -1f;
            if (motion == Motion.Spring && live)
            {
                resumeTo = springTo;
                resumeToExpanded = springToExpanded;
                opening = false; // a grab mid-open keeps the rise it was grabbed at
                // Any stretch showing at the grab is dropped, since rawStretch was just reset and
                // the drag must start from a plain height.
                vis = Mathf.Min(vis, liveH);
            }
            StopMotion(); // a settling spring or a fling losing its grab
        }

        private void OnMove(PointerMoveEvent e)
        {
            if (!down || abandoned || e.pointerId != pointerId) return;
            // A mouse released outside the panel may send no up event, so a move with no pressed
            // buttons ends the press.
            if (e.pointerType == PointerType.mouse && e.pressedButtons == 0) { End(); return; }
            var pos = (Vector2)e.position;

            if (!dragging)
            {
                var delta = pos - startPos;
                if (delta.magnitude < Slop) return;

                // Equal axes count as vertical, so a perfect diagonal engages the sheet.
                bool sideways = Mathf.Abs(delta.x) > Mathf.Abs(delta.y);

                // A sideways move waits for a vertical one; if another element owns the sideways
                // motion, the sheet steps back for the rest of the press.
                if (sideways || waiting)
                {
                    if (SidewaysOwner())
                    {
                        abandoned = true;
                        return;
                    }
                    if (sideways) { waiting = true; return; }
                }

                dragging = true;
                sheet.CapturePointer(pointerId);
                if (!live) EnterLive(RestHeight);
                // The content scroll may have moved during the slop distance; restoring the offset
                // from the press makes the sheet own the whole travel from the start.
                if (inScroll) scroll.scrollOffset = pressOffset;
            }

            Feed(pos.y - lastPos.y);
            double now = Time.realtimeSinceStartupAsDouble;
            float dt = (float)(now - lastTime);
            if (dt > 0.0001f)
            {
                float v = (pos.y - lastPos.y) / dt;
                // Exponential smoothing with a 40 ms time constant: a 10 ms frame moves the
                // estimate 1 - e^-0.25, about 22%, of the way to the new sample, independent of
                // frame rate.
                velY += (v - velY) * (1f - Mathf.Exp(-dt / 0.04f));
                lastTime = now;
            }
            lastPos = pos;
            // Stopped so the scroll view does not also scroll under the same move.
            e.StopPropagation();
        }

        private void Feed(float dy)
        {
            float range = liveH;
            // Upward finger travel is negative dy in panel coordinates.
            if (dy < 0)
            {
                // An upward drag raises the sheet to its full height first, then scrolls the content,
                // then stretches.
                float lift = -dy;
                float from = Mathf.Min(vis, range);
                // Height is gained only while no stretch is pending; once stretched, further
                // upward travel adds to the stretch rather than lifting from a lower height.
                if (from < range && rawStretch <= 0f)
                {
                    float r = Mathf.Min(lift, range - from);
                    vis = from + r;
                    lift -= r;
                    scrolledLast = false;
                }
                if (lift > 0f && inScroll && rawStretch <= 0f)
                {
                    float s = scroll.scrollOffset.y;
                    // Scrolls only as far as the content range leaves; the rest carries into the
                    // stretch.
                    float can = Mathf.Min(lift, Mathf.Max(0f, MaxScroll() - s));
                    if (can > 0f) { scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, s + can); lift -= can; scrolledLast = true; }
                }
                if (lift > 0f) rawStretch += lift;
            }
            else if (dy > 0)
            {
                // A downward drag gives back the stretch, scrolls the content back to its top, then
                // lowers the sheet.
                float stretch = dy;
                if (rawStretch > 0f) { float r = Mathf.Min(stretch, rawStretch); rawStretch -= r; stretch -= r; }
                if (stretch > 0f && inScroll)
                {
                    float s = scroll.scrollOffset.y;
                    float can = Mathf.Min(stretch, s);
                    if (can > 0f) { scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, s - can); stretch -= can; scrolledLast = true; }
                }
                if (stretch > 0f)
                {
                    // Never below zero: a sheet dragged to its bottom edge stays fully hidden
                    // rather than negative.
                    vis = Mathf.Max(0f, Mathf.Min(vis, range) - stretch);
                    scrolledLast = false;
                }
            }
            // Stretch is kept as raw finger travel and shaped only here, so giving it back on a
            // downward drag undoes it exactly in finger units.
            if (rawStretch > 0f) vis = range + Stretch(rawStretch);
            else if (vis > range) vis = range;
            Apply();
        }

        private static float Stretch(float raw)
        {
            // Elastic curve with horizontal asymptote StretchSpan: 44 points of raw pull gives 44
            // * (1 - 1/1.55), about 15.6; a very long pull approaches but never reaches 44.
            return StretchSpan * (1f - 1f / (raw * 0.55f / StretchSpan + 1f));
        }

        private float MaxScroll()
        {
            return Mathf.Max(0f, scroll.verticalScroller.highValue - scroll.verticalScroller.lowValue);
        }

        // Press callbacks run on the root and on elements that captured the pointer; only those count.
        private bool Follows(IEventHandler at)
        {
            // The root listeners are always counted; other handlers count only while they hold
            // this press's capture.
            if (at == pressRoot) return true;
            var ve = at as VisualElement;
            return ve != null && PointerCaptureHelper.HasPointerCapture(ve, pointerId);
        }

        // A sideways move the sheet does not own: the press is in a nested non-vertical scroller, or an
        // element other than the sheet and its scroll content holds the capture.
        private bool SidewaysOwner()
        {
            if (pressInStrip) return true;
            for (int i = 0; i < pressHolders.Count; i++)
            {
                var h = pressHolders[i];
                // The sheet and its own scroll content may hold the capture without taking the
                // sideways motion from the sheet.
                if (h == sheet || h == scroll.contentContainer || h.Contains(scroll.contentContainer)) continue;
                if (PointerCaptureHelper.HasPointerCapture(h, pointerId)) return true;
            }
            return false;
        }

        private void FollowCapture(VisualElement holder)
        {
            if (pressHolders.Contains(holder)) return;
            holder.RegisterCallback(onPressMove, TrickleDown.TrickleDown);
            holder.RegisterCallback(onPressUp, TrickleDown.TrickleDown);
            holder.RegisterCallback(onPressCancel, TrickleDown.TrickleDown);
            pressHolders.Add(holder);
        }

        private void ReleasePress()
        {
            if (pressRoot != null)
            {
                pressRoot.UnregisterCallback(onPressMove, TrickleDown.TrickleDown);
                pressRoot.UnregisterCallback(onPressUp, TrickleDown.TrickleDown);
                pressRoot.UnregisterCallback(onPressCancel, TrickleDown.TrickleDown);
                pressRoot.UnregisterCallback(onPressCapture, TrickleDown.TrickleDown);
                pressRoot = null;
            }
            for (int i = 0; i < pressHolders.Count; i++)
            {
                var h = pressHolders[i];
                h.UnregisterCallback(onPressMove, TrickleDown.TrickleDown);
                h.UnregisterCallback(onPressUp, TrickleDown.TrickleDown);
                h.UnregisterCallback(onPressCancel, TrickleDown.TrickleDown);
            }
            pressHolders.Clear();
            // Released only if the sheet still holds it; another element's capture is left alone.
            if (pointerId >= 0 && PointerCaptureHelper.HasPointerCapture(sheet, pointerId))
                sheet.ReleasePointer(pointerId);
        }

        private void End()
        {
            bool wasDragging = dragging;
            down = false;
            dragging = false;
            ReleasePress();
            // Reset before returning so a capture-out arriving after this release cannot match the
            // next press's pointer.
            pointerId = -1; // a late capture-out must not take the next gesture for this one
            if (!isOpen || closing) return;
            if (!wasDragging)
            {
                if (live)
                {
                    // A press that grabbed a moving sheet but never dragged resumes to the
                    // spring's original target instead of snapping to the nearest detent.
                    if (resumeTo >= 0f) StartSpring(resumeTo, 0f, resumeToExpanded, false, SnapOmega, SnapZeta);
                    else SnapFrom(0f);
                }
                return;
            }
            // A finger held still for over 80 ms before lifting releases with zero speed, so an
            // old flick does not fling the sheet.
            float v = Time.realtimeSinceStartupAsDouble - lastTime > StillBeforeLift ? 0f : velY;
            rawStretch = 0f;
            // Within half a point of full height and with the content scroll taking the last
            // movement, the release is a list scroll: the sheet rests expanded and the speed
            // becomes content momentum, sign flipped because a finger moving up scrolls down.
            if (scrolledLast && vis >= liveH - 0.5f && vis <= liveH + 0.5f)
            {
                // The content ran out first - settle at the range and keep the drag's speed in the list.
                Settle(true);
                StartMomentum(-v);
                return;
            }
            SnapFrom(v);
        }

        private void SnapFrom(float v)
        {
            float from = Mathf.Min(vis, liveH);
            float pulled = collapsedH - from;
            if (pulled > 0.5f)
            {
                // Pulled below the collapsed detent: far enough or fast enough dismisses.
                if (pulled > Mathf.Min(CloseDistance, collapsedH * 0.5f) || v > CloseSpeed)
                { CloseByGesture(v); return; }
            }
            // A fast upward fling always expands and a fast downward one always collapses; between
            // the fling speeds the nearer detent wins by the midpoint, e.g. collapsed 200 and
            // expanded 600 split at 400.
            bool toExpanded = TwoDetents && (v < -FlingSpeed || (v <= FlingSpeed && from > (collapsedH + expandedH) * 0.5f));
            StartSpring(toExpanded || !TwoDetents ? expandedH : collapsedH, -v, toExpanded, false, SnapOmega, SnapZeta);
        }

        private void CloseByGesture(float v)
        {
            closing = true;
            closeDone = null;
            StartSpring(0f, -v, false, true, CloseOmega, CloseZeta);
        }

        private void CancelGesture()
        {
            down = false;
            dragging = false;
            ReleasePress();
            pointerId = -1;
            rawStretch = 0f;
        }

        private void OnWheel(WheelEvent e)
        {
            if (!isOpen || !metricsValid) return;
            // Wheel input during a rise or close is swallowed so the content does not scroll under
            // the animation.
            if (closing || opening) { e.StopPropagation(); return; }

            // Wheel travel in the scroll view's own step.
            float dy = e.delta.y * scroll.mouseWheelScrollSize;
            double now = Time.realtimeSinceStartupAsDouble;
            // A gap over 200 ms starts a new burst; whether it began at the content top is fixed
            // for the whole burst.
            if (now - lastWheel > WheelBurstGap) { wheelAcc = 0f; burstAtTop = scroll.scrollOffset.y <= 0.5f; }
            lastWheel = now;
            if (!TwoDetents) return;
            bool toward = motion == Motion.Spring ? springToExpanded : expanded;
            // A wheel during a spring is swallowed so one burst cannot reverse a fold or unfold
            // already in progress.
            if (motion == Motion.Spring) { e.StopPropagation(); return; } // the burst lands somewhere definite
            if (!toward)
            {
                e.StopPropagation();
                if (dy > 0) { if ((wheelAcc += dy) >= WheelUnfoldAt) { wheelAcc = 0f; AnimateTo(true, 0f); } }
                return;
            }
            // Folding needs 40 points upward in a burst that began and stays at the content top; 8
            // points downward is enough to unfold.
            if (dy < 0 && burstAtTop && scroll.scrollOffset.y <= 0.5f) { e.StopPropagation(); if ((wheelAcc += -dy) >= WheelFoldAt) { wheelAcc = 0f; AnimateTo(false, 0f); } }
        }

        private void AnimateTo(bool toExpanded, float velocity)
        {
            if (!TwoDetents) return;
            if (!live) EnterLive(RestHeight);
            StartSpring(toExpanded ? expandedH : collapsedH, velocity, toExpanded, false, SnapOmega, SnapZeta);
        }

        private void StartSpring(float to, float v0, bool toExpanded, bool closes, float omega, float zeta)
        {
            springFrom = vis;
            springTo = to;
            springV0 = v0;
            springOmega = omega;
            springZeta = zeta;
            springT = 0f;
            springToExpanded = toExpanded;
            springCloses = closes;
            motion = Motion.Spring;
            tick.Resume();
        }

        private void StartMomentum(float v)
        {
            // Releases under 60 points per second start no momentum.
            if (Mathf.Abs(v) < 60f) return;
            momentumV = v;
            motion = Motion.Momentum;
            tick.Resume();
        }

        private void StopMotion()
        {
            motion = Motion.None;
            tick?.Pause();
        }

        private void Step(TimerState ts)
        {
            // The scheduler reports milliseconds; an implausible step (none, or over 100 ms after
            // a stall) is replaced by one 60 fps frame so the spring does not jump.
            float dt = ts.deltaTime / 1000f; // ms on this driver
            if (dt <= 0f || dt > 0.1f) dt = 0.016f;

            if (motion == Motion.Momentum)
            {
                float max = MaxScroll();
                float next = Mathf.Clamp(scroll.scrollOffset.y + momentumV * dt, 0f, max);
                scroll.scrollOffset = new Vector2(scroll.scrollOffset.x, next);
                // Decay per frame of 0.95 at 60 fps, scaled by elapsed time: after 0.5 s the speed
                // is 0.95^30, about 21% of where it started, whatever the frame rate.
                momentumV *= Mathf.Pow(0.95f, dt * 60f); // 0.95 per frame at 60, rate-independent
                // Momentum ends when it slows under 15 points per second or hits either end of the
                // range.
                if (Mathf.Abs(momentumV) < 15f || next <= 0f || next >= max) StopMotion();
                return;
            }

            if (motion != Motion.Spring) { StopMotion(); return; }

            springT += dt;
            float x0 = springFrom - springTo;
            float w = springOmega, z = springZeta, t = springT;

            // Damped spring toward the target: (springFrom - springTo) displacement
            // and springV0 initial velocity, evaluated in closed form at time t.
            float x, v;
            // Underdamped branch (zeta below 1): decaying oscillation with damped frequency wd.
            // The else branch is the critically damped form, used for zeta of 1 and also applied
            // to any zeta above 1.
            if (z < 1f)
            {
                float wd = w * Mathf.Sqrt(1f - z * z);
                float B = (springV0 + z * w * x0) / wd;
                float exp = Mathf.Exp(-z * w * t);
                float c = Mathf.Cos(wd * t), s = Mathf.Sin(wd * t);
                x = exp * (x0 * c + B * s);
                v = exp * ((B * wd - z * w * x0) * c - (x0 * wd + z * w * B) * s);
            }
            else
            {
                float D = springV0 + w * x0;
                float exp = Mathf.Exp(-w * t);
                x = exp * (x0 + D * t);
                v = exp * (D - w * (x0 + D * t));
            }

            vis = springTo + x;

            if (springCloses)
            {
                // A closing spring ends at 1 point visible or after one second, whichever comes
                // first, so a critically damped close never creeps toward zero.
                if (vis <= 1f || t > 1f)
                {
                    vis = 0f;
                    Apply();
                    StopMotion();
                    var done = closeDone;
                    // A caller's Close finishes through FinishClose with its callback; a gesture
                    // close reports onDismiss first and then finishes only if the caller has not
                    // already started its own close in response.
                    if (done != null) FinishClose(done);
                    else { isOpen = false; onDismiss?.Invoke(); if (closing) FinishClose(null); }
                    return;
                }
                Apply();
                return;
            }
            if (vis < 0f) vis = 0f;
            Apply();
            // A non-closing spring settles once within 0.5 point and under 20 points per second,
            // or after TwoDetentRatio seconds (1.2 s) at most, so a slow tail never holds the tick
            // running.
            if ((Mathf.Abs(x) < 0.5f && Mathf.Abs(v) < 20f) || t > TwoDetentRatio)
            {
                vis = springTo;
                StopMotion();
                Settle(springToExpanded);
            }
        }
    }
}
