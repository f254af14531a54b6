using System;
using System.Collections.Generic;
using System.Text;

namespace UR.Game.Screens.ClubBrowser
{
	/// <Summary>
	/// One page of the clubs ranking, already decoded.
	///
	/// The caller's own standing and the top club are kept apart from
	/// the rows.
	/// </Summary>
	public sealed class ClubRankingPage
	{
		public bool HasNext;

		public PlayerRankingData Me;

		public RankedPlayer Club;

		public List<RankedPlayer> Players;
	}
	/// <summary>
	/// Who owns the browser's state and the decisions on it.
	///
	/// The browser's sheets open over each other on a stack; the lists,
	/// page counters and query values live here.
	/// </Summary>
	public sealed class ClubBrowserPresenter : IDisposable
	{
		/// <summary>
		/// What the clubs list can be sorted by, by the first box's index.
		/// </summary>
		public static readonly string[] SortBy = { "total_xp", "name", "recruiting", "total_members", "warmode" };

		/// <summary>
		/// Descendent ('desc') and ascendant ('asc').
		/// </summary>
		public static readonly string[] OrderBy = { "desc", "asc" };

		/// <Summary>
		/// Appearance order in the bracket.
		/// </Summary>
		public static readonly FaceOffsData.FACEOFFS_TYPE[] Rounds =
		{
			FaceOffsData.FACEOFFS_TYPE.QUARTER_FINALS,
			FaceOffsData.FACEOFFS_TYPE.SEMI_FINALS,
			FaceOffsData.FACEOFFS_TYPE.THIRDPLACE,
			FaceOffsData.FACEOFFS_TYPE.FINAL,
		};
		private readonly IClubBrowserData data;
		private readonly IClubBrowserNavigation nav;

		private readonly List<ClubSheet> stack = new List<ClubSheet>();

		private int clubsPage;
		private int warsPage;
		private int warsHistoryPage;
		private int rankingPage;
		private int fetchGeneration;
		public ClubTab Tab { get; private set; }

		/// <summary>
		/// True while a page is on its way - the next scroll is then left
		/// to the fetch in flight instead of starting another.
		/// </summary>
		public bool Loading { get; private set; }

		/// <summary>
		/// Whether the server said there are more rows to page through,
		/// so near-the-end scrolling knows where to stop.
		/// </summary>
		public bool HasNext { get; private set; }

		public bool Placeholder { get; private set; }

		public bool WarHistoryShown { get; private set; }

		/// <summary>
		/// The ranking's own header lines - the caller's standing and
		/// the top club, above the list. Null before the first page.
		/// </summary>
		public PlayerRankingData RankedMe { get; private set; }

		public RankedPlayer RankedClub { get; private set; }

		/// <summary>
		/// False until the probe has found at least one row - the tab
		/// stays hidden until then.
		/// </summary>
		public bool RankingTabVisible { get; private set; }

		public FaceOffs FaceOffs { get; private set; }

		/// <summary>
		/// False until the face-offs request has answered.
		/// </summary>
		public bool FaceOffsLoaded { get; private set; }

		public ClubWar ShownWar { get; private set; }

		/// <summary>
		/// Which column the club list is sorted by now, as an index into
		/// SortBy.
		/// </summary>
		public int SortIndex { get; private set; }

		public int OrderIndex { get; private set; }

		public bool CountdownRunning { get; private set; }
		public IReadOnlyList<ClubSheet> Stack { get { return stack; } }

		public event Action<ClubBrowserChange> Changed;

		public event Action<ClubSheet, bool> SheetToggled;

		public event Action<List<ClubSheet>> Hidden;
		public List<Club> Clubs { get; } = new List<Club>();

		public List<ClubWar> Wars { get; } = new List<ClubWar>();

		public List<ClubWarHistory> WarsHistory { get; } = new List<ClubWarHistory>();

		public List<RankedPlayer> Ranked { get; } = new List<RankedPlayer>();

		/// <summary>
		/// "" until the player types - not null, so the field's text
		/// never has to guard against it.
		/// </summary>
		public string CreateName { get; private set; } = "";

		public string CreateDescription { get; private set; } = "";
		public ClubBrowserPresenter(IClubBrowserData data, IClubBrowserNavigation nav)
		{
			this.data = data ?? throw new ArgumentNullException("data");
			this.nav = nav ?? throw new ArgumentNullException("nav");
		}

