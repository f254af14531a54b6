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
}
