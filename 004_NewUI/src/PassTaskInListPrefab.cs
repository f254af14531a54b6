/*
 * Shows one pass task as a list line and opens the matching dialog or clan popup when its info
 * button is pressed. SetPassTask stores the task and whether it is the current one. Refresh
 * derives the title style, the done check and the unseen badge from those two values.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PassTaskInListPrefab : MonoBehaviour
{
    private PassTask passTask;

    [SerializeField] private GameObject notifImg = null;
    [SerializeField] private TextMeshProUGUI titleText = null;
    [SerializeField] private GameObject okImg = null;

    private bool isCurrent;

    public void SetPassTask(PassTask passTask, bool isCurrent)
    {
        this.passTask = passTask;
        this.isCurrent = isCurrent;
        Refresh();
    }

    public void Refresh()
    {
        titleText.text = passTask.Title;

        okImg.SetActive(passTask.IsDone);
        notifImg.SetActive(!passTask.IsSeen);

        // The current task stays white and uppercase whatever its state. Other tasks are struck
        // through when done, or dimmed to dark gray when not.
        if (isCurrent)
        {
            titleText.color = Color.white;
            titleText.fontStyle = FontStyles.UpperCase;
        }
        else 
        {
            if (passTask.IsDone)
            {
                titleText.color = Color.white;
                titleText.fontStyle = FontStyles.UpperCase | FontStyles.Strikethrough;
            }
            else
            {
                titleText.color = new Color(0.25f, 0.25f, 0.25f);
                titleText.fontStyle = FontStyles.UpperCase;
            }
        }
    }

    public void OnInfo()
    {
        // A positive IDClan makes this a clan task, whose info is the clan popup rather than the
        // task dialog.
        if (passTask.IDClan > 0)
        {
            ClanPopupUITKView.Instance.ShowClan(ClansMng.Instance.GetClan(passTask.IDClan));
        }
        else
        {
            int step = passTask.ID;

            if (!passTask.IsSeen || passTask.IsDone)
            {
                // Captured before the view callback runs, because that callback sets IsSeen to
                // true. Only a first view asks the pass view for a highlight to play after the
                // dialog.
                bool justViewed = !passTask.IsSeen;

                ClintCityPassMng.Instance.OnPassStepViewed(passTask.ID, 
                    () => { 
                        passTask.IsSeen = true; 
                        notifImg.SetActive(!passTask.IsSeen);
                        ClintCityPassView.Instance.ShouldShowNotification = false;
                    });

                ClintCityPassMng.Instance.ShowKateTaskDialog(step, true, true, 
                    justViewed ? ClintCityPassView.Instance.GetHighlightAfterDialog(step) : PassHighlight.NONE, 
                    passTask.Category);
            }
            else
            {
                ClintCityPassMng.Instance.ShowKateTaskDialog(step, false, true);
            }
        }
    }
}
