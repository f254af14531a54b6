using UnityEngine;
using NewUI;

/// <summary>
/// Façade for the TeamBattle deck-builder UITK surface
/// Always resolves to TeamBattleUITKView.Instance and no-ops otherwise.
/// </summary>
public class TeamBattleDeckBuilderView : MonoBehaviour
{
	public static TeamBattleDeckBuilderView Instance;

	public TeamBattleDeckBuilderView()
	{
		Instance = this;
	}

	/// <summary>
	/// The game object is activated even when the UITK view is absent, and only the forwarding is
	/// skipped.
	/// </summary>
	public void Show()
	{
		gameObject.SetActive(true);
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.ShowDeckBuilder();
	}

	/// <summary>
	/// The UITK surface is hidden before this object is deactivated.
	/// </summary>
	public void Hide()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.HideDeckBuilder();
		gameObject.SetActive(false);
	}

	public void Refresh()
	{
		if (TeamBattleUITKView.Instance != null) TeamBattleUITKView.Instance.RefreshDeckBuilder();
	}

	/// <summary>
	/// Always false and never inspects the card.
	/// </summary>
	public bool IsCardAlreadyInDeck(Card c)
	{
		return false;
	}

	/// <summary>
	/// Deliberately empty; clicks are handled by the UITK deck builder.
	/// </summary>
	public void OnClickOnCard(Card c)
	{
	}
}
