/*
 * Forwards show, hide and refresh to TeamBattleUITKView when it exists, while this GameObject's
 * active state changes either way. Show activates before forwarding, and Hide forwards before
 * deactivating.
 */
using UnityEngine;
using NewUI;

/// <summary>
/// Façade for the TeamBattle picks-and-bans UITK surface
/// Always resolves to TeamBattleUITKView.Instance and no-ops otherwise.
/// </summary>
public class TeamBattlePicksAndBansView : MonoBehaviour
{
	public static TeamBattlePicksAndBansView Instance;

	[Header("Emotes")]
	[SerializeField] private TeamEmotesUI teamEmotesUI;
	/// <summary>
	/// Read-only access to the emotes strip assigned in the Inspector.
	/// </summary>
	public TeamEmotesUI TeamEmotesUI { get { return teamEmotesUI; } }

	public TeamBattlePicksAndBansView()
	{
		Instance = this;
	}

	public void Show()
	{
		gameObject.SetActive(true);
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowPicksAndBans();
	}

	public void Hide()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.HidePicksAndBans();
		gameObject.SetActive(false);
	}

	public void Refresh()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.RefreshPicksAndBans();
	}
}
