using System;

/// <summary>
/// A character as the market lists it: the collection card of that ID with the level and state
/// of the listing it stands for.
/// </summary>
public class CardInMarket : Card {
	private int level;
	private string state = "";

	/// <summary>The listing's level; the top level until one is given.</summary>
	public int Level { get { return level > 0 ? level : levelMax; } set { level = value; } }
	public string State { get { return state; } set { state = value ?? ""; } }

	public CardInMarket(int id) : base(id) {
		Card known;
		// The collection card carries the owned copies and the market figures of the character.
		if (CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out known)) {
			CopyFieldsFrom(known);
		}
	}

	public override CardEvo GetEvo() {
		return GetEvo(Level);
	}
}
