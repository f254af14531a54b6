/*
 * Lets a team-battle player compose a tip for one card: how many pillz to spend, in which round,
 * and with or without fury. The tip is sent to the battle's player as an underscore-joined string.
 * Show resets the choices, each On* handler cycles one value with wrap-around, and Refresh then
 * pushes the state to the FightHud tip box when that HUD exists. Sent and received tip strings are
 * stored on the current team battle, and ShowTip draws one on the battle's BattleTips if its round
 * has not passed yet.
 */
using System.Collections.Generic;
using TMPro;
using System;
using UnityEngine;
using System.Linq;

public class TeamBattleTipUI : MonoBehaviour
{
    /// <summary>
    /// One-based slot in BattleScene.PlayerCards; Refresh and ShowTip read index pos - 1.
    /// </summary>
    private int selectedCardPos;
    private int pillzCount;
    private int roundCount;
    private bool fury;

    public void Show(int pos)
    {
        this.gameObject.SetActive(true);
        if (UITKLive()) NewUI.FightHud.Current.ShowTipBox(this);
        selectedCardPos = pos;
        pillzCount = 0;
        roundCount = BattleMng.Instance.CurrentBattle.LocalRound;
        fury = false;
        Refresh();
    }

    private static bool UITKLive() { return NewUI.FightHud.Current != null; }

    private void Refresh()
    {
        if (UITKLive())
            NewUI.FightHud.Current.RefreshTipBox(BattleScene.Instance.PlayerCards[selectedCardPos - 1].Card.Name,
                pillzCount, roundCount, fury);
    }

    public void Hide()
    {
        if (UITKLive()) NewUI.FightHud.Current.HideTipBox();
        this.gameObject.SetActive(false);
    }

    public void OnPreviousCard()
    {
        selectedCardPos = GetPreviousUnplayedCard(selectedCardPos);
        Refresh();
    }

    public void OnNextCard()
    {
        selectedCardPos = GetNextUnplayedCard(selectedCardPos);
        Refresh();
    }

    public void OnPreviousPillz()
    {
        if (pillzCount > 0)
        {
            pillzCount--;
        }
        else
        {
            // Wrapping below zero jumps to the largest allowed count, which keeps 3 pillz back
            // while fury is on.
            pillzCount = fury ? BattleMng.Instance.CurrentBattle.Player.Pillz - 3 : BattleMng.Instance.CurrentBattle.Player.Pillz;
        }
        Refresh();
    }

    public void OnNextPillz()
    {
        // With fury the count stays 3 below the player's pillz, so at 5 pillz it cycles 0, 1, 2
        // and then back to 0; without fury it cycles 0 through 5.
        bool hasEnoughPillz = fury ? (pillzCount + 3 < BattleMng.Instance.CurrentBattle.Player.Pillz) : pillzCount < BattleMng.Instance.CurrentBattle.Player.Pillz;
        if (hasEnoughPillz)
        {
            pillzCount++;
        }
        else
        {
            pillzCount = 0;
        }
        Refresh();
    }

    public void OnPreviousRound()
    {
        if (roundCount > BattleMng.Instance.CurrentBattle.LocalRound)
        {
            roundCount--;
        }
        else
        {
            // Rounds cycle from the battle's current LocalRound up to 4, so a tip can't target a
            // past round.
            roundCount = 4;
        }
        Refresh();
    }

    public void OnNextRound()
    {
        if (roundCount < 4)
        {
            roundCount++;
        }
        else
        {
            roundCount = BattleMng.Instance.CurrentBattle.LocalRound;
        }
        Refresh();
    }

    public void OnFuryOnOff()
    {
        if (BattleMng.Instance.CurrentBattle.Player.Pillz >= 3)
        {
            fury = !fury;
        }
        else
        {
            fury = false;
        }
        // Turning fury on clamps a pillz count that no longer leaves 3 in reserve; with 4 pillz
        // and 3 chosen, the count drops to 1.
        if (fury && (pillzCount + 3 > BattleMng.Instance.CurrentBattle.Player.Pillz)) pillzCount = BattleMng.Instance.CurrentBattle.Player.Pillz - 3;
        Refresh();
    }

    int GetFirstUnplayedCard()
    {
        for (int i = 1; i <= BattleScene.Instance.PlayerCards.Count(); i++)
        {
            if (!BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedInPreviousRound() && !BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedThisRound())
            {
                return i;
            }
        }
        // When every card has been played, this falls back to slot 1, and GetLastUnplayedCard
        // falls back to slot 4.
        return 1;
    }

    int GetLastUnplayedCard()
    {
        for (int i = BattleScene.Instance.PlayerCards.Count(); i > 0; i--)
        {
            if (!BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedInPreviousRound() && !BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedThisRound())
            {
                return i;
            }
        }
        return 4;
    }

