/*
 * Builds a war from data by turning the attacker and defender entries into ClubInWarData sides.
 * Each side carries its own club, score and objectives.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A club war (clubwars.list, clubwars.current): both sides and its state (1 preparation,
/// 2 ongoing, 3 rest).
/// </summary>
public class ClubWar : ServerObject {
	private int id;
	private int stateID;
	private ClubInWarData attackerData;
	private ClubInWarData defenderData;

	public int ID { get { return id; } }
	public int StateID { get { return stateID; } }
	public ClubInWarData AttackerData { get { return attackerData; } }
	public ClubInWarData DefenderData { get { return defenderData; } }

	public ClubWar(Data data) {
		SetData(data);
	}

	/// <summary>
	/// Each side is built only when its value is an object. A missing or malformed side stays null,
	/// so readers of AttackerData and DefenderData must check for null.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("attackerData", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			attackerData = new ClubInWarData(new Data(value));
		}
		else if (key.Equals("defenderData", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			defenderData = new ClubInWarData(new Data(value));
		}
	}
}
