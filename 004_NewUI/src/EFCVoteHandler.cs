using System;
using System.Collections.Generic;

/// <summary>
/// The EFC votes: which characters are put to the vote (efc.votes) and casting a vote
/// (efc.vote). A vote is "ban" or "unban" (for the character to stay).
/// </summary>
public static class EFCVoteHandler
{
	/// <summary>
	/// done gets: whether the vote is open, the characters, the count of all votes, the player's
	/// vote counters, the player's votes and the ids of characters whose maxed evolution is banned.
	/// A failed load gives a closed vote with nothing in it.
	/// </summary>
	public static void LoadEFCVotes(Action<bool, List<CharacterDataToVote>, int, VoteSummary, List<PlayerVotedCharacterData>, List<int>> done)
	{
		API.DoSingleApiCall(new APICall("efc.votes", null, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors())
			{
				Popups.Instance.Show(T._("Error"), errors.Errors[0].Message);
				if (done != null) done(false, null, 0, null, null, null);
				return;
			}
			List<CharacterDataToVote> chars = new List<CharacterDataToVote>();
			if (data.Exist("characters"))
				foreach (object o in data.Get<List<object>>("characters")) chars.Add(new CharacterDataToVote(new Data(o)));
			List<PlayerVotedCharacterData> votes = new List<PlayerVotedCharacterData>();
			if (data.Exist("playerVotes"))
				foreach (object o in data.Get<List<object>>("playerVotes")) votes.Add(new PlayerVotedCharacterData(new Data(o)));
			List<int> maxedBanned = new List<int>();
			if (data.Exist("maxedBanned"))
				foreach (object o in data.Get<List<object>>("maxedBanned")) maxedBanned.Add(Convert.ToInt32(o));
			VoteSummary summary = data.Exist("voteSummary") ? new VoteSummary(data.GetData("voteSummary")) : null;
			if (done != null)
				done(data.Exist("isOpen") && Convert.ToBoolean(data.Get("isOpen")), chars,
					data.Exist("nbVoteForAll") ? Convert.ToInt32(data.Get("nbVoteForAll")) : 0, summary, votes, maxedBanned);
		}, error => { if (done != null) done(false, null, 0, null, null, null); }));
	}

	/// <summary>
	/// ban true votes for the character to be banned, false for it to stay.
	/// </summary>
	public static void DoEFCVote(int characterID, bool ban, Action done)
	{
		API.DoSingleApiCall(new APICall("efc.vote", new Dictionary<string, object> { { "characterID", characterID }, { "kindOfVote", ban ? "ban" : "unban" } }, (Data data, ErrorsData errors) =>
		{
			if (errors != null && errors.HasErrors()) { Popups.Instance.Show(T._("Error"), errors.Errors[0].Message); return; }
			if (done != null) done();
		}));
	}
}
