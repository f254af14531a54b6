using System;
using System.Text;

namespace UR.Game.Screens.FightHudScreen
{
	/// <summary>
	/// Presenter for the in-battle HUD: forfeit button (and its label), the
	/// battle timer, the round counter and its announcement, the battle log,
	/// the tutorial hint, the club chat entry and the GG of the result.  The
	/// screen is isolated behind IFightHudHost.
	/// </summary>
	public sealed class FightHudPresenter : IDisposable
	{
		public const string NoTime = "--:--";

		private readonly IFightHudHost host;

		public string ForfeitLabel { get; private set; }
		public bool ForfeitVisible { get; private set; }
		public bool TutorialVisible { get; private set; }
		public string TimerText { get; private set; }
		public bool TimerUrgent { get; private set; }
		public int Round { get; private set; }
		public int MaxRound { get; private set; }
		public int LastCalledRound { get; private set; }
		public bool CenterShown { get; private set; }
		/// <summary>Whether the battle log is shown.</summary>
		public bool BattleLogShown { get; private set; }
		public bool RankPanelWanted { get; private set; }
		public bool RankPanelSuppressed { get; private set; }
		/// <summary>
		/// The panel shows only while wanted and not suppressed. The two flags are set
		/// independently.
		/// </summary>
		public bool RankPanelOn { get { return this.RankPanelWanted && !this.RankPanelSuppressed; } }

		public event Action<FightHudChange> Changed;

		public FightHudPresenter(IFightHudHost host)
		{
			if (host == null)
				throw new ArgumentNullException("host");
			this.host = host;
			this.ForfeitVisible = true;
			this.TimerText = FightHudPresenter.NoTime;
			// -1 means no round was called yet, so any round counts as new.
			this.LastCalledRound = -1;
		}

		// ---- Widgets ---------------------------------------------------------

		/// <summary>
		/// The forfeit button's text.
		/// </summary>
		public void SetForfeitLabel(string text)
		{
			this.ForfeitLabel = text;
			this.Raise(FightHudChange.ForfeitLabel);
		}

		public void SetForfeitVisible(bool visible)
		{
			this.ForfeitVisible = visible;
			this.Raise(FightHudChange.ForfeitVisible);
		}

		public void SetTutorialVisible(bool show)
		{
			this.TutorialVisible = show;
			this.Raise(FightHudChange.Tutorial);
		}

		// ---- Actions ---------------------------------------------------------

		public void OpenChat()
		{
			if (!this.host.ClubChatAvailable)
			{
				this.host.ShowClubChatUnavailable();
				return;
			}
			this.host.OpenClubChat();
		}

		/// <summary>
		/// Forfeit: a no-op without a battle; through the fight scene when
		/// there is one, otherwise after a confirmation.
		/// </summary>
		public void Forfeit()
		{
			if (!this.host.HasBattle)
				return;
			if (this.host.HasFightScene)
			{
				this.host.ForfeitFromScene();
				return;
			}
			this.host.ConfirmForfeit();
		}

		public void OpenSettings()
		{
			this.host.OpenSettings();
		}

		public void OpenTutorial()
		{
			this.host.OpenTutorial();
		}

		// ---- Round counter and the calls for it -------------------------------

		/// <summary>
		/// A round became current: the cue it earns (quiet when this round was
		/// already called).
		/// </summary>
		public RoundCue ShowRound(int round, int maxRound)
		{
			this.Round = round;
			this.MaxRound = maxRound;
			this.CenterShown = true;
			this.Raise(FightHudChange.Round | FightHudChange.Center);
			// Quiet only for the round last called: after RoundCalled(3), showing round 3 again is
			// quiet.
			if (round == this.LastCalledRound)
				return RoundCue.Quiet;
			// Round 1, and anything below it, gets First. Later rounds get Next.
			return round > 1 ? RoundCue.Next : RoundCue.First;
		}

		/// <summary>
		/// Remember a round already announced.
		/// </summary>
		public void RoundCalled(int round)
		{
			this.LastCalledRound = round;
		}

		/// <summary>
		/// A new fight: forget the rounds already announced.
		/// </summary>
		public void ResetRoundCall()
		{
			this.LastCalledRound = -1;
		}

		// ---- Timer -----------------------------------------------------------

		public void SetTimer(string text, bool urgent)
		{
			this.TimerText = text;
			this.TimerUrgent = urgent;
			this.Raise(FightHudChange.Timer);
		}

		/// <summary>
		/// Hide the round announcement.
		/// </summary>
		public void HideCenter()
		{
			this.CenterShown = false;
			this.Raise(FightHudChange.Center);
		}

		// ---- Battle log ------------------------------------------------------

		/// <summary>
		/// [Player action] Show or hide the battle log.  True when the toggle
		/// should open it.
		/// </summary>
		public bool ToggleBattleLogOpens()
		{
			return !this.BattleLogShown;
		}

