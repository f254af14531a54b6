/*
 * Locks the screen to landscape while this object is enabled. On disable, it returns orientation
 * to the app's setting only when the home scene exists and its RiftView is not active.
 */
using NewUI;
using UnityEngine;

public class TeamBattleBackgroundView : MonoBehaviour
{
	// ─── Singleton ──────────────────────────────────────────────────────────

	public static TeamBattleBackgroundView Instance;

	public TeamBattleBackgroundView()
	{
		Instance = this;
	}

	[SerializeField] GameObject background;

	// ─── Public API ───────────────────────────────────────────────────────

	public void Show()
	{
		gameObject.SetActive(true);
	}

	public void Hide()
	{
		gameObject.SetActive(false);
	}

	public void OnEnable()
	{
		// The team battle shell owns the device's orientation while shown.
		NewUI.OrientationService.LockLandscape(0.25f);
	}

	public void ShowBackground(bool show)
	{
		background.SetActive(show);
	}

	public void SetAutoRotation()
	{
		// Sets Unity's orientation directly instead of going through OrientationService.
		Screen.orientation = ScreenOrientation.AutoRotation;
	}

	public void OnDisable()
	{
		if (HomeScene.Instance != null && !HomeScene.Instance.RiftView.isActiveAndEnabled)
			NewUI.OrientationService.BackToApp(0.25f);
	}
}
