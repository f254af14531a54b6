using System;
using System.Collections.Generic;

namespace UR.Game.Screens.EFCVote
{
	/// <summary>What moved since the last view.</summary>
	[Flags]
	public enum EFCVoteChange
	{
		/// <summary>
		/// Opened comes first; Loaded follows once LoadVotes finishes.
		/// </summary>
		None = 0,
		Opened = 1 << 0,
		Loaded = 1 << 1
	}

	/* ------------------------------------------------------------------ *
	 * What the screen may do, said once here. The host implements        *
	 * it; the panel itself is UI Toolkit markup and logic with no Unity  *
	 * component of its own.                                              *
	 * ------------------------------------------------------------------ */
	public interface IEFCVoteServices
	{
		/* LoadVotes: the raw list parsed from the server, with the
		 * index the displayed window starts at. */
		void LoadVotes(Action<
			bool /* success */,
			List<global::CharacterDataToVote> /* allCards, raw */,
			int /* minIndex */,
			global::VoteSummary /* summary */,
			List<global::PlayerVotedCharacterData> /* myVotes */,
			List<int> /* obsoleteCardIds */> done);

		/// <summary>
		/// ban picks the ban vote over the keep vote; done runs after the server answers.
		/// </summary>
		void Vote(int characterId, bool ban, Action done);
		/* the card by character id, null when the catalogue does
		 * not know it */
		Card FindCard(int characterId);
		/* asks the player to confirm, then votes */
		void AskConfirm(int characterId, string cardName, bool ban);
	}
}
