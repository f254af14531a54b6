using System;
using System.Collections.Generic;

/// <summary>
/// A legendary character offered in the shop for credits, at a level and state.
/// </summary>
public class LegendaryOfferCard : ServerObject {
	private int id;
	private int costInCredits;
	private int level;
	private string state = "";
	private Card card;

	public int ID { get { return id; } }
	public int CostInCredits { get { return costInCredits; } }
	public int Level { get { return level; } }
	public string State { get { return state; } }
	public Card Card { get { return card; } }

	public LegendaryOfferCard(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("character", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			card = ShopContent.Characters(new List<object> { value })[0];
		}
	}
}
