/*
 * Fills one leaderboard row from one of three data sources and opens a profile or club when
 * tapped. Each setter stores its source and nulls the other two, so Refresh reads the one set
 * last. Refresh checks rankingLine, then rankedPlayer, then playerRankingData. The last one stands
 * for the local player, so name, grade and avatar come from PlayerMng.
 */
using UnityEngine;
using TMPro;

public class PlayerRankingPrefab : MonoBehaviour
{
    [SerializeField] AvatarPrefab avatarPrefab = null;
    [SerializeField] GameObject crownImg = null;
    [SerializeField] TextMeshProUGUI rankText = null;
    [SerializeField] TextMeshProUGUI nameText = null;
    [SerializeField] TextMeshProUGUI gradeText = null;
    [SerializeField] TextMeshProUGUI scoreText = null;

    [SerializeField] Color firstColor;
    [SerializeField] Color secondColor;
    [SerializeField] Color thirdColor;

    RankedPlayer rankedPlayer;
    RankingLine rankingLine;
    PlayerRankingData playerRankingData;
    bool isClub;

    #region Public methods
    /// <summary>
    /// club marks the row as a club ranking, which changes only what OnClick opens.
    /// </summary>
    public void SetRankedPlayer(RankedPlayer rP, bool club = false)
    {
        isClub = club;
        rankedPlayer = rP;
        playerRankingData = null;
        rankingLine = null;
        Refresh();
    }

    public void SetPlayerRankingData(PlayerRankingData pRD, bool club = false)
    {
        isClub = club;
        rankedPlayer = null;
        playerRankingData = pRD;
        rankingLine = null;
        Refresh();
    } 

    public void SetRankingLine(RankingLine rL, bool club = false)
    {
        isClub = club;
        rankedPlayer = null;
        playerRankingData = null;
        rankingLine = rL;
        Refresh();
    }

    public void Refresh()
    {
        int rank = 0, score = 0, league = 0;
        if (rankingLine != null)
        {
            rank = rankingLine.Rank;
            score = rankingLine.Score;
            league = rankingLine.League;
            ImageAPI.LoadImage(gameObject, rankingLine.PictureURL, avatarPrefab.AvatarImg);
            nameText.text = rankingLine.Name;
            gradeText.text = rankingLine.Grade;
        }
        else if (rankedPlayer != null)
        {
            rank = rankedPlayer.Rank;
            score = rankedPlayer.Score;
            league = rankedPlayer.League;
            avatarPrefab.SetPlayer(rankedPlayer);
            ImageAPI.LoadImage(gameObject, rankedPlayer.PictureURL, avatarPrefab.AvatarImg);
            nameText.text = rankedPlayer.Name;
            gradeText.text = rankedPlayer.Grade;
        }
        else
        {
            rank = playerRankingData.Rank;
            score = playerRankingData.Score;
            league = playerRankingData.League;
            avatarPrefab.SetPlayer(PlayerMng.Instance.Player);
            ImageAPI.LoadImage(gameObject, PlayerMng.Instance.Player.PictureURL, avatarPrefab.AvatarImg);
            nameText.text = PlayerMng.Instance.Player.Name;
            gradeText.text = PlayerMng.Instance.Player.Grade;
        }

        crownImg.SetActive(rank == 1);
        rankText.text = rank.ToString();
        // Ranks 1 to 3 get a maximum font size of 96 and their own color, and rank 1 also gets the
        // crown. Every other rank uses 48 and white. A rank of 0 or below also gets 96, because it
        // passes the <= 3 test.
        rankText.fontSizeMax = rank <= 3 ? 96 : 48;

        switch (rank)
        {
            case 1:
                rankText.color = firstColor;
                break;
            case 2:
                rankText.color = secondColor;
                break;
            case 3:
                rankText.color = thirdColor;
                break;
            default:
                rankText.color = Color.white;
                break;
        }

        scoreText.text = BradaRio.GetCleanNumber(score) + " " + T._("pts");
    }

    public void OnClick()
    {
        // Only rows set from a rankedPlayer react to taps. Club rows build a Club from a Data
        // holding just the id and show it, and player rows open the profile view. Rows filled from
        // a RankingLine or PlayerRankingData do nothing.
        if (isClub)
        {
            if (rankedPlayer == null) return;
            Data tmpData = new Data();
            tmpData.AddSingleData("id", rankedPlayer.ID);
            ClubzView.Instance.ShowClub(new Club(tmpData));
        }
        else
            if (rankedPlayer != null) ProfileUITKView.Instance.Show(rankedPlayer, false);
    }
    #endregion
}
