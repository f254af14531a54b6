/*
 * Lets the player choose how many pillz to bet on a card, and whether to add fury or overdose,
 * before playing it. Show resets the selection, tells the opponent the box opened and sends the
 * header data to the FightHud. Each plus, minus, slot or fury action changes pillzPlayed or the
 * fury flags, logs the first bet and then calls RefreshPillz. RefreshPillz recomputes the preview
 * stats, the remaining-pillz counter and the ability and bonus condition marks, then
 * PushUITKSnapshot sends the whole state to the HUD. When a free pillz index is set, pillzPlayed
 * counts one extra pillz, so the slot index sent to the battle is pillzPlayed minus one.
 */
using UnityEngine;

using DG.Tweening;

using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
public class PillzBoxUI : MonoBehaviour
{
    private CardPrefab card;
    /// <summary>
    /// Selected pillz count. It starts at 1 instead of 0 when a free pillz index is set, and
    /// together with the fury cost it never goes above the player's pillz.
    /// </summary>
    private int pillzPlayed = 0;
    private int oldAttack = 0;
    /// <summary>
    /// fury is used only when the side has no overdose; isOverdose is read from that side's
    /// HasOverdose on each Show; isOverdoseEnabled replaces fury in the overdose state.
    /// </summary>
    private bool fury = false;
    private bool isOverdose = false;
    private bool isOverdoseEnabled = false;
    // Net damage preview computed by AbilityFeedbackHandler.PreviewOwnStats
    // on every RefreshPillz.
    private int previewDamage = 0;
    // DW-S2: set once the player commits a pillz choice. pillz_bet fires on first
    // interaction, not on card-play, and never fires if the box is opened and closed
    // without touching the pillz.
    private bool betLogged = false;

    public void Show(CardPrefab c)
    {
        card = c;

        gameObject.SetActive(true);

        if (BattleScene.Instance != null && BattleMng.Instance.CurrentBattle != null)
        {
            SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.OPEN_PILLZBOX, card.CardInBattle.InBattleID.ToString(), "");
        }


        if (SettingsMng.Instance.CurrentFreePillzIndex > 0 && pillzPlayed == 0)
        {
            pillzPlayed = 1;
        }

        // Determine Overdose state once when opening the box
        isOverdose = card.CardInBattle.IsPlayerCard
            ? BattleMng.Instance.CurrentBattle.Player.HasOverdose()
            : BattleMng.Instance.CurrentBattle.Opponent.HasOverdose();
        // Overdose always starts switched off on each open, even if it was on when the box was
        // last closed.
        isOverdoseEnabled = false;

