/*
 * Displays one club bonus as a line with its name and an enabled check, and lets a member who
 * holds the bonuses right toggle it.
 */
using UnityEngine;
using TMPro;

public class BonusManagementLinePrefab : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI bonusNameText;
    [SerializeField] TextMeshProUGUI bonusDescriptionText;
    [SerializeField] GameObject enabledCheck;

    ClubBonusData clubBonusData;
    Club club;

    public void SetBonusData(Club c, ClubBonusData cBD)
    {
        club = c;
        clubBonusData = cBD;
        Refresh();
    }

    public void Refresh()
    {
        bonusNameText.text = clubBonusData.Name;
        bonusDescriptionText.text = "";
        enabledCheck.SetActive(clubBonusData.IsEnabled);
    }
    public void OnClick()
    {
        if (!ClubHandler.HasPlayerRight(club, "bonuses"))
        {
            GenericPopupView.Instance.Show(T._("Error"), T._("You don't have the permission to edit this setting"), false);
            return;
        }

        // The toggle is sent by bonus ID; the check on this line changes only when Refresh runs
        // again with updated data.
        ClubHandler.ToggleBonus(clubBonusData.ID);
    }
}
