/*
 * One side of a war built from data. SetSpecificData builds the nested club and the objectives,
 * making each objective from its own data entry.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// One side of a club war: the club, its score and its objectives.
/// </summary>
public class ClubInWarData : ServerObject {
	private Club club;
	private long score;
	/// <summary>
	/// Starts empty and is only ever replaced by a new list, so it is never null, even when the
	/// data has no objectives.
	/// </summary>
	private List<ClubWarObjective> objectivesList = new List<ClubWarObjective>();

	public Club Club { get { return club; } }
	public long Score { get { return score; } }
	public List<ClubWarObjective> ObjectivesList { get { return objectivesList; } }

	public ClubInWarData(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		// A club value that is not an object is ignored, which leaves Club null.
		if (key.Equals("club", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			club = new Club(new Data(value));
		}
		else if (key.Equals("objectivesList", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			objectivesList = new List<ClubWarObjective>();
			foreach (object objective in (List<object>)value) objectivesList.Add(new ClubWarObjective(new Data(objective)));
		}
	}
}
