/*
 * Handles the card-play step of a round. Process unlocks card play and asks for a status refresh.
 * OnBattleRefresh then reacts to who has played. In an extra round, or once both sides have
 * played, it hides the turn indicators and timer, closes the zoom panel and goes to the versus
 * step. Otherwise it projects bonus effects for the side that played and shows the turn indicator
 * and timer.
 */
using System;
using UnityEngine;

public class PlayCardBattleHandler
{
    /// <summary>
    /// Battle ID and round of the last opponent card sound, e.g. "42:3", so repeated refreshes of
    /// the same round play it once.
    /// </summary>
    private static string opponentCardSoundRound;

    public static void Process()
    {
        BattleMng.Instance.IsPlayCardLocked = false;
        StatusHandler.ForceStatusInBattle((Action) null);
    }

    public static void ShowPlayerTurn()
    {
        if (BattleMng.Instance.CurrentBattle == null)
            return;
        if (BattleMng.Instance.CurrentBattle.IsTeamBattle && TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null)
        {
            // In a team battle whose turn belongs to another battle, both indicators are hidden
            // and the waiting group is shown instead.
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.BattleTurnID != BattleMng.Instance.CurrentBattle.ID)
            {
                BattleScene.Instance.PlayerInBattleUI.ShowPlayerTurnIndicator(false);
                BattleScene.Instance.OpponentInBattleUI.ShowPlayerTurnIndicator(false);
                BattleScene.Instance.WaitingOtherBattleGroup.SetActive(true);
                return;
            }
        }
        BattleScene.Instance.PlayerInBattleUI.ShowPlayerTurnIndicator(BattleMng.Instance.CurrentBattle.IsPlayerTurn());
        BattleScene.Instance.OpponentInBattleUI.ShowPlayerTurnIndicator(!BattleMng.Instance.CurrentBattle.IsPlayerTurn());
        BattleScene.Instance.WaitingOtherBattleGroup.SetActive(false);
        // Opponent betting feedback is cleared only when it is the player's turn.
        if (!BattleMng.Instance.CurrentBattle.IsPlayerTurn())
            return;
        BattleScene.Instance.ClearOpponentBettingFeedback();
    }

    public static void HidePlayerTurn()
    {
        BattleScene.Instance.PlayerInBattleUI.ShowPlayerTurnIndicator(false);
        BattleScene.Instance.OpponentInBattleUI.ShowPlayerTurnIndicator(false);
        BattleScene.Instance.ClearOpponentBettingFeedback();
    }

    public static void OnCardClicked(CardPrefab cP)
    {
        BattleScene.Instance.CardInBattleZoomedUI.OpenZoom(cP);
    }

    public static void OnBattleRefresh()
    {
        if (BattleMng.Instance.CurrentBattle.IsExtraRound())
        {
            PlayCardBattleHandler.HidePlayerTurn();
            BattleScene.Instance.TimerUI.HideTimer();
            if (BattleScene.Instance.CardInBattleZoomedUI.IsInfoOrPillzboxOpen())
                BattleScene.Instance.CardInBattleZoomedUI.CloseZoom(false);
            BattleScene.Instance.OnVersus();
        }
        else
        {
            bool playerPlayed = BattleMng.Instance.CurrentBattle.HasPlayerPlayedThisRound();
            bool oppPlayed = BattleMng.Instance.CurrentBattle.HasOpponentPlayedThisRound();
            string opponentRoundKey = BattleMng.Instance.CurrentBattle.ID.ToString() + ":" + (object) BattleMng.Instance.CurrentBattle.LocalRound;
            if (oppPlayed && opponentRoundKey != PlayCardBattleHandler.opponentCardSoundRound)
            {
                PlayCardBattleHandler.opponentCardSoundRound = opponentRoundKey;
                SoundMng.Instance.PlaySFX("battle_opponent_card", 1f);
            }
            // Bonus projection runs only while exactly one side has played; once both have, the
            // versus branch below takes over.
            if (playerPlayed && !oppPlayed)
                FightFXsUI.Instance.ProjectBonusOnCardPlayed(true, BattleScene.Instance.CurrentPlayerCard());
            else if (oppPlayed && !playerPlayed)
            {
                FightFXsUI.Instance.ProjectBonusOnCardPlayed(false, BattleScene.Instance.CurrentOpponentCard());
                BattleScene.Instance.ClearOpponentBettingFeedback();
            }
            foreach (CardPrefab playerCard in BattleScene.Instance.PlayerCards)
                playerCard.RefreshFightEffects();
            foreach (CardPrefab opponentCard in BattleScene.Instance.OpponentCards)
                opponentCard.RefreshFightEffects();
            BattleScene.Instance.RefreshHoverLock();
            if (playerPlayed && oppPlayed)
            {
                PlayCardBattleHandler.HidePlayerTurn();
                BattleScene.Instance.TimerUI.HideTimer();
                if (BattleScene.Instance.CardInBattleZoomedUI.IsInfoOrPillzboxOpen())
                    BattleScene.Instance.CardInBattleZoomedUI.CloseZoom(false);
                BattleScene.Instance.OnVersus();
            }
            else
            {
                PlayCardBattleHandler.ShowPlayerTurn();
                // The timer restarts from the battle's remaining seconds on each refresh, not from
                // a full round.
                BattleScene.Instance.TimerUI.LaunchTimer(BattleMng.Instance.CurrentBattle.RoundSecondsLeft);
            }
        }
    }
}
