/*
 * Holds one team in a team battle: its players, average score and forfeit time, plus the
 * TeamBattle it belongs to when the data includes one. Membership checks compare player IDs with
 * the local player from PlayerMng.
 */
using System;
using System.Collections.Generic;

public class Team : ServerObject {
	private int id;
	private int averageScore;
	private List<PlayerInTeamBattle> players;
	private long timestampLastForfeit;
	private int manualTeam;
	private TeamBattle teamBattle;

	public int ID { get { return id; } }
	public int AverageScore { get { return averageScore; } }
	public List<PlayerInTeamBattle> Players { get { return players; } }
	public long TimestampLastForfeit { get { return timestampLastForfeit; } }
	/// <summary>
	/// True for any positive value.
	/// </summary>
	public bool IsManualTeam { get { return manualTeam > 0; } }
	public TeamBattle TeamBattle { get { return teamBattle; } set { teamBattle = value; } }

	public Team(Data data) {
		if (!data.Exist("teamBattle"))
			teamBattle = null;
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("players", StringComparison.OrdinalIgnoreCase)) {
			players = new List<PlayerInTeamBattle>();
			foreach (object obj in value as List<object>) {
				players.Add(new PlayerInTeamBattle(new Data(obj)));
			}
		} else if (key.Equals("teamBattle", StringComparison.OrdinalIgnoreCase)) {
			Data data = new Data(value);
			// Update : if same TB, just update data
			if (teamBattle != null && teamBattle.ID == data.Get<int>("id")) {
				teamBattle.SetData(data);
			} else {
				teamBattle = new TeamBattle(data);
			}
		}

		base.SetSpecificData(key, value);
	}

	public bool IsPlayerLeader() {
		if (players == null)
			return false;
		foreach (PlayerInTeamBattle player in players)
			if (player.IsLeader && player.ID == PlayerMng.Instance.Player.ID)
				return true;
		return false;
	}

	public bool IsEveryoneReady() {
		// A null list gives false, but an empty list gives true because no player fails the check.
		if (players == null)
			return false;
		foreach (PlayerInTeamBattle ptb in players)
			if (!ptb.IsReady)
				return false;
		return true;
	}
}
