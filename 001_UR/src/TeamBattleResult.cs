/*
 * Holds a finished team battle's winning team ID and its per-team results. The teams list is
 * rebuilt from each teams key before the base handling runs.
 */
using System;
using System.Collections.Generic;

public class TeamBattleResult : ServerObject {
	/**
	 * Attributes
	 */
	private int winningTeamID;
	private List<TeamResult> teams;

	/**
	 * Getters
	 */
	public int WinningTeamID { get { return winningTeamID; } }
	public List<TeamResult> Teams { get { return teams; } }

	/**
	 * Constructor
	 */
	public TeamBattleResult (Data data) {
		SetData(data);
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("teams", StringComparison.OrdinalIgnoreCase)) {
			teams = new List<TeamResult>();
			foreach (object obj in value as List<object>) {
				teams.Add(new TeamResult(new Data(obj)));
			}
		}
		base.SetSpecificData(key, value);
	}

	/**
	 * Has won
	 */
	public bool HasWon () {
		// Finds the team holding the local player and compares its ID with winningTeamID. Returns
		// false when the player is in no team.
		foreach (TeamResult t in teams) {
			foreach (PlayerInTeamResult p in t.Players) {
				if (p.ID == PlayerMng.Instance.Player.ID)
					return winningTeamID == t.ID;
			}
		}

		return false;
	}

	/**
	 * Get player in result
	 */
	public PlayerInTeamResult GetPlayerInResult () {
		// Returns null when the local player appears in no team.
		foreach (TeamResult t in teams) {
			foreach (PlayerInTeamResult p in t.Players) {
				if (p.ID == PlayerMng.Instance.Player.ID)
					return p;
			}
		}

		return null;
	}
}
