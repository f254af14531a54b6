/*
 * Holds the outcome of one battle. The caller passes both Player objects, and SetData then fills
 * the result, score, rewards, in-battle player states and ranking. Every key also goes to the base
 * handling afterwards. The mission and club war progress lists start empty, while rewards and
 * ranking stay null until their keys arrive.
 */
using System;
using System.Collections.Generic;

public class Result : ServerObject {
	/**
	 * Attributes
	 */
	protected string result;
	protected string score;
	protected string scoreDiff;
	protected bool byKo;
	protected Player player;
	protected Player opponent;
	protected PlayerInBattle playerInBattle;
	protected PlayerInBattle opponentInBattle;
	protected List<Reward> rewards;
	protected List<PlayerMission> missionsProgressed = new List<PlayerMission>();
	protected List<ClubWarObjective> clubWarObjectivesProgressed = new List<ClubWarObjective>();
	protected List<ResultRankingLine> resultRanking;
	/// <summary>
	/// Stays -1 unless the data sets it.
	/// </summary>
	protected int nextTutorialNPCID = -1;

	/**
	 * Getters
	 */
	public string GameResult { get { return result; } }
	public string Score { get { return score; } }
	public string ScoreDiff { get { return scoreDiff; } }
	public bool ByKo { get { return byKo; } }
	public Player Player { get { return player; } }
	public Player Opponent { get { return opponent; } }
	public PlayerInBattle PlayerInBattle { get { return playerInBattle; } }
	public PlayerInBattle OpponentInBattle { get { return opponentInBattle; } }
	public List<Reward> Rewards { get { return rewards; } }
	public List<PlayerMission> MissionsProgressed {
		get { return missionsProgressed; }
		set { missionsProgressed = value; }
	}
	public List<ClubWarObjective> ClubWarObjectivesProgressed { get { return clubWarObjectivesProgressed; } }
	public List<ResultRankingLine> ResultRanking { get { return resultRanking; } }
	public int NextTutorialNPCID { get { return nextTutorialNPCID; } }

	/**
	 * Constructor
	 */
	public Result (Data data, Player p, Player o) {
		// Set before SetData. The player and opponent keys fill PlayerInBattle and
		// OpponentInBattle instead, so both kinds of player object are kept.
		player = p;
		opponent = o;

		SetData(data);
	}

	/**
	 * Specific set data
	 */
	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("rewards", StringComparison.OrdinalIgnoreCase)) {
			rewards = new List<Reward>();
			// Each rewards key replaces the whole list rather than adding to it.
			foreach (object obj in value as List<object>) {
				rewards.Add(new Reward(new Data(obj)));
			}
		} else if (key.Equals("player", StringComparison.OrdinalIgnoreCase)) {
			playerInBattle = new PlayerInBattle(new Data(value));
		} else if (key.Equals("opponent", StringComparison.OrdinalIgnoreCase)) {
			opponentInBattle = new PlayerInBattle(new Data(value));
		} else if (key.Equals("ranking", StringComparison.OrdinalIgnoreCase)) {
			// A null ranking leaves ResultRanking as it was, which is null if it was never set.
			if (value != null) {
				resultRanking = new List<ResultRankingLine>();
				foreach (object obj in value as List<object>) {
					resultRanking.Add(new ResultRankingLine(new Data(obj)));
				}
			}
		}

		base.SetSpecificData(key, value);
	}
}
