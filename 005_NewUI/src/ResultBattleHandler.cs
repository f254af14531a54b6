/*
 * Shows the end of a battle. Process records the rule ID and, if no result is loaded, fetches it,
 * continuing only if the same battle and scene are still current. OnResultReceived flushes the
 * round log with final lives and shows the team or solo result screen. It then marks the battle
 * FINISHED and clears the matchmaking battle ID.
 */
using System;
using UnityEngine;

public class ResultBattleHandler : MonoBehaviour
{
    /// <summary>
    /// Rule ID of the last battle to reach the result step, kept after that battle ends.
    /// </summary>
    private static long lastBattleRuleID;

    public static long LastBattleRuleID => ResultBattleHandler.lastBattleRuleID;

    public static void Process()
    {
        if (BattleMng.Instance.CurrentBattle == null || BattleScene.Instance == null)
            return;
        ResultBattleHandler.lastBattleRuleID = BattleMng.Instance.CurrentBattle.BattleRuleID;
        MatchmakingMng.Instance.LastBattleRuleID = BattleMng.Instance.CurrentBattle.BattleRuleID;
        if (BattleMng.Instance.CurrentBattle.Result == null)
        {
            Battle currentBattle = BattleMng.Instance.CurrentBattle;
            currentBattle.LoadResult((Player) currentBattle.Player, (Player) currentBattle.Opponent, (System.Action) (() =>
            {
                // Drops a late callback if another battle has become current or the scene is gone.
                if (BattleMng.Instance.CurrentBattle != currentBattle || BattleScene.Instance == null)
                    return;
                ResultBattleHandler.OnResultReceived();
            }));
        }
        else
            ResultBattleHandler.OnResultReceived();
    }

    public static void OnResultReceived()
    {
        Result result = BattleMng.Instance.CurrentBattle.Result;
        // Passes each side's final life when the result carries it, otherwise null for that side.
        VersusBattleHandler.FlushRoundLog(result != null && result.PlayerInBattle != null ? new int?(result.PlayerInBattle.Life) : new int?(), result != null && result.OpponentInBattle != null ? new int?(result.OpponentInBattle.Life) : new int?());
        if (BattleMng.Instance.CurrentBattle.IsTeamBattle && TeamBattleMng.Instance.CurrentTeam != null && TeamBattleMng.Instance.CurrentTeam.TeamBattle != null)
        {
            // When the team battle's Step is 6, the watched battle is cleared and the player goes
            // home instead of seeing a result.
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.Step == 6)
            {
                TeamBattleMng.Instance.CurrentTeam.TeamBattle.WatchingBattleTurnID = 0;
                ScenesMng.Instance.ShowHome(false);
            }
            else
            {
                BattleScene.Instance.SmallResultUI.Show(BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.WIN, BattleMng.Instance.CurrentBattle.GameStatus == BattleConfig.GAMESTATUS.DRAW);
                // Only a player who was playing before the result moves on, after 3 s, to watching
                // the battle now being played.
                if (BattleScene.Instance.WasPlayingBeforeResult)
                    LeanTween.delayedCall(3f, (System.Action) (() =>
                    {
                        TeamBattleMng.Instance.WatchPlayingBattle();
                        StatusHandler.ForceStatusInBattle((System.Action) null);
                    }));
            }
        }
        else
            BattleScene.Instance.ResultUI.SetResult(BattleMng.Instance.CurrentBattle.Result, ResultBattleHandler.WasFightProperlyFinished());
        // Set after the result screens, so the WIN and DRAW checks above still read the battle's
        // outcome.
        BattleMng.Instance.CurrentBattle.GameStatus = BattleConfig.GAMESTATUS.FINISHED;
        if (!BattleMng.Instance.CurrentBattle.IsTeamBattle)
            StatusHandler.MarkBattleFinished(BattleMng.Instance.CurrentBattle.ID);
        MatchmakingMng.Instance.BattleID = 0L;
    }

    /// <summary>
    /// Tells the result screen whether the fight ended normally: by a KO in the result, at round 4
    /// or later, or with a life at or below 0 and lives unequal. E.g. round 3 with both lives at 0
    /// is false unless the result says KO.
    /// </summary>
    private static bool WasFightProperlyFinished()
    {
        if (BattleMng.Instance.CurrentBattle == null)
            return false;
        Battle currentBattle = BattleMng.Instance.CurrentBattle;
        Result result = currentBattle.Result;
        return (result != null && result.ByKo || currentBattle.LocalRound >= 4 || (currentBattle.Player.Life <= 0 || currentBattle.Opponent.Life <= 0) && currentBattle.Player.Life != currentBattle.Opponent.Life);
    }
}
