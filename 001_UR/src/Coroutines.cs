using System.Collections;
using UnityEngine;

/// <summary>
/// Static access to CoroutinesMng. A slot (ref Coroutine) holds at most one running coroutine:
/// SecureStart replaces it, SecureStop ends it. FreeStart runs a coroutine nobody stops.
/// </summary>
public static class Coroutines
{
	static bool HostReady { get { return CoroutinesMng.Instance != null && CoroutinesMng.Instance.isActiveAndEnabled; } }

	public static void SecureStart(IEnumerator routine, ref Coroutine slot)
	{
		if (!HostReady) { Debug.LogWarning("[Coroutines] no CoroutinesMng to run the coroutine"); return; }
		CoroutinesMng.Instance.SecureStart(routine, ref slot);
	}

	public static void SecureStop(ref Coroutine slot)
	{
		if (slot != null && CoroutinesMng.Instance != null) CoroutinesMng.Instance.SecureStop(ref slot);
		slot = null;
	}

	/// <summary>
	/// False when no coroutine host is running, so the caller can undo what it prepared.
	/// </summary>
	public static bool FreeStart(IEnumerator routine)
	{
		if (!HostReady) return false;
		CoroutinesMng.Instance.StartCoroutine(routine);
		return true;
	}
}
