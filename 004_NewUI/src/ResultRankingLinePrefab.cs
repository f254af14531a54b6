/*
 * Fills a result-ranking row. SetRankingLine stores the line, the mode ID and whether the row
 * reacts to clicks, then Refresh writes the rank, flag, name and score and shows extras for the
 * mode. The score-difference label appears only when SetScoreDiff is called.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ResultRankingLinePrefab : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI rankText;

    [SerializeField]
    Image playerFlagImg;
    [SerializeField]
    TextMeshProUGUI playerNameText;

    [SerializeField]
    TextMeshProUGUI scoreText;

    [SerializeField]
    TextMeshProUGUI fightsLabel;
    [SerializeField]
    TextMeshProUGUI fightsText;

    [SerializeField]
    Image leagueImg;
    [SerializeField]
    Sprite[] efcSprites;
    [SerializeField]
    TextMeshProUGUI scoreDiff;
    ResultRankingLine ranking;
    long modeID;
    bool clickable;


    public void SetRankingLine(ResultRankingLine r, long mID, bool clickable = true)
    {
        ranking = r;
        modeID = mID;
        this.clickable = clickable;
        Refresh();
    }

    void Refresh()
    {
        // The rank number is followed by a smaller suffix from GetRankText, drawn at rich-text
        // size 18.
        rankText.text = BradaRio.GetCleanNumber(ranking.Rank) + "<size=18>" + BradaRio.GetRankText(ranking.Rank) + "</size>";
        if (ranking.Player.Country != null)
        {
            // Flags are loaded from Resources by upper-cased country code. A missing sprite or a
            // null country hides the image by making it fully transparent rather than deactivating
            // it.
            playerFlagImg.sprite = Resources.Load<Sprite>("Flags/" + ranking.Player.Country.ToUpperInvariant());
            if (playerFlagImg.sprite == null) playerFlagImg.color = new Color(1f, 1f, 1f, 0f);
        }
        else
            playerFlagImg.color = new Color(1f, 1f, 1f, 0f);

        playerNameText.text = ranking.Player.Name;
        scoreText.text = BradaRio.GetCleanNumber(ranking.Score) + " " + T._("pts");

        // Extras are hidden first, so only the branch for the current mode turns any of them back
        // on.
        fightsLabel.gameObject.SetActive(false);
        fightsText.gameObject.SetActive(false);

        leagueImg.gameObject.SetActive(false);

        if (modeID == ModesConfig.EFC)
        {
            leagueImg.gameObject.SetActive(true);
            // League indexes efcSprites directly, so it must lie within the array's range.
            leagueImg.sprite = efcSprites[ranking.League];
        }
        else if (modeID == ModesConfig.TOURNEY || modeID == ModesConfig.COLISEUM)
        {
            fightsLabel.gameObject.SetActive(true);
            fightsText.gameObject.SetActive(true);
            fightsText.text = BradaRio.GetCleanNumber(ranking.NbMatches);
        }
    }

    public void OnPlayerProfile()
    {
        // Non-clickable rows ignore the tap.
        if (!clickable) return;
        // The local player's own line opens the profile popup; any other player opens the profile
        // view.
        if (ranking.Player.ID == PlayerMng.Instance.Player.ID) PopupsMng.Instance.ShowProfile(ranking.Player);
        else ProfileUITKView.Instance.Show(ranking.Player);
    }

    public void SetScoreDiff(string diff)
    {
        scoreDiff.gameObject.SetActive(true);
        scoreDiff.text = diff;
    }
}