		/// <summary>
		/// The host opened or closed the log (which side the toggle ended on).
		/// </summary>
		public void SetBattleLogShown(bool shown)
		{
			// An unchanged value returns early, so no redundant BattleLog change is raised.
			if (this.BattleLogShown == shown)
				return;
			this.BattleLogShown = shown;
			this.Raise(FightHudChange.BattleLog);
		}

		/// <summary>
		/// Whether this fight wants the rank panel.
		/// </summary>
		public void SetRankPanelWanted(bool wanted)
		{
			this.RankPanelWanted = wanted;
			this.Raise(FightHudChange.RankPanel);
		}

		/// <summary>
		/// The host suspends the panel behind a fullscreen popup.
		/// </summary>
		public void SetRankPanelSuppressed(bool suppressed)
		{
			this.RankPanelSuppressed = suppressed;
			this.Raise(FightHudChange.RankPanel);
		}

		// ---- GG (result moment) ----------------------------------------------

		/// <summary>
		/// Battle the GG belongs to (0 before/without a result).
		/// </summary>
		public long ResultBattleId { get; private set; }
		/// <summary>
		/// The auto-GG preference.
		/// </summary>
		public bool AutoGG { get { return this.host.AutoGG; } }
		/// <summary>
		/// Whether GG was already sent for the result battle.
		/// </summary>
		public bool GGSent { get { return this.host.GGSent(this.ResultBattleId); } }
		/// <summary>
		/// The GG button is offered for this result.
		/// </summary>
		public bool GGOffered { get; private set; }
		public bool GGInFlight { get; private set; }

		/// <summary>
		/// A result arrived: the battle the GG belongs to and whether it is
		/// offered.
		/// </summary>
		public void SetupGG(long battleId, bool offered)
		{
			// A new result clears the in-flight flag, and the battle id check below drops answers
			// for the old one.
			this.ResultBattleId = battleId;
			this.GGInFlight = false;
			this.GGOffered = offered;
		}

		/// <summary>
		/// With the preference on, this result's GG is sent by itself unless
		/// it was sent already.
		/// </summary>
		public bool ShouldAutoSendGG
		{
			get { return this.GGOffered && this.host.AutoGG && !this.GGSent; }
		}

		/// <summary>
		/// The button's action: toggle the preference.  True when turning it
		/// on asks for this result's GG right away (unless already sent).
		/// </summary>
		public bool ToggleAutoGG()
		{
			bool now = !this.host.AutoGG;
			this.host.AutoGG = now;
			// True only when turning the preference on. Turning it off never asks for a send.
			return now && this.GGOffered && !this.GGSent;
		}

		/// <summary>
		/// [Player action] Send GG for the result battle.  Offered only; guards
		/// against automatic and manual sends overlapping.
		/// </summary>
		public void SendGG()
		{
			if (!this.GGOffered || this.GGInFlight || this.GGSent)
				return;
			// Captured so an answer arriving after SetupGG moved to another battle is ignored.
			long battleId = this.ResultBattleId;
			// Set before the call, so a second SendGG, automatic or manual, returns early while
			// one is pending.
			this.GGInFlight = true;
			this.Raise(FightHudChange.GG);
			this.host.SendGG(battleId,
				() => {
					if (battleId != this.ResultBattleId)
						return;
					this.GGInFlight = false;
					this.Raise(FightHudChange.GG);
				},
				(int code, string message) => {
					if (battleId != this.ResultBattleId)
						return;
					this.GGInFlight = false;
					// GG refused for this battle: stop offering it.
					if (code == this.host.GGRefusedNoGG)
						this.GGOffered = false;
					this.Raise(FightHudChange.GG);
					this.host.ShowError(message);
				});
		}

		/// <summary>
		/// The HUD state as one stable string for self-tests (round counter,
		/// timer and the buttons' look).
		/// </summary>
		public string Snapshot()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("forfeit=").Append(this.ForfeitLabel).Append('|').Append(this.ForfeitVisible);
			sb.Append(";tutorial=").Append(this.TutorialVisible);
			sb.Append(";round=").Append(this.Round).Append('/').Append(this.MaxRound).Append(";called=").Append(this.LastCalledRound);
			sb.Append(";timer=").Append(this.TimerText).Append('|').Append(this.TimerUrgent);
			sb.Append(";center=").Append(this.CenterShown).Append(";log=").Append(this.BattleLogShown);
			sb.Append(";rank=").Append(this.RankPanelWanted).Append('|').Append(this.RankPanelSuppressed);
			return sb.ToString();
		}

		private void Raise(FightHudChange c)
		{
			Action<FightHudChange> h = this.Changed;
			if (h != null)
				h(c);
		}

		public void Dispose()
		{
			this.Changed = null;
		}

	}
}
