using UnityEngine;
using NewUI;

/// <summary>
/// Façade for the TeamBattle found UITK surface
/// Always resolves to TeamBattleUITKView.Instance and no-ops otherwise.
/// </summary>
public class TeamBattleFoundView : MonoBehaviour
{
	public static TeamBattleFoundView Instance;

	public TeamBattleFoundView()
	{
		Instance = this;
	}

	/// <summary>
	/// Activates this object even without the UITK view, which only makes the forwarding a no-op.
	/// </summary>
	public void Show()
	{
		gameObject.SetActive(true);
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowFound();
	}

	/// <summary>
	/// The UITK surface is hidden first, then this object.
	/// </summary>
	public void Hide()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.HideFound();
		gameObject.SetActive(false);
	}

	public void Refresh()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.RefreshFound();
	}
}
