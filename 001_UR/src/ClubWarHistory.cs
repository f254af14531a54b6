/*
 * Builds a finished war from data, making a Club for each side and comparing the two scores to
 * give the result.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A war that is over (clubwars.history): the two clubs, their scores and whether it ended level.
/// </summary>
public class ClubWarHistory : ServerObject {
	private Club attackingClub;
	private Club defendingClub;
	private long attackerScore;
	private long defenderScore;
	private bool endedLevel;

	public Club AttackingClub { get { return attackingClub; } }
	public Club DefendingClub { get { return defendingClub; } }
	public bool EndedLevel { get { return endedLevel; } }

	public ClubWarHistory(Data data) {
		SetData(data);
	}

	/// <summary>
	/// The comparison is strictly greater: on a tie, such as 120 against 120, this returns false,
	/// the same as a defender win.
	/// </summary>
	public bool AttackersWon() {
		return attackerScore > defenderScore;
	}

	/// <summary>
	/// A club value that is not an object is skipped, which leaves that club null.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("attackingClub", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			attackingClub = new Club(new Data(value));
		}
		else if (key.Equals("defendingClub", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			defendingClub = new Club(new Data(value));
		}
	}
}
