using System;
using System.Collections.Generic;

namespace UR.Game.Screens.ProgressedMissions
{
	/// <summary>
	/// Le toast de progression des missions : il se montre, s'estompe, est cliquable
	/// (recompenses si c'est fini, sinon la liste).
	/// </summary>
	public sealed class ProgressedMissionsPresenter : IDisposable
	{
		/// <summary>5 s, en ms.</summary>
		public const int AutoHideMs = 5000;

		/// <summary>
		/// Fade duration in milliseconds, the same unit as AutoHideMs.
		/// </summary>
		public const int FadeMs = 240;

		public static readonly string CompletedKey = T._TAG("Completed");
		/// <summary>Une annonce, pas le bouton.</summary>
		public static readonly string KateBoxKey = T._TAG("Reward in Kate's box");
		/// <summary>L'etat quand toutes les missions sont terminees.</summary>
		public static readonly string NoMissionKey = T._TAG("No mission here.");

		public static bool ShowsProgress(PlayerMission m) =>
			!m.IsDone && m.Mission != null;

		/// <summary>Fraction de la progression, 0-1, sans risque de division par zero.</summary>
		public static float Ratio(PlayerMission m) =>
			m.Mission.Quantity <= 0 ? 0f : (float) m.Quantity / m.Mission.Quantity;

		/// <summary>
		/// <c>NNN / MMM</c>, avec <c>  (+NNN)</c> a la suite quand il y a eu du gain depuis le
		/// dernier coup.
		/// </summary>
		public static string ProgressText(PlayerMission m, bool withGain)
		{
			// The gain suffix appears only when asked for and when there was a positive gain, so
			// 12 of 20 with +3 reads "12 / 20  (+3)".
			string gain = withGain && m.ProgressSinceLastUpdate > 0
				? "  (+" + m.ProgressSinceLastUpdate + ")"
				: "";
			return m.Quantity + " / " + m.Mission.Quantity + gain;
		}

		/// <summary>
		/// Termine et tache : l'annonce du coffre, pas le bouton — l'enum (pas la chaine) que l'ecran traduit.
		/// </summary>
		public MissionDoneAction DoneAction(PlayerMission m)
		{
			// Done tasks get the box announcement before the generic rewards branch; a done
			// mission whose Mission is null falls through to Rewards.
			if (m.IsDone && m.Mission != null && data.IsTask(m.Mission.ID))
				return MissionDoneAction.KateBox;
			return m.IsDone ? MissionDoneAction.Rewards : MissionDoneAction.None;
		}

		/// <summary>
		/// L'auto-effacement a 5 s : faux quand la mission est accomplie — le toast attend un clic.
		/// </summary>
		public static bool AutoHides(PlayerMission m) =>
			!m.IsDone;

		private readonly IProgressedMissionsData data;
		private readonly IProgressedMissionsNav nav;

		public PlayerMission Current { get; private set; }

		public bool Showing { get; private set; }

		/// <summary>Ce qui a change : Toast, Dismissed, List.</summary>
		public event Action<ProgressedMissionsChange> Changed;

		public ProgressedMissionsPresenter(IProgressedMissionsData data, IProgressedMissionsNav nav)
		{
			this.data = data ?? throw new ArgumentNullException(nameof(data));
			this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
		}

		public bool Show(PlayerMission m)
		{
			if (m == null) return false;
			Current = m;
			Showing = true;
			// Show always replaces the current mission and notifies, even when a toast is already
			// showing.
			Changed?.Invoke(ProgressedMissionsChange.Toast);
			return true;
		}

		/// <summary>Placement : un drapeau par contexte.</summary>
		public int PlacementContext =>
			(data.InRift ? 1 : 0)
			+ (data.InFight ? 2 : 0)
			+ (data.InFight && data.OnFightResult ? 4 : 0)
			+ (data.Landscape ? 8 : 0);

		/// <summary>
		/// Rift wins over fight, and the result placement applies only while in a fight.
		/// </summary>
		public MissionToastPlacement Placement =>
			data.InRift ? MissionToastPlacement.Rift
			: data.InFight ? (data.OnFightResult ? MissionToastPlacement.Result : MissionToastPlacement.Fight)
			: MissionToastPlacement.Home;

		/// <summary>
		/// Landscape layout is ignored inside the rift.
		/// </summary>
		public bool Land => data.Landscape && !data.InRift;

		public void Dismiss()
		{
			// Dismissing twice raises Dismissed only once.
			if (!Showing) return;
			Showing = false;
			Changed?.Invoke(ProgressedMissionsChange.Dismissed);
		}

		/// <summary>
		/// Une fois le fondu fini, le toast suivant de la file s'affiche.
		/// </summary>
		public void Faded() => data.ShowNextProgressedMission();

		public List<PlayerMission> Objectives => data.Objectives;

		public void OpenList() => Changed?.Invoke(ProgressedMissionsChange.List);

		public void ShowRewards()
		{
			// Rewards open only for a finished current mission, but the toast is dismissed either
			// way.
			if (Current != null && Current.IsDone) nav.ShowRewards(Current);
			Dismiss();
		}

		public void OpenPrizes(PlayerMission m) => nav.ShowPrizes(m);

		public string Snapshot()
		{
			var b = new System.Text.StringBuilder();
			b.Append($"showing={Showing}");
			b.Append($";current={(Current == null ? "-" : Current.Mission == null ? "?" : Current.Mission.ID.ToString())}");
			b.Append($";placement={Placement}");
			b.Append($";context={PlacementContext}");
			return b.ToString();
		}

		/// <summary>
		/// Dropping every subscriber means later calls raise nothing.
		/// </summary>
		public void Dispose() => Changed = null;
	}
}
