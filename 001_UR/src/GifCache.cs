/*
 * Keeps up to 24 decoded frame lists, with their delays, keyed by URL, and evicts the least
 * recently used entry. The order list holds the keys from oldest to newest. TryGet and Store move
 * a key to the end through Touch. Store drops order[0] while the count is over the cap, and TryGet
 * discards an entry whose first sprite or its texture reads as null.
 */
using System.Collections.Generic;
using UnityEngine;

public static class GifCache
{
	private class Entry
	{
		public List<Sprite> Frames;
		public List<float> Delays;
	}

	private const int MaxEntries = 24;

	private static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
	private static readonly List<string> order = new List<string>();

	public static bool TryGet(string url, out List<Sprite> frames, out List<float> delays)
	{
		frames = null;
		delays = null;

		Entry entry;
		if (string.IsNullOrEmpty(url) || !cache.TryGetValue(url, out entry))
		{
			return false;
		}

		// A destroyed engine run from earlier leaves null sprites behind.
		// Never hand those back to a viewer.
		if (entry.Frames == null || entry.Frames.Count == 0 || entry.Frames[0] == null ||
		    entry.Frames[0].texture == null)
		{
			Remove(url);
			return false;
		}

		Touch(url);
		frames = entry.Frames;
		delays = entry.Delays;
		return true;
	}

	public static void Store(string url, List<Sprite> frames, List<float> delays)
	{
		if (string.IsNullOrEmpty(url) || frames == null || frames.Count == 0)
		{
			return;
		}

		// A URL that is already cached keeps its old frames; the new lists are ignored and only
		// its recency is refreshed.
		if (cache.ContainsKey(url))
		{
			Touch(url);
			return;
		}

		cache[url] = new Entry { Frames = frames, Delays = delays };
		order.Add(url);

		// Storing a 25th URL evicts order[0], the key least recently stored or fetched, so the
		// cache settles back at 24.
		while (order.Count > MaxEntries)
		{
			Remove(order[0]);
		}
	}

	public static bool Owns(string url)
	{
		return !string.IsNullOrEmpty(url) && cache.ContainsKey(url);
	}

	private static void Touch(string url)
	{
		order.Remove(url);
		order.Add(url);
	}

	private static void Remove(string url)
	{
		cache.Remove(url);
		order.Remove(url);
	}

	public static void Clear()
	{
		cache.Clear();
		order.Clear();
	}
}
