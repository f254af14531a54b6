using UnityEngine;
using NewUI;

/// <summary>
/// Façade for the TeamBattle invite UITK surface
/// Always resolves to TeamBattleUITKView.Instance and no-ops otherwise.
/// </summary>
public class TeamBattleInviteView : MonoBehaviour
{
	public static TeamBattleInviteView Instance;

	public TeamBattleInviteView()
	{
		Instance = this;
	}

	public void Show()
	{
		gameObject.SetActive(true);
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowInvite();
	}

	public void Hide()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.HideInvite();
		gameObject.SetActive(false);
	}

	/// <summary>
	/// Assumes TeamBattleMng exists, and closes the invite after the request is sent.
	/// </summary>
	public void OnInviteAI()
	{
		TeamBattleMng.Instance.InviteAIToTeam();
		Hide();
	}
}
