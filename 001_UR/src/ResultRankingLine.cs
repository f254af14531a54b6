using System;
using System.Collections.Generic;

/// <summary>
/// A line of a short ranking (rankings.getShort, a fight result): the player, rank, score,
/// league and number of matches.
/// </summary>
public class ResultRankingLine : ServerObject {
	private Player player;
	private int rank;
	private int score;
	private int league;
	private int nbMatches;

	public Player Player { get { return player; } }
	public int Rank { get { return rank; } }
	public int Score { get { return score; } }
	public int League { get { return league; } }
	public int NbMatches { get { return nbMatches; } }

	public ResultRankingLine(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("player", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			player = new Player(new Data(value));
		}
	}
}
