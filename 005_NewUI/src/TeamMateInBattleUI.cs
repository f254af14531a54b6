/*
 * Drives the team-mate panel of a team battle. It hands both mates' pictures to the FightHud when
 * that HUD exists, relays help requests between mates over the socket service, and swaps which
 * battle is watched. The two ability methods announce a team-battle bonus at once with sound and a
 * banner, then after a 2-second delay apply its life or pillz change to the player's or the
 * opponent's battle UI with a floating counter. mate and opponentMate are set only by Show, so
 * OnNeedHelp expects Show to have run first.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;

public class TeamMateInBattleUI : MonoBehaviour
{
    /// <summary>
    /// Serialized as a plain MonoBehaviour and read through TeamEmotesUI, which returns null when
    /// the component does not implement ITeamEmotesUi.
    /// </summary>
    [SerializeField] MonoBehaviour teamEmotesUI;

    PlayerInTeamBattle mate;
    PlayerInTeamBattle opponentMate;

    public ITeamEmotesUi TeamEmotesUI
    {
        get { return teamEmotesUI as ITeamEmotesUi; }
    }

    public void Show(PlayerInTeamBattle m, PlayerInTeamBattle oM)
    {
        this.gameObject.SetActive(true);
        mate = m;
        opponentMate = oM;
        // The last argument tells the HUD whether this mate is the local player.
        if (UITKLive()) NewUI.FightHud.Current.ShowTeamMates(this, mate.PictureURL, opponentMate.PictureURL, mate.ID == PlayerMng.Instance.Player.ID);
    }

    public void Hide()
    {
        if (UITKLive()) NewUI.FightHud.Current.HideTeamMates();
        this.gameObject.SetActive(false);
    }

    private static bool UITKLive() { return NewUI.FightHud.Current != null; }

    public void OnNeedHelp()
    {
        SocketMng.Instance.SendDirectEvent(mate.ID, SocketMng.EVENT_TYPE.ASK_TEAMMATE_HELP, "", "");
        // The requesting side shows its own "Help requested" bubble right away.
        ShowAskedHelp();
    }

    public void ShowNeedHelp()
    {
        SoundMng.Instance.PlaySFX("teambattles_tip");
        // The first flag is true unless the mate is the local player, and it is also true when
        // Show has not set a mate yet.
        if (UITKLive()) NewUI.FightHud.Current.ShowTeamHelpBubble(mate == null || mate.ID != PlayerMng.Instance.Player.ID, T._("Needs help!"));
    }

    public void ShowAskedHelp()
    {
        if (UITKLive()) NewUI.FightHud.Current.ShowTeamHelpBubble(false, T._("Help requested"));
    }

    // Strip TMP sprite tags for the UITK ability banner.
    private static string PlainAbilityText(string effectText)
    {
        // Heart icons are removed outright and pillz icons become the translated word, so
        // "+2<sprite name=heartfull> +2<sprite name=pillz>" turns into "+2 +2" followed by the
        // translated Pillz.
        return effectText.Replace("<sprite name=heartfull>", "").Replace("<sprite name=pillz>", T._("Pillz"));
    }

    public void OnWatchMateFight()
    {
        // Both watch handlers call the same toggle, so either one flips the watched battle.
        TeamBattleMng.Instance.SwapWatchingBattle();
    }

    public void OnWatchMyFight()
    {
        TeamBattleMng.Instance.SwapWatchingBattle();
    }

    public void ShowTeamBattleAbility(TeamBattleAbilityData ability)
    {
        // this == null uses Unity's destroyed-object check, so an ability that arrives after the
        // panel is torn down is ignored.
        if (this == null || this.gameObject == null || BattleScene.Instance == null || BattleMng.Instance.CurrentBattle == null || ability == null)
        {
            return;
        }

        var effectText = "";

        // An ID outside these three leaves the header empty, and only the effect line is shown.
        switch (ability.ID)
        {
            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KO:
                SoundMng.Instance.PlaySFX("teambattles_ko");

                effectText += "KO BONUS!";
                break;
            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KILLSHOT:
                SoundMng.Instance.PlaySFX("teambattles_killshot");

                effectText += "KILLSHOT BONUS!";
                break;

            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.PERFECT:
                SoundMng.Instance.PlaySFX("teambattles_perfect");

                effectText += "PERFECT BONUS!";
                break;
        }

        var modifyHealth = false;
        var modifyPillz = false;

        var increase = ability.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE;
        effectText = effectText + "\n";

        if (ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE || ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            // For LIFE_AND_PILLZ both branches run with the same Quantity, so a KO decrease of 2
            // gives "KO BONUS!" over a line with -2 hearts and -2 pillz.
            effectText += (increase ? "+" : "-") + ability.Quantity.ToString() + "<sprite name=heartfull> ";
            modifyHealth = true;
        }

        if (ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ || ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            effectText += (increase ? "+" : "-") + ability.Quantity.ToString() + "<sprite name=pillz>";
            modifyPillz = true;
        }

        if (UITKLive()) NewUI.FightHud.Current.ShowTeamAbilityText(true, PlainAbilityText(effectText));

        // The change is applied 2 seconds after the banner. The lambda re-checks the object
        // because the panel or scene may be gone by then, and it uses the flags and increase
        // captured from this call.
        LeanTween.delayedCall(2f, () =>
        {
            if (this == null || this.gameObject == null || BattleScene.Instance == null) return;

            if (modifyHealth)
            {
                FightFXsUI.Instance.SpawnCounterText((increase ? "+" : "-") + ability.Quantity.ToString(), true, true, (increase ? FightFXsUI.TEXT_COLOR.GREEN : FightFXsUI.TEXT_COLOR.RED), increase);
                // A decrease passes a negative amount, so Quantity 3 becomes AddLife(-3).
                BattleScene.Instance.PlayerInBattleUI.AddLife(increase ? ability.Quantity : -ability.Quantity);

                SoundMng.Instance.PlaySFX("rift_perk_hp_heal");
            }

            if (modifyPillz)
            {
                FightFXsUI.Instance.SpawnCounterText((increase ? "+" : "-") + ability.Quantity.ToString(), true, false, (increase ? FightFXsUI.TEXT_COLOR.GREEN : FightFXsUI.TEXT_COLOR.RED), increase);
                BattleScene.Instance.PlayerInBattleUI.AddPillz(increase ? ability.Quantity : -ability.Quantity);

                SoundMng.Instance.PlaySFX("pillz_note_*");
            }
        });
    }

    /// <summary>
    /// Mirrors ShowTeamBattleAbility for the opposing side. The banner's first flag is false, the
    /// counters' second argument is false, OpponentInBattleUI is the one changed, and KILLSHOT is
    /// labelled SURESHOT.
    /// </summary>
    public void ShowOpponentTeamBattleAbility(TeamBattleAbilityData ability)
    {
        if (this == null || this.gameObject == null || BattleScene.Instance == null || BattleMng.Instance.CurrentBattle == null || ability == null)
        {
            return;
        }

        var effectText = "";

        switch (ability.ID)
        {
            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KO:
                SoundMng.Instance.PlaySFX("teambattles_ko");

                effectText += "KO BONUS!";
                break;
            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.KILLSHOT:
                SoundMng.Instance.PlaySFX("teambattles_killshot");

                effectText += "SURESHOT BONUS!";
                break;

            case AbilitiesConfig.ID_TEAMBATTLE_ABILITY.PERFECT:
                SoundMng.Instance.PlaySFX("teambattles_perfect");

                effectText += "PERFECT BONUS!";
                break;
        }

        var modifyHealth = false;
        var modifyPillz = false;

        var increase = ability.AttributeAction == AbilitiesConfig.ATTRIBUTE_ACTION.INCREASE;
        effectText = effectText + "\n";

        if (ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE || ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            effectText += (increase ? "+" : "-") + ability.Quantity.ToString() + "<sprite name=heartfull> ";
            modifyHealth = true;
        }

        if (ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.PILLZ || ability.AttributeAffected == AbilitiesConfig.ATTRIBUTE_AFFECTED.LIFE_AND_PILLZ)
        {
            effectText += (increase ? "+" : "-") + ability.Quantity.ToString() + "<sprite name=pillz>";
            modifyPillz = true;
        }

        if (UITKLive()) NewUI.FightHud.Current.ShowTeamAbilityText(false, PlainAbilityText(effectText));

        // Uses the same 2-second delayed apply and destroyed-object check as the player version.
        LeanTween.delayedCall(2f, () =>
        {
            if (this == null || this.gameObject == null || BattleScene.Instance == null) return;

            if (modifyHealth)
            {
                FightFXsUI.Instance.SpawnCounterText((increase ? "+" : "-") + ability.Quantity.ToString(), false, true, (increase ? FightFXsUI.TEXT_COLOR.GREEN : FightFXsUI.TEXT_COLOR.RED), increase);
                BattleScene.Instance.OpponentInBattleUI.AddLife(increase ? ability.Quantity : -ability.Quantity);

                SoundMng.Instance.PlaySFX("rift_perk_hp_heal");
            }

            if (modifyPillz)
            {
                FightFXsUI.Instance.SpawnCounterText((increase ? "+" : "-") + ability.Quantity.ToString(), false, false, (increase ? FightFXsUI.TEXT_COLOR.GREEN : FightFXsUI.TEXT_COLOR.RED), increase);
                BattleScene.Instance.OpponentInBattleUI.AddPillz(increase ? ability.Quantity : -ability.Quantity);

                SoundMng.Instance.PlaySFX("pillz_note_*");
            }
        });
    }
}
