using System;
using System.Collections.Generic;

/// <summary>
/// A timed boost on a character (characters.getBoosters): xp, clintz or battle points
/// ("bpoints") multiplied in the listed battle rules until the end timestamp.
/// </summary>
public class CardBoost : ServerObject {
	private int characterID;
	private string boostType;
	private float multiplier;
	private long endTimestamp;
	private List<string> battlerules;

	public int CharacterID { get { return characterID; } }
	public string BoostType { get { return boostType; } }
	public float Multiplier { get { return multiplier; } }
	public long EndTimestamp { get { return endTimestamp; } }
	public List<string> Battlerules { get { return battlerules; } }

	public CardBoost(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("battlerules", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			battlerules = new List<string>();
			foreach (object rule in (List<object>)value) if (rule != null) battlerules.Add(rule.ToString());
		}
	}
}
