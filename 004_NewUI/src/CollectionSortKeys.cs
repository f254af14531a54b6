/// <summary>
/// The sort keys of the collection's pro table: clans and rarities in the order the screens list
/// them, editions from plain to immortal, and a copy's ability text.
/// </summary>
public static class CollectionSortKeys
{
	/// <summary>The clan's place in the clan list (1 first), its ID when it is not listed.</summary>
	public static int GetDisplayLevel(this Clan clan)
	{
		int i = ClansMng.Instance != null ? ClansMng.Instance.Clans.IndexOf(clan) : -1;
		return i >= 0 ? i + 1 : clan.ID;
	}

	/// <summary>Common, uncommon, rare, legendary, collector (the rarity chips' order), then the rest.</summary>
	public static int GetDisplayLevel(this RarityConfig.RARITIES rarity)
	{
		switch (rarity)
		{
			case RarityConfig.RARITIES.COMMON: return 0;
			case RarityConfig.RARITIES.UNCOMMON: return 1;
			case RarityConfig.RARITIES.RARE: return 2;
			case RarityConfig.RARITIES.LEGENDARY: return 3;
			case RarityConfig.RARITIES.COLLECTOR: return 4;
			default: return 5 + (int)rarity;
		}
	}

	/// <summary>The state's place in RarityConfig.STATES ("" plain first); an unknown state comes last.</summary>
	public static int GetStateOrder(this string state)
	{
		int i = RarityConfig.STATES.IndexOf(state ?? "");
		return i >= 0 ? i : RarityConfig.STATES.Count;
	}

	public static string GetAbility(this Card card, int level)
	{
		return NewUI.UITK.AbilityAt(card, level);
	}
}
