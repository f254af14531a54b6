using UnityEngine;

/// <summary>
/// A layer that slides sideways with the pointer (ParallaxMng.Refresh): the further the layer,
/// the smaller its factor. Registered with ParallaxMng while enabled.
/// </summary>
public class ParallaxObject : MonoBehaviour
{
	[SerializeField]
	private float factor = 0.02f;

	private Vector3 startPosition;

	void Awake()
	{
		startPosition = transform.localPosition;
	}

	void OnEnable()
	{
		if (ParallaxMng.Instance != null) ParallaxMng.Instance.AddParallaxObject(this);
	}

	void OnDisable()
	{
		if (ParallaxMng.Instance != null) ParallaxMng.Instance.RemoveParallaxObject(this);
	}

	/// <summary>
	/// inputPosX is the pointer's distance from the screen's centre, in pixels.
	/// </summary>
	public void Refresh(float inputPosX)
	{
		transform.localPosition = startPosition + new Vector3(-inputPosX * factor, 0f, 0f);
	}
}
