/*
 * Holds the filters a mission places on characters, clans, rarities, battle rules and packs.
 * Character entries arrive as dictionaries. Each one adds its character ID and its clan ID to two
 * lists at the same index.
 */
using System;
using System.Collections.Generic;

public class MissionRequirements : ServerObject {
	/**
	 * Attributes
	 */
	protected List<int> charactersIDs;
	protected List<int> clansIDs;
	protected List<string> rarities;
	protected List<int> battlerulesIDs;
	protected List<int> packsIDs;

	/**
	 * Getters
	 */
	public List<int> CharactersIDs { get { return charactersIDs; } }
	public List<int> ClansIDs { get { return clansIDs; } }
	/// <summary>
	/// Builds a new list on every read by converting each stored rarity string with
	/// RarityConfig.ToRarity.
	/// </summary>
	public List<RarityConfig.RARITIES> Rarities {
		get {
			List<RarityConfig.RARITIES> l = new List<RarityConfig.RARITIES>();
			foreach (string r in rarities) {
				l.Add(RarityConfig.ToRarity(r));
			}
			return l;
		}
	}
	public List<int> BattlerulesIDs { get { return battlerulesIDs; } }
	public List<int> PacksIDs { get { return packsIDs; } }

	/**
	 * Constructor
	 */
	public MissionRequirements (Data data) {
		SetData(data);
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData (string key, object value) {
		// Only dictionary values are handled. Both lists start null and are created on the first
		// such entry.
		if (key.Equals("charactersIDs", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			Data c = new Data(value as object);
			if (charactersIDs == null) {
				charactersIDs = new List<int>();
			}
			charactersIDs.Add(c.Get<Int32>("id"));
			if (clansIDs == null) {
				clansIDs = new List<int>();
			}
			clansIDs.Add(c.Get<Int32>("clanID"));
		}
	}
}
