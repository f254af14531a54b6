/*
 * Wraps hall-of-fame standings received as Data. HallOfFame splits its payload by category key and
 * gives each nested object its own HOFElement, which holds a score and a rank. Every element reads
 * its values through SetData from the ServerObject base, so a HallOfFame is fully built by its
 * constructor.
 */
using System;

public class HOFElement : ServerObject {
	private long score;
	private long rank;

	public long Score { get { return score; } }
	public long Rank { get { return rank; } }

	public HOFElement(Data data) {
		SetData(data);
	}
}

public class HallOfFame : ServerObject {
	private HOFElement collectionHOF;
	private HOFElement battlePointsHOF;
	private HOFElement efcHOF;
	private HOFElement survivorHOF;
	private HOFElement tourneyHOF;

	public HOFElement CollectionHOF { get { return collectionHOF; } }
	public HOFElement BattlePointsHOF { get { return battlePointsHOF; } }
	public HOFElement EFCHOF { get { return efcHOF; } }
	public HOFElement SurvivorHOF { get { return survivorHOF; } }
	public HOFElement TourneyHOF { get { return tourneyHOF; } }

	public HallOfFame(Data data) {
		SetData(data);
	}

	/// <summary>
	/// Matches the five category keys case-insensitively and ignores any other key here. A repeated
	/// key replaces the earlier element with a new one.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		if (key.Equals("collection", StringComparison.OrdinalIgnoreCase)) {
			collectionHOF = new HOFElement(new Data(value));
		} else if (key.Equals("battlePoints", StringComparison.OrdinalIgnoreCase)) {
			battlePointsHOF = new HOFElement(new Data(value));
		} else if (key.Equals("efc", StringComparison.OrdinalIgnoreCase)) {
			efcHOF = new HOFElement(new Data(value));
		} else if (key.Equals("survivor", StringComparison.OrdinalIgnoreCase)) {
			survivorHOF = new HOFElement(new Data(value));
		} else if (key.Equals("tourney", StringComparison.OrdinalIgnoreCase)) {
			tourneyHOF = new HOFElement(new Data(value));
		}
	}
}
