using System;
using System.Collections.Generic;

/// <summary>
/// A club (clubs.get, clubs.getOne, the "club" of a player). In the signed-in player's data,
/// gradeID is the player's grade in it (1 member ... 5 president).
/// </summary>
public class Club : ServerObject {
	private int id;
	private string name;
	private string description;
	private string country;
	private string pictureURL;
	private int level;
	private string grade;
	private int gradeID;
	private string gradeName;
	private long creationTime;
	private int forumID;
	private int totalMembers;
	private int maxMembers;
	private int minPlayerLevelRecruiting;
	private bool isRecruiting;
	private bool isPlayingWars;
	private bool availableForWar;
	private bool isInMatchmaking;
	private List<ClubBonus> bonusList;
	private Dictionary<int, List<string>> rightsByGrade;
	private List<ClubMember> clubMembers;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public string Description { get { return description; } }
	public string Country { get { return country; } }
	public int Level { get { return level; } }
	/// <summary>The name of the grade held in the club.</summary>
	public string Grade { get { return grade; } }
	public int GradeID { get { return gradeID; } }
	/// <summary>The name of the player's grade in the club (with GradeID).</summary>
	public string GradeName { get { return gradeName; } }
	public long CreationTime { get { return creationTime; } }
	public int ForumID { get { return forumID; } }
	public int TotalMembers { get { return totalMembers; } }
	public int MaxMembers { get { return maxMembers; } }
	public int MinPlayerLevelRecruiting { get { return minPlayerLevelRecruiting; } }
	public bool IsRecruiting { get { return isRecruiting; } }
	public bool IsPlayingWars { get { return isPlayingWars; } }
	/// <summary>War mode is on: the club may be matched for a war.</summary>
	public bool AvailableForWar { get { return availableForWar; } }
	public bool IsInMatchmaking { get { return isInMatchmaking; } }
	public List<ClubBonus> BonusList { get { return bonusList; } }
	/// <summary>The rights ("promote_demote", ...) of each grade ID.</summary>
	public Dictionary<int, List<string>> RightsByGrade { get { return rightsByGrade; } }
	public List<ClubMember> ClubMembers { get { return clubMembers; } set { clubMembers = value; } }

	public Club(Data data) {
		SetData(data);
	}

	public string GetPictureURL() {
		return pictureURL ?? "";
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("bonusList", StringComparison.OrdinalIgnoreCase) && value is List<object>) {
			bonusList = new List<ClubBonus>();
			foreach (object bonus in (List<object>)value) bonusList.Add(new ClubBonus(new Data(bonus)));
		}
		else if (key.Equals("rightsByGrade", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			rightsByGrade = new Dictionary<int, List<string>>();
			foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)value) {
				int gradeKey;
				if (!int.TryParse(kv.Key, out gradeKey)) continue;
				List<string> rights = new List<string>();
				if (kv.Value is List<object>) foreach (object right in (List<object>)kv.Value) if (right != null) rights.Add(right.ToString());
				rightsByGrade[gradeKey] = rights;
			}
		}
	}
}
