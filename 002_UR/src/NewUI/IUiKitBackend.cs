/*
 * Declares the backend that UI code calls to build Unity UI Toolkit elements and wire clicks, read
 * device-layout flags, place elements against screen edges and the safe area, open and close
 * sheets, scale documents and register cancel handlers.
 */
using System;
using UnityEngine.UIElements;

namespace NewUI
{
    public interface IUiKitBackend
    {
        // ── mod-agnostic factories / input ──
        VisualElement E(string classes, VisualElement[] children);
        Label L(string classes, string text);
        /// <summary>
        /// Returns a Label rather than a Button, so a clickable control is typed as a text label
        /// and its click goes to onClick.
        /// </summary>
        Label Btn(string classes, string text, Action onClick);
        Label CloseBtn(Action onClose);
        void OnClick(VisualElement ve, Action cb);
        void ApplyGoldRelief(VisualElement ve);
        void UrSkinAttach(VisualElement ve);
        void AutoMarquee(Label l);

        // ── device model ──
        bool TouchFirst { get; }
        bool PhoneLayout { get; }
        bool SideRail { get; }
        float SideRailWidth { get; }

        // ── screen semantics ──
        void GetSafeArea(VisualElement elInPanel, out float topLogical,
                         out float bottomLogical);
        void ClearDock(VisualElement el);
        float ScreenTop(VisualElement elInPanel);
        void ApplyScreenRoot(VisualElement root);
        void BindScreenTop(VisualElement el, Action apply);
        void EnableDragScroll(ScrollView sv);

        // ── sheet lifecycle ──
        void CenterAbsoluteSheet(VisualElement sheet, float maxWidth,
                                 float minSide);
        void CloseSheet(VisualElement scrim, VisualElement sheet,
                        Action onDone, int durationMs);
        void EnableSheetSwipe(ScrollView sv, VisualElement sheet, Action onDismiss);
        void SheetIn(VisualElement sheet);
        void SwipeToClose(VisualElement sheet, ScrollView scroll, Action onDismiss);

        // ── scaffolding ──
        void ApplyLandscapeUIShrink(UIDocument doc, float grow);
        void ApplyScreenLandscape(ScrollView scroll);
        void ApplyDesktopUIScale(UIDocument doc);
        void FocusInitial(VisualElement preferred);
        /// <summary>
        /// Registrations are identified by owner alone, since UnregisterCancel takes nothing else;
        /// isOpen and order travel with each one.
        /// </summary>
        void RegisterCancel(object owner, Func<bool> isOpen, Action cancel,
                            int order);
        void UnregisterCancel(object owner);
        void AttachRiftNav(VisualElement hudRoot);
    }
}
