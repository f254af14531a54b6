using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A deck shared by a player (presets.list, presets.get "preset"). The list gives the summary
/// (sums, clans, format); the characters ("charactersData": id, level, state) and the ones the
/// signed-in player does not own come with presets.get, which fills the same object.
/// </summary>
public class Preset : ServerObject {
	private int id;
	private string name;
	private string description;
	private Player player;
	private int score;
	private bool hasLiked;
	private List<int> clanIDs = new List<int>();
	private DeckFormat deckFormat;
	private bool isStillCompatible = true;
	private long dateCreated;
	private int totalCharacters;
	private int starSum;
	private int powerSum;
	private int damageSum;
	private List<Dictionary<string, object>> charactersData;
	private List<int> missingCharacters;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public string Description { get { return description; } }
	public Player Player { get { return player; } }
	/// <summary>The number of likes.</summary>
	public int Score { get { return score; } }
	public bool HasLiked { get { return hasLiked; } }
	public List<int> ClanIDs { get { return clanIDs; } }
	/// <summary>The format the deck was designed for.</summary>
	public DeckFormat DeckFormat { get { return deckFormat; } }
	/// <summary>Whether the deck still meets its format.</summary>
	public bool IsStillCompatible { get { return isStillCompatible; } }
	public long DateCreated { get { return dateCreated; } }
	public int TotalCharacters { get { return totalCharacters; } }
	public int StarSum { get { return starSum; } }
	public int PowerSum { get { return powerSum; } }
	public int DamageSum { get { return damageSum; } }
	public List<Dictionary<string, object>> CharactersData { get { return charactersData; } }
	/// <summary>The IDs of the characters the signed-in player lacks to copy the deck.</summary>
	public List<int> MissingCharacters { get { return missingCharacters; } }

	public Preset(Data data) {
		SetData(data);
	}

	/// <summary>The count and the state presets.like answered.</summary>
	public void SetLike(int score, bool hasLiked) {
		this.score = score;
		this.hasLiked = hasLiked;
	}

	protected override void SetSpecificData(string key, object value) {
		switch (key) {
			case "player":
				if (value is Dictionary<string, object>) player = new Player(new Data(value));
				break;
			case "deckFormat":
				if (value is Dictionary<string, object>) deckFormat = new DeckFormat(new Data(value));
				break;
			case "clanIDs":
				if (value is List<object>) clanIDs = Ints(value);
				break;
			case "missingCharacters":
				if (value is List<object>) missingCharacters = Ints(value);
				break;
			case "charactersData":
				if (value is List<object>) charactersData = ((List<object>)value).OfType<Dictionary<string, object>>().ToList();
				break;
		}
	}

	private static List<int> Ints(object value) {
		return ((List<object>)value).Where(o => o != null).Select(o => Convert.ToInt32(o)).ToList();
	}
}
