/*
 * A static facade over UI helpers. Constants, AspectScale, Once and the row fade-cut are computed
 * here; every other member forwards unchanged to the static Backend property, which is the only
 * shared state. Backend must therefore be assigned before any forwarding member runs, or the call
 * throws NullReferenceException.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UR.UI.Foundation;

namespace NewUI
{
    /// <summary>Shared UI toolkit: layout constants and small helpers, with
    /// builders, button wiring and layout queries forwarded to the installed
    /// <see cref="Backend"/>.</summary>
    public static class UiKit
    {
        /// <summary>
        /// Reference width-to-height ratio that AspectScale divides by.
        /// </summary>
        public const float REF_ASPECT = 0.4090909f;
        public const float SiteStackWidth = 992f;
        public const float HintsHeight = 0f;
        public const float FightUIGrow = 1.2f;
        public const float RiftUIGrow = 1.35f;

        /// <summary>
        /// Assigned once by the host; each builder, query, sheet, scaling and focus member
        /// dereferences it with no null check.
        /// </summary>
        public static IUiKitBackend Backend { get; set; }

        /// <summary>
        /// Width is cast to float before dividing, so the ratio keeps its fraction. A screen whose
        /// width/height equals REF_ASPECT gives 1; a screen twice as wide for its height gives 2.
        /// </summary>
        public static float AspectScale => (float)Screen.width / Screen.height / REF_ASPECT;

        public static float CurrentRailWidth => 0f;

        // Runs the action once after delayMs; null when there's nothing to run.
        public static IVisualElementScheduledItem Once(VisualElement ve, Action action, long delayMs)
        {
            if (ve == null || action == null) return null;
            // Declared before assignment so the lambda can capture it and pause its own item; the
            // delay ensures the assignment finishes before the first run. Callers can Pause the
            // returned item to cancel before it fires.
            IVisualElementScheduledItem item = null;
            item = ve.schedule.Execute(() =>
            {
                item.Pause();
                action();
            }).StartingIn(delayMs);
            return item;
        }

        // Clips the row and fades out children cut by its right edge.
        public static void FadeCutRow(VisualElement row)
        {
            if (row == null) return;
            // Hidden overflow clips the cut children; the fade below only softens the part that
            // stays visible.
            row.style.overflow = Overflow.Hidden;
            // Runs on every geometry change, so opacities follow resizes and child reflows.
            row.RegisterCallback<GeometryChangedEvent>(_ => ApplyFadeCut(row));
        }

        static void ApplyFadeCut(VisualElement row)
        {
            // Uses contentRect, the width inside padding; NaN or zero before the first layout, so
            // nothing is faded until the row is sized.
            var width = row.contentRect.width;
            if (float.IsNaN(width) || width <= 0f) return;
            foreach (var child in row.Children())
            {
                var r = child.layout;
                // Children not yet laid out keep their current opacity.
                if (float.IsNaN(r.width) || r.width <= 0f) continue;
                // The half-pixel tolerance treats subpixel overshoot as fully inside;
                // StyleKeyword.Null drops the inline opacity so the stylesheet value applies
                // again.
                if (r.xMax <= width + 0.5f)
                {
                    child.style.opacity = StyleKeyword.Null;
                }
                else
                {
                    // Fraction of the child lying left of the edge, clamped to 0..1. Example: row
                    // width 100, child xMin 80, width 40 gives (100-80)/40 = 0.5.
                    var visible = Mathf.Clamp01((width - r.xMin) / r.width);
                    // Squaring then scaling by 0.6 dims cut children strongly: 0.5 becomes 0.15,
                    // and a child starting at or past the edge gets 0.
                    child.style.opacity = visible * visible * 0.6f;
                }
            }
        }

        // === builders ===

        public static VisualElement E(string classes = null, params VisualElement[] children)
            => Backend.E(classes, children);

        public static Label L(string classes, string text) => Backend.L(classes, text);

        public static Label Btn(string classes, string text, Action onClick)
            => Backend.Btn(classes, text, onClick);

        public static Label CloseBtn(Action onClose) => Backend.CloseBtn(onClose);

        public static void OnClick(VisualElement ve, Action cb) => Backend.OnClick(ve, cb);

        public static void ApplyGoldRelief(VisualElement ve) => Backend.ApplyGoldRelief(ve);

        public static void UrSkinAttach(VisualElement ve) => Backend.UrSkinAttach(ve);

        public static void AutoMarquee(Label l) => Backend.AutoMarquee(l);

        // === layout queries ===

        public static bool TouchFirst => Backend.TouchFirst;
        public static bool PhoneLayout => Backend.PhoneLayout;
        public static bool SideRail => Backend.SideRail;
        public static float SideRailWidth => Backend.SideRailWidth;

        public static void GetSafeArea(VisualElement elInPanel,
            out float topLogical, out float bottomLogical)
            => Backend.GetSafeArea(elInPanel, out topLogical, out bottomLogical);

        public static void ClearDock(VisualElement el) => Backend.ClearDock(el);

        public static float ScreenTop(VisualElement elInPanel) => Backend.ScreenTop(elInPanel);

        public static void ApplyScreenRoot(VisualElement root) => Backend.ApplyScreenRoot(root);

        public static void BindScreenTop(VisualElement el, Action apply) => Backend.BindScreenTop(el, apply);

        // === scrolling and sheets ===

        public static void EnableDragScroll(ScrollView sv) => Backend.EnableDragScroll(sv);

        public static void CenterAbsoluteSheet(VisualElement sheet, float maxWidth = 430f, float minSide = 0f)
            => Backend.CenterAbsoluteSheet(sheet, maxWidth, minSide);

        public static void CloseSheet(VisualElement scrim, VisualElement sheet, Action onDone, int durationMs = 240)
            => Backend.CloseSheet(scrim, sheet, onDone, durationMs);

        public static void EnableSheetSwipe(ScrollView sv, VisualElement sheet, Action onDismiss)
            => Backend.EnableSheetSwipe(sv, sheet, onDismiss);

        public static void SheetIn(VisualElement sheet) => Backend.SheetIn(sheet);

        public static void SwipeToClose(VisualElement sheet, ScrollView scroll, Action onDismiss)
            => Backend.SwipeToClose(sheet, scroll, onDismiss);

        // === scaling ===

        public static void ApplyLandscapeUIShrink(UIDocument doc) => Backend.ApplyLandscapeUIShrink(doc, 1f);

        /// <summary>
        /// The one-argument overload above passes 1 for grow; FightUIGrow and RiftUIGrow are the
        /// other values defined here.
        /// </summary>
        public static void ApplyLandscapeUIShrink(UIDocument doc, float grow)
            => Backend.ApplyLandscapeUIShrink(doc, grow);

        public static void ApplyScreenLandscape(ScrollView scroll) => Backend.ApplyScreenLandscape(scroll);

        public static void ApplyDesktopUIScale(UIDocument doc) => Backend.ApplyDesktopUIScale(doc);

        // === focus and navigation ===

        public static void FocusInitial(VisualElement preferred) => Backend.FocusInitial(preferred);

        /// <summary>
        /// Owner identifies the registration, so UnregisterCancel(owner) can remove it later.
        /// </summary>
        public static void RegisterCancel(object owner, Func<bool> isOpen, Action cancel, int order)
            => Backend.RegisterCancel(owner, isOpen, cancel, order);

        public static void UnregisterCancel(object owner) => Backend.UnregisterCancel(owner);

        public static void AttachRiftNav(VisualElement hudRoot) => Backend.AttachRiftNav(hudRoot);
    }
}
