using UnityEngine;
using UnityEngine.UI;
using NewUI;

/// <summary>
/// Façade for the TeamBattle matchmaking UITK surface
/// Always resolves to TeamBattleUITKView.Instance and no-ops otherwise.
/// Exposes the emotes strip (TeamEmotesUI) for callers that read it directly.
/// </summary>
public class TeamBattleMatchmakingView : MonoBehaviour
{
	/// <summary>
	/// Unlike the other methods here, the emotes strip is a serialized reference on this object
	/// rather than a UITK forward.
	/// </summary>
	public static TeamBattleMatchmakingView Instance;

	[Header("Emotes")]
	[SerializeField] private TeamEmotesUI teamEmotesUI;
	public TeamEmotesUI TeamEmotesUI { get { return teamEmotesUI; } }

	public TeamBattleMatchmakingView()
	{
		Instance = this;
	}

	/// <summary>
	/// Activates this object even without the UITK view, which only makes the forwarding a no-op.
	/// </summary>
	public void Show()
	{
		gameObject.SetActive(true);
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowMatchmaking();
	}

	/// <summary>
	/// The UITK surface is hidden first, then this object.
	/// </summary>
	public void Hide()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.HideMatchmaking();
		gameObject.SetActive(false);
	}

	public void Refresh()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.RefreshMatchmaking();
	}

	/// <summary>
	/// The raw info string is passed through unparsed to the UITK timer.
	/// </summary>
	public void SetMatchmaking(string rawInfos)
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.SetMatchmakingTimer(rawInfos);
	}

	public void StopMatchmaking()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.StopMatchmakingTimer();
	}

	/// <summary>
	/// Only changes the displayed state and does not stop the timer.
	/// </summary>
	public void ShowAsCancelingMM()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowAsCancelingMM();
	}
}
