using System;
using System.Collections.Generic;

/// <summary>
/// A day of the advent calendar (advent.get): its rewards, open or not yet, claimed or not.
/// </summary>
public class RewardsCalendarDay : ServerObject {
	private string id;
	private bool available;
	private bool claimed;
	private List<Reward> rewards = new List<Reward>();

	/// <summary>The day as its date ("2026-12-05").</summary>
	public string ID { get { return id; } }
	public bool Available { get { return available; } }
	public bool Claimed { get { return claimed; } }
	public List<Reward> Rewards { get { return rewards; } }

	public RewardsCalendarDay(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			rewards = new List<Reward>();
			foreach (object o in (List<object>)value) rewards.Add(new Reward(new Data(o)));
		}
	}
}