		public bool IsOpen(ClubSheet s)
		{
			return stack.Contains(s);
		}

		public void Show()
		{
			SelectTab(ClubTab.Clubs);
			Open(ClubSheet.Main);
			ProbeRankingTab();
		}
		private void Open(ClubSheet s)
		{
			if (!stack.Contains(s))
			{
				stack.Add(s);
			}
			if (SheetToggled != null)
			{
				SheetToggled(s, true);
			}
		}
		public void Close(ClubSheet s)
		{
			stack.Remove(s);

			// The countdown runs while the bracket sheet is open or the wars tab is selected; it
			// stops only once neither holds.
			if (!stack.Contains(ClubSheet.FaceOffs) && Tab != ClubTab.Wars)
			{
				SetCountdown(false);
			}

			if (SheetToggled != null)
			{
				SheetToggled(s, false);
			}
		}
		public void CloseTop()
		{
			if (stack.Count == 0)
			{
				Hide();
				return;
			}

			ClubSheet top = stack[stack.Count - 1];
			// The main sheet is never closed on its own; closing it hides the whole browser.
			if (top == ClubSheet.Main)
			{
				Hide();
				return;
			}
			Close(top);
		}
		public void Hide()
		{
			SetCountdown(false);

			// Copied before clearing so the handler still gets the sheets that were open.
			List<ClubSheet> closing = new List<ClubSheet>(stack);
			stack.Clear();

			if (Hidden != null)
			{
				Hidden(closing);
			}
		}
		private void SetCountdown(bool on)
		{
			// Only real changes raise Countdown, so repeated calls from Close, Hide and SelectTab
			// cause no redundant events.
			if (CountdownRunning == on)
			{
				return;
			}
			CountdownRunning = on;
			Raise(ClubBrowserChange.Countdown);
		}
		//-----------------------------------------------------------------
		public void SelectTab(ClubTab tab)
		{
			Tab = tab;
			// Cleared so the new tab's first load is not turned away by a fetch still pending for
			// the old tab; that reply is dropped by its tab or generation check.
			Loading = false;
			fetchGeneration++;
			HasNext = false;
			Clubs.Clear();
			Wars.Clear();
			WarsHistory.Clear();
			Ranked.Clear();
			RankedMe = null;
			RankedClub = null;
			// All four counters reset together, since every list is emptied above whatever tab was
			// left.
			clubsPage = warsPage = warsHistoryPage = rankingPage = 0;
			WarHistoryShown = false;

			Placeholder = true;
			Raise(ClubBrowserChange.Tab);

			if (tab == ClubTab.Clubs)
			{
				LoadClubsPage();
			}
			else if (tab == ClubTab.Wars)
			{
				LoadWarsPage();
				LoadFaceOffs();
			}
			else
			{
				LoadRankingPage();
			}

			// Placed last so a wars tab turns the countdown on and any other tab turns it off.
			SetCountdown(tab == ClubTab.Wars);
		}
		private void LoadClubsPage()
		{
			if (Loading)
			{
				return;
			}
			Loading = true;
			int generation = fetchGeneration;
			data.GetClubs(clubsPage, SortBy[SortIndex], OrderBy[OrderIndex], delegate(List<Club> list, bool next)
			{
				// A late reply for a tab no longer shown, or for a reselected tab, is dropped, and
				// Loading stays as the new tab set it.
				if (Tab != ClubTab.Clubs || generation != fetchGeneration)
				{
					return;
				}
				Loading = false;
				HasNext = next;
				// The page advances only on a reply that is kept, so a dropped reply fetches the
				// same page again next time.
				clubsPage++;
				if (list != null)
				{
					Clubs.AddRange(list);
				}
				Body();
			});
		}

		private void LoadWarsPage()
		{
			if (Loading)
			{
				return;
			}
			Loading = true;
			int generation = fetchGeneration;
			data.GetWars(warsPage, delegate(List<ClubWar> list, bool next)
			{
				if (Tab != ClubTab.Wars || generation != fetchGeneration)
				{
					return;
				}
				Loading = false;
				warsPage++;
				if (list != null)
				{
					Wars.AddRange(list);
				}
				HasNext = next;
				Body();
			});
		}

