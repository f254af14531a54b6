/*
 * Shows one row for either a live club war or a finished war from history, with a status line and
 * the attacking and defending club names. A caller binds one of the two through its setter. Only
 * live wars respond to clicks, which open the war in the club browser.
 */
using UnityEngine;
using TMPro;

public class ClubWarLinePrefab : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI statusText;
    [SerializeField]
    private TextMeshProUGUI attackerNameText;
    [SerializeField]
    private TextMeshProUGUI defenderNameText;

    private ClubWar clubWar;
    private ClubWarHistory clubWarHistory;

    public void SetClubWar(ClubWar cW)
    {
        this.clubWar = cW;
        this.Refresh();
    }

    public void SetClubWarHistory(ClubWarHistory cWH)
    {
        this.clubWarHistory = cWH;
        this.Refresh();
    }

    /// <summary>
    /// If both a war and a history entry were set, the live war wins because it is checked first.
    /// With neither set, nothing changes.
    /// </summary>
    public void Refresh()
    {
        if (this.clubWar != null)
        {
            // Only StateID values 1, 2 and 3 have a label; any other value leaves the previous
            // status text in place.
            switch (this.clubWar.StateID)
            {
                case 1:
                    this.statusText.text = T._("Preparation phase");
                    break;
                case 2:
                    this.statusText.text = T._("Ongoing war");
                    break;
                case 3:
                    this.statusText.text = T._("Rest phase");
                    break;
            }

            this.attackerNameText.text = this.clubWar.AttackerData.Club.Name;
            this.defenderNameText.text = this.clubWar.DefenderData.Club.Name;
        }
        else if (this.clubWarHistory != null)
        {
            // A war that ended by level shows that fact. Otherwise the winner's name comes from
            // AttackersWon, choosing the attacking club when it returns true and the defending
            // club when it returns false.
            this.statusText.text = this.clubWarHistory.EndedLevel ? T._("War ended level") : T._("War won by {0}", this.clubWarHistory.AttackersWon() ? this.clubWarHistory.AttackingClub.Name : this.clubWarHistory.DefendingClub.Name);
            this.attackerNameText.text = this.clubWarHistory.AttackingClub.Name;
            this.defenderNameText.text = this.clubWarHistory.DefendingClub.Name;
        }
    }

    public void OnClick()
    {
        if (this.clubWar != null)
        {
            ClubBrowserUITKView.Instance.ShowWar(this.clubWar);
        }
    }
}
