using UnityEngine;

/// <summary>
/// The emotes players send in fights, team rooms and the club chat. Values 1 to 26 are the ones
/// offered; the value travels as a number over the socket and in "@EMOTE:n" chat messages.
/// </summary>
public static class EmotesConfig
{
	public enum EMOTE
	{
		NONE = 0, HELLO, GOOD_GAME, WELL_PLAYED, THANKS, SORRY, OOPS, WOW, LAUGH, ANGRY, SAD, COOL, THINKING, LOVE,
		FEAR, SLEEPY, TAUNT, CHEER, APPLAUSE, FACEPALM, CRY, SHOCKED, PARTY, HURRY, LUCKY,
		// Shows the sender's level over the emote.
		LEVEL,
		PILLZ
	}

	/// <summary>
	/// The sprite in Resources/Emotes, named after the emote; null for NONE.
	/// </summary>
	public static Sprite GetEmoteSprite(EMOTE emote)
	{
		return emote == EMOTE.NONE ? null : Resources.Load<Sprite>("Emotes/" + emote.ToString().ToLowerInvariant());
	}

	/// <summary>
	/// The SoundMng name of the emote's sound; null for NONE.
	/// </summary>
	public static string GetEmoteSFXName(EMOTE emote)
	{
		return emote == EMOTE.NONE ? null : "emote_" + emote.ToString().ToLowerInvariant();
	}
}
