/*
 * Renders one leaderboard row from a RankingLine. SetRankingLine stores the line and immediately
 * refreshes the rank, level, name, grade, club and score texts.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RankingLinePrefab : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI rankText;
    [SerializeField]
    TextMeshProUGUI levelText;
    [SerializeField]
    TextMeshProUGUI nameText;
    [SerializeField]
    TextMeshProUGUI gradeText;
    [SerializeField]
    TextMeshProUGUI clubText;
    [SerializeField]
    TextMeshProUGUI scoreText;
    [SerializeField]
    bool isInRoomUI;
    RankingLine rankingLine;
    long battleRuleID;


    public void SetRankingLine(RankingLine r, long bRID = 0)
    {
        rankingLine = r;
        battleRuleID = bRID;
        Refresh();
    }

    void Refresh()
    {
        rankText.text = rankingLine.Rank.ToString();
        // The top three ranks are tinted yellow and all others are white.
        rankText.color = rankingLine.Rank <= 3 ? Color.yellow : Color.white;
        
        levelText.text = rankingLine.Level.ToString();
        nameText.text = rankingLine.Name;
        gradeText.text = rankingLine.Grade;
        clubText.text = rankingLine.Club;
        scoreText.text = BradaRio.GetCleanNumber(rankingLine.Score);
        // The grey pts suffix uses rich-text size 12 when isInRoomUI is set, and size 32
        // otherwise.
        scoreText.text += isInRoomUI ? " <size=12><color=#999999>pts</size>" : " <size=32><color=#999999>pts</size>";
    }
}
