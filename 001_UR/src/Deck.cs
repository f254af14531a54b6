using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A deck of the player (collections.decks). Cards holds the saved characters; the deckbuilder
/// edits TemporaryCharacters and TemporaryName until the deck is saved or the changes reverted.
/// </summary>
public class Deck : ServerObject {
	private long id;
	private string name = "";
	private bool isCurrent;
	private int nbCards;
	private int stars;
	private int power;
	private int damages;
	private List<CardInDeck> cards;
	private List<CardInDeck> temporaryCharacters;
	private string temporaryName;

	public long ID { get { return id; } }
	public string Name { get { return name; } set { name = value ?? ""; } }
	public bool IsCurrent { get { return isCurrent; } set { isCurrent = value; } }
	public string TemporaryName { get { return temporaryName; } set { temporaryName = value; } }
	/// <summary>
	/// The characters being edited. The first ones given to a saved deck (ID set) are its saved
	/// characters, so a deck just loaded does not count as edited.
	/// </summary>
	public List<CardInDeck> TemporaryCharacters {
		get { return temporaryCharacters; }
		set {
			temporaryCharacters = value;
			if (cards == null && id != 0 && value != null) cards = Copy(value);
		}
	}

	/// <summary>The saved characters. Setting them also starts the edition from them.</summary>
	public List<CardInDeck> Cards {
		get { return cards; }
		set {
			cards = value;
			temporaryCharacters = Copy(value);
		}
	}

	public int NbCards { get { return temporaryCharacters != null ? temporaryCharacters.Count : nbCards; } }
	/// <summary>The sum of the levels of the characters.</summary>
	public int Stars { get { return temporaryCharacters != null ? temporaryCharacters.Sum(c => c.Level) : stars; } }
	public int Power { get { return temporaryCharacters != null && temporaryCharacters.All(c => c.Evos != null) ? temporaryCharacters.Sum(c => c.GetEvo() != null ? c.GetEvo().Power : 0) : power; } }
	public int Damages { get { return temporaryCharacters != null && temporaryCharacters.All(c => c.Evos != null) ? temporaryCharacters.Sum(c => c.GetEvo() != null ? c.GetEvo().Damages : 0) : damages; } }

	/// <summary>A new deck, not saved yet (no ID).</summary>
	public Deck() {
		temporaryName = "";
	}

	public Deck(Data data) {
		SetData(data);
		temporaryName = name;
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("characters", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			Cards = ((List<object>)value).Select(c => new CardInDeck(new Data(c))).ToList();
		}
	}

	/// <summary>Whether the name or the characters differ from the saved deck.</summary>
	public bool IsEdited() {
		if ((temporaryName ?? "") != (name ?? "")) return true;
		if (temporaryCharacters == null || cards == null) return temporaryCharacters != cards && (temporaryCharacters ?? cards).Count > 0;
		if (temporaryCharacters.Count != cards.Count) return true;
		return !Keys(temporaryCharacters).SequenceEqual(Keys(cards));
	}

	// copies of the characters, so that editing a level does not change the saved deck
	private static List<CardInDeck> Copy(List<CardInDeck> list) {
		return list != null ? list.Select(c => new CardInDeck(c) { Level = c.Level, State = c.State }).ToList() : null;
	}

	private static IEnumerable<string> Keys(List<CardInDeck> list) {
		return list.Select(c => c.ID + ":" + c.Level + ":" + c.State).OrderBy(k => k, StringComparer.Ordinal);
	}

	public void RevertChanges() {
		temporaryName = name;
		temporaryCharacters = Copy(cards);
	}

	/// <summary>The saved deck becomes the edited one, under the ID and name the server gave.</summary>
	public void HasBeenSaved(long id, string name) {
		this.id = id;
		this.name = name ?? "";
		temporaryName = this.name;
		cards = Copy(temporaryCharacters);
	}

	/// <summary>The edited characters as collections.saveDeck takes them.</summary>
	public List<Dictionary<string, object>> GetTemporaryCardsToSend() {
		List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
		if (temporaryCharacters == null) return list;
		foreach (CardInDeck c in temporaryCharacters) {
			list.Add(new Dictionary<string, object> { { "id", c.ID }, { "level", c.Level }, { "state", c.State ?? "" } });
		}
		return list;
	}

	/// <summary>Whether the deck already uses every owned copy of the card at this level and state.</summary>
	public bool AlreadyHasMax(int cardID, int level, string state, int owned) {
		if (temporaryCharacters == null) return false;
		return temporaryCharacters.Count(c => c.ID == cardID && c.Level == level && (c.State ?? "") == (state ?? "")) >= owned;
	}

	/// <summary>
	/// After an evolution or devolution of the card, the slots whose level is no longer owned move
	/// to the highest level still owned in their state.
	/// </summary>
	public void ReconcileOwnedLevels(Card card) {
		if (card == null || card.CollectionData == null) return;
		foreach (List<CardInDeck> list in new[] { temporaryCharacters, cards }) {
			if (list == null) continue;
			foreach (CardInDeck c in list) {
				if (c.ID != card.ID || card.CollectionData.GetOwnedForLevel(c.Level, c.State) > 0) continue;
				if (card.CollectionData.GetOwnedForState(c.State) > 0) c.Level = card.CollectionData.GetHighestOwnedForState(c.State);
			}
		}
	}
}
