using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reference data kept on the device: a base shipped with the game (a ClanBinaryCache .bin in
/// Resources), the entries downloaded since (saved as JSON under persistentDataPath), and a server
/// call that sends the entries changed since the last download ({"&lt;listKey&gt;": [{"id", ...}]}).
/// </summary>
public abstract class CachedReferenceDB : MonoBehaviour
{
	protected abstract string ResourcePath { get; }
	protected abstract uint Magic { get; }
	protected abstract string CacheFile { get; }
	protected abstract string ApiName { get; }
	protected abstract string ListKey { get; }

	Dictionary<int, Data> entries;
	long timestampLastUpdate;
	bool fetching;
	readonly List<Action> fetchWaiters = new List<Action>();

	protected Dictionary<int, Data> Entries { get { LoadLocal(); return entries; } }

	protected virtual void OnBaseLoaded() { }

	string CachePath { get { return Path.Combine(Application.persistentDataPath, CacheFile); } }

	// The shipped base, then the saved downloads over it.
	void LoadLocal()
	{
		if (entries != null) return;
		entries = new Dictionary<int, Data>();
		TextAsset bin = Resources.Load<TextAsset>(ResourcePath);
		if (bin != null)
		{
			var shipped = ClanBinaryCache.Read(bin.bytes, Magic, out timestampLastUpdate);
			if (shipped != null)
				foreach (var kv in shipped) entries[kv.Key] = new Data(kv.Value);
		}
		var saved = Json.Deserialize(AcuteIO.GetTextFromFile(CachePath)) as Dictionary<string, object>;
		if (saved != null)
		{
			if (saved.TryGetValue("timestamp", out object ts)) timestampLastUpdate = Math.Max(timestampLastUpdate, Convert.ToInt64(ts));
			if (saved.TryGetValue(ListKey, out object list) && list is List<object> items) Merge(items);
		}
		OnBaseLoaded();
	}

	void Merge(List<object> items)
	{
		foreach (object item in items)
		{
			var dict = item as Dictionary<string, object>;
			if (dict == null || !dict.ContainsKey("id")) continue;
			entries[Convert.ToInt32(dict["id"])] = new Data(dict);
		}
	}

	void SaveLocal(List<object> downloaded)
	{
		var saved = Json.Deserialize(AcuteIO.GetTextFromFile(CachePath)) as Dictionary<string, object> ?? new Dictionary<string, object>();
		var list = saved.TryGetValue(ListKey, out object l) && l is List<object> old ? old : new List<object>();
		list.AddRange(downloaded);
		saved[ListKey] = list;
		saved["timestamp"] = timestampLastUpdate;
		AcuteIO.WriteTextToFile(CachePath, Json.Serialize(saved));
	}

	/// <summary>
	/// Downloads what changed since the last download. Calls made while one runs wait for it; a
	/// failed call leaves the local data as it is and still answers.
	/// </summary>
	public void GetLastDataFromServer(Action cb)
	{
		LoadLocal();
		if (cb != null) fetchWaiters.Add(cb);
		if (fetching) return;
		fetching = true;
		long requestedAt = AcuteUtils.Timestamp;
		API.DoSingleApiCall(new APICall(ApiName, new Dictionary<string, object> { { "timestampLastUpdate", timestampLastUpdate } },
			(Data data, ErrorsData errors) =>
			{
				if ((errors == null || !errors.HasErrors()) && data.Exist(ListKey) && data.Get(ListKey) is List<object> items && items.Count > 0)
				{
					Merge(items);
					timestampLastUpdate = requestedAt;
					SaveLocal(items);
				}
				EndFetch();
			}, error => EndFetch()));
	}

	void EndFetch()
	{
		fetching = false;
		Action[] waiters = fetchWaiters.ToArray();
		fetchWaiters.Clear();
		foreach (Action w in waiters) w();
	}

	protected void GetAll(Action<List<Data>> cb)
	{
		GetLastDataFromServer(() => { if (cb != null) cb(entries.Values.ToList()); });
	}

	/// <summary>
	/// A known entry answers at once; an unknown one after a download, with null when still unknown.
	/// </summary>
	protected void GetOne(int id, Action<Data> cb)
	{
		if (Entries.TryGetValue(id, out Data known)) { if (cb != null) cb(known); return; }
		GetLastDataFromServer(() => { if (cb != null) cb(entries.TryGetValue(id, out Data d) ? d : null); });
	}
}
