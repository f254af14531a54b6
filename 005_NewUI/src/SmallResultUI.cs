/*
 * When the current battle has a result, shows a compact end-of-battle summary. For each side it
 * sends the name, life and pillz, whether that side has more or less life, and whether it counts
 * as out because it left or its life is at or below zero. Equal life leaves both comparison flags
 * false.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using TMPro;

public class SmallResultUI : MonoBehaviour
{
    public void Show(bool hasAllyOrSelfLeft, bool hasOpponentLeft)
    {
        if (BattleMng.Instance.CurrentBattle == null || BattleMng.Instance.CurrentBattle.Result == null) return;

        gameObject.SetActive(true);

        if (NewUI.FightHud.Current != null) {
            var r = BattleMng.Instance.CurrentBattle.Result;
            int opLife = r.OpponentInBattle.Life;
            int plLife = r.PlayerInBattle.Life;
            NewUI.FightHud.Current.ShowSmallResult(
                r.Opponent.Name, opLife, r.OpponentInBattle.Pillz,
                opLife > plLife, opLife < plLife,
                hasOpponentLeft || opLife <= 0,
                r.Player.Name, plLife, r.PlayerInBattle.Pillz,
                plLife > opLife, plLife < opLife,
                hasAllyOrSelfLeft || plLife <= 0,
                !BattleScene.Instance.WasPlayingBeforeResult);
        }
    }
}
