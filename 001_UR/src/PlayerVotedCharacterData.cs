using System;

/// <summary>
/// A vote the player cast: on which character, and which kind ("ban" / "unban").
/// </summary>
public class PlayerVotedCharacterData : ServerObject {
	private int characterID;
	private string kindOfVote;

	public int CharacterID { get { return characterID; } }
	public string KindOfVote { get { return kindOfVote; } }

	public PlayerVotedCharacterData(Data data) {
		SetData(data);
	}
}
