using UnityEngine;

/// <summary>
/// Gives a camera-space canvas the scene's main camera again after a scene change
/// (ScenesMng.RefreshScripts).
/// </summary>
[RequireComponent(typeof(Canvas))]
public class AttachCamera : MonoBehaviour
{
	void Start()
	{
		CheckAttachedCamera();
	}

	public void CheckAttachedCamera()
	{
		Canvas canvas = GetComponent<Canvas>();
		if (canvas != null && canvas.worldCamera == null) canvas.worldCamera = Camera.main;
	}
}
