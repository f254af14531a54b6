using System;
using System.Collections.Generic;

namespace UR.Game.Screens.EFCVote
{
	/// <summary>
	/// One character tile as the vote shows it: the character to vote for
	/// plus the catalog card to show, the local flags (can vote / banned),
	/// and what the player voted ("", "unban", "ban").
	/// </summary>
	public sealed class EFCVoteRow
	{
		/// <summary>
		/// The character to vote for.
		/// </summary>
		public CharacterDataToVote Character;
		/// <summary>
		/// The catalog card.
		/// </summary>
		public Card Card;
		/// <summary>
		/// The vote is open, votes are left and this character was not voted
		/// yet.
		/// </summary>
		public bool CanVote;
		/// <summary>
		/// What the player voted: "", "unban" or "ban".
		/// </summary>
		public string Voted;
		/// <summary>
		/// The net votes against the character (NBVoteAgainst - NBVoteFor)
		/// exceed a hundredth of all votes.
		/// </summary>
		public bool Banned;
	}

	/// <summary>
	/// Presenter for the vote/ban popup: the vote status, the sub line, the
	/// votes left, the character tiles and the votes sent.
	/// </summary>
	public sealed class EFCVotePresenter : IDisposable
	{
		private readonly IEFCVoteServices services;

		public bool IsVoteOpen { get; private set; }
		public string SubKey { get; private set; } = "";
		public int VotesLeft { get; private set; }
		public VoteSummary Summary { get; private set; }
		public bool Loading { get; private set; }

		public event Action<EFCVoteChange> Changed;

		private readonly List<EFCVoteRow> rows = new List<EFCVoteRow>();
		public IReadOnlyList<EFCVoteRow> Rows { get { return this.rows; } }

		public EFCVotePresenter(IEFCVoteServices services)
		{
			if (services == null)
				throw new ArgumentNullException("services");
			this.services = services;
		}

		/// <summary>
		/// Show the popup: load the vote status, then build the tiles from the
		/// answer.
		/// </summary>
		public void Show()
		{
			this.Loading = true;
			this.Changed?.Invoke(EFCVoteChange.Opened);
			this.services.LoadVotes((bool open, List<CharacterDataToVote> chars, int nbVoteForAll, VoteSummary summary, List<PlayerVotedCharacterData> playerVotes, List<int> maxedBanned) => {
				this.IsVoteOpen = open;
				this.Summary = summary;
				this.Loading = false;
				this.Build(chars, nbVoteForAll, playerVotes);
				this.Changed?.Invoke(EFCVoteChange.Loaded);
			});
		}

		private void Build(List<CharacterDataToVote> chars, int nbVoteForAll, List<PlayerVotedCharacterData> playerVotes)
		{
			// Without a summary no votes are left, and the sub line is empty while the vote is
			// open.
			this.VotesLeft = this.Summary != null ? this.Summary.VoteLeft : 0;
			this.SubKey = this.IsVoteOpen
				? (this.Summary != null ? T._TAG("{0} votes left") : "")
				: T._TAG("Vote closed");
			this.rows.Clear();
			if (chars == null)
				return;
			foreach (CharacterDataToVote c in chars)
			{
				// Recomputed per character, because a matching player vote below turns it off for
				// that row only.
				bool canVote = this.IsVoteOpen && this.Summary != null && this.Summary.VoteLeft > 0;
				string voted = "";
				if (playerVotes != null)
				{
					foreach (PlayerVotedCharacterData p in playerVotes)
					{
						// If several entries match the character, the last one's kind is kept.
						if (p.CharacterID == c.CharacterID)
						{
							canVote = false;
							voted = p.KindOfVote;
						}
					}
				}
				// Banned when net votes against exceed 1% of all votes. With 1000 votes, 15
				// against and 4 for gives 11 > 10, so the character is banned.
				this.rows.Add(new EFCVoteRow {
					Character = c,
					Card = this.services.FindCard(c.CharacterID),
					CanVote = canVote,
					Voted = voted,
					Banned = c.NBVoteAgainst - c.NBVoteFor > nbVoteForAll / 100f
				});
			}
		}

		/// <summary>
		/// A tile was clicked: ask the confirmation first (nothing is sent
		/// from the tile itself).
		/// </summary>
		public void AskVote(EFCVoteRow row, bool ban)
		{
			this.services.AskConfirm(row.Character.CharacterID, row.Card.Name, ban);
		}

		/// <summary>
		/// Confirmed: send the vote and, its answer received, show the popup
		/// again.
		/// </summary>
		public void Vote(int characterId, bool ban)
		{
			// The refresh goes through Show, so the tiles are rebuilt from a fresh load.
			this.services.Vote(characterId, ban, () => this.Show());
		}

		/// <summary>
		/// The popup state as one stable string for self-tests.
		/// </summary>
		public string Snapshot()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(this.Loading ? "loading" : (this.IsVoteOpen ? "open" : "closed"));
			sb.Append(" sub='").Append(this.SubKey).Append("' left=").Append(this.VotesLeft);
			foreach (EFCVoteRow r in this.rows)
				sb.Append(" [").Append(r.Character.CharacterID).Append(r.CanVote ? " vote" : "").Append(r.Banned ? " banned" : "").Append(String.IsNullOrEmpty(r.Voted) ? "" : " voted=" + r.Voted).Append(']');
			return sb.ToString();
		}

		public void Dispose()
		{
			this.Changed = null;
		}
	}
}
