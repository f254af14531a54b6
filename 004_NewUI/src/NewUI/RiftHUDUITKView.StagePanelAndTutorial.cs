/*
 * Builds the docked right-hand stage rail (a full view and a folded mini view in one scroll), a
 * hover/tap stat popup, the weather/instability strip, the phase-title label and the tutorial NPC
 * bubble and marker, then refreshes them every frame. Build methods must run before the ticks,
 * because the ticks write straight into the labels and elements they create. Each tick reads fresh
 * values from RiftMng and RiftScene, compares them with cached last* fields, and only touches the
 * UI when something changed. The rail's open, fold and resize transitions set railZoomPending.
 * TickStagePanel then retries ApplyRailBoardZoom until the card span has settled, so the board is
 * zoomed and shifted to fit beside the rail.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// UITK port of the rift in-run HUD: elements are built with UITK.{E,L,Btn} and
// added to the shared root; per-frame Tick* methods pull fresh data from
// RiftMng / RiftScene.
namespace NewUI
{
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud
    {

        /// <summary>
        /// Every element built here starts hidden (display None); TickStagePanel and TickWeather
        /// reveal them once a live battle stage exists.
        /// </summary>
        private void BuildStagePanel()
        {
            // Docked right rail (holds Stage info + totems): a scroll area of
            // category-headed row groups, an exit footer and a fold handle.
            stagePanel = UITK.E("rstage");
            // Stays hidden until TickStagePanel sees rift.PrismaticMode set, which also adds the
            // "prismatic" class to the whole rail.
            stagePrismatic = UITK.Btn("rstage-prismatic", T._("Prismatic mode"),
                () => { RiftScene.Instance?.OtherInfosInRiftUI?.OnPrismaticModeToolTip(); });
            stagePrismatic.style.display = DisplayStyle.None;
            stagePanel.Add(stagePrismatic);

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("rstage-infos-scroll");
            // Scrollbars are hidden, so drag scrolling is the only way to scroll the rail content.
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(scroll);
            // Both rails always stay in the tree. Folding is expressed only through the "small"
            // class that TickStagePanel toggles on stagePanel.
            scroll.Add(BuildStageFull());
            scroll.Add(BuildStageMini());
            stagePanel.Add(scroll);

            var foot = UITK.E("rstage-foot");
            var exit = UITK.Btn("rstage-exitbtn", "", () => { RiftDialogsUITKView.Instance?.ShowExitRift(); });
            exit.Add(UITK.L("rstage-exit-ic fas", "\uF011"));
            exit.Add(UITK.L("rstage-exit-lbl", T._("Exit")));
            foot.Add(exit);
            stagePanel.Add(foot);

            // TickStagePanel swaps this glyph between the two codepoints when the fold state
            // changes. Clicking it only asks StageInRiftUI to fold; the rail reacts on the next
            // tick.
            stageHandle = UITK.Btn("rstage-handle fas", "\uF053", OnStageFold);
            stagePanel.Add(stageHandle);

            stagePanel.style.display = DisplayStyle.None;
            root.Add(stagePanel);

            // Side-info fly popup (hover / tap a stage stat). It ignores its own
            // pointer events.
            sideFly = UITK.E("rfly");
            sideFly.pickingMode = PickingMode.Ignore;
            sideFlyHead = UITK.L("rfly-h", "");
            sideFlyBody = UITK.L("rfly-b", "");
            sideFly.Add(sideFlyHead);
            sideFly.Add(sideFlyBody);
            sideFly.style.display = DisplayStyle.None;
            root.Add(sideFly);
            // Registered in the trickle-down phase, so the root sees every pointer-down before the
            // target element handles it.
            root.RegisterCallback<PointerDownEvent>(OnRootPointerDownForFly, TrickleDown.TrickleDown);

            // Weather / instability strip.
            stageWeather = UITK.E("rweather");
            stageWeatherIc = UITK.E("rweather-ic");
            stageWeather.Add(stageWeatherIc);
            var wcol = UITK.E("rweather-col");
            stageWeatherLbl = UITK.L("rweather-lbl", "");
            wcol.Add(stageWeatherLbl);
            stageWeatherSub = UITK.L("rweather-sub", "");
            wcol.Add(stageWeatherSub);
            stageWeather.Add(wcol);
            stageInstab = UITK.E("rweather-instab");
            stageInstabLbl = UITK.L("rweather-instab-lbl", "");
            stageInstab.Add(stageInstabLbl);
            // Tapping the instability line opens the instability tooltip from StageInRiftUI, if
            // that object exists.
            UITK.OnClick(stageInstab, () => { RiftScene.Instance?.StageInRiftUI?.OnInstabilityToolTip(); });
            stageWeather.Add(stageInstab);
            stageWeather.style.display = DisplayStyle.None;
            root.Add(stageWeather);

            // Action label (the phase title).
            stageActionWrap = UITK.E("raction");
            stageActionLbl = UITK.L("raction-lbl", "");
            stageActionWrap.Add(stageActionLbl);
            // Display follows the rail's show/hide in TickStagePanel, while TickActionTitle
            // separately sets visibility for blank text. Both must allow it for the label to
            // appear.
            stageActionWrap.style.display = DisplayStyle.None;
        }

        // Full rail: Faction synergies · Current run (crumb + stats)
        private VisualElement BuildStageFull()
        {
            // The full rail holds the synergy host, a Stage|Fight crumb and the Picks/Shards stat
            // row. Its value labels are returned through out parameters into fields that
            // TickStagePanel fills.
            var full = UITK.E("rstage-full");

            full.Add(UITK.L("rinfo-sec long first", T._("Faction synergies")));
            stageSynHost = UITK.E("rstage-synhost");
            full.Add(stageSynHost);

            full.Add(UITK.L("rinfo-sec long", T._("Current run")));
            // Crumb: Stage | divider | Fight (each segment opens the matching tooltip).
            var crumb = UITK.E("rstage-crumb");
            // crumbStageVal and crumbFightVal are written only by SetStat, so they stay empty
            // until the first tick with a stage.
            crumb.Add(BuildCrumbSeg(T._("Stage"), out crumbStageVal,
                () => { RiftScene.Instance?.OtherInfosInRiftUI?.OnStageToolTip(); }));
            crumb.Add(UITK.E("rstage-div"));
            crumb.Add(BuildCrumbSeg(T._("Fight"), out crumbFightVal,
                () => { RiftScene.Instance?.OtherInfosInRiftUI?.OnFightsToolTip(); }));
            full.Add(crumb);

            var row = UITK.E("rstatrow");
            // statPickVal and statShardVal share their text with the mini labels in one assignment
            // in TickStagePanel; only these full-rail labels get the Bump.
            row.Add(BuildStat("\uF5FD", T._("Picks"), "vio", out statPickVal,
                () => { RiftScene.Instance?.OtherInfosInRiftUI?.OnCardsLeftToolTip(); }));
            row.Add(BuildStat("\uF3A5", T._("Shards"), "gold", out statShardVal,
                () => { RiftScene.Instance?.OtherInfosInRiftUI?.OnRewardsToolTip(); }));
            UITK.MarkEnds(row);
            full.Add(row);

            return full;
        }

        /// <summary>
        /// Builds a key/value segment with an empty value label. The click handler is attached only
        /// when onTap is given.
        /// </summary>
        private VisualElement BuildCrumbSeg(string key, out Label val, Action onTap = null)
        {
            var seg = UITK.E("rstage-seg");
            seg.Add(UITK.L("rstage-seg-k", key));
            val = UITK.L("rstage-seg-v", "");
            seg.Add(val);
            if (onTap != null) UITK.OnClick(seg, onTap);
            return seg;
        }

        private VisualElement BuildStat(string icon, string label, string valClass, out Label val, Action onTap = null)
        {
            var d = UITK.E("rstat");
            d.Add(UITK.L("rstat-ic fas", icon));
            d.Add(UITK.L("rstat-lb", label));
            // The value class is appended to the base class, for example "rstat-vl vio", so each
            // stat value can be styled separately.
            val = UITK.L("rstat-vl " + valClass, "");
            d.Add(val);
            if (onTap != null) UITK.OnClick(d, onTap);
            return d;
        }

        // Mini rail: totem hosts for the player and the opponent, then compact
        // run stats (Progress / Picks / Shards) with hover / tap popups.
        private VisualElement BuildStageMini()
        {
            var mini = UITK.E("rstage-mini");

            stageTotemPlayerHead = UITK.L("rinfo-sec onlyclosed first", T._("Factions"));
            mini.Add(stageTotemPlayerHead);
            stageTotemHost = UITK.E("rstage-totemhost");
            mini.Add(stageTotemHost);

            stageTotemOppHead = UITK.L("rinfo-sec onlyclosed", T._("Opponent"));
            mini.Add(stageTotemOppHead);
            stageTotemHostOpp = UITK.E("rstage-totemhost");
            mini.Add(stageTotemHostOpp);

            mini.Add(UITK.L("rinfo-sec onlyclosed", T._("Run")));

            // The progress value shows "stage·fight" text set in TickStagePanel. With an empty
            // valClass its class string is "rmstat-vl " with only the base class.
            var progStat = BuildMiniStat("\uF024", "", out miniProgVal);
            AttachStatFly(progStat, FlyKind.Progress);
            mini.Add(progStat);
            var pickStat = BuildMiniStat("\uF5FD", "vio", out miniPickVal);
            AttachStatFly(pickStat, FlyKind.Picks);
            mini.Add(pickStat);
            var shardStat = BuildMiniStat("\uF3A5", "gold", out miniShardVal);
            AttachStatFly(shardStat, FlyKind.Shards);
            mini.Add(shardStat);

            return mini;
        }

        // Mini-rail value stat: one line — icon + big value side by side.
        private VisualElement BuildMiniStat(string icon, string valClass, out Label val)
        {
            var d = UITK.E("rmstat");
            d.Add(UITK.L("rmstat-ic fas", icon));
            val = UITK.L("rmstat-vl " + valClass, "");
            d.Add(val);
            return d;
        }

        // Mini-rail value stat: hover (desktop) shows the popup, tap (mobile) pins /
        // unpins it.
        private void AttachStatFly(VisualElement host, FlyKind kind)
        {
            // Hover only shows or hides the popup while nothing is pinned; a pinned popup ignores
            // enter/leave on every stat.
            host.RegisterCallback<PointerEnterEvent>(_ => { if (sideFlySticky == null) ShowStatFly(host, kind); });
            host.RegisterCallback<PointerLeaveEvent>(_ => { if (sideFlySticky == null) HideFly(); });
            UITK.OnClick(host, () =>
            {
                // Tapping the pinned stat again unpins and hides it. Tapping a different stat
                // re-pins to that one and replaces the popup content: tap Picks, then Shards, and
                // the Shards text shows with Shards pinned.
                if (sideFlySticky == host)
                {
                    sideFlySticky = null;
                    HideFly();
                }
                else
                {
                    sideFlySticky = host;
                    ShowStatFly(host, kind);
                }
            });
        }

        private void ShowStatFly(VisualElement host, FlyKind kind)
        {
            // Without a current rift no popup is shown, and any popup already visible stays as it
            // was.
            var rift = RiftMng.Instance != null ? RiftMng.Instance.CurrentRift : null;
            if (rift == null) return;
            string head;
            Color color = UITK.Hex("#F3F4F6");
            string text;
            switch (kind)
            {
                // Picks and Shards get their own header colours. The default branch serves
                // Progress and keeps the light default colour.
                case FlyKind.Picks:
                    head = T._("Picks"); color = UITK.Hex("#7C5BFF");
                    text = T._("{0} cards remaining in the Rift.", rift.PicksLeftCount);
                    break;
                case FlyKind.Shards:
                    head = T._("Shards"); color = UITK.Hex("#FFC21A");
                    text = T._("{0} shards collected in this run.", rift.RewardsCount);
                    break;
                default:
                    head = T._("Progression");
                    // The fight is shown 1-based and a missing stage shows 0. For example, stage 3
                    // with FightsCount 1 gives "Stage 3 · Fight 2".
                    text = T._("Stage") + " " + (rift.Stage != null ? rift.Stage.StageNumber : 0) + " · " + T._("Fight") + " " + (rift.FightsCount + 1);
                    break;
            }
            ShowFly(host, head, color, text);
        }

        // Fold = StageInRiftUI.OnFoldUnfold.
        private void OnStageFold()
        {
            // No local state changes here. TickStagePanel picks up the new IsSmall value on its
            // next run, restyles the rail and schedules a re-fit.
            var small = RiftScene.Instance != null ? RiftScene.Instance.StageInRiftUI : null;
            if (small == null) return;
            small.OnFoldUnfold();
        }

        // ---- Board zoom around the rail --------------------------------------
        // Returns 1 when folded / no screen, -1 when the panel isn't laid out yet.
        private float RailZoomFactor(bool small)
        {
            // Folded or zero-size screens need no zoom (1). The -1 sentinel means the panel is not
            // attached or has no valid height yet, and ApplyRailBoardZoom turns it into a retry.
            if (small || Screen.width <= 0 || Screen.height <= 0) return 1f;
            if (root?.panel == null) return -1f;
            float panelH = root.layout.height;
            if (float.IsNaN(panelH) || panelH <= 1f) return -1f;
            // Rail band width in panel units, converted to screen pixels.
            float bandPx = 181f * (Screen.height / panelH);
            return DesktopBoardFit(bandPx);
        }

        // Zoom at which the cards fit between the rail band and the far edge
        // (8px margins), clamped to [1, DesktopBoardZoomMax]; also sets the
        // world-space shift that centres them in that free strip.
        private float DesktopBoardFit(float bandPx)
        {
            var scene = RiftScene.Instance;
            if (scene == null) return -1f;
            // railSide and farSide are the fractions of screen width from the centre to the card
            // edges on each side. Failure propagates as -1 so the caller retries.
            if (!scene.BoardEdgeFractionsFromCentre(out float railSide, out float farSide)) return -1f;
            // Free half-widths as screen fractions. With width 1920 and band 362 px: railRoom =
            // 0.5 − 370/1920 ≈ 0.3073 and farRoom = 0.5 − 8/1920 ≈ 0.4958.
            float railRoom = 0.5f - (bandPx + 8f) / Screen.width;
            float farRoom = 0.5f - 8f / Screen.width;
            float span = railSide + farSide;
            float room = railRoom + farRoom;
            // Here railExtraWorld keeps the 0 that ApplyRailBoardZoom set, so no shift is applied.
            if (span <= 0f || room <= 0f) return 1f;
            // Continuing the example with railSide = farSide = 0.5: z = 1.0 / 0.8031 ≈ 1.245, if
            // DesktopBoardZoomMax allows it. Spans that already fit clamp to 1, which leaves the
            // cards unscaled.
            float z = Mathf.Clamp(span / room, 1f, DesktopBoardZoomMax);
            float railOver = railSide / z - railRoom;
            float farSlack = farRoom - farSide / z;
            // The shift averages the rail-side overflow and the far-side slack. In the example,
            // railOver = 0.4016 − 0.3073 ≈ 0.094 and farSlack = 0.4958 − 0.4016 ≈ 0.094, so the
            // shift is about 0.094 of the screen width.
            float shift = (railOver + farSlack) * 0.5f;
            // The screen-fraction shift is converted to world units through pixels and the scene's
            // world-units-per-pixel at the cards, then multiplied by z.
            railExtraWorld = shift * Screen.width * scene.WorldUnitsPerScreenPixelAtCards() * z;
            return z;
        }

        /// <summary>
        /// Applies the board zoom and rail shift. Returns false to defer when the
        /// viewport isn't settled yet (the tick retries).
        /// </summary>
        public bool ApplyRailBoardZoom(bool railOpen)
        {
            var scene = RiftScene.Instance;
            if (scene == null) return false;
            // Cleared first so a closed rail, or the z = 1 path of DesktopBoardFit, never reuses
            // an earlier shift.
            railExtraWorld = 0f;
            float z = railOpen ? RailZoomFactor(false) : 1f;
            if (z < 0f)
            {
                // Viewport not settled — the live tick retries next frame.
                railZoomPending = true;
                return false;
            }
            // Records the screen size this fit used; TickStagePanel compares against it to detect
            // resizes. Without a scene the method returns false and sets no pending flag.
            lastZoomW = Screen.width; lastZoomH = Screen.height;
            scene.SetBoardZoom(z);
            // Push toward the free strip by the shift computed with the zoom.
            scene.SetRailExtraShift(railOpen ? -railExtraWorld : 0f);
            return true;
        }

        // ---- Per-frame ticks -------------------------------------------------
        // Stage/totem panel visibility tracks the StageInRiftUI (active + small flag).
        private void TickStagePanel(Rift rift, bool battleLive)
        {
            var scene = RiftScene.Instance;
            var st = scene != null ? scene.StageInRiftUI : null;
            // The rail needs a live battle, an active StageInRiftUI and a current stage;
            // everything after the early return relies on st and rift.Stage being non-null.
            bool show = battleLive && st != null && st.gameObject.activeInHierarchy && rift.Stage != null;
            // Display, the weather box, the action label and the zoom are only touched on
            // show/hide transitions, not on every frame.
            if (show != stageShown)
            {
                stageShown = show;
                stagePanel.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (!show)
                {
                    stageWeather.style.display = DisplayStyle.None;
                    lastWeatherBoxShown = false;
                }
                // Action label (the phase title) shares the rail's lifecycle.
                stageActionWrap.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;

                // Closing resets zoom and shift at once, and its return value is ignored. Opening
                // only flags a re-fit, so the settling logic below decides when it happens.
                if (!show)
                {
                    // Rail closed: reset the board zoom / shift.
                    ApplyRailBoardZoom(false);
                }
                else
                {
                    // Rail opened: re-fit the cards around the rail.
                    railZoomPending = true;
                }
            }
            if (!show) return;

            // Viewport resized → re-fit.
            if (Screen.width != lastZoomW || Screen.height != lastZoomH)
                railZoomPending = true;

            // Fold state changed (handle / SmallStage) → re-fit.
            if (st.IsSmall != stageSmallShown)
            {
                stageSmallShown = st.IsSmall;
                stagePanel.EnableInClassList("small", stageSmallShown);
                stageHandle.text = stageSmallShown ? "\uF054" : "\uF053";
                railZoomPending = true;
            }

            // Card span changed → re-fit.
            float span = -1f, edge = -1f;
            // edge is the rail-side fraction and span is the total width. When folded, span stays
            // −1, which skips both span-change checks.
            if (!st.IsSmall && scene.BoardEdgeFractionsFromCentre(out edge, out float span2))
                span = edge + span2;
            // Uses a 0.01 threshold. During STAGE_TOTEMS_PANEL_OPENED only growth counts: with
            // railFitSpan 0.80, a span of 0.79 triggers nothing there but triggers a re-fit in
            // other steps.
            if (!railZoomPending && span > 0f &&
                (rift.Step != RiftConfig.STEP.STAGE_TOTEMS_PANEL_OPENED
                    ? Mathf.Abs(span - railFitSpan) > 0.01f
                    : span - railFitSpan > 0.01f)) // TOTEMS: only re-fit when the span grows
                railZoomPending = true;
            // Same span but the edge moved → re-fit.
            if (!railZoomPending && span > 0f && railFitLeft >= 0f
                && Mathf.Abs(span - railFitSpan) < 0.005f
                && Mathf.Abs(edge - railFitLeft) > 0.01f)
                railZoomPending = true;

            if (railZoomPending)
            {
                // An open rail waits until the span matches the previous frame's sample within
                // 0.002. A change to 0.85 is only sampled on the first frame and applied on the
                // next if it is still about 0.85. A folded rail counts as settled with span 0.
                float spanNow = st.IsSmall ? 0f : span;
                bool spanSettled = st.IsSmall ||
                    (spanNow > 0f && Mathf.Abs(spanNow - railEdgeSample) < 0.002f);
                railEdgeSample = spanNow;
                if (spanSettled && ApplyRailBoardZoom(!st.IsSmall))
                {
                    railZoomPending = false;
                    // A successful fit stores the span and edge it used. Folded fits store 0 and
                    // −1, which disables the edge-moved check.
                    railFitSpan = spanNow;
                    railFitLeft = spanNow > 0f ? edge : -1f;
                }
            }

            var stage = rift.Stage;
            // SetStat writes and bumps only on change; the fight number is shown 1-based.
            SetStat(crumbStageVal, ref lastStageNum, stage.StageNumber);
            SetStat(crumbFightVal, ref lastFightNum, rift.FightsCount + 1);
            if (rift.PicksLeftCount != lastPicksNum) { lastPicksNum = rift.PicksLeftCount; statPickVal.text = miniPickVal.text = lastPicksNum.ToString(); Bump(statPickVal); }
            if (rift.RewardsCount != lastShardsNum) { lastShardsNum = rift.RewardsCount; statShardVal.text = miniShardVal.text = lastShardsNum.ToString(); Bump(statShardVal); }
            // The mini progress reads like "3·2" and is cached as a string, so it is rewritten
            // only when the text changes.
            string mp = stage.StageNumber + "·" + (rift.FightsCount + 1);
            if (mp != lastMiniProgTxt) { lastMiniProgTxt = mp; miniProgVal.text = mp; }

            // Prismatic mode drives both the button's display and the rail's "prismatic" class,
            // and only on change.
            if (rift.PrismaticMode != stagePrismaticShown)
            {
                stagePrismaticShown = rift.PrismaticMode;
                stagePrismatic.style.display = stagePrismaticShown ? DisplayStyle.Flex : DisplayStyle.None;
                stagePanel.EnableInClassList("prismatic", stagePrismaticShown);
            }
            TickWeather(rift, stage);
            TickActionTitle(st);
        }

        /// <summary>
        /// Updates the label only when the value differs from the ref cache, so Bump plays once per
        /// change rather than every frame.
        /// </summary>
        private void SetStat(Label l, ref int last, int val)
        {
            if (val == last) return;
            last = val;
            l.text = val.ToString();
            Bump(l);
        }

        // Every stage type except the non-opponent ones has an opponent.
        private static bool StageHasOpponent(RiftStage stage)
        {
            // The five listed setup, deck, buy, supply and unknown stage types have no opponent;
            // every other stage type, including any added later, counts as having one.
            switch (stage.GetStageType())
            {
                case RiftConfig.STAGE.RiftSetup:
                case RiftConfig.STAGE.RiftDeck:
                case RiftConfig.STAGE.RiftBuy:
                case RiftConfig.STAGE.RiftsupplyGathering:
                case RiftConfig.STAGE.RiftUnknownStage:
                    return false;
                default:
                    return true;
            }
        }

        // The weather / instability box only exists on opponent stages.
        private static bool StageHasWeather(RiftStage stage)
        {
            return StageHasOpponent(stage);
        }

        // Per-frame: weather name / description / icon and the instability line;
        // the box is hidden when both are empty.
        private void TickWeather(Rift rift, RiftStage stage)
        {
            // Without weather support or a weather manager, wtxt stays empty, which hides the
            // name, description and icon lines.
            bool show = StageHasWeather(stage) && RiftWeathersMng.Instance != null;

            string wtxt = "";
            string wname = "";
            if (show)
            {
                var wd = RiftWeathersMng.Instance.GetWeather(stage);
                if (wd != null)
                {
                    string desc = wd.WeatherDescription;
                    int inten = stage.GetWeatherIntensity();
                    string istr = inten.ToString();
                    // For Wind, a positive intensity gets a "+" (for example "+2"), zero swaps the
                    // description for the no-wind text, and negatives stay as is (for example
                    // "-2").
                    if (wd.WeatherType == RiftConfig.WEATHER.Wind)
                    {
                        if (inten > 0) istr = "+" + inten;
                        else if (inten == 0) desc = T._TAG("{0}WIND ALERT{1} No wind");
                    }
                    // The red colour tags and the intensity string are passed as format arguments
                    // to the description text.
                    wtxt = T.@_(desc, "<color=#FF0600>", "</color>", istr);
                    wname = WeatherName(wd.WeatherType);
                    var icon = wd.WeatherIcon;
                    // The icon is set on every frame while weather data exists, without caching.
                    stageWeatherIc.style.backgroundImage = icon != null
                        ? new StyleBackground(icon) : new StyleBackground();
                    stageWeatherIc.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
            // Name and description are rewritten only when the formatted description text changes.
            if (wtxt != lastWeatherTxt)
            {
                lastWeatherTxt = wtxt;
                bool empty = string.IsNullOrEmpty(wtxt);
                stageWeatherLbl.text = empty ? "" : wname;   // name on its own line
                stageWeatherSub.text = empty ? "" : wtxt;    // description on the line below
                // No weather: hide the name, description and icon (the instability line stays).
                stageWeatherLbl.style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
                stageWeatherSub.style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
                if (empty) stageWeatherIc.style.display = DisplayStyle.None;
            }

            // Instability line, hidden at 0%.
            string itxt = stage.InstabilityPercentage != 0
                ? T.@_("{0}Instability{1} damages +{2}%", "<color=red>", "</color>", stage.InstabilityPercentage)
                : "";
            if (itxt != lastInstabTxt)
            {
                lastInstabTxt = itxt;
                stageInstabLbl.text = itxt;
                stageInstab.style.display = string.IsNullOrEmpty(itxt) ? DisplayStyle.None : DisplayStyle.Flex;
            }

            // The cached texts decide the box: it shows while either the weather or the
            // instability text is non-empty, and it hides only when both are empty.
            bool boxShow = !string.IsNullOrEmpty(lastWeatherTxt) || !string.IsNullOrEmpty(lastInstabTxt);
            if (boxShow != lastWeatherBoxShown)
            {
                lastWeatherBoxShown = boxShow;
                stageWeather.style.display = boxShow ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // Per-frame: the action label (phase title) from StageInRiftUI.UITKActionText.
        private void TickActionTitle(StageInRiftUI st)
        {
            // A null action text is treated as empty. The label bumps only on change, while
            // visibility is set every frame; Hidden keeps the label's layout space, unlike display
            // None.
            string txt = st.UITKActionText ?? "";
            if (txt != lastActionTxt)
            {
                lastActionTxt = txt;
                stageActionLbl.text = txt;
                Bump(stageActionLbl);
            }
            // Hidden while the text is blank.
            stageActionWrap.style.visibility = string.IsNullOrEmpty(txt)
                ? Visibility.Hidden
                : Visibility.Visible;
        }

        // ---- Tutorial --------------------------------------------------------
        // NPC + speech bubble (tap to continue) and a pointing marker.
        private void BuildTutorial()
        {
            // The whole wrap, NPC included, is clickable and forwards to OnTalkButton to advance
            // the dialogue.
            tutWrap = UITK.E("rtut");
            tutNpc = UITK.E("rtut-npc");
            tutWrap.Add(tutNpc);
            var bubble = UITK.E("rtut-bubble");
            tutTxt = UITK.L("rtut-txt", "");
            bubble.Add(tutTxt);
            bubble.Add(UITK.L("rtut-next", T._("Continue")));
            tutWrap.Add(bubble);
            UITK.OnClick(tutWrap, () => { RiftScene.Instance?.RiftTutorialUI?.OnTalkButton(); });
            tutWrap.style.display = DisplayStyle.None;
            root.Add(tutWrap);

            // With PickingMode.Ignore, pointer events pass through the marker to whatever sits
            // beneath it.
            tutMarker = UITK.E("rtut-marker");
            tutMarker.pickingMode = PickingMode.Ignore;
            tutMarker.style.display = DisplayStyle.None;
            root.Add(tutMarker);
        }

        private void TickTutorial(bool battleLive)
        {
            // Outside a live battle tut is null, which hides both the bubble and the marker.
            var tut = battleLive && RiftScene.Instance != null ? RiftScene.Instance.RiftTutorialUI : null;
            bool show = tut != null && tut.gameObject.activeInHierarchy && tut.UITKBubbleShown;
            if (show != tutShown)
            {
                tutShown = show;
                tutWrap.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                // BringToFront on each show lifts the bubble above root children that were added
                // after it.
                if (show) tutWrap.BringToFront();
            }
            if (show)
            {
                string txt = tut.UITKBubbleText;
                // Text and NPC sprite are cached, so the label and background are only rewritten
                // when the tutorial changes them.
                if (txt != lastTutTxt)
                {
                    lastTutTxt = txt;
                    tutTxt.text = txt;
                }
                var npc = tut.UITKNpcSprite;
                if (npc != lastNpcSprite)
                {
                    lastNpcSprite = npc;
                    tutNpc.style.backgroundImage = npc != null
                        ? new StyleBackground(npc) : new StyleBackground();
                    tutNpc.style.display = npc != null ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }

            // The marker needs only an active tutorial and a non-None arrow, so it can show while
            // the bubble is hidden.
            var arrow = tut != null && tut.gameObject.activeInHierarchy ? tut.UITKArrow : RiftTutorialUI.ARROW.None;
            bool markerShow = arrow != RiftTutorialUI.ARROW.None;
            if (markerShow != tutMarkerShown)
            {
                tutMarkerShown = markerShow;
                tutMarker.style.display = markerShow ? DisplayStyle.Flex : DisplayStyle.None;
                if (markerShow) tutMarker.BringToFront();
            }
            // When the position cannot be resolved, the marker keeps its previous position for
            // that frame.
            if (markerShow && ArrowPanelPos(arrow, out Vector2 pos))
            {
                tutMarker.style.left = pos.x;
                tutMarker.style.top = pos.y;
                // The pulse class flips every half second: at t = 1.3 the value is 2 (even, on),
                // and at t = 1.6 it is 3 (odd, off).
                tutMarker.EnableInClassList("pulse", (int)(Time.time * 2f) % 2 == 0);
            }
        }

        // Panel position of the tutorial marker: above the fight button, or the
        // scene's arrow anchor projected into the panel.
        private bool ArrowPanelPos(RiftTutorialUI.ARROW kind, out Vector2 p)
        {
            // The fight-button target is read from the button's panel bounds, 60 units above its
            // centre, and fails until the button is attached to a panel. Every other kind projects
            // the scene's world anchor through Camera.main.
            p = default(Vector2);
            if (kind == RiftTutorialUI.ARROW.FightButton)
            {
                if (fightBtn == null || fightBtn.panel == null) return false;
                p = fightBtn.worldBound.center;
                p.y -= 60f;
                return true;
            }
            var scene = RiftScene.Instance;
            if (scene == null) return false;
            return WorldAnchor.WorldToPanel(Camera.main, scene.GetTutorialArrowWorldPos(kind), root, out p);
        }

        public void SetRiftPlayerInfos(UR.Game.Screens.RiftHud.UITKSideInfosSnap snap)
        {
            // Only forwards the snapshot to the presenter; this view keeps no copy.
            presenter.SetPlayerInfos(snap);
        }

    }
}
