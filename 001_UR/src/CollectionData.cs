using System;
using System.Collections.Generic;

/// <summary>
/// The copies the player owns of one character, counted per state and level. The reply holds
/// them under "owned" as { state: { level: count } } ("" is the normal state).
/// </summary>
public class CollectionData : ServerObject {
	private int id;
	private Dictionary<string, Dictionary<int, int>> owned = new Dictionary<string, Dictionary<int, int>>();

	public int ID { get { return id; } }

	public int TotalOwned {
		get {
			int total = 0;
			foreach (Dictionary<int, int> levels in owned.Values) foreach (int count in levels.Values) total += count;
			return total;
		}
	}

	public CollectionData(Data data) {
		SetData(data);
	}

	/// <summary>A new payload replaces the owned copies whole.</summary>
	public override void SetData(Data data) {
		if (data != null && data.Exist("owned")) owned = new Dictionary<string, Dictionary<int, int>>();
		base.SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("owned", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			foreach (KeyValuePair<string, object> state in (Dictionary<string, object>)value) {
				Dictionary<string, object> levels = state.Value as Dictionary<string, object>;
				if (levels == null) continue;
				foreach (KeyValuePair<string, object> level in levels) {
					int lvl;
					if (int.TryParse(level.Key, out lvl) && level.Value != null) AddOwned(lvl, state.Key, Convert.ToInt32(level.Value));
				}
			}
		}
	}

	public int GetOwnedForLevel(int level, string state) {
		Dictionary<int, int> levels;
		int count;
		return owned.TryGetValue(state ?? "", out levels) && levels.TryGetValue(level, out count) ? count : 0;
	}

	public int GetOwnedForState(string state) {
		Dictionary<int, int> levels;
		int total = 0;
		if (owned.TryGetValue(state ?? "", out levels)) foreach (int count in levels.Values) total += count;
		return total;
	}

	/// <summary>The levels with at least one copy in the state, lowest first.</summary>
	public List<int> GetLevelsOwnedForState(string state) {
		List<int> list = new List<int>();
		Dictionary<int, int> levels;
		if (owned.TryGetValue(state ?? "", out levels)) foreach (KeyValuePair<int, int> kv in levels) if (kv.Value > 0) list.Add(kv.Key);
		list.Sort();
		return list;
	}

	/// <summary>The lowest owned level in the state, 1 when none is owned.</summary>
	public int GetLowestOwnedForState(string state) {
		List<int> levels = GetLevelsOwnedForState(state);
		return levels.Count > 0 ? levels[0] : 1;
	}

	/// <summary>The highest owned level in the state, 1 when none is owned.</summary>
	public int GetHighestOwnedForState(string state) {
		List<int> levels = GetLevelsOwnedForState(state);
		return levels.Count > 0 ? levels[levels.Count - 1] : 1;
	}

	/// <summary>The last state of RarityConfig.STATES with a copy owned, null when nothing is owned.</summary>
	public string GetHighestStateOwned() {
		string highest = null;
		foreach (string state in RarityConfig.STATES) if (GetOwnedForState(state) > 0) highest = state;
		return highest;
	}

	public void AddOwned(int level, string state, int quantity) {
		Dictionary<int, int> levels;
		if (!owned.TryGetValue(state ?? "", out levels)) owned[state ?? ""] = levels = new Dictionary<int, int>();
		int count;
		levels.TryGetValue(level, out count);
		levels[level] = count + quantity;
	}

	/// <summary>Removes copies, never going below zero.</summary>
	public void RemoveFromOwned(int level, string state, int quantity) {
		Dictionary<int, int> levels;
		int count;
		if (owned.TryGetValue(state ?? "", out levels) && levels.TryGetValue(level, out count)) levels[level] = Math.Max(0, count - quantity);
	}
}
