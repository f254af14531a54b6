/*
 * Keeps the life and pillz numbers shown for one side of the battle, chosen by IsPlayer, and sends
 * that side's hit, turn, flash, tint and pillz-mode effects to the current FightHud. Refresh
 * copies life and pillz from the current battle, and the Add, Remove and Set methods then adjust
 * those displayed copies between refreshes. Each HUD call is skipped when no FightHud exists.
 */
using UnityEngine;
using NewUI;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class PlayerInBattleUI : MonoBehaviour
{
    [SerializeField] private EmotesUI emotesUI;

    // Battle HUD presentation state is owned by the UITK FightHud.
    private int displayedLife = 0;
    /// <summary>
    /// The displayed values can differ from the battle state until the next Refresh.
    /// </summary>
    private int displayedPillz = 0;
    public EmotesUI EmotesUI { get => emotesUI; }
    public int DisplayedLife { get => displayedLife; }
    /// <summary>
    /// Chooses which side Refresh reads and which side the HUD effects target, so it should be set
    /// before Refresh.
    /// </summary>
    private bool isPlayer;

    public bool IsPlayer
    {
        get { return isPlayer; }
        set { isPlayer = value; }
    }

    /// <summary>The UITK battle HUD, when one is assembled.</summary>
    private IFightHud Hud => FightHud.Current;

    public void Refresh()
    {
        if (BattleMng.Instance.CurrentBattle == null) return;

        // Only the opponent's side refreshes the muted-emotes icon.
        if (!isPlayer && emotesUI != null) emotesUI.RefreshMutedIcon();

        displayedLife = isPlayer ? BattleMng.Instance.CurrentBattle.Player.Life
                                 : BattleMng.Instance.CurrentBattle.Opponent.Life;
        displayedPillz = isPlayer ? BattleMng.Instance.CurrentBattle.Player.Pillz
                                  : BattleMng.Instance.CurrentBattle.Opponent.Pillz;
    }

    /// <summary>
    /// Kept for existing callers; the entry animation is not played here.
    /// </summary>
    public void AnimateEntry() { }

    public void AddLife(int l = 1) { displayedLife += l; }

    /// <summary>
    /// Clamps at zero: 3 life minus 5 shows 0, and a life already at 0 is left unchanged.
    /// </summary>
    public void RemoveLife(int l = 1)
    {
        if (displayedLife <= 0) return;
        displayedLife -= l;
        if (displayedLife < 0) displayedLife = 0;
    }

    public void HitAvatar()
    {
        Hud?.HitAvatar(isPlayer);
    }

    public void ShowPlayerTurnIndicator(bool s)
    {
        Hud?.ShowTurnIndicator(isPlayer, s);
    }

    public Vector3 GetLifeBarWorldPos()
    {
        // FightHud projects the life bar into world space.
        if (Hud != null) return Hud.LifeBarWorld3D(isPlayer);

        // Before the HUD exists, keep the projected origin away from the camera.
        return new Vector3(0f, 0f, 20f);
    }

    public void XantiaxFlash()
    {
        Hud?.XantiaxFlash(isPlayer);
    }

    /// <summary>
    /// During the first tutorial the pillz setters leave the displayed count unchanged.
    /// </summary>
    public void SetPillz(int pillz)
    {
        if (BattleMng.Instance.IsFirstTutorial()) return;
        displayedPillz = pillz;
    }

    public void AddPillz(int p = 1)
    {
        if (BattleMng.Instance.IsFirstTutorial()) return;
        displayedPillz += p;
    }

    /// <summary>
    /// Also clamps at zero: 2 pillz minus 3 shows 0.
    /// </summary>
    public void RemovePillz(int p = 1)
    {
        if (BattleMng.Instance.IsFirstTutorial()) return;
        if (displayedPillz <= 0) return;

        displayedPillz -= p;
        if (displayedPillz < 0) displayedPillz = 0;
    }

    public void ShowPoisonFX() { Hud?.SetLifeBarTint(isPlayer, LifeTint.Poison); }

    public void HidePoisonFX() { Hud?.SetLifeBarTint(isPlayer, LifeTint.None); }

    public void ShowHealFX() { Hud?.SetLifeBarTint(isPlayer, LifeTint.Heal); }

    public void HideHealFX() { Hud?.SetLifeBarTint(isPlayer, LifeTint.None); }

    public void ShowConsumeFX() { Hud?.SetPillzMode(isPlayer, PillzMode.Consume); }

    public void HideConsumeFX() { Hud?.SetPillzMode(isPlayer, PillzMode.Normal); }

    public void ShowDopeFX() { Hud?.SetPillzMode(isPlayer, PillzMode.Dope); }

    public void HideDopeFX() { Hud?.SetPillzMode(isPlayer, PillzMode.Normal); }
}
