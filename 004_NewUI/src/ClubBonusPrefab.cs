/*
 * Fills one club bonus row from a ClubBonus: an icon loaded from Resources by the bonus EffectID,
 * plus name, level, description and a status line. SetBonus stores the bonus and refreshes, and
 * Refresh can be called again later to update the status text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ClubBonusPrefab : MonoBehaviour
{

    [SerializeField]
    private Image bonusImg;
    [SerializeField]
    private TextMeshProUGUI bonusName;
    [SerializeField]
    private TextMeshProUGUI bonusLevel;
    [SerializeField]
    private TextMeshProUGUI bonusDescription;
    [SerializeField]
    private TextMeshProUGUI bonusCountdown;


    private ClubBonus bonus;

    public void SetBonus(ClubBonus b)
    {
        this.bonus = b;
        this.Refresh();
    }

    public void Refresh()
    {
        this.bonusImg.sprite = Resources.Load<Sprite>("Clubz/BonusIcons/" + this.bonus.EffectID.ToString());

        this.bonusName.text = this.bonus.Name;
        this.bonusLevel.text = this.bonus.Level.ToString();
        this.bonusDescription.text = this.bonus.Description;
        // A disabled bonus shows a red label; an enabled bonus with EndTimestamp 0 is treated as
        // permanent; any other enabled bonus shows timer text built from its end timestamp.
        this.bonusCountdown.text = this.bonus.IsEnabled ? (this.bonus.EndTimestamp == 0L ? T._("Permanent") : BradaRio.GetTimerTextFromTimestamp(this.bonus.EndTimestamp, true)) : "<color=red>" + T._("Disabled") + "</color>";
    }

}
