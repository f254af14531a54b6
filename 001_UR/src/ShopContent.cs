using System;
using System.Collections.Generic;

/// <summary>
/// Readers shared by the shop's data classes: lists of characters and clans named by ID.
/// </summary>
public static class ShopContent {
	/// <summary>The collection cards of a list of character IDs (or of objects holding an "id").</summary>
	public static List<Card> Characters(object value) {
		List<Card> cards = new List<Card>();
		List<object> list = value as List<object>;
		if (list == null) return cards;
		foreach (object o in list) {
			int id = o is Dictionary<string, object> ? new Data(o).Get<int>("id") : Convert.ToInt32(o);
			Card card = null;
			if (CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null) CardsDB.Instance.CollectionCards.TryGetValue(id, out card);
			cards.Add(card ?? (o is Dictionary<string, object> ? new Card(new Data(o)) : new Card(id)));
		}
		return cards;
	}

	/// <summary>The clans of a list of clan IDs; IDs the clan list doesn't know are left out.</summary>
	public static List<Clan> Clans(object value) {
		List<Clan> clans = new List<Clan>();
		List<object> list = value as List<object>;
		if (list == null || ClansMng.Instance == null) return clans;
		foreach (object o in list) {
			Clan clan = ClansMng.Instance.GetClan(Convert.ToInt32(o));
			if (clan != null) clans.Add(clan);
		}
		return clans;
	}

	public static List<string> Strings(object value) {
		List<string> strings = new List<string>();
		List<object> list = value as List<object>;
		if (list != null) foreach (object o in list) if (o != null) strings.Add(o.ToString());
		return strings;
	}
}
