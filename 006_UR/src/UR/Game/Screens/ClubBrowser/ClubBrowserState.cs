using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace UR.Game.Screens.ClubBrowser
{
	/// <summary>What moved since the last view.</summary>
	[Flags]
	public enum ClubBrowserChange
	{
		/// <summary>
		/// Flags: Countdown can change alone each tick without rebuilding the body or the filters.
		/// </summary>
		None = 0,
		Tab = 1 << 0,
		Body = 1 << 1,
		Filters = 1 << 2,
		RankingTab = 1 << 3,
		War = 1 << 4,
		FaceOffs = 1 << 5,
		CreateForm = 1 << 6,
		Countdown = 1 << 7
	}

	/// <summary>
	/// The top-level tab; ClubSheet below is the sheet layered over it, so the two vary
	/// independently.
	/// </summary>
	public enum ClubTab
	{
		Clubs,
		Wars,
		Ranking
	}

	public enum ClubSheet
	{
		Main,
		Create,
		War,
		FaceOffs
	}

	/// <summary>
	/// A face-off's outcome or progress; Live and Awaiting are the unfinished states.
	/// </summary>
	public enum FaceOffStatus
	{
		Won,
		DoubleForfeit,
		Live,
		Awaiting
	}

	/* ------------------------------------------------------------------ *
	 * Everything the browser reaches for beyond this namespace, which    *
	 * is every old dependency, caller-side, declared once. The host      *
	 * implements it in the old Unity host class; the screen itself       *
	 * stays pure and only ever sees these methods.                       *
	 * ------------------------------------------------------------------ */
	public interface IClubBrowserData
	{
		Player Me { get; }
		string PendingMembershipLabel(Club club);
		ClubsChampionship Championship { get; }

		/* the time left when positive, else null: only while the
		 * championship is open */
		string ChampionshipCountdown(ClubsChampionship champ);

		/// <summary>
		/// The callback's bool reports whether more pages follow, so paging stops when it is false.
		/// </summary>
		void GetClubs(int page, string sortBy, string orderBy,
			Action<List<Club>, bool> done);
		void GetWars(int page, Action<List<ClubWar>, bool> done);
		void GetWarsHistory(int page, Action<List<ClubWarHistory>, bool> done);
		void GetWar(int clubId, Action<ClubWar> done);
		void GetFaceOffs(Action<FaceOffs> done);
		void GetRanking(int page, Action<ClubRankingPage> done);
		/// <summary>
		/// Answers only whether a ranking exists, before any page of it is fetched.
		/// </summary>
		void ProbeRanking(Action<bool> done);
	}

	/* ------------------------------------------------------------------ *
	 * Navigation, modals and club creation, owned by the host.           *
	 * ------------------------------------------------------------------ */
	public interface IClubBrowserNavigation
	{
		void ShowClub(Club club);
		void ShowProfile(Player p);
		void ShowRankedProfile(RankedPlayer p);
		/// <summary>
		/// False means the host refused creation and has already told the player; the form should
		/// not proceed.
		/// </summary>
		bool RequireClubCreationUnlocked();
		/// <summary>
		/// Returns the validation message for the name, checked before CreateClub is called.
		/// </summary>
		string ValidateClubName(string name);
		void CreateClub(string name, string description, Action done);
		/// <summary>
		/// textIsKey says whether text is a localization key or literal text to show as is.
		/// </summary>
		void Alert(string titleKey, string text, bool textIsKey);
	}
}