    /// <summary>
    /// Searches backwards from lastPos and wraps to the last unplayed card; GetNextUnplayedCard
    /// does the same forwards and wraps to the first.
    /// </summary>
    int GetPreviousUnplayedCard(int lastPos)
    {
        for (int i = lastPos - 1; i > 0; i--)
        {
            if (!BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedInPreviousRound() && !BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedThisRound())
            {
                return i;
            }
        }
        return GetLastUnplayedCard();
    }

    int GetNextUnplayedCard(int lastPos)
    {
        for (int i = lastPos + 1; i <= BattleScene.Instance.PlayerCards.Count(); i++)
        {
            if (!BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedInPreviousRound() && !BattleScene.Instance.PlayerCards[i - 1].HasBeenPlayedThisRound())
            {
                return i;
            }
        }
        return GetFirstUnplayedCard();
    }

    public void OnSendTip()
    {
        // The payload is card_pillz_round_fury with fury as 1 or 0; card 2, 3 pillz and round 4
        // with fury give "2_3_4_1".
        SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Player.ID, SocketMng.EVENT_TYPE.SEND_TEAMMATE_TIP, (selectedCardPos.ToString() + "_" + pillzCount.ToString() + "_" + roundCount.ToString() + "_" + (fury ? 1 : 0).ToString()), "");

        // The tip is also recorded locally as a sent tip, so ShowPreviousTips can redraw it later.
        OnReceiveTip((selectedCardPos.ToString() + "_" + pillzCount.ToString() + "_" + roundCount.ToString() + "_" + (fury ? 1 : 0).ToString()), true);
        Hide();
    }

    public void OnReceiveTip(string dataString, bool isOwnTip = false)
    {
        if (BattleMng.Instance == null || BattleMng.Instance.CurrentBattle == null || BattleScene.Instance == null || TeamBattleMng.Instance.CurrentTeam == null || TeamBattleMng.Instance.CurrentTeam.TeamBattle == null)
        {
            return;
        }

        if (!isOwnTip)
        {
            // Removing before adding keeps a single copy of an identical tip in the list.
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.ReceivedTips.Contains(dataString))
            {
                TeamBattleMng.Instance.CurrentTeam.TeamBattle.ReceivedTips.Remove(dataString);
            }
            TeamBattleMng.Instance.CurrentTeam.TeamBattle.ReceivedTips.Add(dataString);

            //Show received tip if player tips come from teammate
            if (BattleMng.Instance.CurrentBattle.Player.ID == PlayerMng.Instance.Player.ID)
            {
                // Received tips appear only while the watched battle belongs to the local player;
                // sent tips, in the else branch, appear only while the teammate's battle is
                // watched.
                ShowTip(dataString);
            }
        }
        else
        {
            if (TeamBattleMng.Instance.CurrentTeam.TeamBattle.SentTips.Contains(dataString))
            {
                TeamBattleMng.Instance.CurrentTeam.TeamBattle.SentTips.Remove(dataString);
            }
            TeamBattleMng.Instance.CurrentTeam.TeamBattle.SentTips.Add(dataString);

            //Show sent tip if player tips come from player
            if (BattleMng.Instance.CurrentBattle.Player.ID != PlayerMng.Instance.Player.ID)
            {
                ShowTip(dataString);
            }
        }
    }

    public void ShowTip(string dataString)
    {
        string[] splittedString = dataString.Split('_');
        // Fields are read in the order OnSendTip joins them.
        int cardPos = Convert.ToInt32(splittedString[0]);
        int pillzCount = Convert.ToInt32(splittedString[1]);
        int roundCount = Convert.ToInt32(splittedString[2]);
        bool fury = Convert.ToInt32(splittedString[3]) > 0;

        //Show tip if it's still in time
        if (roundCount >= BattleMng.Instance.CurrentBattle.LocalRound)
        {
            // Tips for rounds already past are dropped without notice; cardPos is one-based like
            // selectedCardPos.
            BattleScene.Instance.BattleTips[cardPos - 1].Show(roundCount, pillzCount, fury);
        }
    }

    public void ShowPreviousTips()
    {
        // Replays a stored list by the same ownership rule as OnReceiveTip: received tips for the
        // local player's battle, sent tips otherwise.
        if (BattleMng.Instance.CurrentBattle.Player.ID == PlayerMng.Instance.Player.ID)
        {
            foreach (var pTip in TeamBattleMng.Instance.CurrentTeam.TeamBattle.ReceivedTips)
            {
                ShowTip(pTip);
            }
        }
        else
        {
            foreach (var pTip in TeamBattleMng.Instance.CurrentTeam.TeamBattle.SentTips)
            {
                ShowTip(pTip);
            }
        }
    }
}
