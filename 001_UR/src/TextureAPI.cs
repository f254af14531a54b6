using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Texture loader for UI Toolkit backgrounds and card materials, the texture twin of SpriteAPI:
/// one download per URL (later requests wait for it), at most four at once, the disk cache of
/// ImageDiskCache, and an in-memory cache of the last 50 textures. Character pictures come from the
/// year's asset bundle when the bundled copy is current.
/// </summary>
public static class TextureAPI
{
	const int MAX_CACHE = 50;
	const int MAX_PARALLEL_DOWNLOADS = 4;

	struct Request
	{
		public GameObject Caller;
		public string URL;
		public Action<Texture> Callback;
	}

	static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
	static readonly List<string> cacheOrder = new List<string>();
	static readonly List<Request> queue = new List<Request>();
	static readonly Dictionary<string, List<Action<Texture>>> inFlight = new Dictionary<string, List<Action<Texture>>>();
	static int activeDownloads;

	/// <summary>
	/// cb gets null when the download fails. Requests of a caller destroyed before their turn are
	/// dropped.
	/// </summary>
	public static void LoadTexture(GameObject caller, string url, Action<Texture> cb)
	{
		if (string.IsNullOrEmpty(url)) return;
		queue.Add(new Request { Caller = caller, URL = url, Callback = cb });
		ProcessQueue();
	}

	/// <summary>
	/// A picture updated after the bundles were built is downloaded; otherwise it is read from the
	/// bundle of its release year, falling back to a download when the bundle lacks it.
	/// </summary>
	public static void LoadCharacterPictureTexture(GameObject caller, string url, int year, long timestampLastUpdate, Action<Texture2D> cb)
	{
		if (string.IsNullOrEmpty(url)) return;
		Action<Texture> download = tex => { if (cb != null) cb(tex as Texture2D); };
		if (timestampLastUpdate >= AssetBundleConfig.TIMESTAMP_LAST_UPDATE)
		{
			LoadTexture(caller, url, download);
			return;
		}
		AssetBundlesHandler.GetCharacterPictureFromBundle(url.Split('/').Last(), year, texture =>
		{
			if (texture == null) LoadTexture(caller, url, download);
			else if (cb != null) cb(texture);
		});
	}

	public static void ClearCache()
	{
		cache.Clear();
		cacheOrder.Clear();
	}

	static void ProcessQueue()
	{
		queue.RemoveAll(r => r.Caller == null);
		while (queue.Count > 0 && activeDownloads < MAX_PARALLEL_DOWNLOADS)
		{
			Request r = queue[0];
			queue.RemoveAt(0);
			if (cache.TryGetValue(r.URL, out Texture2D cached))
			{
				if (r.Callback != null) r.Callback(cached);
				continue;
			}
			if (inFlight.TryGetValue(r.URL, out var waiters))
			{
				if (r.Callback != null) waiters.Add(r.Callback);
				continue;
			}
			inFlight[r.URL] = new List<Action<Texture>>();
			if (r.Callback != null) inFlight[r.URL].Add(r.Callback);
			activeDownloads++;
			if (!Coroutines.FreeStart(Download(r.URL)))
			{
				// No coroutine host: undone, the next request retries.
				activeDownloads--;
				inFlight.Remove(r.URL);
				return;
			}
		}
	}

	static IEnumerator Download(string url)
	{
		Texture2D texture = null;
		bool useDiskCache = ImageDiskCache.ShouldCache(url);
		string localPath = useDiskCache ? ImageDiskCache.TryGet(url) : null;
		using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(localPath != null ? ImageDiskCache.FileUri(localPath) : url))
		{
			yield return req.SendWebRequest();
			if (req.result == UnityWebRequest.Result.Success)
			{
				texture = DownloadHandlerTexture.GetContent(req);
				if (texture != null && useDiskCache && localPath == null) ImageDiskCache.Store(url, req.downloadHandler.data);
			}
			// A cached file that fails to decode is dropped; the next load downloads again.
			if (texture == null && localPath != null) ImageDiskCache.Invalidate(url);
		}
		if (texture != null && !cache.ContainsKey(url))
		{
			cache[url] = texture;
			cacheOrder.Add(url);
			if (cache.Count > MAX_CACHE)
			{
				cache.Remove(cacheOrder[0]);
				cacheOrder.RemoveAt(0);
			}
		}
		activeDownloads--;
		if (inFlight.TryGetValue(url, out var waiters))
		{
			inFlight.Remove(url);
			foreach (var w in waiters) w(texture);
		}
		ProcessQueue();
	}
}
