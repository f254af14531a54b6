/*
 * Builds the bracket from a payload: the inherited SetData hands each key to SetSpecificData,
 * which turns each element of the three known lists into its typed object.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The championship bracket (clubwars.faceOffs): its matches, the clubs taking part and the final
/// ranking.
/// </summary>
public class FaceOffs : ServerObject {
	/// <summary>
	/// The lists start empty, so the getters never return null when a payload lacks a key.
	/// </summary>
	private List<FaceOffsData> faceOffsData = new List<FaceOffsData>();
	private List<Club> participatingClubs = new List<Club>();
	private List<FaceOffsRanking> finalRanking = new List<FaceOffsRanking>();

	public List<FaceOffsData> FaceOffsData { get { return faceOffsData; } }
	public List<Club> ParticipatingClubs { get { return participatingClubs; } }
	public List<FaceOffsRanking> FinalRanking { get { return finalRanking; } }

	public FaceOffs(Data data) {
		SetData(data);
	}

	/// <summary>
	/// A value that is not a list is skipped and keeps the previous list; a list under a known key
	/// replaces the old one whole, so a new payload never duplicates matches. Keys match in any
	/// case.
	/// </summary>
	protected override void SetSpecificData(string key, object value) {
		List<object> list = value as List<object>;
		if (list == null) return;
		if (key.Equals("faceOffsData", StringComparison.OrdinalIgnoreCase)) {
			faceOffsData = new List<FaceOffsData>();
			foreach (object o in list) faceOffsData.Add(new FaceOffsData(new Data(o)));
		}
		else if (key.Equals("participatingClubs", StringComparison.OrdinalIgnoreCase)) {
			participatingClubs = new List<Club>();
			foreach (object o in list) participatingClubs.Add(new Club(new Data(o)));
		}
		else if (key.Equals("finalRanking", StringComparison.OrdinalIgnoreCase)) {
			finalRanking = new List<FaceOffsRanking>();
			foreach (object o in list) finalRanking.Add(new FaceOffsRanking(new Data(o)));
		}
	}
}
