/*
 * Fills and animates the post-battle result panel of the UI Toolkit combat HUD, and builds the
 * waiting scrim shown between fights. ShowResult is the entry point: it binds the ResultUI,
 * crossfades over a leftover KO veil, then sets the title, mode logo, context line, versus rows,
 * social and GG actions, tutorial buttons, and the mission and Club War cards. It clears the XP
 * block for SetResultXP to fill afterwards and hands score and ranking to PopulateResultInfo. GG
 * state lives in hud, and RefreshResultGG re-reads it after every click, toggle or incoming GG
 * event. Fields set here, such as boundResult, resMode and resOppName, are read later by the click
 * and event handlers.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using DG.Tweening;

namespace NewUI
{
    public partial class CombatHUDUITKView
    {
        public void ShowResult(ResultUI ui, Result r)
        {
            // Nothing happens before the view is built or without a result, so no field below is
            // touched in those cases.
            if (!built || r == null) return;
            // Kept so OnFollowClicked can forward to it and SetupResultGG can check
            // IsFightProperlyFinished.
            boundResult = ui;
            hud.ResetRoundCall();
            if (narrBox != null)
                narrBox.style.display = DisplayStyle.None;

            // resMode drives the logo, the social actions, the tutorial buttons, GG eligibility
            // and the branch chosen in PopulateResultInfo.
            resMode = ResultBattleHandler.LastBattleRuleID;
            resultPanel.style.display = DisplayStyle.Flex;
            // When the KO finale left a veil and animations are on, the panel fades from 0 to 1
            // over 220 ms on top of it. The field is cleared first so later code no longer sees
            // the veil, while the lambda still holds it and removes it on completion.
            if (koVeil != null && !AnimationsOff)
            {
                var veil = koVeil;
                koVeil = null;
                resultPanel.style.opacity = 0f;
                resultPanel.experimental.animation.Start(0f, 1f, 220,
                    (el, v) => el.style.opacity = v).OnCompleted(() =>
                    {
                        veil.RemoveFromHierarchy();
                        // Clearing the inline opacity lets the stylesheet value apply again after
                        // the fade.
                        resultPanel.style.opacity = StyleKeyword.Null;
                    });
            }
            EndKoFinale();
            SetRankPanelSuppressed(true);
            FightGame.ReplaceMissionsToast();
            UINavMng.DeclareModal(resultPanel);

            // Title: crowned gold (won), orange (lost), violet (draw)
            string gr = r.GameResult;
            // Any value other than "win" or "lose", null included, falls through to the draw title
            // and colours.
            bool won = gr == "win", lost = gr == "lose";
            resTitle.text = won ? T._("VICTORY") : lost ? T._("DEFEAT") : T._("DRAW");
            // The previous gradient overlay is removed first, so showing several results does not
            // stack overlays on the title.
            if (resTitleGrad != null) resTitleGrad.RemoveFromHierarchy();
            resTitleGrad = BuildTextGradient(resTitle,
                won  ? new Color(1f, 0.81568635f, 0f) :
                lost ? new Color(1f, 0.343871f, 0f) :
                       new Color(0.56109756f, 0.20431343f, 0.9150943f),
                won  ? new Color(1f, 0.51431257f, 0f) :
                lost ? new Color(0.6792453f, 0.023495827f, 0.037086397f) :
                       new Color(0.27721867f, 0.09656452f, 0.8773585f));
            resTitleWrap.Add(resTitleGrad);

            // Mode logo in the crown band
            Sprite modeLogo = FightGame.BattleRuleLogo(resMode);
            if (modeLogo != null)
            {
                resModeLogo.style.backgroundImage = new StyleBackground(modeLogo);
                Rect mlr = modeLogo.rect;
                // Width over height gives the logo's aspect ratio; for example, a 300 by 100
                // sprite gives 3. Heights of 1 or less fall back to 1, so a degenerate rect never
                // divides by a near-zero height.
                resModeLogoRatio = mlr.height > 1f ? mlr.width / mlr.height : 1f;
                ApplyModeLogoWidth();
                resModeLogo.style.display = DisplayStyle.Flex;
            }
            else resModeLogo.style.display = DisplayStyle.None;

            // Context line: rounds or how it ended
            string line = "";
            BattleConfig.GAMESTATUS status = FightGame.GameStatus;
            int rounds = FightGame.RoundsPlayed();
            // Example: a KO in round 3 that ended normally reads "K.O. in round 3". With zero
            // rounds and a normal end the line stays empty and the subtitle is hidden below. A
            // timeout or disconnect skips the rounds text, so the line is just "Timeout" or
            // "Opponent left".
            if (rounds > 0 && status != BattleConfig.GAMESTATUS.TIME_UP && status != BattleConfig.GAMESTATUS.OPPONENT_DISCONNECTED)
                line = r.ByKo ? T._("K.O. in round {0}", rounds) : T._("After {0} rounds", rounds);
            if (status == BattleConfig.GAMESTATUS.TIME_UP) line += (line.Length > 0 ? " · " : "") + T._("Timeout");
            else if (status == BattleConfig.GAMESTATUS.OPPONENT_DISCONNECTED) line += (line.Length > 0 ? " · " : "") + T._("Opponent left");
            resSubtitle.text = line;
            resSubtitle.style.display = string.IsNullOrEmpty(line) ? DisplayStyle.None : DisplayStyle.Flex;
            resKo.style.display = r.ByKo ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshResultNewsCharacter();

            // Fighters versus card
            FillVsRow(resYouRow, r.Player, r.PlayerInBattle != null ? r.PlayerInBattle.Life : 0);
            FillVsRow(resOppRow, r.Opponent, r.OpponentInBattle != null ? r.OpponentInBattle.Life : 0);
            // In a draw both flags are false, so neither row is marked as the winner.
            resYouRow.EnableInClassList("win", won);
            resOppRow.EnableInClassList("win", lost);

            PlayResultEntry();

            // Social actions (Follow / Message) sit on the opponent row for real opponents
            bool noactions = r.Opponent == null || r.Opponent.IsNPC || resMode == ModesConfig.TRAINING || resMode == ModesConfig.TUTORIAL;
            resActions.style.display = noactions ? DisplayStyle.None : DisplayStyle.Flex;
            if (!noactions)
            {
                // Seeds the local follow state that OnFollowClicked flips on each click.
                resOppFollowing = r.Opponent.Following;
                SetResFollowLabel();
                resFollowBtn.EnableInClassList("on", resOppFollowing);
                bool msgOk = FightGame.MessagesUnlocked;
                resMsgBtn.style.display = msgOk ? DisplayStyle.Flex : DisplayStyle.None;
            }

            SetupResultGG(r, noactions, status);

            // Rewards
            resRewardsBtn.style.display = (r.Rewards != null && r.Rewards.Count > 0) ? DisplayStyle.Flex : DisplayStyle.None;

            bool tutorial = resMode == ModesConfig.TUTORIAL;
            bool firstFight = FightGame.InFirstFight;
            resTutorialContinue = tutorial;
            resRematchBtn.text = tutorial ? TutorialNextLabel() : T._("Play again");
            // Stops a deck watcher left by a previous result before a new one may start.
            resDeckWatch?.Pause();
            // Polls every 500 ms. Once DeckStepPending turns true, it switches the button label
            // and stops. Otherwise it stops itself after its 21st check, roughly ten seconds.
            if (tutorial && !ClintCityPassMng.DeckStepPending())
            {
                // Finishing the deck a beat after the result opened still counts as this battle.
                int checks = 0;
                resDeckWatch = resRematchBtn.schedule.Execute(() =>
                {
                    if (ClintCityPassMng.DeckStepPending())
                    {
                        resRematchBtn.text = TutorialNextLabel();
                        resDeckWatch?.Pause();
                        return;
                    }
                    if (++checks > 20) resDeckWatch?.Pause();
                }).Every(500);
            }
            resHomeBtn.text = "‹ " + T._("Home");
            // Home is hidden only for a tutorial battle that is also the first fight.
            resHomeBtn.style.display = tutorial && firstFight ? DisplayStyle.None : DisplayStyle.Flex;

            // Missions progressed
            if (r.MissionsProgressed != null && r.MissionsProgressed.Count > 0)
            {
                resMissionCard.style.display = DisplayStyle.Flex;
                // Rows are cleared before re-adding, so rows from an earlier result never remain.
                resMissionRows.Clear();
                foreach (var pm in r.MissionsProgressed) resMissionRows.Add(ResultMissionRow(pm));
            }
            else resMissionCard.style.display = DisplayStyle.None;

            // Club War objectives
            var warObjs = r.ClubWarObjectivesProgressed;
            if (warObjs != null && warObjs.Count > 0)
            {
                resWarCard.style.display = DisplayStyle.Flex;
                resWarRows.Clear();
                foreach (var o in warObjs) resWarRows.Add(ResultWarObjectiveRow(o));
            }
            else resWarCard.style.display = DisplayStyle.None;

            // XP: cleared here, SetResultXP fills it in
            xpCountItem?.Pause();
            resXpGain.text = "";
            resXpSub.text = "";
            resXpLevel.text = "";
            resXpNext.text = "";
            resXpFill.style.width = Length.Percent(0f);

            // Must come after the mission and war cards are set, because it orders the info card
            // relative to them.
            PopulateResultInfo(r);
            resRight.style.justifyContent = Justify.FlexStart;
        }

        /// <summary>
        /// Counts the XP up every frame for 600 ms of real time, which is unaffected by time scale,
        /// with easeOutQuad. Points lerp from fromPoints to toPoints and the bar width is shownPts
        /// / span. Example: from 200 to 500 with next 1000, at 300 ms f is 0.5, eased to 0.75,
        /// giving 425 points and a 42.5% bar. The item pauses itself once f reaches 1.
        /// </summary>
        public void SetResultXP(string gainText, int level, int fromPoints, int toPoints, int nextPoints, bool ultra)
        {
            if (!built || resXpFill == null) return;
            resXpGain.text = gainText;
            resXpLevel.text = T._("Lvl") + " " + BradaRio.ToDisplayedLevel(level);
            resXpNext.text = T._("Lvl") + " " + BradaRio.ToDisplayedLevel(level + 1);
            Bump(resXpGain);
            resXpFill.EnableInClassList("ultra", ultra);
            // Bar spans the whole level, so the width tracks the same points as the count-up
            int span = Mathf.Max(1, nextPoints);
            // A second call replaces any count-up still running instead of running two at once.
            xpCountItem?.Pause();
            float xpT0 = Time.realtimeSinceStartup;
            xpCountItem = resXpFill.schedule.Execute(() =>
            {
                float f = Mathf.Clamp01((Time.realtimeSinceStartup - xpT0) * 1000f / 600f);
                f = 1f - (1f - f) * (1f - f); // easeOutQuad
                int shownPts = Mathf.RoundToInt(Mathf.Lerp(fromPoints, toPoints, f));
                resXpSub.text = BradaRio.GetCleanNumber(shownPts) + " / " + BradaRio.GetCleanNumber(nextPoints) + " XP";
                resXpFill.style.width = Length.Percent(Mathf.Clamp01((float)shownPts / span) * 100f);
                if (f >= 1f) xpCountItem.Pause();
            }).Every(0);
        }

        // --- GG / social bits ------------------------------------------

        private void OnGGClicked()
        {
            hud.SendGG();
        }

        /// <summary>
        /// GG is offered only for a real opponent with a positive battle ID, outside RIFT and SLOT
        /// modes, after a normal end (no timeout or disconnect), and when the bound result reports
        /// a properly finished fight.
        /// </summary>
        private void SetupResultGG(Result r, bool npc, BattleConfig.GAMESTATUS status)
        {
            long battleID = FightGame.BattleID;
            resOppName = r.Opponent != null ? r.Opponent.Name : "";
            resGGBumped = false;
            hud.SetupGG(battleID, !npc && battleID > 0 && resMode != ModesConfig.RIFT && resMode != ModesConfig.SLOT
                && status != BattleConfig.GAMESTATUS.TIME_UP && status != BattleConfig.GAMESTATUS.OPPONENT_DISCONNECTED
                && boundResult != null && boundResult.IsFightProperlyFinished);

            // Unsubscribing first means repeated results never register the handler twice; it is
            // re-added only when GG is offered.
            FightGame.GGReceived -= OnGGReceived;
            if (hud.GGOffered)
            {
                FightGame.GGReceived += OnGGReceived;
            }
            RefreshResultGG();
            // With auto-GG on and the GG button feature enabled, the GG is sent as soon as the
            // result opens.
            if (hud.ShouldAutoSendGG && FightGame.GGButton) OnGGClicked();
        }

        private void OnGGAutoClicked()
        {
            // ToggleAutoGG returns the new state; switching it on also sends a GG right away.
            bool on = hud.ToggleAutoGG();
            RefreshResultGG();
            if (on) OnGGClicked();
        }

        /// <summary>
        /// Recomputes the GG buttons from hud state alone, so it can be called any number of times.
        /// The tooltip shows "GG sent" once sent, a reply prompt naming the opponent once theirs
        /// arrived, and "Say GG" otherwise.
        /// </summary>
        private void RefreshResultGG()
        {
            if (resGGBtn == null) return;
            bool show = hud.GGOffered && FightGame.GGButton;
            resGGBtn.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (resGGAutoBtn != null)
            {
                resGGAutoBtn.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                resGGAutoBtn.EnableInClassList("on", hud.AutoGG);
            }
            if (resActsRow != null) resActsRow.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            bool sent = hud.GGSent;
            bool recv = FightGame.GGReceivedFor(hud.ResultBattleId);
            // Disabled while a send is in flight and after it went out, so only one GG per result
            // is sent.
            resGGBtn.SetEnabled(show && !sent && !hud.GGInFlight);
            resGGBtn.EnableInClassList("on", sent);
            resGGBtn.EnableInClassList("reply", recv && !sent);
            resGGBtn.text = T._("GG");
            resGGBtn.tooltip = sent ? T._("GG sent")
                : recv ? T._("{0} says GG!", resOppName) + " " + T._("Reply GG") : T._("Say GG");
            // resGGBumped, reset in SetupResultGG, limits the bump on a received GG to once per
            // result.
            if (show && recv && !sent && !resGGBumped) { resGGBumped = true; Bump(resGGBtn); }
        }

        private void OnGGReceived(long battleID, int senderID)
        {
            // Only for this result's battle, and skip when the screen is already gone
            if (!hud.GGOffered || battleID != hud.ResultBattleId || resultPanel == null
                || resultPanel.resolvedStyle.display == DisplayStyle.None)
                return;
            RefreshResultGG();
        }

        private void OnFollowClicked()
        {
            if (boundResult == null) return;
            // The local flag flips on each click after OnFollow is called, and the label and "on"
            // class follow it.
            boundResult.OnFollow();
            resOppFollowing = !resOppFollowing;
            SetResFollowLabel();
            resFollowBtn.EnableInClassList("on", resOppFollowing);
        }

        private void PopulateResultInfo(Result r)
        {
            // Every sub-element is reset to its hidden default first, so classes and visibility
            // from an earlier result's branch never leak into this one.
            resScoreRow.style.display = DisplayStyle.None;
            resScoreMsg.style.display = DisplayStyle.None;
            resScoreMsg.RemoveFromClassList("tourney");
            resScoreMsg.RemoveFromClassList("big");
            resScoreMsg.RemoveFromClassList("komik");
            resRankScroll.style.display = DisplayStyle.None;
            resScoreCap.style.display = DisplayStyle.None;
            resScoreDash.style.display = DisplayStyle.Flex;
            resScoreOppSide.style.display = DisplayStyle.Flex;
            string score = r.Score ?? "";
            string scoreDiff = r.ScoreDiff ?? "";

            // No score and no rewards: nothing to show
            bool noInfo = (score.Equals("0") || score.Equals("")) && !(r.Rewards != null && r.Rewards.Count > 0);
            if (noInfo)
            {
                resInfoCard.style.display = DisplayStyle.None;
                resNoInfo.style.display = DisplayStyle.None;
                return;
            }

            resNoInfo.style.display = DisplayStyle.None;
            resInfoCard.style.display = DisplayStyle.Flex;
            // Info card goes after the Club War card
            resInfoCard.PlaceInFront(resWarCard);

            if (r.ResultRanking != null && r.ResultRanking.Count > 0)
            {
                resInfoCard.PlaceBehind(resMissionCard);
                resRankScroll.style.display = DisplayStyle.Flex;
                resRankScroll.contentContainer.Clear();
                int lastRank = -1;
                VisualElement meRow = null;
                long myID = FightGame.MyPlayerID;
                foreach (ResultRankingLine line in r.ResultRanking)
                {
                    // A separator marks skipped ranks. For example, ranks 1, 2, 3 then 48 get a
                    // separator between 3 and 48.
                    if (lastRank != -1 && line.Rank - lastRank > 1)
                        resRankScroll.contentContainer.Add(UITK.E("chud-rank-sep"));
                    lastRank = line.Rank;
                    VisualElement row = BuildRankRow(line, scoreDiff);
                    // If the viewer appears more than once, the last matching row is the one
                    // centred.
                    if (line.Player != null && line.Player.ID == myID) meRow = row;
                    resRankScroll.contentContainer.Add(row);
                }
                // Scroll the fighter's own row into the middle
                if (meRow != null)
                    UITK.Once(resRankScroll, () =>
                    {
                        // Skipped when either element left the panel before the deferred call ran.
                        if (resRankScroll.panel == null || meRow.panel == null) return;
                        float vh = resRankScroll.contentViewport.layout.height;
                        // Example: a 400 high viewport and a 40 high row at y 1000 give 1000 - 180
                        // = 820, clamped between 0 and content height minus viewport.
                        float want = meRow.layout.yMin - (vh - meRow.layout.height) * 0.5f;
                        float max = Mathf.Max(0f, resRankScroll.contentContainer.layout.height - vh);
                        resRankScroll.scrollOffset = new Vector2(0f, Mathf.Clamp(want, 0f, max));
                    }, 16);
            }
            else if (resMode == ModesConfig.EFC)
            {
                // EFC: no ranking yet
                resScoreMsg.style.display = DisplayStyle.Flex;
                resScoreMsg.text = T._("You must finish 5 fights to get your first ranking.");
            }
            else if (resMode == ModesConfig.TOURNEY)
            {
                // Tourney: ongoing / next timer
                resScoreMsg.style.display = DisplayStyle.Flex;
                resScoreMsg.AddToClassList("tourney");
                // The text is written once now; while a tourney exists, the subscription keeps
                // calling the same refresh, and tourneySubscribed records it.
                RefreshTourneyTimer();
                if (FightGame.HasTourney)
                {
                    FightGame.SubscribeTourney(RefreshTourneyTimer);
                    tourneySubscribed = true;
                }
            }
            else if (resMode == ModesConfig.SURVIVOR)
            {
                resScoreCap.style.display = DisplayStyle.Flex;
                resScoreCap.text = T._("Survivor score");
                resScoreMsg.style.display = DisplayStyle.Flex;
                resScoreMsg.AddToClassList("big");
                resScoreMsg.AddToClassList("komik");
                resScoreMsg.text = score;
            }
            else
            {
                resScoreCap.style.display = DisplayStyle.Flex;
                resScoreCap.text = T._("Your score");
                // Tiles are used when the score is empty, or both score and diff are "0". They
                // show each fighter's remaining life instead of points.
                bool tiles = score.Equals("") || (score.Equals("0") && scoreDiff.Equals("0"));
                if (tiles)
                {
                    // Two-tile score box
                    resScoreRow.style.display = DisplayStyle.Flex;
                    resScoreYou.text = (r.PlayerInBattle != null ? r.PlayerInBattle.Life : 0).ToString();
                    resScoreOpp.text = (r.OpponentInBattle != null ? r.OpponentInBattle.Life : 0).ToString();
                }
                else
                {
                    resScoreMsg.style.display = DisplayStyle.Flex;
                    resScoreMsg.AddToClassList("big");
                    resScoreMsg.AddToClassList("komik");
                    // The diff is appended in parentheses unless it is "0" or equal to the score
                    // itself.
                    string d = (scoreDiff.Equals("0") || scoreDiff.Equals(score)) ? "" : " (" + CleanNumberText(scoreDiff) + ")";
                    resScoreMsg.text = CleanNumberText(score) + d;
                }
            }
        }

        private static string CleanNumberText(string raw)
        {
            // Strings that parse as a long, negatives included, are formatted by GetCleanNumber;
            // anything else, empty or decimal text for instance, is returned unchanged.
            return long.TryParse(raw, out long n) ? BradaRio.GetCleanNumber(n) : raw;
        }

        /// <summary>
        /// Compact rows place the diff before the score on one line and drop the "pts" suffix from
        /// the score. Otherwise score and diff stack in a figures block.
        /// </summary>
        private VisualElement BuildRankRow(ResultRankingLine line, string scoreDiff, bool compact = false)
        {
            bool me = FightGame.IsMe(line.Player);
            var row = UITK.E("rk-row" + (me ? " me" : ""));
            row.Add(UITK.L("rk-pos", BradaRio.GetCleanNumber(line.Rank) + BradaRio.GetRankText(line.Rank)));

            var flag = UITK.E("chud-rank-flag");
            // A missing country or flag sprite hides the flag with visibility rather than display,
            // so it still takes its space and the columns stay aligned.
            var flagSprite = line.Player != null && line.Player.Country != null
                ? Resources.Load<Sprite>("Flags/" + line.Player.Country.ToUpperInvariant()) : null;
            if (flagSprite != null) flag.style.backgroundImage = new StyleBackground(flagSprite);
            else flag.style.visibility = Visibility.Hidden;
            row.Add(flag);

            row.Add(UITK.L("chud-rank-name", line.Player != null ? line.Player.Name : ""));

            // The mode here comes from FightGame.BattleRuleID, not from resMode.
            long mode = FightGame.BattleRuleID;
            if (mode == ModesConfig.EFC)
            {
                // EFC rows show the league badge the fighter reached
                var leagueSprite = Resources.Load<Sprite>("EFC/Leagues/" + line.League);
                if (leagueSprite != null) row.Add(UITK.ImgIcon("chud-rank-league", leagueSprite));
            }
            else if (mode == ModesConfig.TOURNEY || mode == ModesConfig.COLISEUM)
                // Match count for cup and arena
                row.Add(UITK.L("chud-rank-fights", BradaRio.GetCleanNumber(line.NbMatches)));

            // The viewing fighter's row gets the signed diff
            Label diffLabel = null;
            // Only the viewer's row gets a diff, and only when it is non-empty and not "0".
            if (me && !string.IsNullOrEmpty(scoreDiff) && !scoreDiff.Equals("0"))
            {
                // A leading minus is kept from the text; any other value gains "+". For example,
                // "25" becomes "+25 pts" and "-10" stays "-10 pts".
                bool pos = scoreDiff.Length > 0 && scoreDiff[0] != '-';
                diffLabel = UITK.L("chud-rank-diff",
                    (pos ? "+" : "") + CleanNumberText(scoreDiff) + " " + T._("pts"));
            }
            var score = UITK.L("rk-score chud-rank-score",
                BradaRio.GetCleanNumber(line.Score) + (compact ? "" : " " + T._("pts")));
            if (compact)
            {
                // Single line: diff before the score
                if (diffLabel != null) row.Add(diffLabel);
                row.Add(score);
            }
            else
            {
                var figs = UITK.E("chud-rank-figs");
                figs.Add(score);
                if (diffLabel != null) figs.Add(diffLabel);
                row.Add(figs);
            }

            // A row holding a fighter opens their profile
            UITK.OnClick(row, () =>
            {
                // Rows without a player ignore clicks.
                if (line.Player == null) return;
                FightGame.OpenProfile(line.Player);
            });
            return row;
        }

        private void RefreshTourneyTimer()
        {
            // A running tourney shows its end countdown; otherwise the countdown to the next one.
            // Seconds are cast to long first.
            if (!FightGame.HasTourney || resScoreMsg == null) return;
            resScoreMsg.text = FightGame.TourneyRunning
                ? T._("Ongoing tournament") + "\n" + T._("Ends in") + " "
                  + BradaRio.GetTimerTextFromSecondsLeft((long)FightGame.TourneyCurrentSecondsLeft, false, -1, true, true)
                : T._("Next tourney in") + "\n" + BradaRio.GetTimerTextFromSecondsLeft((long)FightGame.TourneyNextSecondsLeft, false, -1, true, true);
        }

        // --- waiting screen --------------------------------------------
        private void BuildWaiting()
        {
            // Full-screen scrim over the battle scene / chat
            waitPanel = UITK.E("tl-scrim");
            // Position picking makes the scrim catch pointer events, so clicks never reach the
            // battle scene or chat beneath it.
            waitPanel.pickingMode = PickingMode.Position;
            // Frosted card hugging the content
            var card = UITK.E("tl-card");
            waitIcon = UITK.E("tl-icon");
            waitSpinner = UITK.E("tl-spinner");
            card.Add(waitIcon);
            card.Add(waitSpinner);
            waitPanel.Add(card);
            // Every edge pinned so the scrim covers the whole root
            waitPanel.style.position = Position.Absolute;
            waitPanel.style.left = 0;
            waitPanel.style.top = 0;
            waitPanel.style.right = 0;
            waitPanel.style.bottom = 0;
            // Hidden until ShowWaiting brings it up.
            waitPanel.style.display = DisplayStyle.None;
            root.Add(waitPanel);
        }

        public void ShowWaiting(bool training)
        {
            // Resets round call and narration first. If there is no waiting sprite, the icon keeps
            // whatever image it had before.
            if (!built || waitPanel == null) return;
            hud.ResetRoundCall();
            NarrationReset();
            var sprite = FightGame.WaitingSprite(training);
            if (sprite != null) waitIcon.style.backgroundImage = new StyleBackground(sprite);
            // Brought to front so it covers every other child of the root.
            waitPanel.BringToFront();
            // Goes up at once
            waitPanel.style.display = DisplayStyle.Flex;
            SpinWaiting();
        }

        // Turns the spinner in 900 ms loops while the scrim is up
        private void SpinWaiting()
        {
            // Each 0 to 360 degree turn re-arms itself on completion. The loop ends once the
            // spinner is detached or the scrim's inline display is set to None.
            if (waitSpinner == null || waitSpinner.panel == null) return;
            if (waitPanel == null || waitPanel.style.display == DisplayStyle.None) return;
            waitSpinner.experimental.animation.Start(0f, 360f, 900,
                (el, v) => el.style.rotate = new Rotate(new Angle(v)))
                .OnCompleted(SpinWaiting);
        }
    }
}
