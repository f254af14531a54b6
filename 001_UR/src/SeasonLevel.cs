using System;

/// <summary>
/// A level of the missions season (missions.levels): reached or not, rewards claimed or not.
/// </summary>
public class SeasonLevel : ServerObject {
	private int id;
	private bool available;
	private bool claimed;

	/// <summary>The level number.</summary>
	public int ID { get { return id; } }
	public bool Available { get { return available; } }
	public bool Claimed { get { return claimed; } set { claimed = value; } }

	public SeasonLevel(Data data) {
		SetData(data);
	}
}
