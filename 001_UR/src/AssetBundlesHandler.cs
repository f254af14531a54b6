/*
 * Loads yearly character-picture asset bundles from the app's streaming assets and downloads
 * per-year bundles from the server into Unity's versioned bundle cache. TryLoadingAssetBundles
 * reads the highest version among the Resources version files and stores it in
 * standaloneBundlesVersion. It then opens either the SD or the HD set, depending on the HD
 * characters setting. GetCharacterPictureFromBundle reuses the same per-year dictionaries to load
 * a texture by asset name. Each finished download saves a BUNDLE_SD_ or BUNDLE_HD_ key made of
 * year and version in SaveHandler, and the count helpers read those same keys to find which years
 * are still missing.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundlesHandler
{
	/// <summary>
	/// Rebuilt from ServerConfig.BASE_URL on every read, so a change to that value reaches the next
	/// request.
	/// </summary>
	static string BUNDLE_BASE_URL { get { return ServerConfig.BASE_URL + "/bundles/"; } }
	/// <summary>
	/// Progress counters kept across download runs; the popup gauge is only used while
	/// totalMissingBundles is above zero.
	/// </summary>
	private static int totalMissingBundles = 0;
	private static int totalDownloadedBundles = 0;
	/// <summary>
	/// Open bundles keyed by year, one dictionary per quality; a year is added only when
	/// LoadFromFile returned a bundle, so a year whose file could not be opened stays absent and
	/// picture lookups for it give null.
	/// </summary>
	private static Dictionary<int, AssetBundle> bundlesSD = new Dictionary<int, AssetBundle>();
	private static Dictionary<int, AssetBundle> bundlesHD = new Dictionary<int, AssetBundle>();

	/// <summary>
	/// Coroutine slot handed by ref to Coroutines.SecureStart.
	/// </summary>
	static Coroutine downloadAssetBundleCr;

	// Standalone bundles (shipped in the app itself)
	private static uint standaloneBundlesVersion = 1;
	/// <summary>
	/// HashSet.Add returns false for a name already seen, so a bundle file that failed to open is
	/// not tried again in this session, even when GetCharacterPictureFromBundle asks for that year
	/// later.
	/// </summary>
	private static readonly HashSet<string> attemptedStandaloneBundles = new HashSet<string>();

	/// <summary>
	/// Walks every year from STARTING_YEAR to END_YEAR inclusive, skips years already loaded, and
	/// opens StreamingAssets/AssetBundles/&lt;platform
	/// folder&gt;/&lt;standaloneBundlesVersion&gt;/&lt;prefix&gt;&lt;year&gt;;
	/// standaloneBundlesVersion must be set by TryLoadingAssetBundles first, otherwise folder 1 is
	/// used.
	/// </summary>
	private static void LoadStandaloneBundles(Dictionary<int, AssetBundle> bundles, string prefix)
	{
		for (int i = AssetBundleConfig.STARTING_YEAR; i <= AssetBundleConfig.END_YEAR; ++i)
		{
			if (!bundles.ContainsKey(i))
			{
				string bundleName = prefix + i;
				if (attemptedStandaloneBundles.Add(bundleName))
				{
					AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Application.streamingAssetsPath, "AssetBundles", AssetBundleConfig.GetCurrentPlatformAssetFolder(), standaloneBundlesVersion.ToString(), prefix + i));
					if (bundle != null)
					{
						bundles.Add(i, bundle);
					}
				}
			}
		}
	}

	/// <summary>
	/// The folder version is the largest number found in the per-year version files, starting from
	/// 1 when none exist; for files reading 3, 5 and 4 every year is looked up under folder 5. Only
	/// the quality set matching the current setting is opened, and cb runs synchronously once
	/// loading is done.
	/// </summary>
	public static void TryLoadingAssetBundles(System.Action cb, bool isStart = false)
	{
		uint latestVersion = 1;

		for (int year = AssetBundleConfig.STARTING_YEAR; year <= AssetBundleConfig.END_YEAR; year++)
		{
			uint version = 1;
			TextAsset txtAsset = Resources.Load<TextAsset>("AssetBundlesVersions/" + year + "_Version");
			if (txtAsset != null)
			{
				// Convert.ToUInt32 throws on text that is not a non-negative integer, which would
				// end this method before cb is called.
				version = System.Convert.ToUInt32(txtAsset.text);
				if (version > latestVersion)
				{
					latestVersion = version;
				}
			}
		}

		standaloneBundlesVersion = latestVersion;

		if (SettingsMng.Instance.CurrentHDCharactersIndex > 0)
		{
			LoadStandaloneBundles(bundlesHD, "character_pictures_hd_");
		}
		else
		{
			LoadStandaloneBundles(bundlesSD, "character_pictures_low_");
		}

		cb?.Invoke();
	}

	/// <summary>
	/// HD years are included only when the HD characters index is above zero.
	/// </summary>
	private static void StartAssetBundlesDownload(System.Action cb, bool isStart)
	{
		Coroutines.SecureStart(DownloadAssetsBundles(isStart, SettingsMng.Instance.CurrentHDCharactersIndex > 0, () =>
		{
			cb?.Invoke();
		}), ref downloadAssetBundleCr);
	}

	/// <summary>
	/// Requests, one at a time, every year whose SD key for its current version is not saved, then
	/// does the same for HD years when includeHD is set. Passing the version to GetAssetBundle lets
	/// Unity cache the download, so the loaded bundle is released right away with Unload(false).
	/// </summary>
	private static IEnumerator DownloadAssetsBundles(bool isStart, bool includeHD, System.Action cb)
	{
		int missingBundlesTemp = 0;
		if (totalMissingBundles > 0)
		{
			missingBundlesTemp = totalMissingBundles;
			Popups.Instance.Show(T._("Download"), T._("Downloading assets..."), true);
			Popups.Instance.HideButtons();
		}
		else
		{
			// With no recorded missing count, the remaining count starts from the year span and
			// only feeds the boot progress value.
			missingBundlesTemp = AssetBundleConfig.END_YEAR - AssetBundleConfig.STARTING_YEAR;
		}

		for (int year = AssetBundleConfig.STARTING_YEAR; year <= AssetBundleConfig.END_YEAR; year++)
		{
			if (totalMissingBundles > 0)
			{
				Popups.Instance.SetGauge((float)totalDownloadedBundles / (float)totalMissingBundles, totalDownloadedBundles + "/" + totalMissingBundles);
			}

			// SD bundle
			TextAsset txtAsset = Resources.Load<TextAsset>("AssetBundlesVersions/" + year + "_Version");
			if (txtAsset != null)
			{
				uint version = System.Convert.ToUInt32(txtAsset.text);
				if (!SaveHandler.HasValue("BUNDLE_SD_" + year + "_" + version))
				{
					UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle(BUNDLE_BASE_URL + AssetBundleConfig.GetCurrentPlatformAssetFolder().ToLowerInvariant() + "/character_pictures_low_" + year, version, 0);
					// A failed request leaves the key unsaved, so that year is requested again on
					// a later run; the loop moves on without retrying.
					yield return www.SendWebRequest();

					if (www.result == UnityWebRequest.Result.Success)
					{
						totalDownloadedBundles++;
						if (missingBundlesTemp > 0)
						{
							missingBundlesTemp--;
						}
						SaveHandler.SetValue("BUNDLE_SD_" + year + "_" + version, true);

						AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(www);
						if (bundle != null)
						{
							bundle.Unload(false);
						}

						if (isStart)
						{
							// Boot progress stays above 0.85: with 4 bundles left after this one,
							// the value is 0.85 + 0.15 / 4 = 0.8875.
							Views.Boot.SetFirstLoading(0.85f + 0.15f / missingBundlesTemp);
						}
					}
				}
			}
		}

		// HD bundles (downloaded after all SD bundles if needed)
		if (includeHD)
		{
			for (int year = AssetBundleConfig.STARTING_YEAR; year <= AssetBundleConfig.END_YEAR; year++)
			{
				if (totalMissingBundles > 0)
				{
					Popups.Instance.SetGauge((float)totalDownloadedBundles / (float)totalMissingBundles, totalDownloadedBundles + "/" + totalMissingBundles);
				}

				TextAsset txtAssetHD = Resources.Load<TextAsset>("AssetBundlesVersions/" + year + "_Version");
				if (txtAssetHD != null)
				{
					uint version = System.Convert.ToUInt32(txtAssetHD.text);
					if (!SaveHandler.HasValue("BUNDLE_HD_" + year + "_" + version))
					{
						UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle(BUNDLE_BASE_URL + AssetBundleConfig.GetCurrentPlatformAssetFolder().ToLowerInvariant() + "/character_pictures_hd_" + year, version, 0);
						yield return www.SendWebRequest();

						if (www.result == UnityWebRequest.Result.Success)
						{
							totalDownloadedBundles++;
							if (missingBundlesTemp > 0)
							{
								missingBundlesTemp--;
							}
							SaveHandler.SetValue("BUNDLE_HD_" + year + "_" + version, true);

							AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(www);
							if (bundle != null)
							{
								bundle.Unload(false);
							}

							if (isStart)
							{
								Views.Boot.SetFirstLoading(0.85f + 0.15f / missingBundlesTemp);
							}
						}
					}
				}
			}
		}

		// Closes the popup only in the case where it was opened at the start.
		if (totalMissingBundles > 0)
		{
			Popups.Instance.ForceHide();
		}

		cb?.Invoke();
	}

	/// <summary>
	/// Opens the current quality set on demand when the requested year is missing, then loads the
	/// texture named url from that year's bundle; cb receives null when no bundle for the year
	/// could be opened, and it runs synchronously.
	/// </summary>
	public static void GetCharacterPictureFromBundle(string url, int year, System.Action<Texture2D> cb)
	{
		if (SettingsMng.Instance.CurrentHDCharactersIndex > 0)
		{
			if (!bundlesHD.ContainsKey(year))
			{
				LoadStandaloneBundles(bundlesHD, "character_pictures_hd_");
			}
		}
		else if (!bundlesSD.ContainsKey(year))
		{
			LoadStandaloneBundles(bundlesSD, "character_pictures_low_");
		}

		Dictionary<int, AssetBundle> selectedBundles = SettingsMng.Instance.CurrentHDCharactersIndex > 0 ? bundlesHD : bundlesSD;

		cb?.Invoke(selectedBundles.ContainsKey(year) ? selectedBundles[year].LoadAsset<Texture2D>(url) : null);
	}

	public static void ReleaseOpenBundles()
	{
	}

	/// <summary>
	/// Counts years that have a version file but no saved SD key for that version; years without a
	/// version file are never counted.
	/// </summary>
	private static int GetMissingSDBundlesCount()
	{
		int count = 0;
		for (int i = AssetBundleConfig.STARTING_YEAR; i <= AssetBundleConfig.END_YEAR; ++i)
		{
			TextAsset txtAsset = Resources.Load<TextAsset>("AssetBundlesVersions/" + i + "_Version");
			if (txtAsset != null)
			{
				uint version = System.Convert.ToUInt32(txtAsset.text);
				if (!SaveHandler.HasValue("BUNDLE_SD_" + i + "_" + version))
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Same rule as GetMissingSDBundlesCount, applied to the BUNDLE_HD_ keys.
	/// </summary>
	private static int GetMissingHDBundlesCount()
	{
		int count = 0;
		for (int i = AssetBundleConfig.STARTING_YEAR; i <= AssetBundleConfig.END_YEAR; ++i)
		{
			TextAsset txtAsset = Resources.Load<TextAsset>("AssetBundlesVersions/" + i + "_Version");
			if (txtAsset != null)
			{
				uint version = System.Convert.ToUInt32(txtAsset.text);
				if (!SaveHandler.HasValue("BUNDLE_HD_" + i + "_" + version))
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Returns true at the first year whose HD key for its current version is saved; a key saved
	/// for an older version does not count, because the version is part of the key.
	/// </summary>
	private static bool HasSomeHDBundles()
	{
		for (int i = AssetBundleConfig.STARTING_YEAR; i <= AssetBundleConfig.END_YEAR; ++i)
		{
			TextAsset txtAsset = Resources.Load<TextAsset>("AssetBundlesVersions/" + i + "_Version");
			if (txtAsset != null)
			{
				uint version = System.Convert.ToUInt32(txtAsset.text);
				if (SaveHandler.HasValue("BUNDLE_HD_" + i + "_" + version))
				{
					return true;
				}
			}
		}
		return false;
	}
}
