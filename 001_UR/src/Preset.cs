using System;
using System.Collections.Generic;

/// <summary>
/// A published deck (presets.list / presets.get): who made it, its clans, counts and format,
/// its likes, and, once loaded in full, its cards ("charactersData": id, level, state) and the
/// cards the player is missing to copy it.
/// </summary>
public class Preset : ServerObject {
	private int id;
	private string name;
	private string description;
	private Player player;
	private List<int> clanIDs = new List<int>();
	private int totalCharacters;
	private int starSum;
	private int powerSum;
	private int damageSum;
	private long dateCreated;
	private DeckFormat deckFormat;
	private bool isStillCompatible = true;
	private List<int> missingCharacters;
	private List<Dictionary<string, object>> charactersData;
	private int score;
	private bool hasLiked;

	public int ID { get { return id; } }
	public string Name { get { return name ?? ""; } }
	public string Description { get { return description ?? ""; } }
	public Player Player { get { return player; } }
	public List<int> ClanIDs { get { return clanIDs; } }
	public int TotalCharacters { get { return totalCharacters; } }
	public int StarSum { get { return starSum; } }
	public int PowerSum { get { return powerSum; } }
	public int DamageSum { get { return damageSum; } }
	public long DateCreated { get { return dateCreated; } }
	public DeckFormat DeckFormat { get { return deckFormat; } }
	/// <summary>False when the preset no longer fits its format.</summary>
	public bool IsStillCompatible { get { return isStillCompatible; } }
	public List<int> MissingCharacters { get { return missingCharacters; } }
	public List<Dictionary<string, object>> CharactersData { get { return charactersData; } }
	/// <summary>The number of likes.</summary>
	public int Score { get { return score; } }
	public bool HasLiked { get { return hasLiked; } }

	public Preset(Data data) {
		SetData(data);
	}

	public void SetLike(int newScore, bool liked) {
		score = newScore;
		hasLiked = liked;
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("player", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			player = new Player(new Data(value));
		}
		else if (key.Equals("deckFormat", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			deckFormat = new DeckFormat(new Data(value));
		}
		else if (key.Equals("clanIDs", StringComparison.OrdinalIgnoreCase) && value is List<object> clans) {
			clanIDs = new List<int>();
			foreach (object o in clans) clanIDs.Add(Convert.ToInt32(o));
		}
		else if (key.Equals("missingCharacters", StringComparison.OrdinalIgnoreCase) && value is List<object> missing) {
			missingCharacters = new List<int>();
			foreach (object o in missing) missingCharacters.Add(Convert.ToInt32(o));
		}
		else if (key.Equals("charactersData", StringComparison.OrdinalIgnoreCase) && value is List<object> chars) {
			charactersData = new List<Dictionary<string, object>>();
			foreach (object o in chars) if (o is Dictionary<string, object> d) charactersData.Add(d);
		}
	}
}
