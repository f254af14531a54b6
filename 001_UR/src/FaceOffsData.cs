using System;

/// <summary>
/// One match of the championship bracket: the two clubs, their scores, the war that settles it
/// and the winner once known.
/// </summary>
public class FaceOffsData : ServerObject {
	public enum FACEOFFS_TYPE {
		QUARTER_FINALS,
		SEMI_FINALS,
		THIRD_PLACE,
		FINALS,
		THIRDPLACE = THIRD_PLACE,
		FINAL = FINALS
	}

	private int club1ID;
	private int club2ID;
	private long club1Score;
	private long club2Score;
	private int clubWarID;
	private int winnerID;
	private int order;
	private FACEOFFS_TYPE faceOffsType;

	public int Club1ID { get { return club1ID; } }
	public int Club2ID { get { return club2ID; } }
	public long Club1Score { get { return club1Score; } }
	public long Club2Score { get { return club2Score; } }
	/// <summary>The war being fought for this match, 0 until it starts.</summary>
	public int ClubWarID { get { return clubWarID; } }
	public int WinnerID { get { return winnerID; } }
	public int Order { get { return order; } }
	public FACEOFFS_TYPE FaceOffsType { get { return faceOffsType; } }

	public FaceOffsData(Data data) {
		SetData(data);
	}

	protected override void SetSpecificData(string key, object value) {
		FACEOFFS_TYPE parsed;
		if (key.Equals("type", StringComparison.OrdinalIgnoreCase) && value != null && Enum.TryParse(value.ToString(), true, out parsed)) {
			faceOffsType = parsed;
		}
	}
}
