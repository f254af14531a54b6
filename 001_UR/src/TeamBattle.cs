/*
 * Tracks a team battle: its teams and their players, its battle IDs, whose turn it is, step
 * timing, tips, and a result once one arrives. SetData rebuilds teams, battle IDs and the result
 * as new objects. The tip lists made in the constructor survive those updates. Most lookups walk
 * every team's players and compare IDs with the local player from PlayerMng, so teams must have
 * been received before they are called.
 */
using System.Collections.Generic;
using System;

public class TeamBattle : ServerObject {
	private int id;
	private int dateCreation;
	private int idRoom;
	private int step;
	private int idPlayerStepTurn;

	private List<Team> teams;
	private List<int> idsBattles;
	private int idBattleTurn;
	private int timeLastUpdate; // Is the timestamp of the last time the battle was updated
	private int timeRunning;
	private int timeStepMax;
	private TeamBattleResult result;
	private int watchingIDBattleTurn = -1;
	private List<string> sentTips;
	private List<string> receivedTips;
	private long timestampLastForfeit;

	public int ID { get { return id; } }
	public int DateCreation { get { return dateCreation; } }
	public int RoomID { get { return idRoom; } }
	public int Step { get { return step;	} }
	public int PlayerIDStepTurn { get { return idPlayerStepTurn;	} }

	public List<Team> Teams { get { return teams; } }
	public List<int> BattlesIDs { get { return idsBattles; } }
	public int BattleTurnID { get { return idBattleTurn; } }
	/// <summary>
	/// Latches idBattleTurn the first time it is read while -1, and keeps that value after later
	/// turn changes. Setting -1 makes the next read latch again.
	/// </summary>
	public int WatchingBattleTurnID {
		get {
			if (watchingIDBattleTurn == -1)
				watchingIDBattleTurn = idBattleTurn;
			return watchingIDBattleTurn;
		}
		set {
			watchingIDBattleTurn = value;
		}
	}
	public int LastUpdateTime { get { return timeLastUpdate;	} }
	public int CurrentTimeStep {
		get {
			return timeRunning;
		}
		set {
			timeRunning = value;
		}
	}
	public int MaxTimeStep { get { return timeStepMax;	} }
	public TeamBattleResult Result { get { return result; } }

	public List<string> SentTips { get { return sentTips; } }
	public List<string> ReceivedTips { get { return receivedTips; } }
	public long TimestampLastForfeit { get { return timestampLastForfeit; } }

	public TeamBattle (Data data) {
		sentTips = new List<string>();
		receivedTips = new List<string>();
		SetData(data);
	}

	protected override void SetSpecificData (string key, object value) {
		if (key.Equals("teams", StringComparison.OrdinalIgnoreCase)) {
			teams = new List<Team>();
			foreach (object obj in value as List<object>) {
				teams.Add(new Team(new Data(obj)));
			}
		} else if (key.Equals("idsBattles", StringComparison.OrdinalIgnoreCase)) {
			idsBattles = new List<int>();
			foreach (object obj in value as List<object>) {
				// Convert.ToInt32 accepts any numeric boxed type the list holds, such as long or
				// double.
				idsBattles.Add(Convert.ToInt32(obj));
			}
		} else if (key.Equals("result", StringComparison.OrdinalIgnoreCase)) {
			result = new TeamBattleResult(new Data(value));
		}

		base.SetSpecificData(key, value);
	}

	public List<int> GetBannedClans () {
		// Collects every player's bans in first-seen order without duplicates, e.g. [3,5] and
		// [5,7] give [3,5,7].
		List<int> bannedClans = new List<int>();
		foreach (Team team in teams) {
			foreach (PlayerInTeamBattle player in team.Players) {
				foreach (int ban in player.Bans) {
					if (!bannedClans.Contains(ban))
						bannedClans.Add(ban);
				}
			}
		}
		return bannedClans;
	}

	public PlayerInTeamBattle GetPlayerInTeamBattle() {
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.ID == PlayerMng.Instance.Player.ID)
					return player;
		return null;
	}

	public PlayerInTeamBattle GetTeamMateInTeamBattle() {
		// Returns the first player in the local player's team whose ID is not the local one.
		foreach (PlayerInTeamBattle player in GetPlayerTeam().Players)
			if (player.ID != PlayerMng.Instance.Player.ID)
				return player;
		return null;
	}

	public PlayerInTeamBattle GetPlayerInTeamBattleWithID(int id) {
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.ID == id)
					return player;
		return null;
	}

	public Team GetPlayerTeam() {
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.ID == PlayerMng.Instance.Player.ID)
					return team;
		return null;
	}

	/// <summary>
	/// Returns the first team without the local player, so a player who is in no team gets the
	/// first team.
	/// </summary>
	public Team GetOpponentTeam() {
		foreach (Team team in teams) {
			bool isOpponent = true;
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.ID == PlayerMng.Instance.Player.ID)
					isOpponent = false;
			if (isOpponent)
				return team;
		}
		return null;
	}

	public PlayerInTeamBattle GetOpponentTeamSpectator(int opponentPlayingID) {
		// Returns the first opponent-team player whose ID differs from opponentPlayingID.
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in GetOpponentTeam().Players)
				if (player.ID != opponentPlayingID)
					return player;
		return null;
	}

	public int GetStepTimeLeft() {
		// Goes negative once the running time passes the maximum, e.g. 60 - 75 gives -15.
		return timeStepMax - timeRunning;
	}

	public int PlayersCount() {
		int count = 0;
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				count++;
		return count;
	}

	public int ReadyPlayersCount() {
		int count = 0;
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.IsReady)
					count++;
		return count;
	}

	public int HasDeckPlayerCount() {
		int count = 0;
		foreach (Team team in teams)
			foreach (PlayerInTeamBattle player in team.Players)
				if (player.Deck != null)
					count++;
		return count;
	}

	public bool IsTeamMate(int id) {
		// Includes the local player, so passing the local ID returns true.
		foreach (PlayerInTeamBattle player in GetPlayerTeam().Players)
			if (player.ID == id)
				return true;
		return false;
	}

	public bool ShouldShowForfeitPopup() {
		// True when some but not all of the local team have forfeited, e.g. one of two gives true
		// and two of two gives false.
		int playerForfeit = 0;
		foreach (PlayerInTeamBattle player in GetPlayerTeam().Players)
			if (player.Forfeit)
				playerForfeit++;
		if (playerForfeit > 0 && playerForfeit < GetPlayerTeam().Players.Count)
			return true;

		return false;
	}

	public bool CanForfeit() {
		// False only when the local player has already forfeited.
		foreach(PlayerInTeamBattle player in GetPlayerTeam().Players) {
			if (player.Forfeit && player.ID == PlayerMng.Instance.Player.ID)
				return false;
		}
		return true;
	}
}
