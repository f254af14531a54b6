using System;

/// <summary>
/// The player in the missions season: the season level reached and whether rewards wait.
/// </summary>
public class SeasonPlayer : ServerObject {
	private int level;
	private bool hasUnclaimedRewards;

	public int Level { get { return level; } }
	public bool HasUnclaimedRewards { get { return hasUnclaimedRewards; } }

	public SeasonPlayer(Data data) {
		SetData(data);
	}
}
