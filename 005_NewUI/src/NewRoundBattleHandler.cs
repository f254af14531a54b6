/*
 * Drives the client side of starting a new battle round. Process advances the local round counter,
 * shows the ash-cloud countdown, plays at most one pending dialog and asks for a fresh in-battle
 * status. If no battle is loaded yet, it re-requests status and calls itself back, giving up after
 * five retries. OnBattleRefresh then sets up the round: arena or music, timer, tutorial lines,
 * staggered team-battle ability banners and card swap animations. It ends with a delayed refresh
 * of both player panels and the move to the card-play step.
 */
using System.Collections.Generic;
using UnityEngine;

public class NewRoundBattleHandler
{
    /// <summary>
    /// Counts consecutive Process calls that found no current battle; cleared when giving up or
    /// when OnBattleRefresh runs.
    /// </summary>
    private static int initNullBattleTries = 0;
    /// <summary>
    /// Round whose tutorial was last started; -1 means none, so round 1's tutorial starts only once
    /// until ResetTutorialDialogsRound clears it.
    /// </summary>
    private static int lastTutorialDialogsRound = -1;

    public static void ResetTutorialDialogsRound()
    {
        NewRoundBattleHandler.lastTutorialDialogsRound = -1;
        if (!(BattleScene.Instance != null))
            return;
        BattleScene.Instance.Round1TutorialDialogs = new List<TutorialLine>();
    }

    public static void Process()
    {
        if (BattleMng.Instance.CurrentBattle == null)
        {
            // Five retries: the counter goes from 0 to 5 across retries, and the sixth call with
            // no battle falls through to the error popup and the home screen.
            if (NewRoundBattleHandler.initNullBattleTries < 5)
            {
                ++NewRoundBattleHandler.initNullBattleTries;
                // Requests status and re-enters Process when it arrives, giving the battle a
                // chance to be created.
                StatusHandler.SendGetStatus((System.Action) (() => NewRoundBattleHandler.Process()));
            }
            else
            {
                // Reset before leaving, so a later battle starts with a full retry budget.
                NewRoundBattleHandler.initNullBattleTries = 0;
                Popups.Instance.Show(T._("Error"), T._("An error occured while initiliazing the fight, please restart your application"), false);
                ScenesMng.Instance.ShowHome(false);
            }
        }
        else
        {
            // Incremented before anything reads LocalRound, so the rest of this method sees the
            // new round number.
            ++BattleMng.Instance.CurrentBattle.LocalRound;
            if (BattleMng.Instance.MaxRound() < 4)
            {
                // Rounds left including this one. E.g. MaxRound 3 with LocalRound now 1 gives 3 -
                // 0 = 3 ("+3 ROUNDS LEFT"); at LocalRound 3 it gives 1, which shows the last-round
                // message.
                int num = BattleMng.Instance.MaxRound() - (BattleMng.Instance.CurrentBattle.LocalRound - 1);
                if (num <= 1)
                    BattleScene.Instance.ShowWeatherFeedback(T._("THE ASH CLOUDS ARE HERE, LAST ROUND", new object[] { BattleMng.Instance.CurrentBattle.BattleWeather.Value }));
                else
                    BattleScene.Instance.ShowWeatherFeedback(T._("THE ASH CLOUDS ARE COMING, +{0} ROUNDS LEFT", new object[] { num }));
            }
            MissionsProgressMng.Instance.ShowNextProgressedMission();
            // Drops already played dialogs from the head of the queue, plays the first unplayed
            // one, removes it and stops, so each call shows at most one dialog and leaves the rest
            // queued.
            while (BattleScene.Instance.Dialogs.Count > 0)
            {
                if (BattleMng.Instance.AlreadyPlayedDialogs.Contains(BattleScene.Instance.Dialogs[0].ID))
                {
                    BattleScene.Instance.Dialogs.RemoveAt(0);
                }
                else
                {
                    FightFXsUI.Instance.PlayDialog(BattleScene.Instance.Dialogs[0], 0);
                    BattleScene.Instance.Dialogs.RemoveAt(0);
                    break;
                }
            }
            StatusHandler.ForceStatusInBattle((System.Action) (() => ReleaseSeqOverrides()));
        }
    }

