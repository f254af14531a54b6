using System;

/// <summary>
/// A line of a rift ranking: the player's look (name, picture, frame, certification), club name,
/// grade, level, league, rank and score.
/// </summary>
public class RankingLine : ServerObject {
	private int id;
	private string name;
	private string pictureURL;
	private string avatarFrame;
	private int certificationLevel;
	private string club;
	private string grade;
	private int level;
	private int league;
	private int rank;
	private int score;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public string PictureURL { get { return pictureURL; } }
	public string AvatarFrame { get { return avatarFrame; } }
	public int CertificationLevel { get { return certificationLevel; } }
	/// <summary>The name of the player's club.</summary>
	public string Club { get { return club; } }
	public string Grade { get { return grade; } }
	public int Level { get { return level; } }
	public int League { get { return league; } }
	public int Rank { get { return rank; } }
	public int Score { get { return score; } }

	public RankingLine(Data data) {
		SetData(data);
	}
}
