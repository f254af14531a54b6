/*
 * Renders one mission row with name, icon, description, points, time left, progress and completion
 * state, and on click opens a popup with the mission's rewards or explains why it is locked.
 * SetMission stores the mission and an optional rewards callback, then Refresh fills the UI;
 * isMissionProgress makes the bar animate from the previous progress to the current one. A mission
 * with a MissionBeforeID counts as locked until HomeScene's missions view reports that earlier
 * mission as done, and GetDescriptionText and OnClick apply the same rule. Many fields are
 * null-checked, so variants of the prefab can leave them unassigned.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MissionInListPrefab : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] Image iconImg;
    [SerializeField] TextMeshProUGUI descriptionText;
    [SerializeField] GameObject pointsGroup;
    [SerializeField] TextMeshProUGUI pointsText;
    [SerializeField] TextMeshProUGUI progressionText;
    [SerializeField] TextMeshProUGUI timerText;
    [SerializeField] Image progressBarImg;
    [SerializeField] Image completedImg;

    [SerializeField] Image bgImg;
    [SerializeField] Image avatarFrameImg;
    [SerializeField] Material battlePassMat;
    [SerializeField] Material battlePassFrameMat;

    public PlayerMission PlayerMission
    {
        get => playerMission;
    }

    private PlayerMission playerMission;
    private System.Action onShowRewards;

    public void SetMission(PlayerMission pM, bool isMissionProgress = false, System.Action onRewards = null)
    {
        playerMission = pM;

        onShowRewards = onRewards;

        Refresh(isMissionProgress);
    }

    void Refresh(bool isMissionProgress)
    {
        nameText.text = playerMission.Mission.Name;
        // Icons are loaded by name from Resources/Missions; a missing asset gives a null sprite.
        iconImg.sprite = Resources.Load<Sprite>("Missions/" + playerMission.Mission.IconName);
        if(descriptionText != null) descriptionText.text = GetDescriptionText(isMissionProgress);
        if(pointsGroup != null) {
            // Missions worth 0 points hide the whole points group.
            pointsGroup.gameObject.SetActive(playerMission.Mission.Points != 0);
        }
        if(pointsText != null) pointsText.text = playerMission.Mission.Points.ToString();
        if (timerText != null)
        {
            // A DateEnd of 0 means no end date; otherwise the seconds left are DateEnd minus the
            // current timestamp.
            if(playerMission.Mission.DateEnd == 0) {
                timerText.text = T._("Permanent");
            } else {
                timerText.text = BradaRio.GetTimerTextFromSecondsLeft(playerMission.Mission.DateEnd - AcuteUtils.Timestamp, false, -1, true);

            }            
        }
        if (progressBarImg != null && progressionText != null)
        {
            // The bar's parent holds the whole bar; it and the counter are hidden once the mission
            // is done, and completedImg is shown instead.
            progressBarImg.transform.parent.gameObject.SetActive(!playerMission.IsDone);
            progressionText.gameObject.SetActive(!playerMission.IsDone);
            if (!playerMission.IsDone)
            {
                if(isMissionProgress) { //triche pour faire comme si avant c'était pas fini avant de faire l'anim
                    // Starts from the value before the last update. With Quantity 7,
                    // ProgressSinceLastUpdate 3 and a target of 10, the row first shows 4/10 at
                    // fill 0.4; after 0.5 s the text becomes 7/10 and the fill tweens from 0.4 to
                    // 0.7 over one second.
                    progressionText.text = (playerMission.Quantity - playerMission.ProgressSinceLastUpdate) + "/" + playerMission.Mission.Quantity;
                    float oldFillAmount = (float)(playerMission.Quantity - playerMission.ProgressSinceLastUpdate) / (float)playerMission.Mission.Quantity;
                    progressBarImg.fillAmount = oldFillAmount;

                    float fillAmount = (float)playerMission.Quantity / (float)playerMission.Mission.Quantity;

                    LeanTween.delayedCall(0.5f, () => {
                        progressionText.text = playerMission.Quantity + "/" + playerMission.Mission.Quantity;
                        LeanTween.value(gameObject, (value) =>
                        {
                            progressBarImg.fillAmount = value;
                        }, oldFillAmount, fillAmount, 1f);
                    });
                } else {
                    progressionText.text = playerMission.Quantity + "/" + playerMission.Mission.Quantity;
                    // The float casts keep the division from truncating: 7 of 10 gives 0.7 rather
                    // than 0.
                    float fillAmount = (float)playerMission.Quantity / (float)playerMission.Mission.Quantity;
                    progressBarImg.fillAmount = fillAmount;
                }               
            }
        }
        completedImg.gameObject.SetActive(playerMission.IsDone);

        // Battle-pass missions, recognised by icon name, get their own background and frame
        // materials; when they carry no positive points, the parent of the points text is hidden
        // as well.
        if (playerMission.Mission.IconName.Equals("battlepass"))
        {
            bgImg.material = battlePassMat;
            avatarFrameImg.material = battlePassFrameMat;
            if (playerMission.Mission.Points <= 0 && pointsText != null)
            {
                pointsText.transform.parent.gameObject.SetActive(false);
            }
        }
    }

    private string GetDescriptionText(bool isMissionProgress)
    {
        // The lock check is skipped in the progress view, which gets the plain description.
        if (playerMission.Mission.MissionBeforeID != 0 && !isMissionProgress)
        {
            PlayerMission playerMissionBefore = null;
            if (HomeScene.Instance != null) {
                playerMissionBefore = HomeScene.Instance.MissionsView.GetMissionByID(playerMission.Mission.MissionBeforeID);
            }
            // When no earlier mission is found, or there is no HomeScene, the generic locked text
            // is used.
            if (playerMissionBefore == null) return T._("Complete a mission to unlock this mission");
            if (playerMissionBefore.IsDone) return playerMission.Mission.Description;
            return T._("Complete the mission {0} to unlock this mission", playerMissionBefore.Mission.Name);
        }
        else
        {
            return playerMission.Mission.Description;
        }
    }

    public void OnShowRewards() {
        onShowRewards?.Invoke();

    }

    public void OnClick()
    {
        // Same lock rule as GetDescriptionText: a locked mission shows a popup naming the blocking
        // mission instead of the rewards.
        if (playerMission.Mission.MissionBeforeID != 0)
        {
            PlayerMission playerMissionBefore = null;
            if(HomeScene.Instance != null) {
                playerMissionBefore = HomeScene.Instance.MissionsView.GetMissionByID(playerMission.Mission.MissionBeforeID);
            }
            if (playerMissionBefore == null)
            {
                GenericPopupView.Instance.Show(T._("This mission is locked"), T._("Complete a mission to unlock this mission"));
                return;
            }
            if (playerMissionBefore.IsDone)
            {
                ShowPrizesPopup();
            }
            else
            {
                GenericPopupView.Instance.Show(T._("This mission is locked"), T._("Complete the mission {0} to unlock this mission", playerMissionBefore.Mission.Name));
                return;
            }
        }
        else
        {
            ShowPrizesPopup();
        }
    }

    private void ShowPrizesPopup()
    {
        string prizesText = "";
        if (playerMission.PrizesDescription != null)
        {
            // Prize descriptions are joined with commas, so ["100 Ctz", "1 chest"] becomes "100
            // Ctz, 1 chest"; a null list leaves the text empty.
            foreach (string prizeDescription in playerMission.PrizesDescription)
            {
                if (prizesText != "") prizesText += ", ";
                prizesText += prizeDescription;
            }
        }
        // The title holds the name plus the description in a larger font through TextMeshPro
        // rich-text tags, and the prizes are centred in the body.
        GenericPopupView.Instance.Show(playerMission.Mission.Name + "\n<font=\"KOMIKAX_\"><size=32>" + GetDescriptionText(false) + "</size></font>", "\n<align=\"center\">" + prizesText + "</align>");
    }
}
