/*
 * Runs the end-of-round step: plays post-round abilities, waits for their duration, then requests
 * status and flushes the round log and HUD life sequence. Its refresh handler chooses between the
 * result screen and the next round.
 */
using System;
using UnityEngine;

public class PostRoundBattleHandler : MonoBehaviour
{
    public static void Process()
    {
        // Returns the abilities' play time in seconds, which sets the delay below.
        float num = FightFXsUI.Instance.ProcessPostRoundAbilities(BattleMng.Instance.CurrentBattle.Player.PostRoundAbilitiesNew, BattleMng.Instance.CurrentBattle.Opponent.PostRoundAbilitiesNew);
        // A team battle that continues waits one extra second, then switches to watching the
        // battle now being played before requesting status.
        if (!PostRoundBattleHandler.ShouldShowResult() && BattleMng.Instance != null && BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.IsTeamBattle)
            LeanTween.delayedCall(1f + num, (System.Action) (() =>
            {
                TeamBattleMng.Instance.WatchPlayingBattle();
                StatusHandler.ForceStatusInBattle((System.Action) (() => PostRoundBattleHandler.ReleaseSeqOverrides()));
            }));
        else if ((double) num > 0.0)
            LeanTween.delayedCall(num, (System.Action) (() => StatusHandler.ForceStatusInBattle((System.Action) (() => PostRoundBattleHandler.ReleaseSeqOverrides()))));
        else
            StatusHandler.ForceStatusInBattle((System.Action) (() => PostRoundBattleHandler.ReleaseSeqOverrides()));
    }

    private static void ReleaseSeqOverrides()
    {
        VersusBattleHandler.FlushRoundLog();
        if (!(NewUI.FightHud.Current != null))
            return;
        NewUI.FightHud.Current.LifeSeqReconcile();
    }

    public static void OnBattleRefresh()
    {
        if (PostRoundBattleHandler.ShouldShowResult())
            BattleScene.Instance.OnResult();
        else
            BattleScene.Instance.OnNewRound();
    }

    private static bool ShouldShowResult()
    {
        // Never shows the result while an extra round is due; otherwise it does at round 4 or
        // later, when either life is 0 or less, or when the battle is no longer PLAYING. E.g.
        // round 2 with opponent life 0 shows the result.
        return !BattleMng.Instance.CurrentBattle.GoToExtraRound() && (BattleMng.Instance.CurrentBattle.LocalRound >= 4 || BattleMng.Instance.CurrentBattle.Player.Life <= 0 || BattleMng.Instance.CurrentBattle.Opponent.Life <= 0 || BattleMng.Instance.CurrentBattle.GameStatus != BattleConfig.GAMESTATUS.PLAYING);
    }
}
