/*
 * Fits every child RectTransform named "Group-SafeArea" under a canvas to the device safe area by
 * setting their anchors, and watches the screen for changes. All enabled instances share a static
 * list, and only the first one polls in Update. When the safe area changes, that instance
 * reapplies the anchors on every listed instance. When the resolution changes, or on mobile the
 * orientation, it raises OnResolutionOrOrientationChanged. The last-known screen values are static
 * and are captured by the first instance that is enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Canvas))]
public class SafeArea : MonoBehaviour
{
	/// <summary>
	/// Enabled instances in the order they were enabled; the one at index 0 does the polling.
	/// </summary>
	private static List<SafeArea> helpers = new List<SafeArea>();

	public static UnityEvent OnResolutionOrOrientationChanged = new UnityEvent();

	private static bool screenChangeVarsInitialized = false;

	private static ScreenOrientation lastOrientation = ScreenOrientation.LandscapeLeft;

	private static Vector2 lastResolution = Vector2.zero;

	private static Rect lastSafeArea = Rect.zero;

	private Canvas canvas;

	private List<RectTransform> safeAreaTransforms;

	protected void OnEnable()
	{
		// The Contains check keeps an instance from being listed twice.
		if (!helpers.Contains(this))
		{
			helpers.Add(this);
		}
		canvas = GetComponent<Canvas>();
		List<Transform> list = new List<Transform>();
		// Inactive children are included, so panels that are enabled later are also adjusted.
		Transform[] componentsInChildren = GetComponentsInChildren<Transform>(includeInactive: true);
		foreach (Transform transform in componentsInChildren)
		{
			if (transform.gameObject.name.Equals("Group-SafeArea"))
			{
				list.Add(transform);
			}
		}
		safeAreaTransforms = new List<RectTransform>();
		foreach (Transform item in list)
		{
			safeAreaTransforms.Add(item.GetComponent<RectTransform>());
		}
		if (!screenChangeVarsInitialized)
		{
			lastOrientation = Screen.orientation;
			lastResolution.x = Screen.width;
			lastResolution.y = Screen.height;
			lastSafeArea = Screen.safeArea;
			screenChangeVarsInitialized = true;
		}
		ApplySafeArea();
	}

	protected void Update()
	{
		// The list is non-empty here because OnEnable added this instance before Update could run.
		if (helpers[0] != this)
		{
			return;
		}
		if (Application.isMobilePlatform && Screen.orientation != lastOrientation)
		{
			OrientationChanged();
		}
		if (Screen.safeArea != lastSafeArea)
		{
			SafeAreaChanged();
		}
		if ((float)Screen.width != lastResolution.x || (float)Screen.height != lastResolution.y)
		{
			ResolutionChanged();
		}
	}

	private void ApplySafeArea()
	{
		if (safeAreaTransforms.Count <= 0)
		{
			return;
		}
		Rect safeArea = Screen.safeArea;
		Vector2 vector = safeArea.position;
		Vector2 vector2 = safeArea.position + safeArea.size;
		// Converts the safe area's pixel corners to 0..1 anchors relative to the canvas pixel
		// rect; for example, a safe area from y 80 to 2300 on a 2400-pixel-high canvas gives
		// anchor y from about 0.033 to about 0.958.
		vector.x = vector.x / canvas.pixelRect.width;
		vector.y = vector.y / canvas.pixelRect.height;
		vector2.x = vector2.x / canvas.pixelRect.width;
		vector2.y = vector2.y / canvas.pixelRect.height;
		foreach (RectTransform safeAreaTransform in safeAreaTransforms)
		{
			safeAreaTransform.anchorMin = vector;
			safeAreaTransform.anchorMax = vector2;
		}
	}

	protected void OnDisable()
	{
		helpers.Remove(this);
	}

	protected void OnDestroy()
	{
		if (helpers != null && helpers.Contains(this))
		{
			helpers.Remove(this);
		}
	}

	private static void OrientationChanged()
	{
		lastOrientation = Screen.orientation;
		// An orientation change also refreshes the stored resolution, so the resolution check in
		// the same Update does not raise the event a second time.
		lastResolution.x = Screen.width;
		lastResolution.y = Screen.height;
		OnResolutionOrOrientationChanged.Invoke();
	}

	private static void ResolutionChanged()
	{
		lastResolution.x = Screen.width;
		lastResolution.y = Screen.height;
		OnResolutionOrOrientationChanged.Invoke();
	}

	private static void SafeAreaChanged()
	{
		lastSafeArea = Screen.safeArea;
		// Only a safe-area change reapplies anchors; orientation and resolution changes only raise
		// the event.
		for (int i = 0; i < helpers.Count; i++)
		{
			helpers[i].ApplySafeArea();
		}
	}
}
