/*
 * Drives the row of per-lane winrate widgets in the middle of the rift and stages the end-of-round
 * damage sequence. Show and hide toggle every widget and record the visibility flag, and
 * RefreshWinrates copies the current rift's lane winrates into the widgets by position.
 * ShowTotalDamages moves the widgets, then schedules three LeanTween calls in order: the KO or
 * result beat, the hit on a life total, and the caller's callback.
 */
using System.Collections.Generic;
using NewUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MiddleInfosInRiftUI : MonoBehaviour
{
    [Header("Middle Zone")]
    [SerializeField] private GameObject middleZone;
    [SerializeField] private List<MiddleWinratePrefab> winrates;

    [Header("FXs Prefabs")]
    [SerializeField] private GameObject hitLifeProjectilePrefab;

    /// True while the lanes are drawn.
    private bool lanesVisible;
    public bool LanesVisible => lanesVisible;
    /// <summary>
    /// The lane accessors below index winrates directly, so callers keep i within 0..LaneCount-1;
    /// LaneCount reports 0 while the list is unassigned.
    /// </summary>
    public int LaneCount => winrates != null ? winrates.Count : 0;
    public Vector3 LaneWorld(int i) { return winrates[i].LaneWorldPos; }
    public int LaneRate(int i) { return winrates[i].LastRate; }
    public bool LaneHidden(int i) { return winrates[i].IsWinrateHidden; }
    public bool LaneResolved(int i) { return winrates[i].IsResolved; }
    public bool LaneWon(int i) { return winrates[i].Won; }

    public void ShowMiddleZone(bool hideTopArrows = false)
    {
        lanesVisible = true;
        foreach (var win in winrates)
        {
            win.SetMasked(NewUI.RiftHud.Enabled);
            win.Show(hideTopArrows);
        }
    }

    public void HideMiddleZone()
    {
        lanesVisible = false;
        foreach (var win in winrates)
            win.Hide();
    }

    public void RefreshWinrates(bool delayed)
    {
        // The counter sits outside the callback so it advances through the loop inside it; rift
        // winrates are matched to widgets by enumeration order, so winrates needs at least as many
        // entries as the rift reports.
        int i = 0;
        LeanTween.delayedCall(delayed ? 0.5f : 0f, () =>
        {
            foreach (var laneWinrate in RiftMng.Instance.CurrentRift.Winrates)
            {
                winrates[i].SetWinrate(laneWinrate, i);
                i++;
            }
        });

    }

    public void ShowResult(bool result, int i)
    {
        winrates[i].ShowResult(result);
    }

    public void ShowTotalDamages(List<bool> results, int damages, bool isKO, System.Action onDamagesShown)
    {
        foreach (var lanePrefab in winrates)
        {
            lanePrefab.MoveTo(new Vector3(0.0f, 3f, 0.0f));
        }


        // The loss branches pass Mathf.Abs(damages), so the sign of damages does not change the
        // amount shown or applied on a loss.
        bool won = HasWonRound(results);
        NewUI.IRiftHud hud = NewUI.RiftHud.Current;

        // The beat comes first (KO text or lane markers hidden, with the speaker's bubble),
        // then the life total is hit, then the caller is told the damages are shown.
        LeanTween.delayedCall(isKO ? 0.1f : 0.3f, () =>
        {
            // Unity's overloaded == reports a destroyed component as null, so each delayed
            // callback returns early if this UI was destroyed during the wait.
            if (this == null) return;
            if (isKO)
            {
                Scene3DUi.Instance.SpawnKoText();
                if (hud != null)
                {
                    // The speaker is a card on a won lane; failing that, any lost one.
                    RiftCardPrefab speaker = Speaker(results, true) ?? Speaker(results, false);
                    if (speaker != null)
                        hud.ShowFighterBubble(won ? T._("VICTORY!") : T._("DEFEAT…"), speaker.transform.position, true, 2400);
                    if (!won)
                        hud.SetDefeatAura(true, 0);
                }
            }
            else
            {
                // Only the non-KO branch hides the widgets, and it addresses exactly seven lanes,
                // so winrates must hold at least seven entries here.
                for (int lane = 0; lane < 7; lane++)
                {
                    winrates[lane].Hide();
                }
                if (hud != null)
                {
                    RiftCardPrefab speaker = Speaker(results, won);
                    string cry = won
                        ? (HasPerfect(results) ? T._("PERFECT! Not one lane stood.") : T._("Round won: {0} damage!", BradaRio.GetShortNumber(damages, 10000L)))
                        : T._("Ouch… {0} damage. We'll get them next round.", BradaRio.GetShortNumber(Mathf.Abs(damages), 10000L));
                    if (speaker != null) hud.ShowFighterBubble(cry, speaker.transform.position, HasPerfect(results), 1800);
                    if (!won) hud.FlashDefeatAura();
                }
            }
        });
        // Timings per branch: a KO shows its beat at 0.1 s, hits at 0.3 s and calls back at 2.2 s;
        // otherwise 0.3 s, 0.55 s and 1.9 s. The opponent is hit on a won round, the player
        // otherwise.
        LeanTween.delayedCall(isKO ? 0.3f : 0.55f, () =>
        {
            if (this == null || RiftScene.Instance == null) return;
            if (won)
                RiftScene.Instance.OpponentInRiftUI.HitOpponent(damages, false);
            else
                RiftScene.Instance.PlayerInRiftUI.HitPlayer(Mathf.Abs(damages), false);
        });
        LeanTween.delayedCall(isKO ? 2.2f : 1.9f, () =>
        {
            if (this == null) return;
            onDamagesShown?.Invoke();
        });
    }

    // The beat's speaker: the player's card on the first lane with the wanted result,
    // searched from the centre lane outwards.
    private static RiftCardPrefab Speaker(List<bool> results, bool laneWon)
    {
        if (RiftScene.Instance == null || results == null) return null;
        // With seven lanes the middle one, 3, is tried first; lanes beyond results.Count are
        // skipped, and a lane without a player card falls through to the next.
        int[] order = { 3, 2, 4, 1, 5, 0, 6 };
        foreach (int p in order)
        {
            if (p >= results.Count || results[p] != laneWon) continue;
            RiftCardPrefab card = RiftScene.Instance.GetPlayerCardByPosition(p);
            if (card != null) return card;
        }
        return null;
    }

    public int GetRoundDamages(List<int> damages)
    {
        int totalDamage = 0;
        foreach (var d in damages)
        {
            totalDamage += d;
        }
        return totalDamage;
    }

    /// <summary>
    /// Each win adds one and each loss subtracts one: four wins and three losses give 1, so true,
    /// while a tie or an empty list gives 0, so false.
    /// </summary>
    public bool HasWonRound(List<bool> results)
    {
        int score = 0;
        foreach (bool result in results)
        {
            if (result) score++;
            else score--;
        }

        return score > 0;
    }

    /// <summary>
    /// True when no lane was lost, which includes an empty list.
    /// </summary>
    public bool HasPerfect(List<bool> results)
    {
        foreach (bool result in results)
        {
            if (!result) return false;
        }

        return true;
    }

    public int RoundsWon(List<bool> results)
    {
        int won = 0;
        foreach (bool result in results)
        {
            if (result) won++;
        }

        return won;
    }
}
