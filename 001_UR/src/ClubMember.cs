using System;
using System.Collections.Generic;

/// <summary>
/// A member of a club (clubs.members): the player, the grade held and whether they take part in
/// the wars.
/// </summary>
public class ClubMember : ServerObject {
	private Player player;
	private int clubID;
	private int gradeID;
	private string grade;
	private bool isPlayingWars;

	public Player Player { get { return player; } }
	public int ClubID { get { return clubID; } }
	public int GradeID { get { return gradeID; } }
	public string GradeString { get { return grade ?? ""; } }
	public bool IsPlayingWars { get { return isPlayingWars; } set { isPlayingWars = value; } }

	public ClubMember(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("player", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			player = new Player(new Data(value));
		}
	}
}
