using System;

/// <summary>
/// A copy of an Immortal Legacy Edition character in the lottery pool: its serial and how many
/// copies of the character exist in all.
/// </summary>
public class ImmortalCardData : ServerObject {
	private int characterID;
	private int serial;
	private int totalAvailable;

	public int CharacterID { get { return characterID; } }
	public int Serial { get { return serial; } }
	public int TotalAvailable { get { return totalAvailable; } }

	public ImmortalCardData(Data data) {
		SetData(data);
	}
}
