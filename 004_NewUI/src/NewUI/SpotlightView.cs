/*
 * Renders an onboarding spotlight that a SpotlightPresenter computes: the presenter raises Changed
 * with flags and OnPresenterChanged turns its rectangles, text and placement into styles on UI
 * Toolkit elements. Awake wires the presenter and picks a platform composition, and Start waits
 * for the UIDocument before Build hands the root to that composition, whose host callbacks create
 * the scrim, strips, ring and bubble. Every element dismisses through presenter.Dismiss when
 * tapped. The nested SpotlightHost gives the presenter target rectangles from SpotlightTargets,
 * telemetry and warnings.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using UR.Game.Screens;
using UR.Game.Screens.Spotlight;

namespace NewUI
{
    // A focused onboarding bubble. With a target, four dim strips surround the target's
    // rect, a ring marks it and the bubble sits above or below it. Without a target, a
    // full-screen scrim is shown with the bubble at the top or bottom. Tapping the dim
    // area or the bubble dismisses it.
    // The geometry maths lives in UR.Game.Screens.Spotlight.SpotlightPresenter; this view
    // only renders the presenter's state.
    public class SpotlightView : MonoBehaviour, ISpotlightViewCompositionHost
    {
        [HeaderAttribute("UI Toolkit")]
        [SerializeField] UIDocument document;
        [SerializeField] StyleSheet themeStyleSheet;

        VisualElement root, dimT, dimB, dimL, dimR, fullScrim, ring, bubble, tail;
        Label textLbl;
        bool built;
        ISpotlightViewComposition composition;
        /// <summary>
        /// The presenter exists from field initialisation, before Awake subscribes to Changed, so
        /// changes raised earlier reach no handler.
        /// </summary>
        readonly SpotlightPresenter presenter = new SpotlightPresenter(new SpotlightHost());

        // ISpotlightViewCompositionHost forwards to this class's own private build steps.
        void ISpotlightViewCompositionHost.MountRoot() { MountRoot(); }
        void ISpotlightViewCompositionHost.AddScrim() { AddScrim(); }
        void ISpotlightViewCompositionHost.AddStrips() { AddStrips(); }
        void ISpotlightViewCompositionHost.AddRing() { AddRing(); }
        void ISpotlightViewCompositionHost.AddBubble() { AddBubble(); }

        /// <summary>
        /// Set in Awake, so with several instances the last one awakened is the one returned.
        /// </summary>
        public static SpotlightView Instance;
        public SpotlightPresenter Presenter => presenter;

        void Awake()
        {
            Instance = this;
            presenter.Changed += OnPresenterChanged;
            composition = CreateComposition(UiPlatforms.Current());
        }
        void OnDestroy() => presenter.Dispose();

        ISpotlightViewComposition CreateComposition(UiPlatform p) => UiCompositions.Create<ISpotlightViewCompositionHost, ISpotlightViewComposition>(p, this);

        /// <summary>
        /// Polls once per frame until a document is assigned and its root exists, because Build
        /// reads rootVisualElement straight away.
        /// </summary>
        private System.Collections.IEnumerator Start()
        { while (document == null || document.rootVisualElement == null) yield return null; Build(); }

        void Build()
        {
            root = document.rootVisualElement;
            composition.Mount();
            // Asks the presenter to hide straight after mounting, so the new elements start hidden
            // and the root ignores taps.
            presenter.HideAll();
            // Set last: ShowAt calls made before this point are dropped, and their onDismiss is
            // never invoked.
            built = true;
        }

        void MountRoot()
        {
            // Removes any earlier children so mounting twice does not stack duplicate elements.
            root.Clear();
            // Attach the theme to this root only, never to the whole panel.
            if (themeStyleSheet != null && !root.styleSheets.Contains(themeStyleSheet)) root.styleSheets.Add(themeStyleSheet);
            UR.Bootstrap.PlatformStyles.Add(root);
            root.AddToClassList("root");
            root.AddToClassList("topbar-root");
            root.pickingMode = PickingMode.Ignore; // taps pass straight through to the UI underneath
        }
        void AddScrim()
        {
            fullScrim = UITK.E("scrim spot-scrim");
            UITK.OnClick(fullScrim, presenter.Dismiss);
            root.Add(fullScrim);
        }
        void AddStrips()
        {
            dimT = Strip(); dimB = Strip(); dimL = Strip(); dimR = Strip();
        }
        void AddRing()
        {
            ring = UITK.E("spot-ring");
            ring.pickingMode = PickingMode.Ignore;
            root.Add(ring);
        }
        void AddBubble()
        {
            bubble = UITK.E("spot-bubble");
            tail = UITK.E("spot-bubble-tail");
            tail.pickingMode = PickingMode.Ignore;
            bubble.Add(tail);
            textLbl = UITK.L("spot-text", "");
            bubble.Add(textLbl);
            bubble.Add(UITK.L("spot-cta", T._("Tap to continue")));
            UITK.OnClick(bubble, presenter.Dismiss);
            root.Add(bubble);
        }
        VisualElement Strip()
        {
            var ve = UITK.E("spot-dim");
            UITK.OnClick(ve, presenter.Dismiss);
            root.Add(ve);
            return ve;
        }

        // -------- public api --------
        // Shows `text` in a speech bubble over the target. `key` is a SpotlightTargets
        // name; if null or if the target isn't on screen, a centered bubble is shown instead.
        public void ShowAt(string key, string text, bool top, Action onDismiss)
        {
            // Before Build the view has no elements to place, so the request is ignored.
            if (!built) return;
            // Root dimensions are used for the bubble clamp.
            presenter.ShowAt(key, text, top, onDismiss, root.worldBound.width, root.worldBound.height);
        }
        // Shows a bubble without a target.
        public void Show(string text, bool top, Action onDismiss) => ShowAt(null, text, top, onDismiss);
        public void CancelIfShowing(string key) => presenter.CancelIfShowing(key);

        // -------- rendering --------
        void OnPresenterChanged(SpotlightChange c)
        {
            // Hidden takes precedence over every other flag in the same change.
            if ((c & SpotlightChange.Hidden) != 0) { HideAll(); return; }

            textLbl.text = presenter.Text;
            // The Target flag selects the cut-out layout with four strips and a ring around Hole;
            // otherwise the full scrim and a class-placed bubble are used.
            if ((c & SpotlightChange.Target) != 0)
            {
                LayoutRect(dimT, presenter.DimTop);
                LayoutRect(dimB, presenter.DimBottom);
                LayoutRect(dimL, presenter.DimLeft);
                LayoutRect(dimR, presenter.DimRight);
                LayoutRect(ring, presenter.Hole);
                ShowStrips(true);
                fullScrim.RemoveFromClassList("on");
                ring.style.display = DisplayStyle.Flex;
                PositionBubble();
            }
            else
            {
                ShowStrips(false);
                ring.style.display = DisplayStyle.None;
                fullScrim.AddToClassList("on");
                bubble.EnableInClassList("top", presenter.Top);
                bubble.EnableInClassList("bottom", !presenter.Top);
                // Clears the inline offsets PositionBubble may have set, so the top and bottom
                // classes decide placement again.
                bubble.style.top = StyleKeyword.Null; bubble.style.bottom = StyleKeyword.Null;
                tail.style.display = DisplayStyle.None;
            }
            Reveal();
        }

        void PositionBubble()
        {
            // Drops the placement classes so only the inline offset from the presenter positions
            // the bubble.
            bubble.RemoveFromClassList("top"); bubble.RemoveFromClassList("bottom");
            if (presenter.BubbleBelow) { bubble.style.top = presenter.BubbleOffset; bubble.style.bottom = StyleKeyword.Null; }
            else { bubble.style.bottom = presenter.BubbleOffset; bubble.style.top = StyleKeyword.Null; }
            tail.style.display = DisplayStyle.Flex;
            tail.EnableInClassList("up", presenter.BubbleBelow);
            tail.EnableInClassList("down", !presenter.BubbleBelow);
            // Resolved styles can be NaN before the first layout pass. For example, Hole centre x
            // 300 and bubble left 20 give hx 280; with width 340 the clamp range is 28..312, so
            // the tail sits at 280.
            float hx = presenter.Hole.center.x - bubble.resolvedStyle.left;
            float bw = bubble.resolvedStyle.width;
            // A width under 60 is treated as unresolved and replaced by the root width minus 40,
            // e.g. 400 gives 360.
            if (float.IsNaN(bw) || bw < 60) bw = root.worldBound.width - 40f;
            if (float.IsNaN(hx)) hx = bw * 0.5f;
            // The Max keeps the upper bound at least 28, so the clamp range stays valid even for a
            // narrow bubble.
            tail.style.left = Mathf.Clamp(hx, 28f, Mathf.Max(28f, bw - 28f));
        }
        static void LayoutRect(VisualElement ve, Rect r)
        {
            ve.style.left = r.x; ve.style.top = r.y; ve.style.width = r.width; ve.style.height = r.height;
        }
        void ShowStrips(bool on)
        {
            var d = on ? DisplayStyle.Flex : DisplayStyle.None;
            dimT.style.display = d; dimB.style.display = d; dimL.style.display = d; dimR.style.display = d;
        }
        void Reveal()
        {
            // While shown, the root takes taps so the dim strips and scrim can dismiss and the UI
            // underneath is blocked.
            root.pickingMode = PickingMode.Position;
            bubble.style.display = DisplayStyle.Flex;
            bubble.style.opacity = 0f;
            // The bubble is drawn first in the transparent pop-start state and switched to full
            // opacity only when the scheduled callback runs, so the two states fall on separate
            // frames.
            bubble.AddToClassList("pop-start");
            UITK.Once(bubble, () => { bubble.style.opacity = 1f; bubble.RemoveFromClassList("pop-start"); }, 16);
        }
        void HideAll()
        {
            fullScrim.RemoveFromClassList("on");
            ShowStrips(false);
            ring.style.display = DisplayStyle.None;
            bubble.style.display = DisplayStyle.None;
            // Restores pass-through so the hidden overlay no longer blocks the UI below.
            root.pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Adapter the presenter calls for target lookups, telemetry and logging, which keeps the
        /// presenter free of UI Toolkit and Unity calls.
        /// </summary>
        sealed class SpotlightHost : ISpotlightHost
        {
            public bool TryGetTarget(string key, out Rect rect)
            {
                rect = default;
                // Fails for unknown keys and for targets no longer attached to a panel, which
                // leads to the untargeted layout.
                if (!SpotlightTargets.TryGet(key, out var ve)) return false;
                // worldBound is in panel coordinates, the same space the dim strips and ring are
                // laid out in.
                rect = ve.worldBound;
                return true;
            }
            public void ScreenViewShown(string keyOrNull)
            {
                if (keyOrNull != null) Telemetry.ScreenView("spotlight_shown", keyOrNull);
                else Telemetry.ScreenView("spotlight_shown", (string)null);
            }
            public void TapFollowed() => Telemetry.Tap("spotlight_followed", (string)null);
            public void Warn(string message) => Debug.LogWarning(message);
        }
    }
}
