using System;

/// <summary>
/// A character won as a reward, at its level and state, with its serial number for numbered
/// editions (immortal, rampage).
/// </summary>
public class CardInReward : Card {
	private int level;
	private string state = "";
	private int serial;

	public int Level { get { return level; } }
	public string State { get { return state; } }
	public int Serial { get { return serial; } }

	public CardInReward(Data data) : base(data) {
		if (state == null) state = "";
		Card known;
		// The collection card gives the owned copies and the market prices of the character.
		if (CardsDB.Instance != null && CardsDB.Instance.CollectionCards != null && CardsDB.Instance.CollectionCards.TryGetValue(id, out known)) {
			CollectionData = known.CollectionData;
			MarketData = known.MarketData;
			if (known.IsCardDataLoaded && (evos == null || evos.Count == 0)) SetCardData(known);
		}
	}

	public override CardEvo GetEvo() {
		return GetEvo(level);
	}
}
