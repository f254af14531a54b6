/// <summary>
/// Daily vote counters as sent by the server.
/// </summary>
public class VoteSummary : ServerObject
{
	// Attributs
	private int eloValue;//Player's current day elo rank
	private int voteTotal;//Player's vote total count
	private int voteLeft;//Player's hourly and Daily vote left


	// Setter and getters
	public int EloValue { get { return eloValue; } }
	public int VoteTotal { get { return voteTotal; } }
	public int VoteLeft { get { return voteLeft; } }
	// Builder
	public VoteSummary(Data data)
	{
		SetData(data);
	}
}
