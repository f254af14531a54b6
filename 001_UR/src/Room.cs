using System;
using System.Collections.Generic;

/// <summary>
/// A room of a battle rule (a mode): where players of a level range meet, possibly with a deck
/// format and opening hours (startTime / endTime, 0 when always open).
/// </summary>
public class Room : ServerObject {
	private long id;
	private string name;
	private string description;
	private int idBattleRule;
	private int idDeckFormat;
	private DeckFormat deckFormat;
	private int minLevel;
	private int maxLevel;
	private long startTime;
	private long endTime;

	public long ID { get { return id; } }
	public string Name { get { return name ?? ""; } }
	public string Description { get { return description; } }
	public int IDBattleRule { get { return idBattleRule; } }
	public int IDDeckFormat { get { return idDeckFormat; } }
	public DeckFormat DeckFormat { get { return deckFormat; } }
	/// <summary>0 is no bound.</summary>
	public int MinLevel { get { return minLevel; } }
	public int MaxLevel { get { return maxLevel; } }
	public long StartTime { get { return startTime; } }
	public long EndTime { get { return endTime; } }
	public bool IsUpcoming { get { return startTime > AcuteUtils.Timestamp; } }
	public long SecondsUntilStart { get { return Math.Max(0, startTime - AcuteUtils.Timestamp); } }
	public long SecondsUntilEnd { get { return Math.Max(0, endTime - AcuteUtils.Timestamp); } }

	public Room(Data data) {
		SetData(data);
	}

	/// <summary>Whether a player of this level may enter (a bound of 0 is no bound).</summary>
	public bool IsLevelAllowed(int level) {
		return (minLevel <= 0 || level >= minLevel) && (maxLevel <= 0 || level <= maxLevel);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("deckFormat", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			deckFormat = new DeckFormat(new Data(value));
		}
	}
}
