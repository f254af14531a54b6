/*
 * Shows one clan as a selectable tile with an info panel: icon, a counter label, name, bonus
 * description and the clans it pairs well with. A parent list calls SetClan to bind the clan, the
 * selection callback and the initial state, and later calls SetSelected to move the highlight, and
 * both end in Refresh. A click hands the clan back through the stored callback, while a long touch
 * opens the clan popup instead.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClanSelectorWithInfosPrefab : MonoBehaviour
{

    public Clan Clan
    {
        get
        {
            return this.clan;
        }
    }

    public int CompatibleCharacters
    {
        get
        {
            return this.compatibleCharacters;
        }
    }


    [Header("Elements")]
    [SerializeField]
    private GameObject selectedBorder;
    [SerializeField]
    private Image clanIcon;
    [SerializeField]
    private TextMeshProUGUI clanCounterText;
    [Header("Infos")]
    [SerializeField]
    private GameObject selectedBg;
    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private TextMeshProUGUI bonusText;
    [SerializeField]
    private TextMeshProUGUI synergyText;


    private System.Action<Clan> onSelected;
    private Clan clan;
    private bool isCurrentlySelected;
    private int compatibleCharacters;

    public void SetClan(Clan c, System.Action<Clan> onClanSelected, bool isSelected = false, int compatible = 0)
    {
        this.clan = c;
        this.onSelected = onClanSelected;
        this.isCurrentlySelected = isSelected;
        this.compatibleCharacters = compatible;
        this.Refresh();
    }

    public void SetSelected(bool isSelected)
    {
        this.isCurrentlySelected = isSelected;
        this.Refresh();
    }

    /// <summary>
    /// Rebuilds every label from the current fields, so it needs SetClan to have run first because
    /// every branch reads this.clan. The counter has three cases: compatibleCharacters 3 shows
    /// "x3"; a negative count, or a clan with TotalCharacters of 0 or less, shows the clan name;
    /// otherwise it shows owned over total, for example NbOwnedDistinct 4 and TotalCharacters 10
    /// give "4/10".
    /// </summary>
    private void Refresh()
    {
        this.selectedBorder.SetActive(this.isCurrentlySelected);
        this.selectedBg.SetActive(this.isCurrentlySelected);
        this.clanIcon.sprite = ClansMng.Instance.GetClanSpriteLow(this.clan);

        if (this.compatibleCharacters > 0)
        {
            this.clanCounterText.text = "x" + this.compatibleCharacters.ToString();
        }
        else if (this.compatibleCharacters < 0 || this.clan.TotalCharacters <= 0)
        {
            this.clanCounterText.text = this.clan.Name;
        }
        else
        {
            this.clanCounterText.text = this.clan.NbOwnedDistinct.ToString() + "/" + this.clan.TotalCharacters.ToString();
        }

        this.nameText.text = this.clan.Name;
        this.bonusText.text = T._("Bonus") + " : <color=\"white\">" + this.clan.Bonus.Description + "</color>";

        if (this.clan.Strategy.BestPlayedWith.Count > 0)
        {
            this.synergyText.text = T._("synergize well with") + "\n" + "<size=36>";

            // Each id in BestPlayedWith becomes an inline sprite tag named by that id, all written
            // after the size tag.
            foreach (int id in this.clan.Strategy.BestPlayedWith)
            {
                this.synergyText.text += "<sprite name=\"" + id.ToString() + "\">";
            }
        }
        else
        {
            this.synergyText.text = T._("no synergy");
        }
    }

    public void OnClick()
    {
        if (this.onSelected != null)
        {
            this.onSelected(this.clan);
        }
    }

    public void OnLongTouch()
    {

        // The clan is fetched again from ClansMng by ID rather than passing the stored instance to
        // the popup.
        ClanPopupUITKView.Instance.ShowClan(ClansMng.Instance.GetClan(this.clan.ID));
    }
}