		private void LoadWarsHistoryPage()
		{
			if (Loading)
			{
				return;
			}
			Loading = true;
			// Set before the reply so NearEnd pages history, not open wars, from now on.
			WarHistoryShown = true;
			int generation = fetchGeneration;
			data.GetWarsHistory(warsHistoryPage, delegate(List<ClubWarHistory> list, bool next)
			{
				// The tab and the generation are checked, so a history reply is dropped once the
				// player has gone back to open wars.
				if (Tab != ClubTab.Wars || generation != fetchGeneration)
				{
					return;
				}
				Loading = false;
				HasNext = next;
				warsHistoryPage++;
				if (list != null)
				{
					WarsHistory.AddRange(list);
				}
				Body();
			});
		}

		/// <Summary>
		/// The past-wars view replaces the open ones - paged separately,
		/// so the two never share an offset.
		/// </Summary>
		public void ShowWarHistory()
		{
			Loading = false;
			fetchGeneration++;
			warsHistoryPage = 0;
			WarsHistory.Clear();
			// Set so the first history page is requested, whatever the open-wars paging last
			// reported.
			HasNext = true;
			LoadWarsHistoryPage();
		}

		private void LoadRankingPage()
		{
			if (Loading)
			{
				return;
			}
			Loading = true;
			int generation = fetchGeneration;
			data.GetRanking(rankingPage, delegate(ClubRankingPage page)
			{
				if (Tab != ClubTab.Ranking || generation != fetchGeneration)
				{
					return;
				}
				Loading = false;
				HasNext = page.HasNext;
				rankingPage++;

				// The header lines come from the first page only; later pages add rows alone.
				if (rankingPage == 1)
				{
					RankedMe = page.Me;
					RankedClub = page.Club;
				}
				if (page.Players != null)
				{
					Ranked.AddRange(page.Players);
				}
				Body();
			});
		}

		/// <Summary>
		/// Near-the-end handler. Ignored while a page is on its way, and
		/// once the server has said there are no more rows to show.
		/// </Summary>
		public void NearEnd()
		{
			if (Loading || !HasNext)
			{
				return;
			}
			if (Tab == ClubTab.Clubs)
			{
				LoadClubsPage();
			}
			else if (Tab == ClubTab.Wars)
			{
				if (WarHistoryShown)
				{
					LoadWarsHistoryPage();
				}
				else
				{
					LoadWarsPage();
				}
			}
			else
			{
				LoadRankingPage();
			}
		}

		private void Body()
		{
			Placeholder = false;
			Raise(ClubBrowserChange.Body);
		}
		/// <Summary>
		/// Asked as soon as the browser opens, rather than once the
		/// ranking tab is selected - the tab decides whether it is shown.
		/// </Summary>
		private void ProbeRankingTab()
		{
			// Once visible the tab is never probed again; a reply with no rows leaves it hidden
			// and nothing else changes.
			if (RankingTabVisible)
			{
				return;
			}
			data.ProbeRanking(delegate(bool any)
			{
				if (!any)
				{
					return;
				}
				RankingTabVisible = true;
				Raise(ClubBrowserChange.RankingTab);
			});
		}

		//-----------------------------------------------------------------
		public void CycleSort()
		{
			SortIndex = (SortIndex + 1) % SortBy.Length;
			Raise(ClubBrowserChange.Filters);
			if (Tab == ClubTab.Clubs)
			{
				// Reselecting the tab clears the list and fetches from page 0 under the new sort;
				// other tabs keep the index for later.
				SelectTab(ClubTab.Clubs);
			}
		}

		public void CycleOrder()
		{
			OrderIndex = (OrderIndex + 1) % OrderBy.Length;
			Raise(ClubBrowserChange.Filters);
			if (Tab == ClubTab.Clubs)
			{
				SelectTab(ClubTab.Clubs);
			}
		}

		public string SortKey
		{
			get
			{
				switch (SortBy[SortIndex])
				{
					case "total_xp":
						return T._TAG("Level");
					case "name":
						return T._TAG("Name");
					case "recruiting":
						return T._TAG("Recruiting");
					case "total_members":
						return T._TAG("Total members");
					case "warmode":
						return T._TAG("War mode");
					default:
						return SortBy[SortIndex];
				}
			}
		}

		public string OrderKey
		{
			// Any value other than "asc" reads as descending.
			get { return OrderBy[OrderIndex] == "asc" ? T._TAG("Ascendant") : T._TAG("Descendant"); }
		}

		public Player Me
		{
			get { return data.Me; }
		}

