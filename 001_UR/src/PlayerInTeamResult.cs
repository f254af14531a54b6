using System;
using System.Collections.Generic;

/// <summary>
/// A player in the result of a team battle: the new score and the rewards won.
/// </summary>
public class PlayerInTeamResult : ServerObject {
	private int id;
	private int newScore;
	private List<Reward> rewards = new List<Reward>();

	public int ID { get { return id; } }
	public int NewScore { get { return newScore; } }
	public List<Reward> Rewards { get { return rewards; } }

	public PlayerInTeamResult(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			rewards = new List<Reward>();
			foreach (object o in (List<object>)value) rewards.Add(new Reward(new Data(o)));
		}
	}
}
