/*
 * Wraps the team battle result screen. Show, hide and refresh are passed on to the UI Toolkit team
 * battle view when it exists, and the component's own GameObject is turned on or off as well.
 * Continuing ends the battle through TeamBattleHandler.
 */
using UnityEngine;

public class TeamBattleResultView : MonoBehaviour
{
    public static TeamBattleResultView Instance;

    public TeamBattleResultView()
    {
        Instance = this;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        if (TeamBattleUITKView.Instance != null)
        {
            TeamBattleUITKView.Instance.ShowResult();
            return;
        }
    }

    public void Hide()
    {
        if (TeamBattleUITKView.Instance != null)
        {
            TeamBattleUITKView.Instance.HideResult();
        }
        gameObject.SetActive(false);
    }

    public void Refresh()
    {
        if (TeamBattleUITKView.Instance != null)
        {
            TeamBattleUITKView.Instance.RefreshResult();
        }
    }

    public void OnContinue()
    {
        // The background and this view are hidden only inside the completion callback, so the
        // result stays on screen until EndTeamBattle calls it back.
        TeamBattleHandler.EndTeamBattle(TeamBattleMng.Instance.CurrentTeam.TeamBattle.ID, () =>
        {
            TeamBattleBackgroundView.Instance.Hide();
            Hide();
        });
    }
}
