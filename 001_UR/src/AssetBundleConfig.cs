using UnityEngine;

/// <summary>
/// The character-picture bundles: one per card release year, and the time of the bundled pictures
/// (pictures updated since then are downloaded instead of read from a bundle).
/// </summary>
public static class AssetBundleConfig
{
	public const int STARTING_YEAR = 2010;
	public const int END_YEAR = 2026;
	public const long TIMESTAMP_LAST_UPDATE = 1767225600;

	/// <summary>
	/// The bundle folder of the running platform.
	/// </summary>
	public static string GetCurrentPlatformAssetFolder()
	{
		switch (Application.platform)
		{
			case RuntimePlatform.OSXPlayer:
			case RuntimePlatform.OSXEditor: return "OSX";
			case RuntimePlatform.LinuxPlayer:
			case RuntimePlatform.LinuxEditor: return "Linux";
			case RuntimePlatform.Android: return "Android";
			case RuntimePlatform.IPhonePlayer: return "iOS";
			case RuntimePlatform.WebGLPlayer: return "WebGL";
			default: return "Windows";
		}
	}
}
