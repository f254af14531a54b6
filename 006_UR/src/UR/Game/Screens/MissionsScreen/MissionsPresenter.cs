/*
 * Holds mission lists keyed by server category ID, plus the category, filter, sort and search
 * state the Missions view reads, and reports every state change to the view through Changed flags.
 * Load requests missions with priority, picks the starting category, then raises the Loaded, Tabs,
 * List, Contract and Dares flags. When seasons are unlocked it also requests season info, and
 * Refresh later reloads in the background, guarded by refreshPending. Several query helpers read
 * Missions directly, so they expect a completed Load first. Mission clicks check a prerequisite
 * mission and then go to nav alerts or prize previews, and Dispose drops all subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UR.Game.Screens.MissionsScreen
{
    /// <summary>
    /// Pure logic + state of the Missions flow. Engine-free: every screen
    /// effect goes through <see cref="IMissionsNavigation"/> / <see
    /// cref="IMissionsData"/>, every view refresh through
    /// <see cref="MissionsChange"/>.
    /// </summary>
    public sealed class MissionsPresenter : IDisposable
    {
        /// <summary>
        /// Category indexes 0..2 form the classic scope and 3..5 the seasonal scope, with index =
        /// scope * CATS_PER_SCOPE + sub; for example, seasonal sub 1 gives 4, which is "Average".
        /// </summary>
        public const int SCOPE_CLASSIC = 0;
        public const int SCOPE_SEASONAL = 1;
        public const int CATS_PER_SCOPE = 3;

        // Category order: Daily/Weekly/Permanent, Short/Average/Long.
        public static readonly string[] CategoryKeys =
            { "Daily", "Weekly", "Permanent", "Short", "Average", "Long" };

        private readonly IMissionsData data;
        private readonly IMissionsNavigation nav;
        /// <summary>
        /// One slot per scope, holding the sub index 0..2 last chosen there; SelectScope and
        /// ScopeMissions read it to rebuild the category index.
        /// </summary>
        private readonly int[] lastSubInScope = new int[2];
        /// <summary>
        /// True while a background reload is in flight, so repeated Refresh calls don't stack
        /// requests; the load callback clears it.
        /// </summary>
        private bool refreshPending;

        /// <summary>
        /// Flags name which parts of the view must redraw, and several are OR-ed together when they
        /// change at once.
        /// </summary>
        public event Action<MissionsChange> Changed;

        /// <summary>
        /// Null until the first LoadMissions callback; keyed by server category ID, not by the 0..5
        /// index.
        /// </summary>
        public Dictionary<int, List<PlayerMission>> Missions { get; private set; }
        public MissionSeason Season { get; private set; }
        public SeasonPlayer SeasonPlayer { get; private set; }
        public int CurCat { get; private set; }
        public int StatusFilter { get; private set; }   // 0 all, 1 unfinished, 2 finished
        public int SortMode { get; private set; }       // 0 chronologic, 1 %
        public string SearchQuery { get; private set; } = "";

        /// <summary>Consumed once at Load().</summary>
        public bool ForceUnfinished { get; set; }

        /// <summary>Consumed once at Load().</summary>
        public bool ForcePermanent { get; set; }

        public MissionsPresenter(IMissionsData data, IMissionsNavigation nav)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            this.nav = nav ?? throw new ArgumentNullException(nameof(nav));
        }

        public bool SeasonsUnlocked => data.SeasonsUnlocked;
        /// <summary>
        /// Derived from CurCat: CurCat 4 fails 4 &lt; 3, so the scope is seasonal.
        /// </summary>
        public int Scope => CurCat < CATS_PER_SCOPE ? SCOPE_CLASSIC : SCOPE_SEASONAL;
        /// <summary>
        /// scope must be 0 or 1, or the array index throws.
        /// </summary>
        public int LastSubInScope(int scope) => lastSubInScope[scope];
        public bool Searching => !string.IsNullOrEmpty(SearchQuery);

        /// <summary>Maps a category index (0..5) to its server category ID.</summary>
        public static int CatId(int idx)
        {
            // Any index outside 0..5 maps to classic permanent, the same as index 2.
            switch (idx)
            {
                case 0: return MissionsConfig.CLASSIC_DAILY;
                case 1: return MissionsConfig.CLASSIC_WEEKLY;
                case 2: return MissionsConfig.CLASSIC_PERMANENT;
                case 3: return MissionsConfig.SEASONAL_SHORT;
                case 4: return MissionsConfig.SEASONAL_AVERAGE;
                case 5: return MissionsConfig.SEASONAL_LONG;
                default: return MissionsConfig.CLASSIC_PERMANENT;
            }
        }

        /// <summary>Key of a server category ID, or "" when unknown.</summary>
        public static string CategoryKey(int categoryID)
        {
            // Reverse lookup over the six indexes; returns the key of the first index whose ID
            // matches.
            for (int i = 0; i < CategoryKeys.Length; i++)
                if (CatId(i) == categoryID) return CategoryKeys[i];
            return "";
        }

        // ------------------------------------------------------------------
        // Loading

        /// <summary>First population.</summary>
        public void Load()
        {
            // The whole first-time setup runs in the callback, so state stays unset until data
            // arrives.
            data.LoadMissions(priority: true, done: missions =>
            {
                Missions = missions;

                // Seasonal short (index 3) is the start only when seasons are unlocked and
                // permanent isn't forced; otherwise classic permanent (index 2).
                bool selectPermanent = ForcePermanent || !SeasonsUnlocked;
                CurCat = selectPermanent ? 2 : 3;
                // Stores the sub within the chosen scope: 2 % 3 = 2 for classic, 3 % 3 = 0 for
                // seasonal; the other scope keeps its value, 0 at first.
                lastSubInScope[Scope] = CurCat % CATS_PER_SCOPE;

                StatusFilter = ForceUnfinished ? 1 : 0;
                // The one-shot flags are cleared so a later Load starts from defaults unless they
                // are set again.
                ForcePermanent = false;
                ForceUnfinished = false;

                // Track is raised right after LoadSeason is called, which can be before the season
                // callback; the Season flag follows when that data arrives.
                Raise(MissionsChange.Loaded);
                if (SeasonsUnlocked)
                {
                    LoadSeason();
                    Raise(MissionsChange.Track);
                }
                Raise(MissionsChange.Tabs | MissionsChange.List
                      | MissionsChange.Contract | MissionsChange.Dares);
            });
        }

        private void LoadSeason()
        {
            // Both season values are replaced before Season is raised, so handlers see a
            // consistent pair.
            data.LoadSeasonInfos((season, seasonPlayer) =>
            {
                SeasonPlayer = seasonPlayer;
                Season = season;
                Raise(MissionsChange.Season);
            });
        }

        /// <summary>Progress refresh while the screen is active.</summary>
        public void Refresh(Func<bool> active)
        {
            // Skips when the screen is inactive, before the first Load has filled Missions, or
            // while a reload is still pending.
            if (!active() || Missions == null || refreshPending) return;
            refreshPending = true;
            data.LoadMissions(priority: false, done: missions =>
            {
                refreshPending = false;
                // Checks active again because the screen may have closed during the request;
                // refreshPending is already cleared, so the next Refresh can run.
                if (!active()) return;
                Missions = missions;
                Raise(MissionsChange.List);
                // Season info is reloaded after the list, and raises Season on its own callback.
                if (SeasonsUnlocked) LoadSeason();
            });
        }

        // ------------------------------------------------------------------
        // Category navigation

        /// <summary>Scope-tab selection, restores the last viewed sub-category.
        /// No-op when the scope is already active.</summary>
        public void SelectScope(int scope)
        {
            // Reselecting the active scope raises nothing.
            if (Scope == scope) return;
            // Restores the remembered sub, e.g. scope 1 with last sub 2 gives CurCat 5, "Long".
            CurCat = scope * CATS_PER_SCOPE + lastSubInScope[scope];
            Raise(MissionsChange.Tabs | MissionsChange.List);
        }

        /// <summary>Sub-category selection: always records the choice; the tabs
        /// are refreshed too when <paramref name="refreshTabs"/> is set.</summary>
        public void SelectSub(int scope, int idx, bool refreshTabs)
        {
            // No range check; idx is expected to be 0..2, as CurCat depends on it.
            lastSubInScope[scope] = idx;
            CurCat = scope * CATS_PER_SCOPE + idx;
            Raise(refreshTabs ? MissionsChange.Tabs | MissionsChange.List : MissionsChange.List);
        }

        public void SetSearch(string q)
        {
            // Null becomes empty, so Searching and ToLower keep working.
            SearchQuery = q ?? "";
            Raise(MissionsChange.Tabs | MissionsChange.List | MissionsChange.Filters);
        }
        public void SetStatus(int v) { StatusFilter = v; Raise(MissionsChange.List | MissionsChange.Filters); }
        public void SetSort(int v) { SortMode = v; Raise(MissionsChange.List | MissionsChange.Filters); }

        // ------------------------------------------------------------------
        // Lists

        public bool PassesFilters(PlayerMission pM)
        {
            // Any StatusFilter other than 1 or 2 lets every mission pass.
            if (StatusFilter == 1 && pM.IsDone) return false;
            if (StatusFilter == 2 && !pM.IsDone) return false;
            return true;
        }

        public bool MatchesSearch(PlayerMission pM)
        {
            // Case-insensitive substring match, since both sides are lowered; an empty query
            // matches every mission with a name because IndexOf of "" is 0.
            var q = SearchQuery.ToLower();
            if (pM.Mission.Name != null && pM.Mission.Name.ToLower().IndexOf(q, StringComparison.Ordinal) >= 0)
                return true;
            // For a locked mission this is the lock message rather than the real description, so
            // the search matches that text.
            var desc = DescriptionText(pM);
            return desc != null && desc.ToLower().IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Mode 1 sorts by progress ratio, highest first, and a zero target scores 0 (3 of 4 = 0.75
        /// ranks above 1 of 2 = 0.5); any other mode sorts by DateEnd, earliest first.
        /// </summary>
        public IEnumerable<PlayerMission> Sort(List<PlayerMission> list)
            => SortMode == 1
                ? list.OrderByDescending(m => m.Mission.Quantity > 0
                      ? (float)m.Quantity / m.Mission.Quantity : 0f)
                : list.OrderBy(m => m.Mission.DateEnd);

        public IEnumerable<PlayerMission> BlackMarket()
        {
            if (Missions == null) yield break;
            foreach (var kvp in Missions)
                foreach (var pM in kvp.Value)
                    if (pM.Mission.IsBlackMarket())
                        yield return pM;
        }

        /// <summary>
        /// One mission can sit in several category lists; Distinct keeps a single entry per
        /// PlayerMission under default equality.
        /// </summary>
        public List<PlayerMission> AllRegular()
            => Missions.Values.SelectMany(l => l)
                .Where(pM => !pM.Mission.IsBlackMarket())
                .Distinct().ToList();

        /// <summary>
        /// Search spans every category and ignores the status filter, unlike ScopeMissions.
        /// </summary>
        public List<PlayerMission> SearchResults()
            => Sort(AllRegular().Where(MatchesSearch).ToList()).ToList();

        public IEnumerable<PlayerMission> ScopeMissions(int scope)
        {
            // Uses the scope's remembered sub rather than CurCat; for the current scope they agree
            // because the selection methods set both.
            int catId = CatId(scope * CATS_PER_SCOPE + lastSubInScope[scope]);
            if (!Missions.TryGetValue(catId, out var list))
                return Enumerable.Empty<PlayerMission>();
            return Sort(list.Where(pM => !pM.Mission.IsBlackMarket() && PassesFilters(pM))
                            .ToList());
        }

        public int LeftIn(int catIdx)
        {
            // Unfinished, non-black-market missions of one category index; a missing category
            // counts 0.
            if (!Missions.TryGetValue(CatId(catIdx), out var m)) return 0;
            return m.Count(x => !x.IsDone && !x.Mission.IsBlackMarket());
        }

        public int DoneClassic()
        {
            // Sums finished missions over classic indexes 0..2 only, skipping black-market ones.
            int done = 0;
            for (int i = 0; i < CATS_PER_SCOPE; i++)
                if (Missions.TryGetValue(CatId(i), out var l))
                    done += l.Count(x => x.IsDone && !x.Mission.IsBlackMarket());
            return done;
        }

        public void SeasonCounts(out int done, out int available)
        {
            done = 0;
            available = 0;
            if (Missions == null) return;
            foreach (var kvp in Missions)
            {
                // Only the three seasonal category IDs count, and black-market entries are
                // included here, unlike the classic counters.
                if (kvp.Key != MissionsConfig.SEASONAL_SHORT
                    && kvp.Key != MissionsConfig.SEASONAL_AVERAGE
                    && kvp.Key != MissionsConfig.SEASONAL_LONG) continue;
                foreach (var pM in kvp.Value)
                {
                    available++;
                    if (pM.IsDone) done++;
                }
            }
        }

        public PlayerMission MissionByID(int id)
        {
            if (Missions == null) return null;
            foreach (var kvp in Missions)
                foreach (var pM in kvp.Value)
                    if (pM.Mission.ID == id) return pM;
            return null;
        }

        /// <summary>The player's mission by server ID, or null.</summary>
        public PlayerMission FindPlayerMission(int missionID)
        {
            // Unlike MissionByID, entries with a null Mission are skipped; the first match in
            // dictionary order wins.
            if (Missions == null) return null;
            foreach (var kvp in Missions)
                foreach (var pM in kvp.Value)
                    if (pM.Mission != null && pM.Mission.ID == missionID) return pM;
            return null;
        }

        // ------------------------------------------------------------------
        // Mission click / popup

        public string DescriptionText(PlayerMission pM)
        {
            // Three cases: prerequisite not found gives generic lock text, prerequisite unfinished
            // names it, prerequisite done shows the real description.
            if (pM.Mission.MissionBeforeID != 0)
            {
                var before = MissionByID(pM.Mission.MissionBeforeID);
                return before == null
                    ? data.Text(T._TAG("Complete a mission to unlock this mission"))
                    : before.IsDone
                        ? pM.Mission.Description
                        : data.Text(T._TAG("Complete the mission {0} to unlock this mission"),
                            before.Mission.Name);
            }
            return pM.Mission.Description;
        }

        public bool IsContractTask(PlayerMission pM) => data.IsContractTask(pM.Mission.ID);

        public static bool HasPrizes(PlayerMission pM)
            => pM.PrizesDescription != null
               && pM.PrizesDescription.Any(p => !string.IsNullOrWhiteSpace(p));

        /// <summary>Locked → alert; otherwise either the prizes popup
        /// (showPrizes) or a passive read-only prize view.</summary>
        public void MissionClicked(PlayerMission pM, bool showPrizes = true)
        {
            // Same prerequisite checks as DescriptionText, but a locked mission raises an alert
            // and stops before any prize view.
            if (pM.Mission.MissionBeforeID != 0)
            {
                var before = MissionByID(pM.Mission.MissionBeforeID);
                if (before == null)
                {
                    nav.Alert(data.Text(T._TAG("This mission is locked")),
                        data.Text(T._TAG("Complete a mission to unlock this mission")));
                    return;
                }
                if (!before.IsDone)
                {
                    nav.Alert(data.Text(T._TAG("This mission is locked")),
                        data.Text(T._TAG("Complete the mission {0} to unlock this mission"),
                            before.Mission.Name));
                    return;
                }
            }
            // With showPrizes set, the popup always runs; otherwise a preview appears only when
            // HasPrizes finds a non-blank entry.
            if (showPrizes)
            {
                ShowPrizesPopup(pM);
            }
            else if (HasPrizes(pM))
            {
                // Contract tasks show the reward-box notice in place of the description.
                var desc = IsContractTask(pM)
                    ? data.Text(T._TAG("Reward in Kate's box"))
                    : DescriptionText(pM);
                nav.PreviewPrizes(pM.Mission.Name, desc, pM.PrizesDescription);
            }
        }

        private void ShowPrizesPopup(PlayerMission pM)
        {
            // Builds a bulleted list that skips empty entries: ["A", "", "B"] becomes "· A\n· B".
            string prizes = "";
            if (pM.PrizesDescription != null)
                foreach (var p in pM.PrizesDescription)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    if (!string.IsNullOrEmpty(prizes)) prizes += "\n";
                    prizes += "· " + p;
                }
            if (string.IsNullOrEmpty(prizes))
            {
                // An unfinished mission with no prize text shows no alert at all; a finished one
                // shows the completed notice instead.
                if (!pM.IsDone) return;
                prizes = data.Text(T._TAG("Mission completed"));
            }
            // The contract notice goes on its own first line, above the prizes.
            if (IsContractTask(pM))
                prizes = data.Text(T._TAG("Reward in Kate's box")) + "\n" + prizes;
            // The title holds the name, then the description wrapped in font and size tags for the
            // alert's rich text.
            nav.Alert(
                pM.Mission.Name + "\n<font=\"KOMIKAX_\"><size=32>"
                + DescriptionText(pM) + "</size></font>",
                prizes);
        }

        // ------------------------------------------------------------------
        // Button actions

        public void ShowSeasonDetails()
        {
            // Does nothing until the season callback has set Season.
            if (Season != null)
                nav.ShowSeasonLevel(Season, SeasonPlayer);
        }

        public void ClaimContract() => data.ClaimContract();
        public void AcceptDare(Dare d, Action done) => data.AcceptDare(d, done);
        public void DeclineDare(Dare d, Action done) => data.DeclineDare(d, done);
        public void Dare(Player p) => nav.StartDare(p);
        public void ShowProfile(Player p) => nav.ShowProfile(p);
        public void Back() => nav.Home();
        public void MoreInfos() => nav.OpenRules();

        // ------------------------------------------------------------------

        public string Snapshot()
        {
            // Single-line dump of the current state as key=value pairs separated by semicolons.
            var sb = new System.Text.StringBuilder();
            sb.Append("loaded=").Append(Missions != null)
              .Append(";cat=").Append(CurCat)
              .Append(";scope=").Append(Scope);
            sb.Append(";sub=").Append(lastSubInScope[0]).Append(',').Append(lastSubInScope[1]);
            sb.Append(";search=").Append(SearchQuery)
              .Append(";status=").Append(StatusFilter)
              .Append(";sort=").Append(SortMode);
            sb.Append(";season=").Append(Season != null);
            return sb.ToString();
        }

        /// <summary>
        /// With no subscriber, raising does nothing, so late callbacks after Dispose are harmless.
        /// </summary>
        private void Raise(MissionsChange c) => Changed?.Invoke(c);

        public void Dispose() => Changed = null;
    }
}