        // The reset has to come before the first refresh so the HUD opens on the minimum selection
        // with the bet not yet logged.
        ClearPillz();
        if (NewUI.FightHud.Current != null)
        {
            NewUI.FightHud.Current.ShowPillzbox(
                this,
                card.CardInBattle.Name,
                card.CardInBattle.Clan != null ? card.CardInBattle.Clan.Name : "",
                card.CardInBattle.Clan != null ? card.CardInBattle.Clan.GetCodename() : "");
        }
        RefreshPillz();
    }

    
    /// <summary>
    /// Damage is adjusted from the preview: overdose subtracts 2 with a floor of 0, and fury adds
    /// 2, so a preview of 5 becomes 7 with fury and a preview of 1 becomes 0 with overdose. Fury is
    /// offered when weather allows it and either overdose is active or pillz cover the fury cost
    /// plus the free slot. For example, a cost of 3 with a free index needs 4 pillz.
    /// </summary>
    private void PushUITKSnapshot(int currentAttack)
    {
        if (NewUI.FightHud.Current == null || card == null) return;
        int pillzRemaining = BattleMng.Instance.CurrentBattle.Player.Pillz;
        int damage = previewDamage;
        if (isOverdoseEnabled) damage = Mathf.Max(damage - 2, 0);
        else if (fury) damage += 2;
        bool furyEnabled = !BattleMng.Instance.IsFuryDisabledByWeather()
                           && (isOverdose || pillzRemaining >= (FuryCost + (SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 1 : 0)));
        NewUI.FightHud.Current.RefreshPillzbox(
            pillzRemaining, pillzPlayed, pillzRemaining, currentAttack, damage,
            !isOverdose, fury, furyEnabled, isOverdose, isOverdoseEnabled,
            CanAddPillz, CanRemovePillz, FuryCost);
    }

    
    /// <summary>
    /// Overdose costs nothing, so in that state the fury cost never reduces the pillz budget.
    /// </summary>
    private int FuryCost { get => isOverdose ? 0 : BattleMng.Instance.GetFuryCost(); }
   


    /// <summary>
    /// Index 0 gives pillzPlayed 1, the floor with free pillz; index -1 gives pillzPlayed 0.
    /// </summary>
    public void SetMinPillz()
    {
        int index = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 0 : -1;
        OnSlot(index);
    }

    /// <summary>
    /// Picks the highest slot that still fits. With 5 pillz, fury on and a cost of 2, the index is
    /// 2, so pillzPlayed is 3 and 3 + 2 passes the check in OnSlot.
    /// </summary>
    public void SetMaxPillz()
    {
        int index = BattleMng.Instance.CurrentBattle.Player.Pillz - (fury ? FuryCost : 0) - 1;

        OnSlot(index);
    }

    /// <summary>
    /// Closes the HUD box, tells the opponent, clears the card's pillz condition marks, restores
    /// the full pillz counter unless keepPillzPlayed is set, and then resets the selection and
    /// deactivates.
    /// </summary>
    public void Hide(bool keepPillzPlayed = false)
    {

        if (NewUI.FightHud.Current != null)
            NewUI.FightHud.Current.HidePillzbox(keepPillzPlayed);

        if (card != null && BattleScene.Instance != null && BattleMng.Instance.CurrentBattle != null)
        {
            SocketMng.Instance.SendDirectEvent(BattleMng.Instance.CurrentBattle.Opponent.ID, SocketMng.EVENT_TYPE.CLOSE_PILLZBOX, card.CardInBattle.InBattleID.ToString(), "");

            card.SetAbilityPillzCheck(false, false);
            card.SetBonusPillzCheck(false, false);
        }

        // With keepPillzPlayed, the reduced counter last written by RefreshPillz stays shown.
        if (!keepPillzPlayed && BattleMng.Instance.CurrentBattle != null) {
            BattleScene.Instance.PlayerInBattleUI.SetPillz(BattleMng.Instance.CurrentBattle.Player.Pillz);
        }
        ClearPillz();
        gameObject.SetActive(false);
    }

    public void RefreshPillz()
    {
        // Converts the selection to the battle's slot index: with a free index, pillzPlayed 1 is
        // slot 0; without one, pillzPlayed equals the slot.
        int slotIndex = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed - 1 : pillzPlayed;
        int elixir = 0;
        int attack = 0;

        AbilityFeedbackHandler.PreviewOwnStats(
            BattleMng.Instance.CurrentBattle,
            card.CardInBattle,
            slotIndex,
            BattleMng.Instance.GetFreePillz(),
            ref elixir,
            ref previewDamage,
            ref attack);
        oldAttack = attack;

        // Shows the pillz left after the bet and fury. For example, 8 pillz, 3 played and a fury
        // cost of 2 show 3.
        BattleScene.Instance.PlayerInBattleUI.SetPillz(BattleMng.Instance.CurrentBattle.Player.Pillz - (pillzPlayed + (fury ? FuryCost : 0)));

        ///////////////////////// PILLZ CONDITION //////////////////////////
        if (card.CardInBattle.Ability.AbilityData.BetPillzLink != null && !card.CardInBattle.Ability.AbilityData.BetPillzLink.Equals("no"))
        {
            // The compared count works out to slot index + 1 in both free-index cases. For "more",
            // a count at or below ValueCondition passes true as the second argument. With
            // ValueCondition 3 and no free index, pillzPlayed 2 gives a count of 3, so (true,
            // true); pillzPlayed 3 gives 4, so (true, false).
            if (card.CardInBattle.Ability.AbilityData.BetPillzLink.Equals("more"))
            {
                if ((SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed : pillzPlayed + 1) <= card.CardInBattle.Ability.AbilityData.ValueCondition)
                {
                    card.SetAbilityPillzCheck(true, true);
                }
                else
                {
                    card.SetAbilityPillzCheck(true, false);
                }
            }
            else if (card.CardInBattle.Ability.AbilityData.BetPillzLink.Equals("less"))
            {
                // "less" reverses the test: a count at or above ValueCondition passes true as the
                // second argument.
                if ((SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed : pillzPlayed + 1) >= card.CardInBattle.Ability.AbilityData.ValueCondition)
                {
                    card.SetAbilityPillzCheck(true, true);
                }
                else
                {
                    card.SetAbilityPillzCheck(true, false);
                }
            }
        }

        // The bonus follows the same rules through SetBonusPillzCheck; a null or "no" link leaves
        // its marks untouched.
        if (card.CardInBattle.Bonus.AbilityData.BetPillzLink != null && !card.CardInBattle.Bonus.AbilityData.BetPillzLink.Equals("no"))
        {
            if (card.CardInBattle.Bonus.AbilityData.BetPillzLink.Equals("more"))
            {
                if ((SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed : pillzPlayed + 1) <= card.CardInBattle.Bonus.AbilityData.ValueCondition)
                {
                    card.SetBonusPillzCheck(true, true);
                }
                else
                {
                    card.SetBonusPillzCheck(true, false);
                }
            }
            else if (card.CardInBattle.Bonus.AbilityData.BetPillzLink.Equals("less"))
            {
                if ((SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed : pillzPlayed + 1) >= card.CardInBattle.Bonus.AbilityData.ValueCondition)
                {
                    card.SetBonusPillzCheck(true, true);
                }
                else
                {
                    card.SetBonusPillzCheck(true, false);
                }
            }
        }
        ////////////////////////////////////////////////////////////////////////////////////////

        PushUITKSnapshot(attack);
    }

    /// <summary>
    /// The comparison is strict so one more pillz still fits. With 5 pillz, fury on and a cost of
    /// 2, pillzPlayed 2 allows adding (4 &lt; 5) but 3 does not.
    /// </summary>
    public bool CanAddPillz
    {
        get { return (pillzPlayed + (fury ? FuryCost : 0)) < BattleMng.Instance.CurrentBattle.Player.Pillz; }
    }

    /// <summary>
    /// The floor is 1 with a free pillz index and 0 without one.
    /// </summary>
    public bool CanRemovePillz
    {
         get { return pillzPlayed > (SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 1 : 0); }
    }

    public void OnPlusPillz()
    {
        // The click sound plays even when the add is refused.
        SoundMng.Instance.PlaySFX("battle_button_pillz");
        if (!CanAddPillz) return;

        pillzPlayed++;
        PlayPillzNote();
        LogBet();
        RefreshPillz();
    }

    public void OnMinusPillz()
    {
        if (!CanRemovePillz) return;

        pillzPlayed--;
        PlayPillzNote();
        LogBet();
        RefreshPillz();
    }

    /// <summary>
    /// Maps the count to a note: 0 uses note 1, 1 to 12 use their own note, and anything above 12
    /// uses note 13.
    /// </summary>
    private void PlayPillzNote()
    {
        if (pillzPlayed <= 12)
            SoundMng.Instance.PlaySFX("pillz_note_" + (pillzPlayed > 0 ? pillzPlayed : 1));
        else
            SoundMng.Instance.PlaySFX("pillz_note_13");
    }

    public void OnFury()
    {
        // Weather blocks both fury and the overdose toggle.
        if (BattleMng.Instance.IsFuryDisabledByWeather()) return;

        // In overdose the toggle costs no pillz, so no budget check is needed.
        if (isOverdose)
        {
            if (isOverdoseEnabled)
            {
                isOverdoseEnabled = false;
            }
            else
            {
                SoundMng.Instance.PlaySFX("fight_overdose");
                isOverdoseEnabled = true;
            }
        }
        else
        {
            if (fury)
            {
                fury = false;
            }
            else
            {
                // Turning fury on needs the fury cost plus one slot when a free index is set;
                // otherwise the click is ignored.
                if (BattleMng.Instance.CurrentBattle.Player.Pillz < FuryCost + (SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 1 : 0)) return;

                SoundMng.Instance.PlaySFX("fight_piment_fury");
                // The integer Random.Range excludes its upper bound, so this picks a clip from 1
                // to 5.
                SoundMng.Instance.PlaySFX("fight_fury_" + Random.Range(1, 6));

                // Lowers the bet so the bet plus fury fits. For example, 6 pillz, a cost of 2 and
                // 5 played drops to 4.
                if (pillzPlayed + FuryCost > BattleMng.Instance.CurrentBattle.Player.Pillz)
                {
                    pillzPlayed = BattleMng.Instance.CurrentBattle.Player.Pillz - FuryCost;
                }
                fury = true;
            }
        }

        LogBet();
        RefreshPillz();
    }

    /// <summary>
    /// Logs the first commit of a pillz choice this box-open. Idempotent until the box
    /// is cleared, so repeated taps do not re-log.
    /// </summary>
    private void LogBet()
    {
        if (betLogged) return;
        betLogged = true;
        Telemetry.Tap("pillz_bet", null);
    }

    /// <summary>
    /// isOverdoseEnabled is not reset here; Show resets it separately.
    /// </summary>
    private void ClearPillz()
    {
        pillzPlayed = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? 1 : 0;
        oldAttack = 0;
        fury = false;
        betLogged = false;
    }

    /// <summary>
    /// Sends the slot index and a single flag that is true for either fury or overdose. BattleTips
    /// is indexed by PosInBattle - 1, so card positions start at 1.
    /// </summary>
    public void OnPlayCard()
    {
        if (BattleMng.Instance.IsPlayCardLocked)
        {
            // Playing is locked: re-query the battle status instead.
            StatusHandler.GetStatusNow();
            return;
        }

        SoundMng.Instance.PlaySFX("battle_button_play_card");

        int slotIndex = SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed - 1 : pillzPlayed;
        Telemetry.Tap("card_played", "card=" + card.CardInBattle.ID + ";pillz=" + slotIndex + ";fury=" + ((fury || isOverdoseEnabled) ? 1 : 0));
        BattleMng.Instance.PlayCard(card.CardInBattle, SettingsMng.Instance.CurrentFreePillzIndex > 0 ? pillzPlayed - 1 : pillzPlayed, (fury || isOverdoseEnabled) ? true : false);
        BattleScene.Instance.CardInBattleZoomedUI.CloseZoom(true);
        BattleScene.Instance.BattleTips[card.CardInBattle.PosInBattle - 1].Hide();
    }

    /// <summary>
    /// index is a 0-based slot. The selection becomes index + 1 only if pillz cover it plus any
    /// fury cost; otherwise the call does nothing and plays no sound.
    /// </summary>
    public void OnSlot(int index)
    {
        if (BattleMng.Instance.CurrentBattle.Player.Pillz < ((index + 1) + (fury ? FuryCost : 0))) return;

        pillzPlayed = index + 1;

        SoundMng.Instance.PlaySFX("battle_button_pillz");

        PlayPillzNote();

        LogBet();
        RefreshPillz();
    }
}
