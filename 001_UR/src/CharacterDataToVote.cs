using System;

/// <summary>
/// A character put to the vote (EFC votes) with the votes so far for it to stay (for) and to ban it (against).
/// </summary>
public class CharacterDataToVote : ServerObject {
	private int characterID;
	private int nbVoteFor;
	private int nbVoteAgainst;

	public int CharacterID { get { return characterID; } }
	public int NBVoteFor { get { return nbVoteFor; } }
	public int NBVoteAgainst { get { return nbVoteAgainst; } }

	public CharacterDataToVote(Data data) {
		SetData(data);
	}
}
