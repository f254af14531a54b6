using System;

/// <summary>
/// The signed-in player's own line in a rift ranking.
/// </summary>
public class PlayerRankingLine : ServerObject {
	private int rank;
	private int score;

	public int Rank { get { return rank; } }
	public int Score { get { return score; } }

	public PlayerRankingLine(Data data) {
		SetData(data);
	}
}
