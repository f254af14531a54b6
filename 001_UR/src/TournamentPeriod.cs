using System;

/// <summary>
/// A period of the tournament planning, from its start to its end (unix times).
/// </summary>
public class TournamentPeriod : ServerObject {
	private long startUnixTime;
	private long endUnixTime;

	public long StartUnixTime { get { return startUnixTime; } }
	public long EndUnixTime { get { return endUnixTime; } }
	/// <summary>Seconds from now to the start; zero or less once started.</summary>
	public int TournamentStartTimeFromNowInSec { get { return (int)(startUnixTime - AcuteUtils.Timestamp); } }
	public int TournamentEndTimeFromNowInSec { get { return (int)(endUnixTime - AcuteUtils.Timestamp); } }

	public TournamentPeriod(Data data) {
		SetData(data);
	}
}