		/// <Summary>
		/// The player's own club, or null when there is no player.
		/// </Summary>
		public Club MyClub
		{
			get { return data.Me == null ? null : data.Me.Club; }
		}

		/// <Summary>
		/// The pending membership label for the player's own club, if any.
		/// </Summary>
		public string MyClubPendingLabel
		{
			get { return MyClub == null ? null : data.PendingMembershipLabel(MyClub); }
		}
		public static string WarModeKey(Club c)
		{
			if (c.IsPlayingWars)
			{
				return T._TAG("In war");
			}

			return c.AvailableForWar ? T._TAG("War mode activated") : T._TAG("War mode disabled");
		}

		public static string RecruitingKey(Club c)
		{
			return c.IsRecruiting ? T._TAG("Recruiting") : T._TAG("Not recruiting");
		}
		//-----------------------------------------------------------------
		/// <summary>
		/// Hands the pick over to the club screen, closing the browser
		/// first.
		/// </summary>
		public void OpenClub(Club c)
		{
			Hide();
			nav.ShowClub(c);
		}

		/// <Summary>
		/// The label for a war's state; empty for any other value.
		/// </Summary>
		public static string WarStateKey(int stateID)
		{
			switch (stateID)
			{
				case 1:
					return T._TAG("Preparation phase");
				case 2:
					return T._TAG("Ongoing war");
				case 3:
					return T._TAG("Rest phase");
				default:
					return "";
			}
		}
		//-----------------------------------------------------------------
		/// <Summary>
		/// Shows one war.
		/// </Summary>
		public void ShowWar(ClubWar w)
		{
			ShownWar = w;
			Raise(ClubBrowserChange.War);
			Open(ClubSheet.War);
		}

		public void RefreshWarIfOpen()
		{
			if (ShownWar == null || !IsOpen(ClubSheet.War))
			{
				return;
			}
			data.GetWar(
				WarClubId(ShownWar.AttackerData?.Club?.ID ?? 0, ShownWar.DefenderData?.Club?.ID ?? 0),
				delegate(ClubWar full)
				{
					if (full != null && ShownWar != null && IsOpen(ClubSheet.War))
					{
						ShowWar(full);
					}
				});
		}

		/// <Summary>
		/// The second club's ID when it is the player's club, otherwise
		/// the first one.
		/// </Summary>
		public int WarClubId(int clubA, int clubB)
		{
			Club mine = MyClub;
			// Example: with the player's club as 7, (3, 7) gives 7 and (3, 9) gives 3.
			return mine != null && mine.ID == clubB ? clubB : clubA;
		}

		/// <Summary>
		/// Whether either side is the player's club, matched on IDs.
		/// </Summary>
		public bool IsMyWar(ClubWar w)
		{
			Club mine = MyClub;
			// Unlike RefreshWarIfOpen, both sides and their clubs must be present here.
			return mine != null && (w.AttackerData.Club.ID == mine.ID || w.DefenderData.Club.ID == mine.ID);
		}

		/// <Summary>
		/// A war the player is not in lists the attackers' objectives
		/// first.
		/// </Summary>
		public ClubInWarData FirstObjectivesSide(ClubWar w)
		{
			if (!IsMyWar(w))
			{
				return w.AttackerData;
			}
			// The player's side always comes first, whether it attacks or defends.
			return w.AttackerData.Club.ID == MyClub.ID ? w.AttackerData : w.DefenderData;
		}

		public ClubInWarData SecondObjectivesSide(ClubWar w)
		{
			if (!IsMyWar(w))
			{
				return w.DefenderData;
			}
			return w.AttackerData.Club.ID == MyClub.ID ? w.DefenderData : w.AttackerData;
		}

		//-----------------------------------------------------------------
		public string FirstObjectivesKey(ClubWar w)
		{
			return IsMyWar(w) ? T._TAG("Our club objectives") : T._TAG("Attacking club objectives");
		}

		public string SecondObjectivesKey(ClubWar w)
		{
			return IsMyWar(w) ? T._TAG("Opponent club objectives") : T._TAG("Defending club objectives");
		}

		//-----------------------------------------------------------------
		/// <Summary>
		/// The current championship, as the data side holds it.
		/// </Summary>
		public ClubsChampionship Championship
		{
			get { return data.Championship; }
		}

