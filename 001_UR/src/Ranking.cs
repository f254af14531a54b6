/*
 * Holds a rift ranking read from a Data object: SetSpecificData builds one RankingLine per list
 * entry and the player's own line from a dictionary.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A rift ranking: its lines and the signed-in player's own line.
/// </summary>
public class Ranking : ServerObject {
	private List<RankingLine> rankingLines = new List<RankingLine>();
	private PlayerRankingLine playerRankingLine;

	public List<RankingLine> RankingLines { get { return rankingLines; } }
	public PlayerRankingLine PlayerRankingLine { get { return playerRankingLine; } }

	public Ranking(Data data) {
		SetData(data);
	}

	/// <summary>
	/// Keys match regardless of case. A value of the wrong shape is skipped and leaves its field as
	/// it was.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("rankingLines", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			rankingLines = new List<RankingLine>();
			foreach (object o in (List<object>)value) rankingLines.Add(new RankingLine(new Data(o)));
		}
		else if (key.Equals("playerRankingLine", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			playerRankingLine = new PlayerRankingLine(new Data(value));
		}
	}
}
