using System;
using System.Collections.Generic;

/// <summary>
/// The clans' reference data (names, bonuses, ...), by clan ID.
/// </summary>
public class ClansDB : CachedReferenceDB
{
	public static ClansDB Instance;

	/// <summary>
	/// True once the local clan data (shipped and saved) is in memory.
	/// </summary>
	public static bool BaseDataLoaded { get; private set; }

	public ClansDB()
	{
		Instance = this;
	}

	protected override string ResourcePath { get { return "Clans/Data/clans"; } }
	protected override uint Magic { get { return ClanBinaryCache.MAGIC_CLANS; } }
	protected override string CacheFile { get { return (ServerConfig.IsDevBuild() ? "Clans_Dev/" : "Clans/") + "clans.json"; } }
	protected override string ApiName { get { return "clans.get"; } }
	protected override string ListKey { get { return "clans"; } }

	protected override void OnBaseLoaded() { BaseDataLoaded = true; }

	public Dictionary<int, Data> ClansData { get { return Entries; } }

	public void GetAllClansData(Action<List<Data>> cb) { GetAll(cb); }

	public void GetClanData(int id, Action<Data> cb) { GetOne(id, cb); }

	public void GetLastClansDataFromServer(Action cb = null) { GetLastDataFromServer(cb); }
}
