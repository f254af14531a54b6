using System;
using System.Collections.Generic;

/// <summary>
/// The player's progress on a mission: the mission, the quantity reached, whether it is done, the
/// progress made since the last look, and its prizes.
/// </summary>
public class PlayerMission : ServerObject {
	private Mission mission;
	private int quantity;
	private bool isDone;
	private int progressSinceLastUpdate;
	private List<Reward> missionPrizes;
	private List<string> prizesDescription;

	public Mission Mission { get { return mission; } }
	public int Quantity { get { return quantity; } }
	public bool IsDone { get { return isDone; } }
	public int ProgressSinceLastUpdate { get { return progressSinceLastUpdate; } }
	public List<Reward> MissionPrizes { get { return missionPrizes; } }
	/// <summary>The prizes as lines of text, for missions whose prizes are not sent as rewards.</summary>
	public List<string> PrizesDescription { get { return prizesDescription; } }

	public PlayerMission(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("mission", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			mission = new Mission(new Data(value));
		}
		else if (key.Equals("missionPrizes", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			missionPrizes = new List<Reward>();
			foreach (object prize in (List<object>)value) missionPrizes.Add(new Reward(new Data(prize)));
		}
		else if (key.Equals("prizesDescription", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			prizesDescription = new List<string>();
			foreach (object prize in (List<object>)value) if (prize != null) prizesDescription.Add(prize.ToString());
		}
	}
}
