/*
 * Holds one ranking page read from a Data object. SetSpecificData builds a RankedPlayer for each
 * list entry, a PlayerRankingData for the signed-in player and a RankedPlayer for their club,
 * matching keys regardless of case.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A page of a ranking (rankings.get): the ranked players, and where the signed-in player and
/// their club stand.
/// </summary>
public class RankingData : ServerObject {
	private List<RankedPlayer> rankedPlayers = new List<RankedPlayer>();
	private PlayerRankingData playerRankingData;
	/// <summary>
	/// The club's standing reuses RankedPlayer, so it carries Player's fields along with rank,
	/// score and league.
	/// </summary>
	private RankedPlayer clubRankingData;

	public List<RankedPlayer> RankedPlayers { get { return rankedPlayers; } }
	public PlayerRankingData PlayerRankingData { get { return playerRankingData; } }
	public RankedPlayer ClubRankingData { get { return clubRankingData; } }

	public RankingData(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		// A rankedPlayers value that is not a list is skipped, and the earlier list is kept.
		if (key.Equals("rankedPlayers", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			rankedPlayers = new List<RankedPlayer>();
			foreach (object o in (List<object>)value) rankedPlayers.Add(new RankedPlayer(new Data(o)));
		}
		else if (key.Equals("playerRankingData", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			playerRankingData = new PlayerRankingData(new Data(value));
		}
		else if (key.Equals("clubRankingData", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			clubRankingData = new RankedPlayer(new Data(value));
		}
	}
}
