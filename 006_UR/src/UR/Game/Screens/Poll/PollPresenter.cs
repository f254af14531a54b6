using System;

namespace UR.Game.Screens.Poll
{
	/// <summary>
	/// Le sondage. La question et les reponses sont celles du serveur, jamais
	/// ecrites dans le code.
	/// </summary>
	public sealed class PollPresenter : IDisposable
	{
		public static readonly string TitleKey = T._TAG("Poll");

		private readonly IPollHost host;
		private bool disposed;

		/// <summary>La question telle que le serveur l'a donnee ; <c>null</c> le temps du chargement.</summary>
		public global::Poll Poll { get; private set; }

		/// <summary>La reponse choisie (son identifiant) ; <c>0</c> quand rien n'est choisi.</summary>
		public int Selected { get; private set; }

		public bool Voting { get; private set; }

		/// <summary>
		/// Le message du serveur lors de l'echec du chargement ; <c>null</c> = pas d'echec en cours.
		/// </summary>
		public string ErrorLiteral { get; private set; }

		/// <summary>
		/// Ce qui a change : Opened, Loading, Body, Error.
		/// </summary>
		public event Action<PollChange> Changed;

		public PollPresenter(IPollHost host)
		{
			this.host = host ?? throw new ArgumentNullException(nameof(host));
		}

		/// <summary>
		/// Ouvrir le sondage et le charger depuis le serveur.
		/// </summary>
		public void Open()
		{
			Raise(PollChange.Opened);
			Load();
		}

		/// <summary>
		/// Charger : l'etat est remis a zero, puis la question ou l'erreur du serveur arrive.
		/// </summary>
		public void Load()
		{
			// Everything is cleared before the request, so a reload during a vote also drops the
			// Voting state.
			Poll = null;
			Selected = 0;
			Voting = false;
			ErrorLiteral = null;
			Raise(PollChange.Loading);
			host.Get(p =>
			{
				// Callbacks arriving after Dispose are ignored.
				if (disposed) return;
				Poll = p;
				Raise(PollChange.Body);
			}, err =>
			{
				if (disposed) return;
				ErrorLiteral = err;
				Raise(PollChange.Error);
			});
		}

		/// <summary>L'etat attend le vote.</summary>
		public bool IsOpen => Poll != null && Poll.State == "open";

		/// <summary>
		/// Les resultats ne s'affichent que si le sondage est clos ou si le resultat est revele.
		/// </summary>
		public bool ShowsResults => Poll != null && (Poll.State != "open" || Poll.Answers.Exists(a => a.Share != null));

		/// <summary>Le bouton de vote : une reponse choisie, et pas en plein vote.</summary>
		public bool CanVote => Selected > 0 && !Voting;

		/// <summary>
		/// Le titre du serveur s'il existe, sinon <c>null</c>.
		/// </summary>
		public string TitleLiteralOrNull =>
			Poll == null || string.IsNullOrEmpty(Poll.Title) ? null : Poll.Title;

		/// <summary>Le texte du bandeau : l'etat puis le compte a rebours depuis <c>EndTime</c>.</summary>
		public PollWhen When(out long secondsLeft)
		{
			secondsLeft = 0;
			// A poll refused for level has no countdown, and secondsLeft stays 0.
			if (Poll.State == "levelTooLow") return PollWhen.LevelTooLow;
			secondsLeft = Poll.EndTime - host.Now;
			// Closed by state, by flag or by the clock, whichever comes first.
			return Poll.State == "closed" || Poll.IsOver || secondsLeft <= 0
				? PollWhen.Closed
				: PollWhen.EndsIn;
		}

		public void Select(int answerId)
		{
			// The choice is locked while a vote is sent.
			if (Voting) return;
			Selected = answerId;
			Raise(PollChange.Body);
		}

		/// <summary>
		/// Voter. Un refus du serveur est montre, puis le sondage est recharge.
		/// </summary>
		public void Vote()
		{
			if (Voting || Selected <= 0 || Poll == null || Poll.State != "open") return;
			Voting = true;
			Raise(PollChange.Body);
			host.Vote(Selected, returned =>
			{
				// Voting is cleared before the disposed check so the state stays consistent either
				// way.
				Voting = false;
				if (disposed) return;
				Poll = returned;
				Raise(PollChange.Body);
			}, message =>
			{
				Voting = false;
				if (disposed) return;
				host.ShowRefusal(TitleKey, message);
				// After a refusal the poll reloads, clearing the selection.
				Load();
			});
		}

		public string Snapshot()
		{
			var b = new System.Text.StringBuilder();
			b.Append($"poll={(Poll != null ? Poll.ID.ToString() : "-")}");
			b.Append($";selected={Selected}");
			b.Append($";voting={Voting}");
			b.Append($";error={ErrorLiteral ?? "-"}");
			return b.ToString();
		}

		private void Raise(PollChange c) => Changed?.Invoke(c);

		public void Dispose()
		{
			disposed = true;
			Changed = null;
		}
	}
}
