using System.Diagnostics;
using Debug = UnityEngine.Debug;

/// <summary>
/// Times the boot after general.config: each Mark logs the time since Start and since the last mark.
/// </summary>
public static class BootProfiler
{
	static Stopwatch watch;
	static long last;

	public static void Start()
	{
		watch = Stopwatch.StartNew();
		last = 0;
	}

	public static void Mark(string label)
	{
		if (watch == null) return;
		long now = watch.ElapsedMilliseconds;
		Debug.Log("[Boot] " + label + ": +" + (now - last) + " ms (" + now + " ms)");
		last = now;
	}
}
