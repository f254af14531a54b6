/*
 * Shows one club member with avatar, name, grade and war participation, and lets the local player
 * switch that member's war participation on or off. SetClubMember binds the member and refreshes.
 * The war buttons call ClubHandler.SetWarParticipation, and only its success callback updates the
 * member's flag and redraws the row.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ClubMemberInListPrefab : MonoBehaviour
{

    [SerializeField]
    private AvatarPrefab avatarPrefab;
    [SerializeField]
    private TextMeshProUGUI playerNameText;
    [SerializeField]
    private TextMeshProUGUI playerGradeText;
    [SerializeField]
    private TextMeshProUGUI warText;
    [SerializeField]
    private GameObject enableWarBtn;
    [SerializeField]
    private GameObject disableWarBtn;

    private ClubMember clubMember;

    public void SetClubMember(ClubMember cM)
    {
        this.clubMember = cM;
        this.Refresh();
    }

    public void Refresh()
    {
        this.avatarPrefab.SetPlayer(this.clubMember.Player);
        // SetPlayer fills the avatar first, then the picture from PictureURL is loaded into that
        // avatar's image.
        ImageAPI.LoadImage(this.gameObject, this.clubMember.Player.PictureURL, this.avatarPrefab.AvatarImg, null);
        this.playerNameText.text = this.clubMember.Player.Name;
        this.playerGradeText.text = this.clubMember.GradeString;
        this.warText.text = this.clubMember.IsPlayingWars ? T._("Participates in wars") : "";


        // The two buttons share the same club checks and differ only in IsPlayingWars, so at most
        // one is visible. Both stay hidden unless the local player has a club, its ID matches the
        // member's ClubID, and the player holds the "guild_wars" right.
        this.enableWarBtn.SetActive(!this.clubMember.IsPlayingWars && PlayerMng.Instance.Player.Club != null && PlayerMng.Instance.Player.Club.ID == this.clubMember.ClubID && ClubHandler.HasPlayerRight(PlayerMng.Instance.Player.Club, "guild_wars"));
        this.disableWarBtn.SetActive(this.clubMember.IsPlayingWars && PlayerMng.Instance.Player.Club != null && PlayerMng.Instance.Player.Club.ID == this.clubMember.ClubID && ClubHandler.HasPlayerRight(PlayerMng.Instance.Player.Club, "guild_wars"));
    }

    public void OnClick()
    {
        ProfileUITKView.Instance.Show(this.clubMember.Player, false);
    }

    public void OnEnableWar()
    {

        // The local flag changes only inside the callback, so the row keeps its old state until
        // SetWarParticipation invokes it.
        ClubHandler.SetWarParticipation(clubMember.Player.ID, true, delegate ()
        {
            this.clubMember.IsPlayingWars = true;
            this.Refresh();
        });
    }

    public void OnDisableWar()
    {
        ClubHandler.SetWarParticipation(clubMember.Player.ID, false, delegate ()
        {
            this.clubMember.IsPlayingWars = false;
            this.Refresh();
        });
    }
}
