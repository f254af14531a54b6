/*
 * Builds the top bar for UiPlatform.MobilePatched and keeps the nav tabs fitting in the room
 * before the right-side group. Mount adds the parts in order, then MountFit wires geometry-change
 * callbacks to QueueFit, which coalesces them into one scheduled Fit. Each Fit measures the gap.
 * Below 12 px it moves up one of four stages, each enabling one more topbar--fitN class, and with
 * enough spare room it moves back down. The width each stage is expected to free is estimated
 * before the step and corrected from the measured gain after it, which keeps stepping down from
 * oscillating.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using NewUI;
using UR.Game.Screens;
using UR.Game.Screens.TopBar;

namespace UI.Desktop {
    public sealed class TopBarComposition : ITopBarViewComposition {
        readonly ITopBarViewCompositionHost v;
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => UiCompositions.Register<ITopBarViewCompositionHost, ITopBarViewComposition>(
            UiPlatform.MobilePatched, h => new TopBarComposition(h));

        public TopBarCapabilities Capabilities { get; } = new TopBarCapabilities {
            ClubChatButton = true, ChatIsClubOnly = false, MenuIsSettings = true
        };

        public TopBarComposition(ITopBarViewCompositionHost view) { v = view; }

        public UiPlatform Kind => UiPlatform.MobilePatched;

        /// <summary>
        /// Stage 0 has no fit classes, and stages 1 to 4 add topbar--fit1 through topbar--fit4
        /// cumulatively.
        /// </summary>
        const int FitStages = 4;
        const float FitGap = 12f;
        /// <summary>
        /// Stepping down needs the gap, minus the width the current stage freed, to reach FitGap +
        /// FitHysteresis = 28 px. A gap between those thresholds keeps the stage.
        /// </summary>
        const float FitHysteresis = 16f;
        const float TightTabsShare = 0.35f;

        int fitStage;
        bool fitQueued;
        VisualElement fitNav, fitDock;
        /// <summary>
        /// Indexed by stage 0 to FitStages; only slots 1 to 4 are ever written, so slot 0 stays 0.
        /// </summary>
        readonly float[] fitFreed = new[] { 0f, 0f, 0f, 0f, 0f };
        /// <summary>
        /// Holds the stage just entered while its real freed width waits to be measured, or 0 if
        /// none. The gap and width fields hold the values from before that step.
        /// </summary>
        int fitMeasure;
        float fitMeasureGap, fitMeasureWidth;

        public void Mount() {
            v.MountRoot();
            NewUI.UiKit.ApplyDesktopUIScale(v.document);
            v.bar.AddToClassList("topbar--land");
            v.AddAvatar();
            v.AddIdentity();
            v.AddWallet();
            v.AddChat();
            v.AddNavSlot();
            v.bar.Add(UiKit.E("tb-spacer"));
            v.AddClubChat();
            v.AddMenu();
            v.AttachBar();
            MountFit();
        }

        void MountFit() {
            fitStage = 0;
            // Wraps the xp label's parent in a new tb-cur--xp element at the same index, so
            // FreedBy(1) can measure it as one unit.
            var xp = v.bar.Q<Label>(className: "xp")?.parent;
            if (xp?.parent != null) {
                var cur = UiKit.E("tb-cur--xp");
                xp.parent.Insert(xp.parent.IndexOf(xp), cur);
                cur.Add(xp);
            }
            fitNav = v.bar.Q(className: "tb-nav");
            // The bar, nav, wallet and identity can each shift the gap, so each one requeues a
            // fit; missing ones are skipped.
            v.bar.RegisterCallback<GeometryChangedEvent>(_ => QueueFit());
            fitNav?.RegisterCallback<GeometryChangedEvent>(_ => QueueFit());
            v.bar.Q(className: "tb-wallet")?.RegisterCallback<GeometryChangedEvent>(_ => QueueFit());
            v.bar.Q(className: "tb-id")?.RegisterCallback<GeometryChangedEvent>(_ => QueueFit());
        }

        void QueueFit() {
            if (fitQueued) return;
            fitQueued = true;
            v.bar.schedule.Execute(Fit);
        }

        void Fit() {
            fitQueued = false;
            // The dock is the nav's first child and can be replaced; each new dock gets its own
            // geometry callback.
            if (fitNav != null && fitNav.childCount > 0 && fitDock != fitNav[0]) {
                fitDock = fitNav[0];
                fitDock.RegisterCallback<GeometryChangedEvent>(_ => QueueFit());
            }
            var gap = TabsGap();
            // NaN means the nav is missing or not yet laid out, so the stage stays as it is.
            if (float.IsNaN(gap)) return;
            var barW = v.bar.worldBound.width;
            if (fitMeasure > 0) {
                // The measured gain replaces the estimate only if the stage is unchanged, the bar
                // width moved under 0.5 px and the gap grew by over 0.5 px. For example, a gap of
                // 4 before stage 2 and 60 after stores 56.
                if (fitMeasure == fitStage && Mathf.Abs(barW - fitMeasureWidth) < 0.5f && gap - fitMeasureGap > 0.5f) {
                    fitFreed[fitStage] = gap - fitMeasureGap;
                }
                fitMeasure = 0;
            }
            // Step up: estimate what the next stage frees, record the gap and bar width before the
            // step, then apply it.
            if (gap < FitGap && fitStage < FitStages) {
                fitFreed[fitStage + 1] = FreedBy(fitStage + 1);
                fitMeasure = fitStage + 1;
                fitMeasureGap = gap;
                fitMeasureWidth = barW;
                SetFitStage(fitStage + 1);
            } else if (fitStage > 0 && gap - fitFreed[fitStage] >= FitGap + FitHysteresis) {
                SetFitStage(fitStage - 1);
            } else {
                return;
            }
            // Requeue after every stage change so stages move one at a time until the bare return
            // above is reached.
            QueueFit();
        }

        void SetFitStage(int stage) {
            fitStage = stage;
            // Stage 3, for example, enables fit1 to fit3 and disables fit4.
            for (var s = 1; s <= FitStages; s++)
                v.bar.EnableInClassList("topbar--fit" + s, s <= stage);
        }

        float FreedBy(int stage) {
            switch (stage) {
                case 1: return OuterWidth(v.bar.Q(className: "tb-cur--xp"));
                case 2: return OuterWidth(v.bar.Q(className: "tb-id"));
                case 3: return OuterWidth(fitDock?.Q(className: "rail-home")?.Q(className: "nav-lb"));
                case 4: return fitDock != null ? fitDock.worldBound.width * TightTabsShare : 0f;
            }
            return 0f;
        }

        /// <summary>
        /// Width plus horizontal margins, or 0 for an element that is missing, not displayed or not
        /// yet laid out.
        /// </summary>
        static float OuterWidth(VisualElement e) =>
            e == null || e.resolvedStyle.display == DisplayStyle.None || float.IsNaN(e.worldBound.width)
                ? 0f
                : e.worldBound.width + e.resolvedStyle.marginLeft + e.resolvedStyle.marginRight;

        /// <summary>
        /// Measures from the rightmost displayed tab's right edge, or the nav's left edge, to the
        /// first displayed element after the spacer, or else to the bar's padded right edge.
        /// </summary>
        float TabsGap() {
            if (fitNav == null || float.IsNaN(fitNav.worldBound.xMin)) return float.NaN;
            var left = fitNav.worldBound.xMin;
            if (fitDock != null) {
                foreach (var tab in fitDock.Children()) {
                    if (tab.resolvedStyle.display == DisplayStyle.None) continue;
                    left = Mathf.Max(left, tab.worldBound.xMax);
                }
            }
            var right = v.bar.worldBound.xMax - v.bar.resolvedStyle.paddingRight;
            var pastSpacer = false;
            foreach (var child in v.bar.Children()) {
                if (child.ClassListContains("tb-spacer")) pastSpacer = true;
                else if (pastSpacer && child.resolvedStyle.display != DisplayStyle.None) {
                    right = child.worldBound.xMin;
                    break;
                }
            }
            return right - left;
        }
    }
}
