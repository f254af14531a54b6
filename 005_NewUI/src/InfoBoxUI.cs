/*
 * Shows a card's details in the battle HUD and lets the player play that card with no pillz and no
 * fury. Show stores the card, activates the object and passes the name, clan, ability, bonus and
 * biography texts to the current FightHud. OnPlayCard plays the stored card and closes the zoom
 * view.
 */
using UnityEngine;

using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

public class InfoBoxUI : MonoBehaviour
{
    private CardInBattle card;

    public void Show(CardInBattle c)
    {
        card = c;
        gameObject.SetActive(true);
        if (NewUI.FightHud.Current != null) {
            NewUI.FightHud.Current.ShowInfobox(
                c.Name,
                c.Clan != null ? c.Clan.Name : "",
                c.Ability != null ? c.Ability.LongDescriptionInBattle : "",
                c.Bonus != null ? c.Bonus.LongDescriptionInBattle : "",
                c.Biography,
                BattleMng.Instance.IsFirstTutorial());
        }
    }

    public void Hide()
    {
        if (NewUI.FightHud.Current != null)
            NewUI.FightHud.Current.HideInfobox();
        gameObject.SetActive(false);
    }

    public void OnPlayCard()
    {
        SoundMng.Instance.PlaySFX("button_play");
        // Show must have run first, because the stored card is read here.
        Telemetry.Tap("card_played", "card=" + card.ID + ";pillz=0;fury=0");
        BattleMng.Instance.PlayCard(card, 0, false);
        BattleScene.Instance.CardInBattleZoomedUI.CloseZoom(true);
    }
}
