using System;
using System.Collections.Generic;

/// <summary>
/// A showcase in the community list: whose it is, how many items it holds, its likes and whether
/// the signed-in player liked it.
/// </summary>
public class ShowcaseEntry : ServerObject {
	private Player player;
	private int nbItems;
	private int score;
	private bool hasLiked;

	public Player Player { get { return player; } }
	public int NbItems { get { return nbItems; } }
	/// <summary>The number of likes.</summary>
	public int Score { get { return score; } }
	public bool HasLiked { get { return hasLiked; } }

	public ShowcaseEntry(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("player", StringComparison.OrdinalIgnoreCase) && value is Dictionary<string, object>) {
			player = new Player(new Data(value));
		}
	}
}
