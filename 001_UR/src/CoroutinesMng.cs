using System.Collections;
using UnityEngine;

/// <summary>
/// Lives as long as the program and runs the coroutines of classes that are not components
/// (static handlers, API requests, sprite downloads).
/// </summary>
public class CoroutinesMng : MonoBehaviour
{
	public static CoroutinesMng Instance;

	public CoroutinesMng()
	{
		Instance = this;
	}

	/// <summary>
	/// Stops the coroutine held in the slot, if any, then starts the new one in its place.
	/// </summary>
	public void SecureStart(IEnumerator routine, ref Coroutine slot)
	{
		SecureStop(ref slot);
		slot = StartCoroutine(routine);
	}

	public void SecureStop(ref Coroutine slot)
	{
		if (slot != null) StopCoroutine(slot);
		slot = null;
	}
}
