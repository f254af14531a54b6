using System;

/// <summary>
/// A character placed in a deck, at a given level and state (collections.decks "characters").
/// </summary>
public class CardInDeck : Card {
	private int level;
	private string state = "";

	public int Level { get { return level; } set { level = value; } }
	public string State { get { return state; } set { state = value ?? ""; } }

	public CardInDeck(Data data) : base(data) {
		if (state == null) state = "";
		Card known;
		// The owned copies and market prices that the card views read (CardPrefab, the team draft's sorts): the
		// collection card's, else the (empty) figures of this data.
		if (CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out known)
			&& known.CollectionData != null && known.MarketData != null) {
			CollectionData = known.CollectionData;
			MarketData = known.MarketData;
		} else {
			CollectionData = new CollectionData(data);
			MarketData = new MarketData(data);
		}
	}

	/// <summary>A copy of the given card, placed at its lowest level in the normal state until set.</summary>
	public CardInDeck(Card card) {
		CopyFieldsFrom(card);
		level = card.LevelMin;
		state = "";
	}

	public override CardEvo GetEvo() {
		return GetEvo(level);
	}

	/// <summary>A collection copy is this deck card when it is the same character at the same level and state.</summary>
	public override bool Equals(object obj) {
		CardInCollection owned = obj as CardInCollection;
		if (owned == null) return base.Equals(obj);
		return owned.Card != null && owned.Card.ID == ID && owned.Level == level && (owned.State ?? "") == state;
	}

	public override int GetHashCode() {
		return base.GetHashCode();
	}
}