		/// <summary>
		/// The countdown's current text, or null without a championship.
		/// </summary>
		public string CountdownText()
		{
			ClubsChampionship c = data.Championship;
			return c == null ? null : data.ChampionshipCountdown(c);
		}
		//-----------------------------------------------------------------
		public void ShowFaceOffs()
		{
			Raise(ClubBrowserChange.FaceOffs);
			Open(ClubSheet.FaceOffs);
			SetCountdown(true);
			LoadFaceOffs();
		}

		/// <summary>
		/// Not guarded by Loading or tab, so it runs beside a page fetch and every reply overwrites
		/// the last.
		/// </summary>
		private void LoadFaceOffs()
		{
			data.GetFaceOffs(delegate(FaceOffs fo)
			{
				FaceOffs = fo;
				FaceOffsLoaded = true;

				// Redrawn on the wars tab because the body there depends on the bracket as well as
				// the war list.
				if (Tab == ClubTab.Wars)
				{
					Body();
				}
				if (IsOpen(ClubSheet.FaceOffs))
				{
					Raise(ClubBrowserChange.FaceOffs);
				}
			});
		}

		public int ParticipatingCount
		{
			get
			{
				// 0 both before the reply and when the reply holds no participants.
				return !FaceOffsLoaded ||
				       FaceOffs == null ||
				       FaceOffs.ParticipatingClubs == null
					? 0
					: FaceOffs.ParticipatingClubs.Count;
			}
		}
		public List<KeyValuePair<FaceOffsData.FACEOFFS_TYPE, List<FaceOffsData>>> Bracket()
		{
			List<KeyValuePair<FaceOffsData.FACEOFFS_TYPE, List<FaceOffsData>>> rounds =
				new List<KeyValuePair<FaceOffsData.FACEOFFS_TYPE, List<FaceOffsData>>>();
			if (FaceOffs == null || FaceOffs.FaceOffsData == null)
			{
				return rounds;
			}

			// Walks Rounds, not the data, so stages come out in bracket order and any type missing
			// from Rounds is left out.
			foreach (FaceOffsData.FACEOFFS_TYPE type in Rounds)
			{
				// A local copy per type, so sorting never reorders the shared list.
				List<FaceOffsData> pairs = FaceOffs.FaceOffsData.FindAll(delegate(FaceOffsData m)
				{
					return m.FaceOffsType == type;
				});

				if (pairs.Count == 0)
				{
					continue;
				}

				pairs.Sort(delegate(FaceOffsData a, FaceOffsData b)
				{
					return a.Order.CompareTo(b.Order);
				});

				rounds.Add(new KeyValuePair<FaceOffsData.FACEOFFS_TYPE, List<FaceOffsData>>(type, pairs));
			}

			return rounds;
		}

		/// <Summary>
		/// The stage's heading - empty for any other type.
		/// </Summary>
		public static string RoundKey(FaceOffsData.FACEOFFS_TYPE t)
		{
			switch (t)
			{
				case FaceOffsData.FACEOFFS_TYPE.FINAL:
					return T._TAG("Finale");
				case FaceOffsData.FACEOFFS_TYPE.THIRDPLACE:
					return T._TAG("Third-Place match");
				case FaceOffsData.FACEOFFS_TYPE.SEMI_FINALS:
					return T._TAG("Semi-Final");
				case FaceOffsData.FACEOFFS_TYPE.QUARTER_FINALS:
					return T._TAG("Quarter-Final");
				default:
					return "";
			}
		}

		/// <Summary>
		/// The participant's name, looked up by ID - "???" when the ID
		/// is not set or not among the participants.
		/// </Summary>
		public string ClubName(int id)
		{
			if (id <= 0 || FaceOffs == null || FaceOffs.ParticipatingClubs == null)
			{
				return "???";
			}
			foreach (Club c in FaceOffs.ParticipatingClubs)
			{
				if (c.ID == id)
				{
					return c.Name;
				}
			}
			return "???";
		}

		/// <Summary>
		/// Whether the championship has moved past the pair's stage.
		/// </Summary>
		public bool IsPastPhase(FaceOffsData d)
		{
			// The championship is read without a null check, so this must only run while one
			// exists.
			ClubsChampionship c = data.Championship;
			switch (d.FaceOffsType)
			{
				case FaceOffsData.FACEOFFS_TYPE.SEMI_FINALS:
					// A quarter-final is past once the semis are being prepared, a semi once its
					// play is over; the third-place match and final never are.
					return c.IsPastState(ClubsChampionship.STATE.ONGOING_SEMI);
				case FaceOffsData.FACEOFFS_TYPE.QUARTER_FINALS:
					return c.IsPastState(ClubsChampionship.STATE.PREPARATION_SEMI);
				default:
					return false;
			}
		}

