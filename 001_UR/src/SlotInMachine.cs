using System;

/// <summary>
/// A symbol on a reel of the slot machine: its icon ID, its kind ("wild", "star", "scatter" or a
/// plain symbol) and, for the nudge symbol (13), its multiplier.
/// </summary>
public class SlotInMachine : ServerObject {
	private int id;
	private string type = "";
	private int multiplier;

	public int ID { get { return id; } }
	public string Type { get { return type; } }
	public int Multiplier { get { return multiplier; } }

	public SlotInMachine(Data data) {
		SetData(data);
		if (type == null) type = "";
	}

	/// <summary>A plain symbol of the given icon, as the reels show while spinning.</summary>
	public SlotInMachine(int id) {
		this.id = id;
	}
}
