using System;

/// <summary>
/// The signed-in player's own line in a rift ranking.
/// </summary>
public class PlayerRankingLine : ServerObject {
	private int rank;
	private long score;

	public int Rank { get { return rank; } }
	public long Score { get { return score; } }

	public PlayerRankingLine(Data data) {
		SetData(data);
	}
}
