using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Card rarities and editions (states). The server sends rarities as names ("common" ...
/// "legendary"); the views spell the same values several ways, declared here as aliases.
/// </summary>
public static class RarityConfig
{
	public enum RARITIES
	{
		COMMON = 0, UNCOMMON = 1, RARE = 2, COLLECTOR = 3, LEGENDARY = 4, MYTHIC = 5,
		// Not a collectible card: shown for information only.
		INFORMATIONAL = 6, HOLOGRAPHIQUE = 7, CRYSTAL = 8,
		Common = COMMON, common = COMMON, Uncommon = UNCOMMON, uncommon = UNCOMMON, Rare = RARE, rare = RARE,
		Collector = COLLECTOR, collector = COLLECTOR, Legendary = LEGENDARY, legendary = LEGENDARY,
		// Tier names of the sale lists and the deck builder.
		BR = COMMON, SR = UNCOMMON, IR = RARE, LR = COLLECTOR, UR = LEGENDARY,
		INTERMEDIATE = UNCOMMON, HERO = UNCOMMON, PREMIUM = COLLECTOR, EPIC = COLLECTOR, Epic = COLLECTOR,
		SPECIAL = LEGENDARY, FOIL = LEGENDARY, LEGENDARY_CARD = LEGENDARY, Ultimate = MYTHIC
	}

	/// <summary>
	/// The editions a card can be owned in, classic ("") first: prismatic, savage, rampage and
	/// Immortal Legacy.
	/// </summary>
	public static readonly List<string> STATES = new List<string> { "", "p", "s", "rp", "i" };

	/// <summary>
	/// A server rarity name, any case; unknown names are COMMON.
	/// </summary>
	public static RARITIES ToRarity(string rarity)
	{
		switch ((rarity ?? "").Trim().ToLowerInvariant())
		{
			case "uncommon": return RARITIES.UNCOMMON;
			case "rare": return RARITIES.RARE;
			case "collector": return RARITIES.COLLECTOR;
			case "legendary": return RARITIES.LEGENDARY;
			case "mythic": return RARITIES.MYTHIC;
			case "informational": return RARITIES.INFORMATIONAL;
			case "holographique": return RARITIES.HOLOGRAPHIQUE;
			case "crystal": return RARITIES.CRYSTAL;
			default: return RARITIES.COMMON;
		}
	}

	public static Color GetRarityColor(RARITIES rarity)
	{
		switch (rarity)
		{
			case RARITIES.UNCOMMON: return new Color(0.35f, 0.75f, 0.35f);
			case RARITIES.RARE: return new Color(0.25f, 0.55f, 0.95f);
			case RARITIES.COLLECTOR: return new Color(0.98f, 0.76f, 0.1f);
			case RARITIES.LEGENDARY: return new Color(0.85f, 0.35f, 0.95f);
			case RARITIES.MYTHIC: return new Color(0.95f, 0.3f, 0.3f);
			default: return new Color(0.7f, 0.7f, 0.7f);
		}
	}

	/// <summary>
	/// The name of an edition's skin: "p" Prismatic, "s" Savage, "rp" Rampage, "i" Immortal Legacy;
	/// "" (classic) and unknown states give "".
	/// </summary>
	public static string GetSkinName(string state)
	{
		switch (state ?? "")
		{
			case "p": return T._("Prismatic");
			case "s": return T._("Savage");
			case "ga": return T._("Golden Aura");
			case "gs": return T._("Golden Savage");
			case "rp": return T._("Rampage");
			case "i": return T._("Immortal Legacy");
			default: return "";
		}
	}

	/// <summary>
	/// The edition's full name for a card: a Collector's prismatic and savage are its golden
	/// editions, and the special series (Meteora, Leader, Oculus, Noël, Miss) name their classic one.
	/// </summary>
	public static string GetStateName(RARITIES rarity, string state, bool meteora, bool leader, bool oculus, bool noel, bool miss)
	{
		state = state ?? "";
		if (rarity == RARITIES.COLLECTOR && (state == "p" || state == "s")) state = state == "p" ? "ga" : "gs";
		string skin = GetSkinName(state);
		if (skin.Length > 0) return T._("{0} Edition", skin);
		string series = meteora ? "Meteora" : leader ? "Leader" : oculus ? "Oculus" : noel ? "Noël" : miss ? "Miss" : null;
		return series != null ? T._("{0} Edition", series) : T._("{0} Edition", T._("Classic"));
	}
}
