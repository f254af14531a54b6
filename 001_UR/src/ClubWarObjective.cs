using System;

/// <summary>
/// An objective of a club war: what to do, how far the club got, the points it gives, and the
/// progress the player added since the last look.
/// </summary>
public class ClubWarObjective : ServerObject {
	private string name;
	private string description;
	private string iconURL;
	private int quantity;
	private int maxQuantity;
	private int points;
	private int progressSinceLastUpdate;

	public string Name { get { return name; } }
	public string Description { get { return description; } }
	public string IconURL { get { return iconURL; } }
	public int Quantity { get { return quantity; } }
	public int MaxQuantity { get { return maxQuantity; } }
	public int Points { get { return points; } }
	public int ProgressSinceLastUpdate { get { return progressSinceLastUpdate; } }
	public bool IsDone { get { return maxQuantity > 0 && quantity >= maxQuantity; } }

	public ClubWarObjective(Data data) {
		SetData(data);
	}
}