		public bool IsLive(FaceOffsData d)
		{
			// Live needs a war and no winner yet within a stage still running; Status uses the
			// same rules in a fixed order.
			return d.ClubWarID > 0 && d.WinnerID <= 0 && !IsPastPhase(d);
		}

		public FaceOffStatus Status(FaceOffsData d)
		{
			if (d.WinnerID > 0)
			{
				return FaceOffStatus.Won;
			}
			// A past stage with no winner means neither side won.
			if (IsPastPhase(d))
			{
				return FaceOffStatus.DoubleForfeit;
			}
			return d.ClubWarID > 0 ? FaceOffStatus.Live : FaceOffStatus.Awaiting;
		}

		public void OpenFaceOffWar(FaceOffsData d)
		{
			if (!IsLive(d))
			{
				return;
			}
			data.GetWar(
				WarClubId(d.Club1ID, d.Club2ID),
				delegate(ClubWar w)
				{
					if (w != null)
					{
						ShowWar(w);
					}
				});
		}
		public void OpenMyProfile()
		{
			Player p = data.Me;
			nav.ShowProfile(p);
		}

		public void OpenRankedProfile(RankedPlayer rp)
		{
			nav.ShowRankedProfile(rp);
		}
		//-----------------------------------------------------------------
		public void OpenCreate()
		{
			if (!nav.RequireClubCreationUnlocked())
			{
				return;
			}

			CreateName = "";
			CreateDescription = "";
			Raise(ClubBrowserChange.CreateForm);
			Open(ClubSheet.Create);
		}

		public void SetCreateName(string v)
		{
			CreateName = v ?? "";
		}

		public void SetCreateDescription(string v)
		{
			CreateDescription = v ?? "";
		}

		public void SubmitCreate()
		{
			string name = CreateName;
			string description = CreateDescription;

			string problem = nav.ValidateClubName(name);
			if (problem != null)
			{
				// Empty or blank names get their own prompt over the validator's message.
				if (string.IsNullOrWhiteSpace(name))
				{
					nav.Alert(T._TAG("Create a club"), T._TAG("Please enter a club name"), true);
				}
				else
				{
					nav.Alert(T._TAG("Create a club"), problem, false);
				}
				return;
			}

			// Only the name is trimmed; the description is sent as typed.
			nav.CreateClub(name.Trim(), description, delegate
			{
				Close(ClubSheet.Create);

				// Read after creation, expecting the data side to have filled in the player's club
				// by now.
				Club club = MyClub;
				if (club != null)
				{
					OpenClub(club);
				}
				nav.Alert(T._TAG("Information"), T._TAG("Your club has been created!"), true);
			});
		}
		//-----------------------------------------------------------------
		/// <Summary>
		/// What the state holds, in fixed order - the part a test can
		/// pin down.
		/// </Summary>
		public string Snapshot()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("tab=").Append(Tab).Append(";loading=").Append(Loading).Append(";next=").Append(HasNext);
			sb.Append(";placeholder=").Append(Placeholder).Append(";history=").Append(WarHistoryShown);
			sb.Append(";clubs=").Append(Clubs.Count).Append(";wars=").Append(Wars.Count).Append(";past=").Append(WarsHistory.Count);
			sb.Append(";ranked=").Append(Ranked.Count).Append(";rankingTab=").Append(RankingTabVisible);
			sb.Append(";sort=").Append(SortBy[SortIndex]).Append(',').Append(OrderBy[OrderIndex]);
			sb.Append(";countdown=").Append(CountdownRunning).Append(";faceoffs=").Append(FaceOffsLoaded);
			sb.Append(";create=").Append(CreateName).Append('|').Append(CreateDescription);
			sb.Append(";stack=").Append(string.Join(",", stack));
			return sb.ToString();
		}
		private void Raise(ClubBrowserChange c)
		{
			if (Changed != null)
			{
				Changed(c);
			}
		}

		public void Dispose()
		{
			Changed = null;
			SheetToggled = null;
			Hidden = null;
		}
	}
}
