using System;

/// <summary>
/// A player (or a club, for club rankings) in a ranking page: the player's data with the rank,
/// the score and the league reached.
/// </summary>
public class RankedPlayer : Player {
	private int rank;
	private int score;
	private int league;

	public int Rank { get { return rank; } }
	public int Score { get { return score; } }
	public int League { get { return league; } }

	public RankedPlayer(Data data) : base(data) { }
}
