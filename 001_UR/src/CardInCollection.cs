using System;

/// <summary>
/// One owned copy (or group of copies) of a collection card: the card, a level, a state and,
/// for numbered editions, the serial of the copy.
/// </summary>
public class CardInCollection {
	private Card card;
	private int level;
	private string state;
	private int serial;

	public Card Card { get { return card; } }
	public int Level { get { return level; } }
	public string State { get { return state; } }
	public int Serial { get { return serial; } }

	public CardInCollection(Card card, int level, string state, int serial = 0) {
		this.card = card;
		this.level = level;
		this.state = state ?? "";
		this.serial = serial;
	}

	public CardEvo GetEvo() {
		return card != null ? card.GetEvo(level) : null;
	}
}
