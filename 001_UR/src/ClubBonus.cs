using System;

/// <summary>
/// A bonus a club has bought: its effect, level, whether it is on, and when it ends (0: permanent).
/// </summary>
public class ClubBonus : ServerObject {
	private string name;
	private string description;
	private int effectID;
	private int level;
	private bool isEnabled;
	private long endTimestamp;

	public string Name { get { return name; } }
	public string Description { get { return description; } }
	public int EffectID { get { return effectID; } }
	public int Level { get { return level; } }
	public bool IsEnabled { get { return isEnabled; } }
	public long EndTimestamp { get { return endTimestamp; } }

	public ClubBonus(Data data) {
		SetData(data);
	}
}
