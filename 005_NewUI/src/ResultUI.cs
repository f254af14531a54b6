/*
 * Shows the end-of-battle result and handles the buttons on the result screen. SetResult runs once
 * per instance. It logs telemetry, closes any open zoom box, stores the result and hands it to the
 * FightHud. It also schedules a rating prompt after a proper win outside tutorial and training,
 * saves a survivor score, shows timeout or opponent-left popups and then calls Refresh. Refresh
 * plays the outcome sound, reloads the player and, a second later, sends the XP grant to the HUD.
 * The button handlers read the stored result, so they rely on SetResult having run.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using NewUI;

public class ResultUI : MonoBehaviour
{
    private Result result;
    /// <summary>
    /// Nothing in this class resets it, so later SetResult calls on the same instance return
    /// straight away.
    /// </summary>
    private bool isResultAlreadyLoaded;
    /// <summary>
    /// Follow state, changed only inside the follow and unfollow success callbacks.
    /// </summary>
    private bool isOpponentFollowed;
    private bool isFightProperlyFinished = false;
    public bool IsFightProperlyFinished { get => isFightProperlyFinished; }

    public void SetResult(Result r, bool fightProperlyFinished)
    {
        if (isResultAlreadyLoaded) return;

        Telemetry.ScreenView("combat_result", "rule=" + ResultBattleHandler.LastBattleRuleID + ";finished=" + (fightProperlyFinished ? 1 : 0));

        // Completing a fight outside the tutorial and training marks onboarding as done.
        if (ResultBattleHandler.LastBattleRuleID != ModesConfig.TUTORIAL
            && ResultBattleHandler.LastBattleRuleID != ModesConfig.TRAINING)
        {
            Telemetry.MarkOnboardingComplete();
        }

        isFightProperlyFinished = fightProperlyFinished;

        SoundMng.Instance.PlayMusic("music_home_*", true, true, false, 1f);

        // DW-S3: If the zoom/pillz box is open when the result arrives, close it
        // so it does not hover over the result screen.
        if (BattleScene.Instance.CardInBattleZoomedUI.IsInfoOrPillzboxOpen())
            BattleScene.Instance.CardInBattleZoomedUI.CloseZoom(false);

        isResultAlreadyLoaded = true;
        gameObject.SetActive(true);

        result = r;
        isOpponentFollowed = result.Opponent != null && result.Opponent.Following;

        if (FightHud.Current != null) FightHud.Current.ShowResult(this, r);

        if (fightProperlyFinished && result.GameResult.Equals("win")
            && ResultBattleHandler.LastBattleRuleID != ModesConfig.TUTORIAL
            && ResultBattleHandler.LastBattleRuleID != ModesConfig.TRAINING)
        {
            // The screen can close during the 2-second delay, so the callback checks the object
            // still exists and is active.
            LeanTween.delayedCall(2, () => {
                if (this != null && gameObject != null && gameObject.activeSelf)
                    SettingsMng.Instance.TryPromptRating();
            });
        }

        // A score that does not parse as an integer leaves the stored survivor score unchanged.
        if (ResultBattleHandler.LastBattleRuleID == ModesConfig.SURVIVOR &&
            !string.IsNullOrEmpty(result.Score))
        {
            BattleRule survivorRule = BattleRulesMng.Instance.GetBattleRule(ModesConfig.SURVIVOR);
            if (survivorRule != null && survivorRule.PlayerData != null)
            {
                if (int.TryParse(result.Score, out int score))
                    survivorRule.PlayerData.SetScore(score);
            }
        }

        ShowStatusInfos();

        Refresh();
    }

    private void ShowStatusInfos()
    {
        // The timeout popup wording depends on who won; the opponent-left popup appears only on a
        // win.
        if (BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.WAITING_TIMEOUT)
        {
            if (result.GameResult.Equals("win"))
            {
                Popups.Instance.Show(T._("Battle Timeout"), T._("Your opponent didn't play on time"), false);
            }
            else
            {
                Popups.Instance.Show(T._("Battle Timeout"), T._("You didn't play on time"), false);
            }
        }
        else if (BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.WAITING_OPPONENT_LEFT &&
            result.GameResult.Equals("win"))
        {
            Popups.Instance.Show(T._("Battle Left"), T._("Your opponent left the game"), false);
        }
    }

    public void Refresh()
    {
        SoundMng.Instance.StopMusic(true);
        SoundMng.Instance.StopAmbience(true);

        switch (result.GameResult)
        {
            case "win":
                SoundMng.Instance.PlaySFX("battle_won");
                break;
            case "lose":
                SoundMng.Instance.PlaySFX("battle_lost");
                break;
            default:
                SoundMng.Instance.PlaySFX("battle_draw");
                break;
        }

        PlayerMng.Instance.LoadPlayer(gameObject, () =>
        {
            LeanTween.delayedCall(1, () => {
                if (this == null || gameObject == null || !gameObject.activeSelf) return; // Security for quick result closed with menu button.
                // UITK result panel owns this grant display.
                if (FightHud.Current != null)
                {
                    var p = PlayerMng.Instance.Player;

                    long xpGained = BattleXP();
                    // Gaining more XP than the current level points means the level rolled over in
                    // this battle. With 30 current points, a gain of 50 shows "Level up" and a bar
                    // at 0, while a gain of 20 shows "+20" and a previous value of 10.
                    bool leveled = xpGained > p.CurrentLevelPoints;
                    FightHud.Current.SetResultXP(
                        leveled ? T._("Level up") : "+" + xpGained.ToString(),
                        p.LevelNumber,
                        leveled ? 0 : Mathf.Max(0, p.CurrentLevelPoints - (int)xpGained),
                        p.CurrentLevelPoints,
                        p.NextLevelPoints,
                        p.LevelNumber >= 1000);
                }
            });

            if (PlayerMng.Instance.Player.OldEFCLeague != PlayerMng.Instance.Player.EFCleague)
            {
                Scene3DUi.Instance.ShowRankUpAnim(PlayerMng.Instance.Player.OldEFCLeague, PlayerMng.Instance.Player.EFCleague, null);
                PlayerMng.Instance.Player.SyncLeague();
            }

        }, false);

        if (!IsScoreEmpty())
        {
            SoundMng.Instance.PlaySFX("result_score");
        }
    }

    /// <summary>XP granted by this battle, read from the result rewards.</summary>
    private long BattleXP()
    {
        if (result.Rewards == null) return 0;
        foreach (Reward r in result.Rewards)
        {
            if (r.Type == null) continue;
            string t = r.Type.ToLowerInvariant();
            if (t == "playerxp" || t == "player_xp" || t == "battlepoints")
                return r.Value;
        }
        return 0;
    }

    /// <summary>
    /// An empty score, or a score and difference both "0", counts as no score, so Refresh plays no
    /// score sound.
    /// </summary>
    private bool IsScoreEmpty()
    {
        if (result.Score.Equals("")) return true;
        if (result.Score.Equals("0") && result.ScoreDiff.Equals("0")) return true;
        return false;
    }

    /// <summary>
    /// There are three exits. A pending deck step after a tutorial goes home with the deck set to
    /// open next. Continuing an unfinished tutorial that has a next NPC challenges that NPC.
    /// Anything else leaves the room and goes home.
    /// </summary>
    public void OnMenu(bool fromContinue)
    {
        if (FightHud.Current != null) FightHud.Current.HideResult();
        bool walkedTutorial = PlayerMng.Instance != null
                           && PlayerMng.Instance.Player != null
                           && !PlayerMng.Instance.Player.IsTutorialDone;
        bool isTutorialBattle = BattleMng.Instance.CurrentBattle != null
                             && BattleMng.Instance.CurrentBattle.BattleRuleID == ModesConfig.TUTORIAL;

        // This is checked before the next-NPC case, so a pending deck step takes priority over it.
        if (fromContinue && isTutorialBattle && ClintCityPassMng.DeckStepPending())
        {
            if (OnboardingMng.Instance != null)
            {
                OnboardingMng.Instance.DoneFirstOnboardingStep();
                OnboardingMng.Instance.OpenDeckNext = true;
            }
            RoomsHandler.LeaveRoom();
            BattleMng.Instance.CurrentBattle = null;
            MatchmakingMng.Instance.LastBattleRuleID = 0;
            ScenesMng.Instance.ShowHome(false);
            return;
        }

        // This path neither leaves the room nor clears CurrentBattle before starting the NPC
        // challenge.
        if (fromContinue && walkedTutorial && result.NextTutorialNPCID > 0)
        {
            Scene3DUi.Instance.ShowTrainingLoading(false);
            MatchmakingMng.Instance.ChallengeNpc(new Player(result.NextTutorialNPCID, ""));
            return;
        }

        RoomsHandler.LeaveRoom();
        BattleMng.Instance.CurrentBattle = null;
        ScenesMng.Instance.ShowHome(false);
    }

    public void OnNewMessage()
    {
        PopupsMng.Instance.ShowNewMessage(() => {
            Popups.Instance.Show(T._("Message sent"), T._("Message succesfully sent to {0}", result.Opponent.Name), false);
        }, result.Opponent.Name);
    }

    public void OnFollow()
    {
        if (isOpponentFollowed)
        {
            CommunityHandler.UnfollowPlayer(result.Opponent, () => {
                isOpponentFollowed = false;
            });
        }
        else
        {
            CommunityHandler.FollowPlayer(result.Opponent, () => {
                isOpponentFollowed = true;
            });
        }
    }

    /// <summary>
    /// Restarts matchmaking with the same rule as the last battle; only training shows the waiting
    /// indicator first.
    /// </summary>
    public void OnFight()
    {
        long battleType = ResultBattleHandler.LastBattleRuleID;

        if (battleType == ModesConfig.TRAINING)
        {
            if (FightHud.Current != null) FightHud.Current.ShowWaiting(true);
        }

        BattleMng.Instance.CurrentBattle = null;
        MatchmakingMng.Instance.StartMatchmaking(battleType);
    }

    public void OnRewards()
    {
        Scene3DUi.Instance.ShowLightRewards(result.Rewards);
    }
}
