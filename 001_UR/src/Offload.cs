using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Runs a per-item job off the main thread; the caller yields on the returned coroutine, which
/// waits frame by frame until every item is done. Items run one after the other, so the job may
/// fill a shared collection without locking.
/// </summary>
public static class Offload
{
	/// <summary>
	/// The first exception stops the run and is passed to onError (on the main thread).
	/// </summary>
	public static IEnumerator RunEach<T>(IEnumerable<T> items, Action<T> each, Action<Exception> onError)
	{
		var task = Task.Run(() => { foreach (T item in items) each(item); });
		while (!task.IsCompleted) yield return null;
		if (task.Exception != null && onError != null)
			onError(task.Exception.InnerException ?? task.Exception);
	}
}
