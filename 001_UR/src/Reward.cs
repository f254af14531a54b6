using System;
using System.Collections.Generic;

/// <summary>
/// One prize: a type ("clintz", "credits", "xp", "sticker", "character"...), an amount or ID, and
/// the character won when the type is a card.
/// </summary>
public class Reward : ServerObject {
	private string type;
	private long value;
	private CardInReward card;

	public string Type { get { return type; } }
	/// <summary>The amount won, or the ID of the sticker won.</summary>
	public long Value { get { return value; } }
	public CardInReward Card { get { return card; } }

	public Reward(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if ((key.Equals("character", StringComparison.OrdinalIgnoreCase) || key.Equals("card", StringComparison.OrdinalIgnoreCase)) && value is Dictionary<string, object>) {
			card = new CardInReward(new Data(value));
		}
	}
}
