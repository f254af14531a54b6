/*
 * Shows one club right as a row with a tick per grade column: member, henchman and associate read
 * RightsByGrade entries 2, 3 and 4. Each tick handler lets only the club president toggle that
 * right for its grade through ClubHandler. Anyone else gets an error popup instead.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.UI.Extensions;


public class GradePermissionLinePrefab : MonoBehaviour
{
    //PROPS
    // n/a

    //ELEMENTS
    [Header("Elements")]
    [SerializeField] private TextMeshProUGUI permissionText;
    [SerializeField] private GameObject memberCheck;
    [SerializeField] private GameObject henchmanCheck;
    [SerializeField] private GameObject associateCheck;

    //VARIABLES
    private Club club;
    /// <summary>
    /// The right's codename, shown as is in the label and used as the key in RightsByGrade and
    /// ToggleRight.
    /// </summary>
    private string rightCodename;

    //METHODS
    public void SetRight(Club c, string rC)
    {
        club = c;
        rightCodename = rC;
        Refresh();
    }
    public void Refresh()
    {
        permissionText.text = rightCodename;
        // A tick shows when the grade's list contains the codename; the grade indexes match those
        // passed to ToggleRight below.
        memberCheck.SetActive(club.RightsByGrade[2].Contains(rightCodename));
        henchmanCheck.SetActive(club.RightsByGrade[3].Contains(rightCodename));
        associateCheck.SetActive(club.RightsByGrade[4].Contains(rightCodename));
    }

    public void OnMemberCheck()
    {
        if(!ClubHandler.IsPlayerPresident(club))
        {
            GenericPopupView.Instance.Show(T._("Error"), T._("You don't have the permission to edit this setting"));
            return;
        }

        ClubHandler.ToggleRight(2, rightCodename);
    }
    public void OnHenchmanCheck()
    {
        if (!ClubHandler.IsPlayerPresident(club))
        {
            GenericPopupView.Instance.Show(T._("Error"), T._("You don't have the permission to edit this setting"));
            return;
        }

        ClubHandler.ToggleRight(3, rightCodename);
    }
    public void OnAssociateCheck()
    {
        if (!ClubHandler.IsPlayerPresident(club))
        {
            GenericPopupView.Instance.Show(T._("Error"), T._("You don't have the permission to edit this setting"));
            return;
        }

        ClubHandler.ToggleRight(4, rightCodename);
    }
}
