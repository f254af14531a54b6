/*
 * Holds one catalogue character built from a server dictionary. The dictionary constructor keeps
 * the raw dictionary and passes it to SetData, whose per-key hook here builds the rarity, the
 * sorted evolution list, the artist and the relations. Sorting the evolutions also sets levelMin
 * and levelMax, which GetEvo uses to fall back to the first or last evolution. Clan and FactionID
 * look the clan up through ClansMng on every read, so they give null and 0 while there is no clan
 * manager or the clan is unknown.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A character of the catalogue as characters.get / characters.getOne send it (and as it is cached
/// on disk): identity, clan, rarity, evolutions, artist, relations and ban flags.
/// </summary>
public class CardData : ServerObject {
	/**
	 * Attributes
	 */
	protected int id;
	protected string name;
	protected int clanID;
	protected RarityConfig.RARITIES rarityValue;
	/// <summary>
	/// Both default to 1 and stay there when "evos" is missing or is an empty list.
	/// </summary>
	protected int levelMin = 1;
	protected int levelMax = 1;
	protected string biography;
	protected long timestampAvailable;
	protected long timestampLastUpdate;
	protected long nextEvoReleaseTime;
	protected bool isLeader;
	protected bool isMeteora;
	protected bool isOculus;
	protected bool isNoel;
	protected bool isMiss;
	protected bool hasRampage;
	protected bool efcBanned;
	protected bool efcTempBanned;
	protected bool efcMaxEvoBanned;
	protected bool efcBonusHigh;
	protected bool efcBonusLow;
	protected bool tourneyBanned;
	protected bool tourneyMaxEvoBanned;
	protected List<CardEvo> evos;
	protected Player artist;
	protected List<CardRelation> relations;
	protected Dictionary<string, object> dataRaw;

	/**
	 * Getters
	 */
	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public int ClanID { get { return clanID; } }
	public RarityConfig.RARITIES Rarity { get { return rarityValue; } }
	public int LevelMin { get { return levelMin; } }
	public int LevelMax { get { return levelMax; } }
	public string Biography { get { return biography; } }
	public long TimestampAvailable { get { return timestampAvailable; } }
	public long TimestampLastUpdate { get { return timestampLastUpdate; } }
	public long NextEvoReleaseTime { get { return nextEvoReleaseTime; } }
	public bool IsLeader { get { return isLeader; } }
	public bool IsMeteora { get { return isMeteora; } }
	public bool IsOculus { get { return isOculus; } }
	public bool IsNoel { get { return isNoel; } }
	public bool IsMiss { get { return isMiss; } }
	public bool HasRampage { get { return hasRampage; } }
	public bool EFCBanned { get { return efcBanned; } }
	public bool EFCTempBanned { get { return efcTempBanned; } }
	public bool EFCMaxEvoBanned { get { return efcMaxEvoBanned; } }
	public bool EFCBonusHigh { get { return efcBonusHigh; } }
	public bool EFCBonusLow { get { return efcBonusLow; } }
	public bool TourneyBanned { get { return tourneyBanned; } }
	public bool TourneyMaxEvoBanned { get { return tourneyMaxEvoBanned; } }
	public List<CardEvo> Evos { get { return evos; } }
	public Player Artist { get { return artist; } }
	public List<CardRelation> Relations { get { return relations; } }
	/// <summary>The server dictionary this card was read from, written back to the disk cache as is.</summary>
	public Dictionary<string, object> DataRaw { get { return dataRaw; } }
	public Clan Clan { get { return ClansMng.Instance != null ? ClansMng.Instance.GetClan(clanID) : null; } }
	public int FactionID { get { Clan clan = Clan; return clan != null ? clan.FactionID : 0; } }

	/**
	 * Constructors
	 */
	protected CardData() { }

	/// <summary>
	/// dataRaw keeps the same dictionary reference, even when it is null; a null dictionary leaves
	/// every field at its default.
	/// </summary>
	public CardData(Dictionary<string, object> data) {
		dataRaw = data;
		if (data != null) SetData(new Data(data));
	}

	/// <summary>The placeholder for ID 0: a nameless card with no evolution.</summary>
	public CardData(bool placeholder) {
		// Either value of the flag builds the same empty card, with ID 0 and levelMin and levelMax
		// left at 1.
		name = "";
		evos = new List<CardEvo>();
		relations = new List<CardRelation>();
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData(string key, object value) {
		// A null value is skipped, so a null rarity, evos, artist or relations keeps whatever was
		// set before.
		if (value == null) return;
		if (key.Equals("rarity", StringComparison.OrdinalIgnoreCase)) {
			// sent as its name ("legendary") or as its number
			rarityValue = value is string ? RarityConfig.ToRarity((string)value) : (RarityConfig.RARITIES)Convert.ToInt32(value);
		}
		else if (key.Equals("evos", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			evos = new List<CardEvo>();
			foreach (object evo in (List<object>)value) evos.Add(new CardEvo(new Data(evo)));
			// Sorting by level lets the first and last entries give the range: evolutions sent as
			// levels 3, 1, 2 become 1, 2, 3, with levelMin 1 and levelMax 3.
			evos.Sort((a, b) => a.Level.CompareTo(b.Level));
			if (evos.Count > 0) {
				levelMin = evos[0].Level;
				levelMax = evos[evos.Count - 1].Level;
			}
		}
		else if (key.Equals("artist", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			artist = new Player(new Data(value));
		}
		else if (key.Equals("relations", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			relations = new List<CardRelation>();
			foreach (object relation in (List<object>)value) relations.Add(new CardRelation(new Data(relation)));
		}
	}

	/// <summary>The evolution of the given level; a level out of range gives the nearest one.</summary>
	public CardEvo GetEvo(int level) {
		if (evos == null || evos.Count == 0) return null;
		CardEvo found = evos.Find(e => e.Level == level);
		if (found != null) return found;
		// A level below the first evolution gives the first; any other missing level gives the
		// last. With evolutions at levels 1 and 3, level 0 gives level 1, and both level 2 and
		// level 7 give level 3.
		return level < evos[0].Level ? evos[0] : evos[evos.Count - 1];
	}

	/// <summary>The day the character came out, from its availability timestamp.</summary>
	public bool TryGetReleaseDay(out DateTime release) {
		release = DateTime.MinValue;
		// A zero or negative timestamp counts as no known release day, and release stays
		// DateTime.MinValue.
		if (timestampAvailable <= 0) return false;
		// The time is turned into local time before the date is taken, so near midnight the day
		// can differ from the UTC day.
		release = DateTimeOffset.FromUnixTimeSeconds(timestampAvailable).LocalDateTime.Date;
		return true;
	}
}