    private static void ReleaseSeqOverrides()
    {
        if (!(NewUI.FightHud.Current != null))
            return;
        NewUI.FightHud.Current.LifeSeqReconcile();
    }

    public static void OnBattleRefresh()
    {
        // A refresh means the battle exists, so the retry budget of Process is restored.
        NewRoundBattleHandler.initNullBattleTries = 0;
        if (BattleMng.Instance.CurrentBattle != null)
            BattleMng.Instance.CurrentBattle.CheckCurrentCourage();
        // Extra round: shrinks the arena over 0.5 s, swaps its first child for the loaded arena
        // prefab while it is scaled to zero, then grows it back.
        if (BattleMng.Instance.CurrentBattle.IsExtraRound())
        {
            SoundMng.Instance.PlaySFX("genesis_round", 1f);
            LeanTween.scale(((Component) BattleScene.Instance.ArenaLayout).gameObject, Vector3.zero, 0.5f);
            GameObject genesisArena = Resources.Load<GameObject>("PVP/Environments/Genesis_Round");
            LeanTween.delayedCall(0.5f, (System.Action) (() =>
            {
                Object.Destroy((Object) ((Component) BattleScene.Instance.ArenaLayout.GetChild(0)).gameObject);
                Object.Instantiate<GameObject>(genesisArena, BattleScene.Instance.ArenaLayout);
                LeanTween.scale(((Component) BattleScene.Instance.ArenaLayout).gameObject, Vector3.one, 0.5f);
            }));
        }
        else if (BattleMng.Instance.CurrentBattle.IsTeamBattle)
        {
            if (BattleMng.Instance.CurrentBattle.LocalRound == 4)
                SoundMng.Instance.PlayMusic("teambattles_crowdend", true, true, false, 1f);
            else
                SoundMng.Instance.PlayMusic("teambattles_crowd", true, true, false, 1f);
        }
        else
            SoundMng.Instance.PlayMusic("round_Type" + (object) (BattleMng.Instance.CurrentBattle.ID % 8L) + "_Round" + (object) BattleMng.Instance.CurrentBattle.LocalRound, false, true, true, 1f);
        BattleScene.Instance.TimerUI.SetRound(BattleMng.Instance.CurrentBattle.LocalRound);
        BattleScene.Instance.TimerUI.LaunchTimer(BattleMng.Instance.CurrentBattle.RoundSecondsLeft);
        // On round 1 the forfeit control is hidden during the first tutorial and shown otherwise.
        if (BattleMng.Instance.CurrentBattle.LocalRound == 1 && NewUI.FightHud.Current != null)
            NewUI.FightHud.Current.SetForfeitVisible(!BattleMng.Instance.IsFirstTutorial());
        if (BattleMng.Instance.CurrentBattle.TutorialDialogs != null && BattleMng.Instance.CurrentBattle.TutorialDialogs.Count > 0)
        {
            if (NewUI.FightHud.Current != null)
                NewUI.FightHud.Current.SetTutorialButtonVisible(true);
            // Starts the tutorial only on round 1 and only once, copying the battle's lines into
            // the scene before OnTutorial reads them.
            if (BattleMng.Instance.CurrentBattle.LocalRound == 1 && NewRoundBattleHandler.lastTutorialDialogsRound != 1)
            {
                NewRoundBattleHandler.lastTutorialDialogsRound = 1;
                BattleScene.Instance.Round1TutorialDialogs = new List<TutorialLine>((IEnumerable<TutorialLine>) BattleMng.Instance.CurrentBattle.TutorialDialogs);
                BattleScene.Instance.OnTutorial();
            }
        }
        // num1 counts banners queued for the player, spacing them 2 s apart: the first at 0 s, the
        // second at 2 s.
        int num1 = 0;
        if (BattleMng.Instance.CurrentBattle.Player.TeamBattleEffects != null)
        {
            using (List<TeamBattleAbilityData>.Enumerator enumerator = BattleMng.Instance.CurrentBattle.Player.TeamBattleEffects.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TeamBattleAbilityData tBAD = enumerator.Current;
                    if (tBAD.ToPlayerID == BattleMng.Instance.CurrentBattle.Player.ID)
                    {
                        // tBAD is declared inside the loop, so each delayed call captures its own
                        // entry.
                        LeanTween.delayedCall(2f * (float) num1, (System.Action) (() => BattleScene.Instance.TeamMateInBattleUI.ShowTeamBattleAbility(tBAD)));
                        ++num1;
                    }
                }
            }
        }
        // The same staggering for effects aimed at the opponent, counted separately in num2.
        int num2 = 0;
        if (BattleMng.Instance.CurrentBattle.Opponent.TeamBattleEffects != null)
        {
            using (List<TeamBattleAbilityData>.Enumerator enumerator = BattleMng.Instance.CurrentBattle.Opponent.TeamBattleEffects.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TeamBattleAbilityData tBAD = enumerator.Current;
                    if (tBAD.ToPlayerID == BattleMng.Instance.CurrentBattle.Opponent.ID)
                    {
                        LeanTween.delayedCall(2f * (float) num2, (System.Action) (() => BattleScene.Instance.TeamMateInBattleUI.ShowOpponentTeamBattleAbility(tBAD)));
                        ++num2;
                    }
                }
            }
        }
        foreach (CardPrefab playerCard in BattleScene.Instance.PlayerCards)
        {
            if (playerCard.CardInBattle.HasChangedID)
                NewRoundBattleHandler.SwapCard(playerCard, true);
        }
        foreach (CardPrefab opponentCard in BattleScene.Instance.OpponentCards)
        {
            if (opponentCard.CardInBattle.HasChangedID)
                NewRoundBattleHandler.SwapCard(opponentCard, false);
        }
        // Waits for the longer banner sequence plus 0.1 s before refreshing the panels and moving
        // to card play; e.g. num1 = 2 and num2 = 1 give a 4.1 s delay.
        LeanTween.delayedCall((float) (Mathf.Max(num1, num2) * 2) + 0.1f, (System.Action) (() =>
        {
            BattleScene.Instance.PlayerInBattleUI.Refresh();
            BattleScene.Instance.OpponentInBattleUI.Refresh();
            if (TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null)
                BattleScene.Instance.CardInBattleZoomedUI.TeamBattleTipUI.ShowPreviousTips();
            BattleScene.Instance.OnPlayCard();
        }));
    }

    /// <summary>
    /// Animates the card out along Z and then down (player) or up (opponent) by 25, sets the new
    /// character halfway through, and slides it back to 0.
    /// </summary>
    private static void SwapCard(CardPrefab cP, bool player)
    {
        // One random duration, 0.25 to 0.35 s, drives every leg; e.g. 0.3 s makes the Y move start
        // at 0.25 s and the card data swap at 0.6 s.
        float num = Random.Range(0.25f, 0.35f);
        LeanTween.moveLocalZ(((Component) cP).gameObject, -5f, num).setEase(LeanTweenType.easeInOutQuad);
        LeanTween.moveLocalY(((Component) cP).gameObject, player ? -25f : 25f, num).setEase(LeanTweenType.easeInQuad).setDelay(num - 0.05f);
        SoundMng.Instance.PlaySFXAny("card", "battle_card_set");
        LeanTween.delayedCall(num * 2f, (System.Action) (() =>
        {
            // The card may be destroyed during the delay, so the swap is skipped if it is gone.
            if (cP != null)
            {
                if (player)
                {
                    cP.SetCard(BattleMng.Instance.CurrentBattle.Player.GetCharacterByPos(cP.CardInBattle.PosInBattle), 0, "", false, false);
                    cP.EnableStickerz(BattleMng.Instance.CurrentBattle.Player);
                }
                else
                {
                    cP.SetCard(BattleMng.Instance.CurrentBattle.Opponent.GetCharacterByPos(cP.CardInBattle.PosInBattle), 0, "", false, false);
                    cP.EnableStickerz(BattleMng.Instance.CurrentBattle.Opponent);
                }
                ((Component) cP).transform.localRotation = Quaternion.identity;
                LeanTween.moveLocalZ(((Component) cP).gameObject, 0.0f, num).setEase(LeanTweenType.easeInOutQuad);
                LeanTween.moveLocalY(((Component) cP).gameObject, 0.0f, num).setEase(LeanTweenType.easeOutQuad).setDelay(num - 0.05f);
            }
        }));
        // Cleared at once rather than after the animation, so a second refresh during the swap
        // does not start it again.
        cP.CardInBattle.HasChangedID = false;
    }
}
