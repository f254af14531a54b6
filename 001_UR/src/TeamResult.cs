/*
 * Holds one team's life and player results from a team battle result. Each players key builds a
 * fresh list of PlayerInTeamResult, and every key then goes to the base handling.
 */
using System;
using System.Collections.Generic;

public class TeamResult : ServerObject {
	/**
	 * Attributes
	 */
	private int id;
	private int life;
	private List<PlayerInTeamResult> players;

	/**
	 * Getters
	 */
	public int ID { get { return id; } }
	public int Life { get { return life; } }
	public List<PlayerInTeamResult> Players { get { return players; } }

	/**
	 * Constructor
	 */
	public TeamResult (Data data) {
		SetData(data);
	}

	/**
	 * Set data specific
	 */
	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("players", StringComparison.OrdinalIgnoreCase)) {
			// Replaces any earlier list rather than adding to it.
			players = new List<PlayerInTeamResult>();
			foreach (object obj in value as List<object>) {
				players.Add(new PlayerInTeamResult(new Data(obj)));
			}
		}

		base.SetSpecificData(key, value);
	}
}
