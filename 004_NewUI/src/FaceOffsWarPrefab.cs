/*
 * Shows one championship face-off: the round, both clubs with their scores, and a status line.
 * SetFaceOffsData stores the face-off and the club list that GetClubByID searches to turn club IDs
 * into names, then calls Refresh. The status names the winner when one is set. Without a winner it
 * shows a double forfeit if IsPastPhase reports the round's phase as over, and otherwise whether a
 * war is running. OnWar fetches the running war through ClubHandler and opens it in the club
 * browser.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.UI.Extensions;
using NativeGalleryNamespace;
using UnityEngine.SceneManagement;
using SoftMasking;
using UnityEngine.EventSystems;


public class FaceOffsWarPrefab : MonoBehaviour
{
    //PROPS
    [SerializeField] private TextMeshProUGUI typeText;
    [SerializeField] private TextMeshProUGUI club1NameText;
    [SerializeField] private TextMeshProUGUI club1ScoreText;
    [SerializeField] private TextMeshProUGUI club2ScoreText;
    [SerializeField] private TextMeshProUGUI club2NameText;
    [SerializeField] private TextMeshProUGUI statusText;
    [SerializeField] private Color currentWarColor;

    //VARIABLES
    private FaceOffsData faceOffsData;
    /// <summary>
    /// Clubs searched by GetClubByID to turn face-off IDs into names.
    /// </summary>
    private List<Club> clubs;
    /// <summary>
    /// Set while OnWar waits for the war request, so repeated taps send only one.
    /// </summary>
    private bool isLoadingClubWar;

    //METHODS
    public void SetFaceOffsData(FaceOffsData fOD, List<Club> c)
    {
        faceOffsData = fOD;
        clubs = c;
        Refresh();
    }
    public void Refresh()
    {
        switch (faceOffsData.FaceOffsType)
        {
            case FaceOffsData.FACEOFFS_TYPE.FINALS:
                typeText.text = T._("Finale");
                break;
            case FaceOffsData.FACEOFFS_TYPE.THIRD_PLACE:
                typeText.text = T._("Third-Place match");
                break;
            case FaceOffsData.FACEOFFS_TYPE.SEMI_FINALS:
                typeText.text = T._("Semi-Final");
                break;
            case FaceOffsData.FACEOFFS_TYPE.QUARTER_FINALS:
                typeText.text = T._("Quarter-Final");
                break;
        }

        // A club ID of 0 or less shows '???' in place of a name.
        club1NameText.text = faceOffsData.Club1ID > 0 ? GetClubByID(faceOffsData.Club1ID).Name : "???";
        club1ScoreText.text = BradaRio.GetCleanNumber(faceOffsData.Club1Score) + T._("points");
        club2ScoreText.text = BradaRio.GetCleanNumber(faceOffsData.Club2Score) + T._("points");
        club2NameText.text = faceOffsData.Club2ID > 0 ? GetClubByID(faceOffsData.Club2ID).Name : "???";

        //War has been won by someone
        if (faceOffsData.WinnerID > 0)
        {
            statusText.text = GetClubByID(faceOffsData.WinnerID).Name + " <color=green>"+T._("won!")+"</color>";
        }

        //War hasn't been won
        else
        {
            if(this.IsPastPhase())
            {
                statusText.text = T._("Double forfeit");
                statusText.color = Color.white;
            }

            else
            {
                // With no winner and the phase not over, a positive ClubWarID shows the war as
                // raging in currentWarColor; otherwise it shows as awaited in white.
                statusText.text = faceOffsData.ClubWarID > 0 ? T._("The war is raging!") : T._("Awaiting war");
                statusText.color = faceOffsData.ClubWarID > 0 ? currentWarColor : Color.white;
            }
        }
    }

    /// <summary>
    /// Linear search over the club list; returns null when no club has the ID.
    /// </summary>
    public Club GetClubByID(int id)
    {
        foreach (Club c in clubs)
        {
            if (c.ID == id)
                return c;
        }

        return null;
    }

    public void OnWar()
    {
        // Nothing to open until the face-off has a war.
        if (faceOffsData.ClubWarID <= 0) return;

        if (isLoadingClubWar) return;
        isLoadingClubWar = true;

        // The war is looked up by the first club's ID.
        ClubHandler.GetClubWar(faceOffsData.Club1ID, (ClubWar clubWar) => {
            isLoadingClubWar = false;
            ClubBrowserUITKView.Instance.ShowWar(clubWar);
        });
    }

    /// <summary>
    /// True only for semi-final or quarter-final face-offs whose championship phase is over. Final
    /// and third-place face-offs always return false, so they never show a double forfeit.
    /// </summary>
    public bool IsPastPhase()
    {
        //Finals/3rd place
        if (this.faceOffsData.FaceOffsType == FaceOffsData.FACEOFFS_TYPE.FINALS && GameMng.Instance.ClientParameters.ClubsChampionship.IsPastState(ClubsChampionship.STATE.FINALS_WARS))
            return false;
        if (this.faceOffsData.FaceOffsType == FaceOffsData.FACEOFFS_TYPE.THIRD_PLACE && GameMng.Instance.ClientParameters.ClubsChampionship.IsPastState(ClubsChampionship.STATE.FINALS_WARS))
            return false;

        //Semifinals
        if(this.faceOffsData.FaceOffsType == FaceOffsData.FACEOFFS_TYPE.SEMI_FINALS && GameMng.Instance.ClientParameters.ClubsChampionship.IsPastState(ClubsChampionship.STATE.SEMI_FINALS_WARS))
            return true;

        //Quarter finals
        if (this.faceOffsData.FaceOffsType == FaceOffsData.FACEOFFS_TYPE.QUARTER_FINALS && GameMng.Instance.ClientParameters.ClubsChampionship.IsPastState(ClubsChampionship.STATE.QUARTER_FINALS_WARS))
            return true;

        return false;
    }
}
