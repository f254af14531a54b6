/// <summary>
/// The game modes by battle rule ID (BattleRule.ID, Room.IDBattleRule), their ranking code names
/// and display names, and the EFC leagues.
/// </summary>
public static class ModesConfig
{
	public const int TUTORIAL = 1;
	public const int TRAINING = 2;
	public const int FREE_FIGHT = 3;
	public const int EFC = 4;
	public const int SURVIVOR = 5;
	public const int TOURNEY = 6;
	public const int SLOT = 7;
	public const int TEAM_DRAFT = 8;
	public const int EVENTS = 9;
	public const int COLISEUM = 10;
	public const int GRINDHOUSE = 11;
	public const int RIFT = 12;

	/// <summary>
	/// The code name the server uses for the mode (rankings, site pages); "" for an unknown mode.
	/// </summary>
	public static string GetModeCodeName(int mode)
	{
		switch (mode)
		{
			case TUTORIAL: return "tutorial";
			case TRAINING: return "training";
			case FREE_FIGHT: return "freefight";
			case EFC: return "efc";
			case SURVIVOR: return "survivor";
			case TOURNEY: return "tourney";
			case SLOT: return "slot";
			case TEAM_DRAFT: return "teamdraft";
			case EVENTS: return "events";
			case COLISEUM: return "coliseum";
			case GRINDHOUSE: return "grindhouse";
			case RIFT: return "rift";
			default: return "";
		}
	}

	public static string GetModeName(int mode)
	{
		switch (mode)
		{
			case TUTORIAL: return T._("Tutorial");
			case TRAINING: return T._("Training");
			case FREE_FIGHT: return T._("Free Fight");
			case EFC: return T._("EFC");
			case SURVIVOR: return T._("Survivor");
			case TOURNEY: return T._("Tourney");
			case SLOT: return T._("Slot");
			case TEAM_DRAFT: return T._("Team Draft");
			case EVENTS: return T._("Events");
			case COLISEUM: return T._("Coliseum");
			case GRINDHOUSE: return T._("Grindhouse");
			case RIFT: return T._("Rift");
			default: return "";
		}
	}

	static readonly string[] EFC_LEAGUES = { "", "Bronze", "Silver", "Gold", "Platinum", "Diamond", "Master", "Legend" };

	/// <summary>
	/// League 1 is the lowest; 0 or an unknown league gives "".
	/// </summary>
	public static string GetEFCLeagueName(int league)
	{
		return league > 0 && league < EFC_LEAGUES.Length ? T._(EFC_LEAGUES[league]) : "";
	}
}
