using System;

/// <summary>
/// A player's progress on a dare's mission.
/// </summary>
public class DareMission : ServerObject {
	private int idMission;
	private int quantity;

	public int IDMission { get { return idMission; } }
	public int Quantity { get { return quantity; } }

	public DareMission(Data data) {
		SetData(data);
	}
}
