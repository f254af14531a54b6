/*
 * Drives the rift HUD's short transition banners and its end-of-run results panel, built with UI
 * Toolkit. ShowTransitionBanner either hands a plain fight banner to FlyThroughBanner or runs a
 * slam, hold and fade animation, while bannerSeq and bannerHideItem stop an older banner from
 * hiding a newer one. BuildGameOver creates the panel hidden under root; ShowGameOver resets it,
 * opens it through the presenter, slams in the title and asks for the ranking that RenderRanking
 * later draws. Reward cards are 3D objects seen by a separate camera into a render texture laid
 * over the panel, and TickGoRewards moves each card over its grid cell every frame while that
 * camera is bound. Geometry callbacks switch between wide and narrow layouts and shrink the left
 * column to fit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;
using UR.Game.Screens.RiftHud;

namespace NewUI {
    /// UI Toolkit view of the rift HUD.
    public partial class RiftHUDUITKView : MonoBehaviour, IRiftHUDUITKViewCompositionHost, IRiftHud {
        /// <summary>
        /// Does nothing until the view is built. Bumping bannerSeq marks any running fly-through as
        /// stale, so its completion callback will not hide this banner. The kind classes are
        /// switched on both the word and the figure label, and Perfect turns on both win and
        /// perfect.
        /// </summary>
        public void ShowTransitionBanner(string text, BannerKind kind, string figure = null) {
            if (!built || banner == null) return;
            bannerSeq++;
            bannerLbl.text = text; // localized at the call site
            foreach (Label b in new Label[] { bannerLbl, bannerFigure })
            {
                b.EnableInClassList("fight", kind == BannerKind.Fight);
                b.EnableInClassList("win", kind == BannerKind.RoundWon || kind == BannerKind.Perfect);
                b.EnableInClassList("lost", kind == BannerKind.RoundLost);
                b.EnableInClassList("perfect", kind == BannerKind.Perfect);
            }
            banner.style.display = DisplayStyle.Flex;
            // With no figure the figure label is taken out of layout, and it always starts
            // transparent so the animation below can fade it in.
            bool hasFigure = !string.IsNullOrEmpty(figure);
            bannerFigure.text = hasFigure ? figure : "";
            bannerFigure.style.display = hasFigure ? DisplayStyle.Flex : DisplayStyle.None;
            bannerFigure.style.opacity = 0f;
            banner.EnableInClassList("fly", kind == BannerKind.Fight && !hasFigure);
            // Only a Fight banner without a figure flies; every other case uses the slam path
            // below, which starts from a reset translate and rotate in case a flight left them
            // changed.
            if (kind == BannerKind.Fight && !hasFigure) { FlyThroughBanner(); return; }
            // Slam 2.4x->1, hold, then widen and fade.
            bannerLbl.style.translate = new StyleTranslate(new Translate(0, 0));
            bannerLbl.style.rotate    = new StyleRotate(new Rotate(0f));
            bannerLbl.style.opacity   = 0f;
            bannerLbl.style.scale     = new StyleScale(new Scale(new Vector2(2.4f, 2.4f)));
            // Phase edges are fixed in milliseconds and turned into fractions of the run. With a
            // figure the total is 1800 ms, so slam is 385/1800 ≈ 0.214 and fadeFrom is 1 −
            // 308/1800 ≈ 0.829; the word lands at 385 ms and fades over the last 308 ms.
            int total = hasFigure ? 1800 : KO_HOLD_MS;
            float slam = 385f / total, fadeFrom = 1f - 308f / total;
            bannerLbl.experimental.animation.Start(0f, 1f, total, (e, t) => {
                float a; // scale
                if (t < slam) a = Mathf.Lerp(2.4f, 1f, t / slam);
                else if (t < fadeFrom) a = 1f;
                else a = Mathf.Lerp(1f, 1.08f, (t - fadeFrom) / (1f - fadeFrom));
                e.style.scale = new StyleScale(new Scale(new Vector2(a, a)));
                // Fade-in reaches full opacity at 220 ms, before the slam ends at 385 ms, then
                // holds; the fade-out runs linearly from fadeFrom to zero at the end.
                e.style.opacity = t < slam ? Mathf.Clamp01(t * total / 220f)
                                 : t < fadeFrom ? 1f : Mathf.Clamp01((1f - t) / (1f - fadeFrom));
                if (!hasFigure) return;
                // The figure waits until 500 ms, then grows in over 220 ms. At 610 ms f is 0.5,
                // and the ease-out 1 − (1 − f)² gives 0.75 of the way from DesktopBoardZoomMax to
                // 1. It fades out over the same window as the word.
                float f = Mathf.Clamp01((t * total - 500f) / 220f); // figures trail the WIN/LOSS word
                float gs = Mathf.Lerp(DesktopBoardZoomMax, 1f, 1f - (1f - f) * (1f - f));
                bannerFigure.style.scale = new StyleScale(new Scale(new Vector2(gs, gs)));
                bannerFigure.style.opacity = t < fadeFrom ? f : Mathf.Clamp01((1f - t) / (1f - fadeFrom));
            }).Ease(Easing.Linear);
            // Pausing the previous hide timer keeps an older banner from hiding this one early.
            // The new timer hides the banner 50 ms after its animation ends.
            bannerHideItem?.Pause();
            bannerHideItem = UITK.Once(banner, () => { banner.style.display = DisplayStyle.None; }, total + 50);
        }

        /// Fight: the banner flies in from one side, drifts past while growing, and leaves off
        /// the other side.
        private void FlyThroughBanner() {
            // The sequence value is captured so the completion callback can tell whether another
            // banner started during this flight.
            int seq = bannerSeq;
            // Falls back to 1920 when the root width is not resolved yet, so the label still
            // starts and ends off screen.
            float w = root.resolvedStyle.width > 1f ? root.resolvedStyle.width : 1920f;
            bannerLbl.style.opacity = 1f;
            bannerLbl.style.rotate = new StyleRotate(new Rotate(-6f));
            // One linear ticker: enter decelerating, drift across, leave accelerating.
            bannerLbl.experimental.animation.Start(0f, 1f, 1150, (e, t) => {
                float x, s;
                if (t < 0.14782609f) { // enter from the left, decelerating
                    // A cubic ease-out makes the label slow down as it arrives. The exit segment
                    // below uses u³ so the label speeds up as it leaves.
                    float u = t / 0.14782609f; u = 1f - (1f - u) * (1f - u) * (1f - u);
                    x = Mathf.Lerp(-w, -40f, u); s = Mathf.Lerp(1.35f, 1.05f, u);
                } else if (t < 0.7826087f) { // slow drift across the middle
                    float u = (t - 0.14782609f) / 0.6347826f; x = Mathf.Lerp(-40f, 40f, u); s = Mathf.Lerp(1.05f, RailZoomMaxFactor, u);
                } else { // off the far side, accelerating
                    float u = (t - 0.7826087f) / 0.21739131f; u = u * u * u;
                    x = Mathf.Lerp(40f, w, u); s = Mathf.Lerp(RailZoomMaxFactor, 1.3f, u);
                }
                e.style.translate = new StyleTranslate(new Translate(x, 0));
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
            }).Ease(Easing.Linear)
              .OnCompleted(() => {
                  if (seq != bannerSeq) return; // a newer banner replaced this flight
                  // Hides the banner and puts the label's translate, rotate and scale back to
                  // neutral, so the next slam banner starts from a clean state.
                  bannerLbl.style.opacity = 0f;
                  banner.style.display = DisplayStyle.None;
                  bannerLbl.style.translate = new StyleTranslate(new Translate(0, 0));
                  bannerLbl.style.rotate = new StyleRotate(new Rotate(0f));
                  bannerLbl.style.scale = new StyleScale(new Scale(Vector2.one));
              });
            // The completion callback above now does the hiding, so a leftover timer from an
            // earlier banner must not fire while this flight runs.
            bannerHideItem?.Pause(); // the property animation owns hiding now
        }

        /// <summary>
        /// Mirrors the presenter's flag. TickGoRewards and RenderRanking do nothing while it is
        /// false.
        /// </summary>
        private bool goShown => presenter.GameOverShown;

        /// <summary>
        /// Children are added in drawing order: pose, scrim, left column, rewards column, then the
        /// render-texture image last, so the 3D cards appear above their cells. The pose, scrim and
        /// image ignore picking, so clicks pass through to the buttons and the scroll view.
        /// </summary>
        private void BuildGameOver() {
            goPanel = UITK.E("rhud-go rgo-arcade");
            goPanel.AddToClassList("rgo--desk");
            // Character pose at the panel's left edge.
            VisualElement pose = UITK.E("rhud-go-guy");
            pose.pickingMode = PickingMode.Ignore;
            pose.style.display = DisplayStyle.None;
            goPanel.Add(pose);
            goGuy = pose;
            VisualElement scrim = UITK.E("rgo-scrim");
            scrim.pickingMode = PickingMode.Ignore;
            goPanel.Add(scrim);

            VisualElement titleWrap = UITK.E("rhud-go-titlebg");
            goTitle = UITK.L("rhud-go-title rgo-gameover komik", T._("GAME OVER")); // slammed in on show
            titleWrap.Add(goTitle);
            goLeft = UITK.E("rgo-left");
            goLeft.Add(titleWrap);
            goRankBox = UITK.E("rgo-rank");
            goLeft.Add(goRankBox);
            goClaimBtn = UITK.Btn("gbtn room-play rgo-claim komik", T._("Claim my rewards").ToUpperInvariant(), OnClaimRewards);
            UITK.ApplyGoldRelief(goClaimBtn);
            goLeft.Add(goClaimBtn);

            goStatsWrap = UITK.E("rgo-stats");
            goLeft.Add(goStatsWrap);
            // Crumb first, then the two stat rows, then the footer.
            VisualElement crumb = UITK.E("rstage-crumb rgo-crumb");
            // Each BuildCrumbSeg and BuildStat call hands back its value label through out, and
            // RefreshGameOver can later fill these fields.
            crumb.Add(BuildCrumbSeg(T._("Stage"),    out goStageVal));
            crumb.Add(UITK.E("rstage-div"));
            crumb.Add(BuildCrumbSeg(T._("Fights"),   out goFightsVal));
            crumb.Add(UITK.E("rstage-div"));
            crumb.Add(BuildCrumbSeg(T._("Duration"), out goTimeVal));
            foreach (Label l in new[] { goStageVal, goFightsVal, goTimeVal })
                l.AddToClassList("komik");
            goStatsWrap.Add(crumb);
            VisualElement row = UITK.E("rstatrow rgo-statrow");
            row.Add(BuildStat("\uF091", T._("Victories"), "gold komik", out goWinsVal));
            row.Add(BuildStat("\uF54C", T._("Defeats"), "red komik", out goLossVal));
            UITK.MarkEnds(row);
            goStatsWrap.Add(row);
            VisualElement row2 = UITK.E("rstatrow rgo-statrow");
            row2.Add(BuildStat("\uF5FD", T._("Cards left"), "vio komik", out goPicksVal));
            row2.Add(BuildStat("\uF004", T._("Life"), "red komik", out goLifeVal));
            UITK.MarkEnds(row2);
            goStatsWrap.Add(row2);
            // Third row: rift XP, hidden until shown elsewhere.
            goXpRow = UITK.E("rstatrow rgo-statrow");
            goXpRow.Add(BuildStat("\uF005", T._("Rift XP"), "rift komik", out goXpVal));
            UITK.MarkEnds(goXpRow);
            goXpRow.style.display = DisplayStyle.None;
            goStatsWrap.Add(goXpRow);

            VisualElement foot = UITK.E("rhud-go-foot");
            goBackBtn  = UITK.Btn("chud-gbtn rgo-btn komik", T._("Back to menu"), () => boundRiftResult?.OnBackToMenu());
            foot.Add(goBackBtn);
            goShareBtn = UITK.Btn("chud-obtn rgo-btn komik", T._("Share"), OnShareClicked);
            foot.Add(goShareBtn);
            goStatsWrap.Add(foot);

            goPanel.Add(goLeft);
            // Right column: reward cells in a scroll view; the 3D cards are drawn over them.
            goRightPanel = UITK.E("rgo-right");
            goRewTitle = UITK.L("rhud-go-rewtitle", T._("Rewards"));
            goRightPanel.Add(goRewTitle);
            // Both scrollers stay hidden; drag scrolling takes their place. flexGrow together with
            // minHeight 0 lets the scroll view shrink inside the column instead of growing to fit
            // its content.
            goRewScroll = new ScrollView(ScrollViewMode.Vertical);
            goRewScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            goRewScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            goRewScroll.style.flexGrow = 1f;
            goRewScroll.style.minHeight = 0f;
            UITK.EnableDragScroll(goRewScroll);
            // Reward cells go into the scroll view's content container, which is the grid
            // TickGoRewards reads cell positions from and ClearGoRewardItems empties.
            goRewards = goRewScroll.contentContainer;
            goRewards.AddToClassList("rgo-rewgrid");
            goRightPanel.Add(goRewScroll);
            goRightPanel.style.display = DisplayStyle.None;
            goPanel.Add(goRightPanel);

            goRt = new Image { scaleMode = ScaleMode.ScaleAndCrop };
            goRt.AddToClassList("rgo-rt");
            goRt.pickingMode = PickingMode.Ignore;
            goRt.style.display = DisplayStyle.None;
            goPanel.Add(goRt);
            // Every(0) runs TickGoRewards on every scheduler tick for as long as the panel is
            // attached, whether or not it is shown; the method itself returns early when it has
            // nothing to do.
            goPanel.schedule.Execute(TickGoRewards).Every(0);
            goPanel.RegisterCallback<GeometryChangedEvent>(OnGoGeometry);
            // The left column is refitted when its own size changes as well as when the panel's
            // does.
            goLeft.RegisterCallback<GeometryChangedEvent>(_ => FitGoColumn());
            goPanel.style.display = DisplayStyle.None;
            root.Add(goPanel);
        }

        /// Narrow panels get the .rhud-go--narrow layout and a horizontal reward scroll; the pose
        /// is sized from the panel height and kept clear of the left column.
        private void OnGoGeometry(GeometryChangedEvent evt) {
            float w = evt.newRect.width, h = evt.newRect.height;
            // Skips passes where layout is unresolved (NaN width) or the panel has no height,
            // which would otherwise break the aspect test.
            if (float.IsNaN(w) || h <= 1f)
                return;
            bool narrow = w / h < GoNarrowAspect;
            goPanel.EnableInClassList("rhud-go--narrow", narrow);
            float guyH = h * (narrow ? 0.55f : 0.9f);
            // In the wide layout the pose's width must fit between its own left edge and the left
            // column, less an 8 px gap. Dividing that width by GoGuyRatio turns it back into a
            // height limit.
            if (!narrow && goLeft != null && !float.IsNaN(goLeft.layout.x)) // clamp the pose to the column edge
                guyH = Mathf.Min(guyH, Mathf.Max(0f, goLeft.layout.x - goGuy.resolvedStyle.left - 8f) / GoGuyRatio);
            goGuy.style.height = guyH;
            goGuy.style.width = guyH * GoGuyRatio;
            FitGoColumn();
            ScrollViewMode mode = narrow ? ScrollViewMode.Horizontal : ScrollViewMode.Vertical;
            // The mode changes only when the layout flips. Scroller visibility is set again after
            // each change so both scrollers stay hidden in the new mode.
            if (goRewScroll.mode != mode) {
                goRewScroll.mode = mode;
                goRewScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                goRewScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            }
        }

        /// Scales the left column down so it fits the panel height (minus the rewards column
        /// when narrow).
        private void FitGoColumn() {
            if (goPanel == null || goLeft == null) return;
            // Available height is the panel's inner height less an 8 px margin, compared with the
            // column's unscaled layout height.
            float avail = goPanel.resolvedStyle.height - goPanel.resolvedStyle.paddingTop
                          - goPanel.resolvedStyle.paddingBottom - 8f;
            float wanted = goLeft.layout.height;
            if (float.IsNaN(avail) || float.IsNaN(wanted) || avail <= 1f || wanted <= 1f) return;
            if (goPanel.ClassListContains("rhud-go--narrow")
                && goRightPanel.resolvedStyle.display != DisplayStyle.None)
                avail -= goRightPanel.layout.height + 10f;
            // The scale is never above 1, so the column only shrinks. For example, 600 px
            // available against an 800 px column gives 0.75. In the narrow layout with rewards
            // showing, the rewards height plus 10 px comes off first.
            float s = Mathf.Min(1f, avail / wanted);
            goLeft.style.scale = new Scale(new Vector2(s, s));
        }

        // Every frame: keep each reward card's 3D object over its grid cell; cards whose cell is
        // scrolled out of view are hidden.
        private void TickGoRewards() {
            // Needs the panel shown, at least one reward item and a bound camera. Without the kit,
            // defaults of distance 10 and a 90° pitch are used.
            if (!goShown || goItems.Count == 0 || !goCamBound || goCam == null || root == null)
                return;
            LightRewardsView kit = LightRewardsView.Instance;
            float dist = kit != null ? kit.UITKDist : 10f;
            Vector3 euler = kit != null ? kit.UITKEuler : new Vector3(90f, 0f, 0f);
            // The image is repainted every frame because the camera keeps redrawing the render
            // texture behind it.
            goRt.MarkDirtyRepaint();
            Rect rootRect = root.worldBound;
            if (float.IsNaN(rootRect.width) || rootRect.width <= 1f)
                return;
            // Converts panel units to screen pixels. With a 960-unit-wide root on a 1920 px
            // screen, sx is 2.
            float sx = Screen.width / rootRect.width, sy = Screen.height / rootRect.height;
            Rect vq = goRewScroll.contentViewport.worldBound;
            foreach (GoRewardItem item in goItems) {
                if (item.Handler == null)
                    continue;
                Rect q = item.Cell.worldBound;
                // An unresolved layout (NaN) counts as outside.
                bool visible = !float.IsNaN(q.x) && q.width > 0f
                               && q.yMax > vq.yMin && q.yMin < vq.yMax && q.xMax > vq.xMin && q.xMin < vq.xMax;
                if (!visible) {
                    if (item.Handler.gameObject.activeSelf) item.Handler.gameObject.SetActive(false); // not on screen
                    continue;
                }
                if (!item.Handler.gameObject.activeSelf) item.Handler.gameObject.SetActive(true);
                // Panel coordinates are top-left; screen coordinates are bottom-left.
                float cx = (q.x + q.width * 0.5f) * sx;
                float cy = Screen.height - (q.y + q.height * 0.5f) * sy;
                Vector3 world = goCam.ScreenToWorldPoint(new Vector3(cx, cy, dist));
                item.Handler.position = world;
                // The cell's width as a share of the screen width sets the card's size, so a cell
                // half the screen wide gives a factor of 0.5, further scaled by the item's own
                // scale and UITK.AspectScale.
                float cell = q.width * sx / Mathf.Max(1f, Screen.width);
                item.Handler.localScale = Vector3.one * item.Scale * UITK.AspectScale * cell;
                item.Handler.rotation = Quaternion.Euler(euler);
            }
        }

        /// Creates the off-world camera and its screen-sized render texture that draw the
        /// reward cards, and shows the texture in the panel.
        private void BindGoRewardsCamera() {
            // Calling it again while bound does nothing. The camera is created only once and kept
            // between showings.
            if (goCamBound) return;
            if (goCam == null) {
                GameObject go = new GameObject("GoRewardsCamera");
                go.transform.SetParent(transform, false);
                // The camera sits far below the scene and looks straight down. Its culling mask
                // renders only layer 19, and the transparent clear colour lets the panel show
                // through around the cards.
                go.transform.position = new Vector3(0f, -500f, 0f);
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                goCam = go.AddComponent<Camera>();
                goCam.fieldOfView = 53.5f;
                goCam.clearFlags = CameraClearFlags.SolidColor;
                goCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                goCam.cullingMask = 1 << 19;
                goCam.nearClipPlane = 0.1f;
                goCam.farClipPlane = 100f;
            }
            int w = Screen.width, h = Screen.height;
            // The render texture is rebuilt only when the screen size has changed, releasing and
            // destroying the old one first. Each side is kept at least 2 px.
            if (goRT == null || goRT.width != w || goRT.height != h) {
                if (goRT != null) { goRT.Release(); Destroy(goRT); }
                goRT = UITK.StageRT(Mathf.Max(2, w), Mathf.Max(2, h));
                goRT.Create();
            }
            UITK.AimStage(goCam, goRT);
            goCam.gameObject.SetActive(true);
            goRt.image = goRT;
            goRt.style.display = DisplayStyle.Flex;
            goCamBound = true;
        }

        /// <summary>
        /// Clears the bound flag first, so TickGoRewards stops, then detaches the camera from its
        /// target before the texture is released and destroyed.
        /// </summary>
        private void UnbindGoRewardsCamera() {
            if (!goCamBound) return;
            goCamBound = false;
            if (goCam != null) { goCam.targetTexture = null; goCam.gameObject.SetActive(false); }
            if (goRT != null) { goRT.Release(); Destroy(goRT); goRT = null; }
            if (goRt != null) { goRt.image = null; goRt.style.display = DisplayStyle.None; }
        }

        /// Destroys the reward card objects and empties the reward grid.
        private void ClearGoRewardItems() {
            // Handler objects that were already destroyed are skipped. goRewards may be null if
            // the panel was never built.
            foreach (GoRewardItem item in goItems)
                if (item.Handler != null) Destroy(item.Handler.gameObject);
            goItems.Clear();
            goRewards?.Clear();
        }

        /// <summary>
        /// Resets what a previous showing left behind before opening: reward items, share button
        /// text and its done class, the rewards column, and the XP row value.
        /// presenter.OpenGameOver runs before the panel is refreshed and before the ranking is
        /// requested, because the tick and ranking code check goShown.
        /// </summary>
        public void ShowGameOver(ResultInRiftUI ui) {
            if (!built) return;
            boundRiftResult = ui;
            ClearGoRewardItems();
            HideFighterBubble();                // no speech line over the results screen
            SetDefeatAura(false);
            goRightPanel.style.display = DisplayStyle.None;
            goPanel.EnableInClassList("with-rewards", false);
            goShareBtn.text = T._("Share");
            goShareBtn.RemoveFromClassList("done");
            SetRiftXP(0);
            SetRandomClanBackground();

            presenter.OpenGameOver();
            goPanel.style.display = DisplayStyle.Flex;
            RefreshGameOver();
            SlamGameOverTitle();
            BuildRankingClimb();
            // Backstop: the presenter's claim timeout fires after six seconds.
            UITK.Once(goPanel, presenter.ClaimTimeout, 6000);
        }

        /// Picks a random clan background for this showing, trying up to six clans.
        private void SetRandomClanBackground() {
            // Makes up to six random picks, repeats allowed, and stops at the first clan that has
            // a background. A missing or empty clan list, or six picks without a background,
            // clears the background image.
            ClansMng clans = ClansMng.Instance;
            List<Clan> lst = clans != null ? clans.Clans : null;
            Sprite bg = null;
            if (lst != null && lst.Count > 0)
                for (int i = 0; i < 6 && bg == null; i++)
                    bg = clans.GetClanBackground(lst[UnityEngine.Random.Range(0, lst.Count)]);
            goPanel.style.backgroundImage = bg != null ? new StyleBackground(bg) : new StyleBackground(StyleKeyword.None);
        }

        /// Title slams in from 2.6x with a slight undershoot, then blinks a few times and ends
        /// fully visible.
        private void SlamGameOverTitle() {
            goTitle.experimental.animation.Start(0f, 1f, 900, (e, t) => {
                // Times are in milliseconds of the 900 ms run: scale falls from 2.6 to 0.95 by 260
                // ms and settles at 1 by 380 ms, while opacity rises over the first 120 ms.
                float ms = t * 900f;
                float s = ms < 260f ? Mathf.Lerp(2.6f, 0.95f, ms / 260f)
                        : ms < 380f ? Mathf.Lerp(0.95f, 1f, (ms - 260f) / 120f) : 1f;
                e.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                e.style.opacity = ms < 120f ? ms / 120f
                                : ms > 450f && ms < 700f && (int)(ms / 60f) % 2 == 0 ? 0.35f : 1f;
            }).Ease(Easing.Linear);
        }

        /// Builds the ranking box with a loading note and asks the presenter for the ranking.
        private void BuildRankingClimb() {
            goRankBox.Clear();
            goRankBox.Add(UITK.L("rgo-rank-t komik", T._("Ranking").ToUpperInvariant()));
            VisualElement list = UITK.E("rgo-rank-list");
            goRankBox.Add(list);
            list.Add(UITK.L("mks-note", "…"));
            // The list is kept so RenderRanking can replace the loading note once the presenter
            // has the ranking.
            goRankList = list;
            presenter.LoadRanking();
        }

        /// Shows presenter.RankClimb and animates the player's row up to its new rank.
        private void RenderRanking() {
            VisualElement list = goRankList;
            RiftRankClimb c = presenter.RankClimb;
            // Returns while the ranking is still loading, when there is no result, when the panel
            // is not shown, or when the list has been detached from its panel, for example after
            // BuildRankingClimb rebuilt the box.
            if (presenter.RankingLoading || c == null || !goShown || list == null || list.panel == null)
                return;
            list.Clear();
            if (!c.Ranked) {
                list.Add(UITK.L("mks-note", T._("Not ranked yet")));
                return;
            }
            foreach (RankingLine line in c.Above)
                list.Add(RankRow(line.Rank, line.Name, line.Score, false));
            if (c.Gap) list.Add(UITK.L("rgo-rr-gap komik", "…"));
            VisualElement mine = RankRow(c.MyRank, c.MyName, c.MyScore, true);
            list.Add(mine);
            int climb = c.Climb;
            // These queries find the rank and score labels that RankRow created, so the animation
            // can rewrite their text.
            Label rankLbl = mine.Q<Label>(className: "rgo-rr-rank");
            Label scoreLbl = mine.Q<Label>(className: "rgo-rr-score");
            // The row starts `climb` slots low and rides up while the rank digits tick down and
            // the score ticks up over the same window.
            mine.experimental.animation.Start(0f, 1f, 1800, (e, t) => {
                // An ease-out quadratic drives all three values together. With climb 3 the row
                // starts 3 × 44 = 132 px low and rises to its place, while the rank counts from
                // StartRank to MyRank and the score from 0 to MyScore.
                float u = 1f - (1f - t) * (1f - t);
                e.style.translate = new StyleTranslate(new Translate(0f, Mathf.Lerp(climb * 44f, 0f, u)));
                rankLbl.text = "#" + Mathf.RoundToInt(Mathf.Lerp(c.StartRank, c.MyRank, u)).ToString();
                scoreLbl.text = BradaRio.GetCleanNumber(Mathf.RoundToInt(Mathf.Lerp(0f, c.MyScore, u)));
            }).Ease(Easing.Linear).OnCompleted(() => mine.AddToClassList("landed"));
        }

        private static VisualElement RankRow(int rank, string name, int score, bool mine) {
            // The mine flag adds the class that marks the player's own row. A null name shows as
            // empty text.
            VisualElement row = UITK.E("rgo-rr" + (mine ? " mine" : ""));
            row.Add(UITK.L("rgo-rr-rank komik", "#" + rank.ToString()));
            row.Add(UITK.L("rgo-rr-name", name ?? ""));
            row.Add(UITK.L("rgo-rr-score komik", BradaRio.GetCleanNumber(score)));
            return row;
        }
    }
}
