using System;

/// <summary>
/// Where the signed-in player stands in a ranking.
/// </summary>
public class PlayerRankingData : ServerObject {
	private int rank;
	private int score;
	private int league;

	public int Rank { get { return rank; } }
	public int Score { get { return score; } }
	public int League { get { return league; } }

	public PlayerRankingData(Data data) {
		SetData(data);
	}
}
