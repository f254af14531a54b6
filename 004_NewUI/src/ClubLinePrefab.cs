/*
 * Shows one club in a list row: avatar, name, war status, recruitment status and member count.
 * SetClub binds the club and refreshes, and a click opens that club in the clubs view.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ClubLinePrefab : MonoBehaviour
{

    [SerializeField]
    private Image avatarImg;
    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private TextMeshProUGUI warmodeText;
    [SerializeField]
    private TextMeshProUGUI recruitmentText;
    [SerializeField]
    private TextMeshProUGUI membersCountText;

    private Club club;

    public void SetClub(Club c)
    {
        this.club = c;
        this.Refresh();
    }

    public void Refresh()
    {
        // The image load takes a completion callback. It first checks that the Image still exists,
        // since the row may be gone by then. It then assigns the default avatar only when no
        // sprite was set.
        ImageAPI.LoadImage(this.gameObject,
            this.club.GetPictureURL(),
            this.avatarImg,
            delegate () {
                if (this.avatarImg != null && this.avatarImg.sprite == null)
                    this.avatarImg.sprite = CommonAssetsMng.Instance.DefaultAvatarSprite;
            }
      );

        this.nameText.text = this.club.Name;
        // The order of the checks sets priority: a club in a war shows orange, otherwise a club
        // available for war shows red, otherwise white. A single closing color tag ends whichever
        // branch ran.
        this.warmodeText.text = (this.club.IsPlayingWars ? "<color=orange>" + T._("In war") : (this.club.AvailableForWar ? "<color=red>" + T._("War mode activated") : "<color=white>" + T._("War mode disabled"))) + "</color>";
        this.recruitmentText.text = (this.club.IsRecruiting ? "<color=green>" + T._("Recruiting") : "<color=red>" + T._("Not recruiting")) + "</color>";
        this.membersCountText.text = T._("{0} members", this.club.TotalMembers);
    }

    public void OnClick()
    {
        ClubzView.Instance.ShowClub(this.club);
    }

}
