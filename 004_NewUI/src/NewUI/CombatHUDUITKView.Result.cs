/*
 * Builds the combat result page once and animates it in each time it is shown. BuildResult
 * assembles the page into fields that other members fill later: a title row, a scrolling
 * two-column body with the player and opponent rows, XP, missions, club war and info cards, and a
 * footer of buttons. It then hides the panel. A geometry callback switches a narrow layout on or
 * off from the panel's aspect ratio and moves the right column's fog between hosts.
 * PlayResultEntry stops any earlier pulse, staggers slide and fade tweens across the blocks, and
 * then starts a looping scale pulse on the rematch button.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace NewUI
{
    /// <summary>
    /// The result page: built once by BuildResult, animated in by PlayResultEntry.
    /// </summary>
    public partial class CombatHUDUITKView
    {
        /// <summary>
        /// Runs once per view. The resulting field references (resTitle, resXp*, resScore*,
        /// resMissionRows and others) are the hooks that later code writes into.
        /// </summary>
        private void BuildResult()
        {
            resultPanel = UITK.E("chud-result");
            // The mode's designed backdrop instead of a plain scrim
            resultPanel.AddToClassList("chud-res--bd");
            var resultBg = Resources.Load<Texture2D>("UITK/FightResult/bg-results-shop");
            // The backdrop image is optional: if it fails to load, the panel keeps whatever its
            // USS classes give it.
            if (resultBg != null) { resultPanel.style.backgroundImage = new StyleBackground(resultBg); resultPanel.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop; }
            // The news character starts hidden and ignores picking. Its visibility is decided
            // later by ApplyNewsCharVisibility, which the narrow-layout callback calls.
            resNewsChar = UITK.E("chud-res-newschar");
            resNewsChar.pickingMode = PickingMode.Ignore;
            resNewsChar.style.display = DisplayStyle.None;
            resultPanel.Add(resNewsChar);
            var scrim = UITK.E("chud-res-scrim");
            scrim.pickingMode = PickingMode.Ignore; // the scrim doesn't catch events
            scrim.style.backgroundImage = new StyleBackground(UITK.GradientV("#00000000,#0B0C10"));
            resultPanel.Add(scrim);

            // Outer scroller holding the left and right columns.
            resScroll = new ScrollView(ScrollViewMode.Vertical);
            resScroll.AddToClassList("chud-res-scroll");
            resScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            resScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            resScroll.contentContainer.AddToClassList("chud-res-cols");
            UITK.EnableDragScroll(resScroll);
            resultPanel.Add(resScroll);
            // The fog depends on scroll position and size, so re-test after every vertical move and resize.
            resScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => RefreshRightFade());
            resScroll.verticalScroller.valueChanged += _ => RefreshRightFade();
            // Narrow mode is chosen from the aspect ratio. For example, 1600x1000 gives 1.6 and
            // stays wide, while 1400x1000 gives 1.4 and turns narrow. The handler works only on a
            // change, so repeated resizes in the same mode skip the restyle and fog move.
            resultPanel.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                var rect = evt.newRect;
                if (rect.height < 1f) return; // pre-layout zero rect would read as "narrow"
                var narrow = rect.width / rect.height < 1.55f;
                if (narrow == resNarrow) return;
                resNarrow = narrow;
                resultPanel.EnableInClassList("chud-res--narrow", narrow);
                // In narrow mode the right column's top margin is reset to zero, as the columns no
                // longer sit side by side.
                if (narrow && resRight != null) resRight.style.marginTop = 0f;
                if (resRFade != null)
                {
                    // The fog has to belong to one parent at a time. In narrow mode it moves onto
                    // the panel itself, placed just behind the footer; otherwise it goes back into
                    // the right column.
                    var fogHost = narrow ? resultPanel : resRight;
                    if (resRFade.parent != fogHost) { resRFade.RemoveFromHierarchy(); fogHost.Add(resRFade); }
                    if (narrow) resRFade.PlaceBehind(resultPanel.Q(null, "chud-res-foot"));
                }
                ApplyNewsCharVisibility();
                RefreshRightFade();
            });

            // Left column: title + mode, the two VS rows, then chips
            var left = UITK.E("chud-res-left");
            resLeft = left;

            var titleRow = UITK.E("chud-res-titlerow");
            var titleLine = UITK.E("chud-res-titleline");
            resTitleWrap = UITK.E("chud-res-titlewrap");
            resTitle = UITK.L("chud-res-title komik", "");
            resTitleWrap.Add(resTitle);
            titleLine.Add(resTitleWrap);
            resKo = UITK.L("chud-res-ko komik", T._("K.O."));
            resKo.style.display = DisplayStyle.None;
            titleLine.Add(resKo);
            var modeBlock = UITK.E();
            modeBlock.Add(titleLine);
            resSubtitle = UITK.L("chud-res-sub", "");
            modeBlock.Add(resSubtitle);
            titleRow.Add(modeBlock);
            resModeLogo = UITK.E("chud-res-modelogo");
            // Re-apply the logo width whenever its layout changes.
            resModeLogo.RegisterCallback<GeometryChangedEvent>(_ => ApplyModeLogoWidth());
            titleRow.Add(resModeLogo);
            // The title row goes into the panel just before the outer scroller, so it stays
            // outside the scrolling content and is not scrolled away.
            resultPanel.Insert(resultPanel.IndexOf(resScroll), titleRow);

            // Player row, VS in the middle, opponent row
            var newscol = UITK.E();
            // The two rows are built by the same method. Only the opponent call (false) creates
            // the chip buttons and assigns resActions, resFollowBtn, resMsgBtn and resGGBtn.
            resYouRow = BuildVsRow(true);
            resOppRow = BuildVsRow(false);
            newscol.Add(resYouRow);
            var mid = UITK.E("chud-res-mid");
            var vs = UITK.E("chud-res-vs");
            var vsIcon = Resources.Load<Sprite>("UITK/VS");
            // If the VS sprite is missing, a plain "VS" text label is shown instead.
            if (vsIcon != null) vs.style.backgroundImage = new StyleBackground(vsIcon);
            else vs.Add(UITK.L("chud-res-vs-t", "VS"));
            mid.Add(vs);
            mid.Add(ResBtn(false, T._("Battle log"), FightGame.OpenBattleLog));
            newscol.Add(mid);
            newscol.Add(resOppRow);
            var acts = UITK.E("chud-res-acts");
            resActsRow = acts;
            // The action row starts hidden. Code outside this method decides when it appears.
            acts.style.display = DisplayStyle.None;
            resGGAutoBtn = UITK.Btn("chud-res-chip chud-ggauto", T._("Auto GG"), OnGGAutoClicked);
            resGGAutoBtn.tooltip = T._("Say GG to your opponent automatically after every fight");
            acts.Add(resGGAutoBtn);
            // The rewards button is created here but placed in the footer's button row further
            // down.
            resRewardsBtn = ResBtn(false, T._("Rewards"), () => boundResult?.OnRewards());
            newscol.Add(acts);
            left.Add(newscol);
            resScroll.Add(left);

            // Right column: XP, missions, club war, then the info card
            resRight = UITK.E("chud-res-right");
            // Inner scroller for the right column's cards
            resRScroll = new ScrollView(ScrollViewMode.Vertical);
            resRScroll.AddToClassList("chud-res-rscroll");
            resRScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            resRScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(resRScroll);
            resRight.Add(resRScroll);
            // Fog outside the inner scroller so it stays pinned to the column's bottom edge.
            resRFade = UITK.E("chud-res-rfade");
            resRFade.pickingMode = PickingMode.Ignore;
            resRFade.style.backgroundImage = new StyleBackground(UITK.GradientV("#0B0C1000,#0B0C10D9"));
            // Starting hidden means no fog shows before layout has given sizes to test.
            resRFade.style.display = DisplayStyle.None; // RefreshRightFade decides when it shows
            resRight.Add(resRFade);
            // Three triggers cover every way overflow can change: the content resizing, the
            // viewport resizing, and the scroll position moving.
            resRScroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ => RefreshRightFade());
            resRScroll.RegisterCallback<GeometryChangedEvent>(_ => RefreshRightFade());
            resRScroll.verticalScroller.valueChanged += _ => RefreshRightFade();

            // The cards are added straight into the right column's scroller, so they scroll inside
            // it rather than in the outer scroller.
            VisualElement resInner = resRScroll;
            var xpCard = UITK.E("chud-res-card");
            BdPlate(xpCard);
            var xpHead = UITK.E("chud-xp-hd");
            resXpLevel = UITK.L("chud-xp-lvl komik", "");
            resXpGain = UITK.L("chud-xp-gain", "");
            xpHead.Add(resXpLevel);
            xpHead.Add(resXpGain);
            xpCard.Add(xpHead);
            var xpBar = UITK.E("chud-xp-bar");
            resXpFill = UITK.E("chud-xp-fill");
            xpBar.Add(resXpFill);
            xpCard.Add(xpBar);
            var xpFoot = UITK.E("chud-xp-ft");
            resXpSub = UITK.L("chud-xp-sub", "");
            resXpNext = UITK.L("chud-xp-next", "");
            xpFoot.Add(resXpSub);
            xpFoot.Add(resXpNext);
            xpCard.Add(xpFoot);
            // The komik class is added to these three labels as well as to the level label above.
            resXpGain.AddToClassList("komik");
            resXpSub.AddToClassList("komik");
            resXpNext.AddToClassList("komik");
            resInner.Add(xpCard);
            resMissionCard = UITK.E("chud-res-card");
            BdPlate(resMissionCard);
            var missionHead = UITK.E("chud-res-card-hd");
            var missionTitleRow = UITK.E("chud-res-card-titlerow");
            missionTitleRow.Add(UITK.L("chud-res-card-ic fas", "\uF024"));
            missionTitleRow.Add(UITK.L("chud-res-card-title komik", T._("Missions")));
            missionHead.Add(missionTitleRow);
            resMissionCard.Add(missionHead);
            resMissionRows = UITK.E();
            resMissionCard.Add(resMissionRows);
            resInner.Add(resMissionCard);

            resWarCard = UITK.E("chud-res-card");
            BdPlate(resWarCard);
            var warHead = UITK.E("chud-res-card-hd");
            var warTitleRow = UITK.E("chud-res-card-titlerow");
            warTitleRow.Add(UITK.L("chud-res-card-ic fas", "\uF132"));
            warTitleRow.Add(UITK.L("chud-res-card-title komik", T._("Club war")));
            warHead.Add(warTitleRow);
            resWarCard.Add(warHead);
            resWarRows = UITK.E();
            resWarCard.Add(resWarRows);
            // The club war card is hidden until something shows it.
            resWarCard.style.display = DisplayStyle.None;
            resInner.Add(resWarCard);

            // One card slot, filled with rank standing + split logs, or with the
            // placement score (label — you — opp).
            resInfoCard = UITK.E("chud-res-card");
            BdPlate(resInfoCard);
            // Both score labels start at "0", and the opponent's carries an extra opp class for
            // styling.
            resScoreYou = UITK.L("chud-res-score-num", "0");
            resScoreOpp = UITK.L("chud-res-score-num opp", "0");
            resScoreCap = UITK.L("chud-res-score-cap komik", T._("Your score"));
            resInfoCard.Add(resScoreCap);
            resScoreRow = UITK.E("chud-res-score-row");
            var youSide = UITK.E("chud-res-score-side");
            youSide.Add(UITK.L("chud-vs-sub", T._("You")));
            // Score + its heart as one unit below the side label
            var youNumRow = UITK.E("chud-score-numrow");
            youNumRow.Add(resScoreYou);
            resScoreYouHeart = UITK.E("chud-score-heart");
            if (LifeIcon != null) resScoreYouHeart.style.backgroundImage = new StyleBackground(LifeIcon);
            youNumRow.Add(resScoreYouHeart);
            youSide.Add(youNumRow);
            resScoreRow.Add(youSide);
            // The dash sits between the two score sides, giving the "you — opp" layout.
            resScoreDash = UITK.L("chud-rv-vs", "—");
            resScoreRow.Add(resScoreDash);
            resScoreOppSide = UITK.E("chud-res-score-side");
            resScoreOppSide.Add(UITK.L("chud-vs-sub", T._("Opp.")));
            var oppNumRow = UITK.E("chud-score-numrow");
            oppNumRow.Add(resScoreOpp);
            resScoreOppHeart = UITK.E("chud-score-heart");
            if (LifeIcon != null) resScoreOppHeart.style.backgroundImage = new StyleBackground(LifeIcon);
            oppNumRow.Add(resScoreOppHeart);
            resScoreOppSide.Add(oppNumRow);
            resScoreRow.Add(resScoreOppSide);
            resInfoCard.Add(resScoreRow);
            resScoreMsg = UITK.L("chud-score-msg", "");
            // The score message label and the rank scroller start hidden. They share the card with
            // the score row, and which of them shows is set elsewhere.
            resScoreMsg.style.display = DisplayStyle.None;
            resInfoCard.Add(resScoreMsg);
            // In-card scroller (not the outer resScroll): the weekly log gets a capped
            // viewport; the outer scroll stays the last-resort overflow guard
            resRankScroll = new ScrollView(ScrollViewMode.Vertical);
            resRankScroll.AddToClassList("chud-rank-scroll");
            resRankScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            resRankScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            UITK.EnableDragScroll(resRankScroll);
            resRankScroll.style.display = DisplayStyle.None;
            resInfoCard.Add(resRankScroll);
            resInner.Add(resInfoCard);
            // Compact stand-in for resInfoCard when there's nothing to show
            resNoInfo = UITK.E("chud-noinfo");
            resNoInfoArt = UITK.E("chud-noinfo-art");
            resNoInfo.Add(resNoInfoArt);
            // Starts hidden; it replaces resInfoCard only when there is nothing to show.
            resNoInfo.style.display = DisplayStyle.None;
            resInner.Add(resNoInfo);

            resScroll.Add(resRight);

            // Footer: Home, Rewards and the Play again button
            var foot = UITK.E("chud-res-foot");
            var footGrp = UITK.E("chud-res-footgrp");
            var resBtnRow = UITK.E("chud-res-footgrp");
            resHomeBtn = UITK.Btn("chud-res-homelink", T._("Home"), () => boundResult?.OnMenu(false));
            // "Play again" has two routes. While resTutorialContinue is set it calls OnMenu(true);
            // otherwise it calls OnFight. Both use boundResult?, so with no bound result the click
            // does nothing.
            resRematchBtn = ResBtn(true, T._("Play again"), () =>
            {
                if (resTutorialContinue) boundResult?.OnMenu(true); else boundResult?.OnFight();
            });
            resRematchBtn.AddToClassList("chud-res-main");
            resBtnRow.Add(resHomeBtn);
            resBtnRow.Add(resRewardsBtn);
            resBtnRow.Add(resRematchBtn);
            foot.Add(footGrp);
            foot.Add(resBtnRow);
            resultPanel.Add(foot);

            // The panel is hidden once it is built. It is added to root only after it is fully
            // assembled.
            resultPanel.style.display = DisplayStyle.None;
            root.Add(resultPanel);
        }

        /// <summary>
        /// Entry animation: the blocks, staggered 70ms apart, slide+fade in (cubic ease-out);
        /// the rematch button then pulses about once per 2.6s (1→1.035→1) unless animations are off.
        /// </summary>
        private void PlayResultEntry()
        {
            // Stopping the previous pulse first keeps repeated entries from running two pulses on
            // the same button.
            resPulse?.Pause();
            resPulse = null;
            if (resRematchBtn != null) resRematchBtn.style.scale = StyleKeyword.Null; // clear a pulse frame left in flight

            // Hand keyboard focus to the rematch button once the panel is shown.
            if (resRematchBtn != null) resRematchBtn.schedule.Execute(() => UINavMng.FocusInitial(resRematchBtn)).StartingIn(400);

            // Each block is set to opacity 0 at once, then tweens over 340 ms after its delay.
            // Time t rises linearly, and the eased value 1-(1-t)³ drives translate and scale. At
            // t=0.5, opacity is already 1, eased is 0.875, and a 60 px offset is down to 7.5 px.
            void Enter(VisualElement e, int delay, float fromX, float fromScale)
            {
                if (e == null) return;
                e.style.opacity = 0f; // hide until the stagger starts
                e.schedule.Execute(() =>
                {
                    e.experimental.animation.Start(0f, 1f, 340, (el, t) =>
                    {
                        var eased = 1f - (1f - t) * (1f - t) * (1f - t);
                        el.style.opacity = Mathf.Clamp01(t * 2f); // fully opaque at the halfway point
                        el.style.translate = new Translate(new Length(fromX * (1f - eased), LengthUnit.Pixel), 0);
                        var s = Mathf.Lerp(fromScale, 1f, eased);
                        el.style.scale = new Scale(new Vector2(s, s));
                    }).Ease(Easing.Linear);
                }).StartingIn(delay);
            }

            // With animations off the blocks stay settled.
            if (AnimationsOff) return;

            // The title line, the parent of the title wrap, grows from VolleyWidth to full scale.
            // The left and right columns slide in from opposite sides. The rematch button scales
            // up from 0.6 at four intervals, after the title (0), the left column (one interval)
            // and the right column (two).
            Enter(resTitleWrap?.parent, 0, 0f, VolleyWidth);
            Enter(resLeft, VOLLEY_INTERVAL_MS, 60f, 1f);
            Enter(resRight, VOLLEY_INTERVAL_MS * 2, -60f, 1f);
            Enter(resRematchBtn, VOLLEY_INTERVAL_MS * 4, 0f, 0.6f);

            // Every(0) runs the pulse on each scheduler tick from 700 ms on. The sine keeps the
            // scale between 0.965 and 1.035. Its speed comes from PbFxBtnSize and real time, so
            // the pulse also runs while the game is paused.
            resPulse = resRematchBtn?.schedule.Execute(() =>
            {
                var p = 1f + Mathf.Sin(Time.realtimeSinceStartup * PbFxBtnSize) * 0.035f;
                resRematchBtn.style.scale = new Scale(new Vector2(p, p));
            }).Every(0).StartingIn(700);
        }

        /// <summary>
        /// Gives a block the shared plate classes and hands it to UrSkin.Attach.
        /// </summary>
        private static void BdPlate(VisualElement ve)
        {
            ve.AddToClassList("chud-bd-plate");
            ve.AddToClassList("ur-skin");
            UrSkin.Attach(ve);
        }

        /// <summary>
        /// Gold buttons get the chud-gbtn class plus the gold relief; others get chud-obtn. Both
        /// share the chud-res-btn and komik classes.
        /// </summary>
        private Label ResBtn(bool gold, string text, Action onClick)
        {
            var b = UITK.Btn((gold ? "chud-gbtn" : "chud-obtn") + " chud-res-btn komik", text, onClick);
            if (gold) UITK.ApplyGoldRelief(b);
            return b;
        }

        /// <summary>
        /// The avatar is tagged me or opp for styling. The score label starts empty and sits next
        /// to the life icon, which is left blank if LifeIcon is null.
        /// </summary>
        private VisualElement BuildVsRow(bool isPlayer)
        {
            var row = UITK.E("chud-vsrow");
            BdPlate(row);
            var av = UITK.E("chud-vs-av " + (isPlayer ? "me" : "opp"));
            row.Add(av);
            var col = UITK.E("chud-vs-col");
            row.Add(col);
            var scoreGrp = UITK.E("chud-vs-scoregrp");
            scoreGrp.Add(UITK.L("chud-vs-score", ""));
            var rankIc = UITK.E("chud-vs-heart");
            if (LifeIcon != null) rankIc.style.backgroundImage = new StyleBackground(LifeIcon);
            scoreGrp.Add(rankIc);
            row.Add(scoreGrp);
            if (!isPlayer)
            {
                resActions = UITK.E("chud-res-chips");
                resFollowBtn = UITK.Btn("chud-res-chip chud-follow-btn", T._("Follow"), OnFollowClicked);
                resMsgBtn = UITK.Btn("chud-res-chip", T._("Message"), () => boundResult?.OnNewMessage());
                resGGBtn = UITK.Btn("chud-res-chip chud-gg-btn", T._("GG"), OnGGClicked);
                resActions.Add(resFollowBtn);
                resActions.Add(resMsgBtn);
                resActions.Add(resGGBtn);
                // The ic modifier and fa classes switch the chips to icon styling. The message
                // button's text is then replaced by a glyph.
                resActions.AddToClassList("chud-res-chips--ic");
                resFollowBtn.AddToClassList("fa");
                resMsgBtn.AddToClassList("fa");
                resMsgBtn.text = "\uF0E0"; // envelope glyph replaces the label
                // The follow button's label is set from the current state right away, so it is
                // correct before any click.
                SetResFollowLabel();
                // The chips are inserted before the score group, between the name column and the
                // score.
                row.Insert(row.IndexOf(scoreGrp), resActions);
            }
            return row;
        }
    }
}
