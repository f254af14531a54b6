using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.Clubz
{
	/// <Summary>
	/// Who owns which part of the club screen.
	///
	/// One generation number guards this whole flow: each club load,
	/// tab switch and pane rebuild arms its callbacks with the
	/// generation they were issued under, and Detached bumps it, so a
	/// reply that lands after the screen has gone changes nothing that
	/// is no longer on screen.
	/// </Summary>
	public sealed class ClubzPresenter : IDisposable
	{
		/// <Summary>
		/// The forum is reached through the browser rather than the game,
		/// because the club's discussion board lives on the website.
		/// </Summary>
		public const string ForumUrl = "https://www.forum.example/community/forum/?mode=viewtheme&id_theme=";

		/// <Summary>
		/// What the members request sorts by, by the box's index.
		/// </Summary>
		public static readonly string[] SortBy = { "grade", "login", "player_level", "last_conn", "plays_battles_of_power" };

		/// <Summary>
		/// What the members request asks for, by the box's index.
		/// </Summary>
		public static readonly string[] OrderBy = { "desc", "asc" };

		private readonly IClubzData data;
		private readonly IClubzActions act;

		private int membersPage;
		private int sortIndex;
		private int orderIndex;

		private int generation;

		/// <Summary>
		/// The club on display - null until ShowClub runs.
		/// </Summary>
		public Club Club { get; private set; }

		public ClubzTab Tab { get; private set; }

		public ClubzPane Pane { get; private set; }

		/// <Summary>
		/// False while the club's data is fetching.
		/// </Summary>
		public bool Loaded { get; private set; }

		/// <Summary>
		/// Whether the server said there are more member lines to fetch.
		/// </Summary>
		public bool HasNextMembers { get; private set; }

		public List<ClubMember> Members { get; } = new List<ClubMember>();
		public ClubzPresenter(IClubzData data, IClubzActions act)
		{
			this.data = data ?? throw new ArgumentNullException("data");
			this.act = act ?? throw new ArgumentNullException("act");
		}

		public event Action<ClubzChange> Changed;
		public event Action Opened;
		public event Action Closing;
		public void ShowClub(Club c)
		{
			Club = c;
			Loaded = false;
			generation++;

			if (Opened != null)
			{
				Opened();
			}
			// The reply clears Loaded and bumps the generation again, so any pane callback armed
			// before this load is dropped.
			int gen = generation;
			data.LoadClubData(Club, delegate
			{
				if (gen == generation)
				{
					OnClubLoaded();
				}
			});
		}

		/// <Summary>
		/// Fetches the club again, after the user did something that
		/// changed the club - joined, left, a member kicked.
		/// </Summary>
		public void Reload()
		{
			ShowClub(Club);
		}

		public void Detached()
		{
			generation++;
		}

		private void OnClubLoaded()
		{
			Loaded = true;
			// Bumped on arrival as well: a members or settings reply issued while the club was
			// still fetching belongs to data now replaced.
			generation++;

			//- The settings tab is for admins only; anyone else falls
			//- back to the home tab.
			if (Tab == ClubzTab.Settings && !IsAdmin)
			{
				Tab = ClubzTab.Home;
			}

			Raise(ClubzChange.Club);
			EnterPane();
		}

		/// <Summary>
		/// Whether this is the player's own club, matched on IDs.
		/// </Summary>
		public bool IsMyClub
		{
			get { Club mine = data.MyClub; return mine != null && Club != null && mine.ID == Club.ID; }
		}

		public bool IsAdmin
		{
			// Grades above 1 count as admin here; grade 1 is the invitee, as CanAcceptInvite reads
			// it.
			get { return IsMyClub && data.MyClub.GradeID > 1; }
		}

		public bool CanForum
		{
			get { return IsAdmin; }
		}

		public bool CanWar
		{
			// Club must be set; called before ShowClub this throws.
			get { return Club.IsPlayingWars; }
		}

		public bool CanJoin
		{
			// Only a player with no club at all may join, and only while this club recruits.
			get { return data.MyClub == null && Club.IsRecruiting; }
		}

		/// <Summary>
		/// Grade 1 is an invitee.
		/// </Summary>
		public bool CanAcceptInvite
		{
			get { return IsMyClub && data.MyClub.GradeID == 1; }
		}

		public bool CanLeave
		{
			get { return IsMyClub; }
		}

		public bool IsSomeoneElse(ClubMember m)
		{
			// A member with no player is never "someone else", so promote, demote and kick all
			// stay off for it.
			return m.Player != null && m.Player.ID != data.MyPlayerId;
		}

		public bool CanPromote(ClubMember m)
		{
			// Promote is offered up to grade 4 and demote from grade 3, so a grade 3 or 4 member
			// gets both.
			return IsSomeoneElse(m) && data.HasRight(Club, "promote_demote") && m.GradeID <= 4;
		}
		public bool CanDemote(ClubMember m)
		{
			return IsSomeoneElse(m) && data.HasRight(Club, "promote_demote") && m.GradeID > 2;
		}

		public bool CanKick(ClubMember m)
		{
			return IsSomeoneElse(m) && data.HasRight(Club, "kick");
		}

		public string WarStatusKey
		{
			get
			{
				if (Club.IsPlayingWars)
				{
					return T._TAG("Status: In war");
				}
				return Club.IsInMatchmaking ? T._TAG("Status: In matchmaking") : T._TAG("Status: Not in matchmaking");
			}
		}

		//-----------------------------------------------------------------
		public void SelectTab(ClubzTab tab)
		{
			Tab = tab;
			Raise(ClubzChange.Tabs);
			EnterPane();
		}

		public void EnterPane()
		{
			// Captured before the switch so the settings reply can tell whether a load, tab switch
			// or detach happened since.
			int gen = generation;
			switch (Tab)
			{
				case ClubzTab.Members:
					// Entering the members tab always restarts at page 0 with an empty list;
					// paging only goes forward through LoadMoreMembers.
					Members.Clear();
					membersPage = 0;
					SetPane(ClubzPane.MembersLoading);
					LoadMembers();
					break;
				case ClubzTab.Settings:
					SetPane(ClubzPane.SettingsLoading);
					data.LoadSettings(Club, delegate
					{
						if (gen == generation)
						{
							SetPane(ClubzPane.Settings);
						}
					});
					break;
				default:
					SetPane(ClubzPane.Home);
					break;
			}
		}

		private void SetPane(ClubzPane p)
		{
			Pane = p;
			Raise(ClubzChange.Pane);
		}
		/// <Summary>
		/// Fetches the next page of members.
		/// </Summary>
		public void LoadMoreMembers()
		{
			// The page counter moves before the request, so a reply dropped by the generation
			// check still leaves the page advanced.
			membersPage++;
			LoadMembers();
		}

		private void LoadMembers()
		{
			int gen = generation;
			data.LoadMembers(Club, membersPage, SortBy[sortIndex], OrderBy[orderIndex], delegate(bool hasNext)
			{
				if (gen != generation)
				{
					return;
				}
				if (Club.ClubMembers != null)
				{
					// The club's member list holds only the latest page, so each reply is appended
					// to Members rather than replacing it.
					Members.AddRange(Club.ClubMembers);
				}
				HasNextMembers = hasNext;
				// Rights must be present before the members pane shows, because the promote,
				// demote and kick checks read them.
				EnsureRightsThen(delegate
				{
					if (gen == generation)
					{
						SetPane(ClubzPane.Members);
					}
				});
			});
		}

		private void EnsureRightsThen(Action done)
		{
			// Another club's screen needs no rights, and rights already loaded are not fetched
			// twice.
			if (!IsMyClub || Club.RightsByGrade != null)
			{
				done();
				return;
			}
			data.LoadSettings(Club, done);
		}

		//-----------------------------------------------------------------
		public void OpenForum()
		{
			// The forum ID is appended as is to the query's id_theme value.
			act.OpenUrl(ForumUrl + Club.ForumID);
		}

		public void ShowWar()
		{
			act.ShowWar(Club.ID);
		}

		public void Join()
		{
			act.Apply(Club.ID);
			Reload();
		}

		public void AcceptInvite()
		{
			act.Accept(data.MyPlayerId);
			Reload();
		}

		//- The question only - the answer arrives as LeaveConfirmed, so
		//- the presenter never has to wait on any game-side dialog.
		public void AskLeave()
		{
			// The dialog keeps the callback; nothing here waits on it, and cancelling simply never
			// calls back.
			act.Confirm(T._TAG("Leave club?"), T._TAG("Do you really want to leave this club?"), LeaveConfirmed);
		}

		public void LeaveConfirmed()
		{
			act.Leave();

			// Leaving closes the screen instead of reloading, since the club shown is no longer
			// the player's.
			if (Closing != null)
			{
				Closing();
			}
		}

		public void Promote(ClubMember m)
		{
			act.Promote(m.Player.ID);
			Reload();
		}

		public void Demote(ClubMember m)
		{
			act.Demote(m.Player.ID);
			Reload();
		}

		public void AskKick(ClubMember m)
		{
			// KickConfirmed dereferences m.Player, so a member without one is stopped before the
			// dialog opens.
			if (m == null || m.Player == null)
			{
				return;
			}
			act.Confirm(T._TAG("Kick player?"), T._TAG("Do you really want to kick this player from the club?"), delegate
			{
				KickConfirmed(m);
			});
		}
		public void KickConfirmed(ClubMember m)
		{
			act.Kick(m.Player.ID);
			Reload();
		}

		public void OpenProfile(Player p)
		{
			if (p != null)
			{
				act.ShowProfile(p);
			}
		}

		public void ToggleRecruiting()
		{
			act.SetRecruitment(!Club.IsRecruiting);
			// EnterPane is passed without a generation check, so this reply rebuilds whatever pane
			// the current tab calls for.
			data.LoadClubData(Club, EnterPane);
		}

		public void SetMinLevel(string text)
		{
			int level;
			// Text that is not an integer is ignored silently; no error reaches the player.
			if (int.TryParse(text, out level))
			{
				act.SetRecruitmentLevel(level);
			}
		}

		public void SetDescription(string text)
		{
			act.SetDescription(text);
		}

		public void StartWar()
		{
			act.StartWar(EnterPane);
		}

		public void StopWar()
		{
			act.StopWar(EnterPane);
		}

		/// <Summary>
		/// What the state holds, in one line a test can compare.
		/// </Summary>
		public string Snapshot()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("club=").Append(Club != null ? Club.ID.ToString() : "-");
			sb.Append(";loaded=").Append(Loaded).Append(";tab=").Append(Tab).Append(";pane=").Append(Pane);
			sb.Append(";members=").Append(Members.Count).Append(";page=").Append(membersPage).Append(";next=").Append(HasNextMembers);
			sb.Append(";sort=").Append(SortBy[sortIndex]).Append(',').Append(OrderBy[orderIndex]);
			return sb.ToString();
		}
		private void Raise(ClubzChange c)
		{
			if (Changed != null)
			{
				Changed(c);
			}
		}

		public void Dispose()
		{
			// Dropping every handler stops a pending reply from reaching a view that is gone.
			Changed = null;
			Opened = null;
			Closing = null;
		}
	}
}
