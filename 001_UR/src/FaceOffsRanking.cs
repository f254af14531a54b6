using System;

/// <summary>
/// A club's final rank in the championship.
/// </summary>
public class FaceOffsRanking : ServerObject {
	private int clubID;
	private int rank;

	public int ClubID { get { return clubID; } }
	public int Rank { get { return rank; } }

	public FaceOffsRanking(Data data) {
		SetData(data);
	}
}
