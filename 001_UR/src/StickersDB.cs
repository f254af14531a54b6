/*
 * Sets up CachedReferenceDB for stickers. The overrides name the bundled resource, the cache
 * magic, the cache file, the API call and the list key. The two public methods pass straight to
 * GetAll and GetOne.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The stickers' reference data (names, pictures, ...), by sticker ID.
/// </summary>
public class StickersDB : CachedReferenceDB
{
	public static StickersDB Instance;

	public StickersDB()
	{
		// The last StickersDB constructed becomes Instance.
		Instance = this;
	}

	protected override string ResourcePath { get { return "Stickers/Data/stickers"; } }
	protected override uint Magic { get { return ClanBinaryCache.MAGIC_STICKERS; } }
	/// <summary>
	/// Development builds keep their cache in a different folder from other builds.
	/// </summary>
	protected override string CacheFile { get { return (ServerConfig.IsDevBuild() ? "Stickers_Dev/" : "Stickers/") + "stickers.json"; } }
	protected override string ApiName { get { return "stickers.data"; } }
	protected override string ListKey { get { return "stickers"; } }

	public void GetAllStickersData(Action<List<Data>> cb) { GetAll(cb); }

	public void GetStickerData(int id, Action<Data> cb) { GetOne(id, cb); }
}
