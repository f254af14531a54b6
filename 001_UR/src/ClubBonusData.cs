using System;

/// <summary>
/// A bonus of the club as the bonus management list shows it: ID, name, on or off.
/// </summary>
public class ClubBonusData : ServerObject {
	private int id;
	private string name;
	private bool isEnabled;

	public int ID { get { return id; } }
	public string Name { get { return name; } }
	public bool IsEnabled { get { return isEnabled; } }

	public ClubBonusData(Data data) {
		SetData(data);
	}
}
