using System;
using System.Collections.Generic;

/// <summary>
/// The Immortal Legacy Edition lottery (shop.get "ileLottery"): the copies it may give, grouped
/// by character ID, the credits the player spent in it and its end.
/// </summary>
public class ImmortalLottery : ServerObject {
	private string banner;
	private long endTimestamp;
	private int nbSpentCredits;
	private Dictionary<int, List<ImmortalCardData>> pool = new Dictionary<int, List<ImmortalCardData>>();

	public string Banner { get { return banner; } }
	public long EndTimestamp { get { return endTimestamp; } }
	public int NBSpentCredits { get { return nbSpentCredits; } }
	public Dictionary<int, List<ImmortalCardData>> Pool { get { return pool; } }

	public ImmortalLottery(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("pool", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			pool = new Dictionary<int, List<ImmortalCardData>>();
			foreach (object o in (List<object>)value) {
				ImmortalCardData copy = new ImmortalCardData(new Data(o));
				List<ImmortalCardData> copies;
				if (!pool.TryGetValue(copy.CharacterID, out copies)) pool[copy.CharacterID] = copies = new List<ImmortalCardData>();
				copies.Add(copy);
			}
		}
	}
}
