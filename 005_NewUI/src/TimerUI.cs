/*
 * Shows the battle's round banner and a mm:ss countdown on the FightHud when that HUD exists.
 * LaunchTimer starts the TimeClock coroutine through the timeClockCr handle and HideTimer stops
 * it, so one handle tracks the running clock. Each tick the clock either snaps to the server's
 * seconds left or counts down by itself. When the clock runs out outside the result step, it asks
 * for a fresh status.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class TimerUI : MonoBehaviour
{
    Coroutine timeClockCr;

    public void SetRound(int round)
    {
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.ShowRound(round, BattleMng.Instance.MaxRound());

        // Lights go off now and come back on 1.5 s later. The sound is round_start for round 1,
        // else round_launch with round - 1 capped at 3, so round 2 plays round_launch1 and round 6
        // plays round_launch3.
        FightFXsUI.Instance.ArenaLightsOff(false);

        //Sfx
        SoundMng.Instance.PlaySFX(round <= 1 ? "round_start" : "round_launch" + Mathf.Min(3, round - 1).ToString());
        LeanTween.delayedCall(1.5f, () =>
        {
            FightFXsUI.Instance.ArenaLightsOn();
        });
    }

    public void HideTimer()
    {
        Coroutines.SecureStop(ref timeClockCr);
        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.HideTopbarTimer();
    }

    public void LaunchTimer(int seconds)
    {
        Coroutines.SecureStart(TimeClock(seconds), ref timeClockCr);
    }

    IEnumerator TimeClock(int seconds)
    {
        // The loop ends when seconds drops below zero or the object is destroyed or deactivated.
        // In a team battle where the watched battle is not the one holding the turn, seconds stays
        // unchanged and the display holds.
        while (this != null && this.gameObject != null && gameObject.activeInHierarchy && seconds >= 0)
        {
            ShowTime(seconds);
            yield return new WaitForSecondsRealtime(1); //wait 1 second in real-time

            // Outside team battles, or when the watched battle holds the team's turn, snap onto
            // the server-computed seconds when a round deadline is known, else tick down locally.
            if (BattleMng.Instance.CurrentBattle == null || !BattleMng.Instance.CurrentBattle.IsTeamBattle || TeamBattleMng.Instance.CurrentTeam == null || TeamBattleMng.Instance.CurrentTeam.TeamBattle == null || TeamBattleMng.Instance.CurrentTeam.TeamBattle.BattleTurnID == BattleMng.Instance.CurrentBattle.ID)
            {
                var serverSeconds = BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.HasServerRoundDeadline ? BattleMng.Instance.CurrentBattle.RoundSecondsLeft : 0;
                // A positive server value wins, so 42 replaces a local 45; otherwise the count
                // drops by one.
                seconds = serverSeconds > 0 ? serverSeconds : seconds - 1;
            }
        }

        if (BattleScene.Instance != null && BattleScene.Instance.CurrentStep.Equals("result"))
        {
            yield break;
        }

        // The status request happens only when the clock ran out, not when the loop ended early
        // with time left.
        if (seconds <= 0)
        {
            StatusHandler.GetStatusNow();
        }
    }

    void ShowTime(int s)
    {
        string stringTime = "";

        int m = s / 60;
        // Example: 75 seconds gives m = 1 and rest = 15, shown as "01:15"; the HUD's urgent flag
        // is set from 10 seconds down.
        int rest = s - m * 60;

        if (m < 10)
        {
            stringTime = stringTime + "0";
        }
        stringTime = stringTime + m.ToString() + ":";
        if (rest < 10)
        {
            stringTime = stringTime + "0";
        }
        stringTime = stringTime + rest.ToString();

        if (NewUI.FightHud.Current != null) NewUI.FightHud.Current.SetTimer(stringTime, s <= 10);

        if (BattleMng.Instance.CurrentBattle != null && BattleMng.Instance.CurrentBattle.IsPlayerTurn() && BattleScene.Instance != null && BattleScene.Instance.CurrentStep.Equals("play_card"))
        {
            // Warnings play only in the local player's card-play step: timer_low at 30, 20 and 10
            // seconds, then timer_5seconds on every tick from 5 down.
            if (s == 30 || s == 20 || s == 10)
            {
                SoundMng.Instance.PlaySFX("timer_low");
            }
            else if (s <= 5)
            {
                SoundMng.Instance.PlaySFX("timer_5seconds");
            }
        }
    }
}
