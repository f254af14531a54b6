using System;
using System.Collections.Generic;

/// <summary>
/// A battle rule, i.e. a game mode (ID from ModesConfig), with its level range and its rooms
/// (rooms.get), and the player's standing in it (rooms.playerData).
/// </summary>
public class BattleRule : ServerObject
{
	/// <summary>
	/// The player's data in a mode, e.g. the current survivor streak.
	/// </summary>
	public class RulePlayerData : ServerObject
	{
		private int idBattleRule;
		private int score;

		public int IDBattleRule { get { return idBattleRule; } }
		public int Score { get { return score; } }

		public RulePlayerData(Data data) { SetData(data); }

		public void SetScore(int value) { score = value; }
	}

	private int id;
	private string name;
	private int minLevel;
	private int maxLevel;
	private List<Room> rooms = new List<Room>();

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public int MinLevel { get { return minLevel; } }
	/// <summary>
	/// 0 or less means no cap.
	/// </summary>
	public int MaxLevel { get { return maxLevel; } }
	public List<Room> Rooms { get { return rooms; } }
	public RulePlayerData PlayerData { get; set; }

	/// <summary>
	/// The room that runs on a schedule: the first one still to open, else the first room.
	/// </summary>
	public Room ScheduledRoom
	{
		get
		{
			Room upcoming = rooms.Find(r => r.IsUpcoming);
			return upcoming ?? (rooms.Count > 0 ? rooms[0] : null);
		}
	}

	public BattleRule(Data data)
	{
		SetData(data);
	}

	/// <summary>
	/// A mode known by its ID only (no room), e.g. to show an event that is not running.
	/// </summary>
	public BattleRule(int id)
	{
		this.id = id;
	}

	/// <summary>
	/// The server's name, else the mode's name.
	/// </summary>
	public string GetDisplayName()
	{
		return !string.IsNullOrEmpty(name) ? name : ModesConfig.GetModeName(id);
	}

	protected override void SetSpecificData(string key, object value)
	{
		if (key.Equals("rooms", StringComparison.OrdinalIgnoreCase) && value is List<object> list)
		{
			rooms = new List<Room>();
			foreach (object r in list) rooms.Add(new Room(new Data(r)));
		}
	}
}
