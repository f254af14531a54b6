/*
 * Implements IUiKitBackend on top of the UI Toolkit helpers and installs itself as UiKit.Backend
 * when the runtime initializes. Every member except SideRailWidth forwards its arguments unchanged
 * to a static helper in UITK, UrSkin, DisplayProfile, UINavMng, UICancel or RiftNavScope, so the
 * class holds no state of its own. Behaviour changes belong in those helpers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace NewUI
{
    /// <summary>
    /// Wires UiKit.Backend to the UI Toolkit helpers.
    /// </summary>
    internal sealed class UITKKitBackend : IUiKitBackend
    {
        /// <summary>
        /// SubsystemRegistration is the earliest runtime-initialize stage, so the backend is
        /// assigned before any scene code can ask UiKit for it; each run replaces whatever backend
        /// was set before.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => UiKit.Backend = new UITKKitBackend();

        public VisualElement E(string classes, VisualElement[] children) => UITK.E(classes, children);
        public Label L(string classes, string text) => UITK.L(classes, text);
        public Label Btn(string classes, string text, Action onClick) => UITK.Btn(classes, text, onClick);
        public Label CloseBtn(Action onClose) => UITK.CloseBtn(onClose);
        public void OnClick(VisualElement ve, Action cb) => UITK.OnClick(ve, cb);
        public void ApplyGoldRelief(VisualElement ve) => UITK.ApplyGoldRelief(ve);
        /// <summary>
        /// Skinning goes to UrSkin rather than UITK.
        /// </summary>
        public void UrSkinAttach(VisualElement ve) => UrSkin.Attach(ve);
        public void AutoMarquee(Label l) => UITK.AutoMarquee(l);

        /// <summary>
        /// Layout flags are read live from their sources on each access, not cached here.
        /// </summary>
        public bool TouchFirst => UITK.TouchFirst;
        public bool PhoneLayout => UITK.PhoneLayout;
        public bool SideRail => DisplayProfile.SideRail;
        /// <summary>Width of the side rail in px.</summary>
        public float SideRailWidth => 92f;

        /// <summary>
        /// Both logical insets come back through out parameters from UITK.GetSafeArea.
        /// </summary>
        public void GetSafeArea(VisualElement elInPanel, out float topLogical, out float bottomLogical)
            => UITK.GetSafeArea(elInPanel, out topLogical, out bottomLogical);
        public void ClearDock(VisualElement el) => UITK.ClearDock(el);
        public float ScreenTop(VisualElement elInPanel) => UITK.ScreenTop(elInPanel);
        public void ApplyScreenRoot(VisualElement root) => UITK.ApplyScreenRoot(root);
        public void BindScreenTop(VisualElement el, Action apply) => UITK.BindScreenTop(el, apply);
        public void EnableDragScroll(ScrollView sv) => UITK.EnableDragScroll(sv);
        public void CenterAbsoluteSheet(VisualElement sheet, float maxWidth, float minSide) => UITK.CenterAbsoluteSheet(sheet, maxWidth, minSide);
        public void CloseSheet(VisualElement scrim, VisualElement sheet, Action onDone, int durationMs) => UITK.CloseSheet(scrim, sheet, onDone, durationMs);
        public void EnableSheetSwipe(ScrollView sv, VisualElement sheet, Action onDismiss) => UITK.EnableSheetSwipe(sv, sheet, onDismiss);
        public void SheetIn(VisualElement sheet) => UITK.SheetIn(sheet);
        public void SwipeToClose(VisualElement sheet, ScrollView scroll, Action onDismiss) => UITK.SwipeToClose(sheet, scroll, onDismiss);
        public void ApplyLandscapeUIShrink(UIDocument doc, float grow) => UITK.ApplyLandscapeUIShrink(doc, grow);
        public void ApplyScreenLandscape(ScrollView scroll) => UITK.ApplyScreenLandscape(scroll);
        public void ApplyDesktopUIScale(UIDocument doc) => UITK.ApplyDesktopUIScale(doc);

        public void FocusInitial(VisualElement preferred) => UINavMng.FocusInitial(preferred);
        /// <summary>
        /// The owner object is the only key UnregisterCancel receives, so register and unregister
        /// must pass the same instance.
        /// </summary>
        public void RegisterCancel(object owner, Func<bool> isOpen, Action cancel, int order) => UICancel.Register(owner, isOpen, cancel, order);
        public void UnregisterCancel(object owner) => UICancel.Unregister(owner);
        public void AttachRiftNav(VisualElement hudRoot) => RiftNavScope.Attach(hudRoot);
    }
}
