using System;
using System.Collections.Generic;

/// <summary>
/// A player's showcase: the items pinned to it (showcase.get), adding, removing and reordering
/// them, the community list of showcases (showcase.list) and likes (showcase.like).
/// </summary>
public static class ShowcaseHandler
{
	/// <summary>
	/// playerID 0 is the signed-in player. done gets null when the showcase could not be loaded;
	/// silent keeps the error off the screen. likes gets the showcase's like count and whether the
	/// signed-in player liked it.
	/// </summary>
	public static void GetShowcase(Action<List<ShowcaseItem>> done, int playerID, bool silent, Action<int, bool> likes)
	{
		Dictionary<string, object> parms = new Dictionary<string, object>();
		if (playerID > 0) parms.Add("playerID", playerID);
		API.DoSingleApiCall(new APICall("showcase.get", parms, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				if (!silent) Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
				if (done != null) done(null);
				return;
			}
			List<ShowcaseItem> items = new List<ShowcaseItem>();
			if (data.Exist("items"))
				foreach (object o in data.Get<List<object>>("items")) items.Add(new ShowcaseItem(new Data(o)));
			items.Sort((a, b) => a.Index.CompareTo(b.Index));
			if (likes != null) likes(data.Exist("score") ? Convert.ToInt32(data.Get("score")) : 0, data.Exist("hasLiked") && Convert.ToBoolean(data.Get("hasLiked")));
			if (done != null) done(items);
		}, error => { if (done != null) done(null); }));
	}

	/// <summary>
	/// done gets the page (null on failure) and whether a next page exists.
	/// </summary>
	public static void ListShowcases(Action<List<ShowcaseEntry>, bool> done, int page, string scope, int nbPerPage)
	{
		API.DoSingleApiCall(new APICall("showcase.list", new Dictionary<string, object> { { "page", page }, { "scope", scope }, { "nbPerPage", nbPerPage } }, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { if (done != null) done(null, false); return; }
			List<ShowcaseEntry> list = new List<ShowcaseEntry>();
			if (data.Exist("showcases"))
				foreach (object o in data.Get<List<object>>("showcases")) list.Add(new ShowcaseEntry(new Data(o)));
			if (done != null) done(list, data.Exist("hasNextPage") && Convert.ToBoolean(data.Get("hasNextPage")));
		}, error => { if (done != null) done(null, false); }));
	}

	public static void AddToShowcase(ShowcaseItem item, Action done)
	{
		Call("showcase.add", new Dictionary<string, object> { { "itemData", item.ItemData } }, done);
	}

	public static void RemoveFromShowcase(ShowcaseItem item, Action done)
	{
		Call("showcase.remove", new Dictionary<string, object> { { "itemData", item.ItemData } }, done);
	}

	/// <summary>
	/// Sends the order of the whole showcase: each item with its index.
	/// </summary>
	public static void SetShowcaseIndexes(List<ShowcaseItem> items, Action done)
	{
		List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
		foreach (ShowcaseItem it in items) rows.Add(new Dictionary<string, object> { { "index", it.Index }, { "itemData", it.ItemData } });
		Call("showcase.setIndexes", new Dictionary<string, object> { { "items", rows } }, done);
	}

	/// <summary>
	/// Likes or unlikes the player's showcase; done gets the new like count and whether it is liked.
	/// </summary>
	public static void LikeShowcase(int playerID, Action<int, bool> done)
	{
		API.DoSingleApiCall(new APICall("showcase.like", new Dictionary<string, object> { { "playerID", playerID } }, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { Popups.Instance.Show(T._("Error"), errors.Errors[0].Message); return; }
			if (done != null) done(data.Exist("score") ? Convert.ToInt32(data.Get("score")) : 0, data.Exist("hasLiked") && Convert.ToBoolean(data.Get("hasLiked")));
		}));
	}

	static void Call(string call, Dictionary<string, object> parms, Action done)
	{
		API.DoSingleApiCall(new APICall(call, parms, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { Popups.Instance.Show(T._("Error"), errors.Errors[0].Message); return; }
			if (done != null) done();
		}));
	}
}
