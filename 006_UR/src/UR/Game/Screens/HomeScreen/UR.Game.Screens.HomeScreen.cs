using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UR.Game.Screens.HomeScreen
{
    /// <summary>The Home screen's pure logic — ranking order, contract, the progression →
    /// UI mapping. It has no access to game state: <see cref="IHomeData"/>
    /// answers every query, <see cref="IHomeHost"/> receives every decision.</summary>
    public sealed class HomePresenter : IDisposable
    {
        /// <summary>The key of the presets ranking tab, always last.</summary>
        public const string PRESETS_RANKING = "presets";
        readonly IHomeData data;
        readonly List<string> rankings = new List<string>();
        bool disposed;
        public IHomeHost Host { get; }

        public HomePresenter(IHomeData data, IHomeHost host)
        {
            this.data = data ?? throw new ArgumentNullException(nameof(data));
            Host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public event Action<HomeChange> Changed;
        public IReadOnlyList<string> Rankings => rankings;
        public string CurrentRanking { get; private set; }
        public RankingData RankingBoard { get; private set; }      // the current board's data
        public List<Preset> TopPresets { get; private set; }      // the presets ranking
        public Contract Contract { get; private set; }      // the contract badge
        void Raise(HomeChange c) { if (!disposed && c != HomeChange.None) Changed?.Invoke(c); }

        /// <summary>The settling beat: enters Home, shows the yearly recap once when it is due
        /// (or resets its flag outside the recap time), then hands back to the host.</summary>
        public void RunEntry()
        {
            Host.EnterHome();
            if (data.IsYearlyRecapTime)
            {
                // The recap call is shown only while unseen during the recap period; outside it a
                // leftover flag is cleared so next year's recap can show.
                if (!data.YearlyRecapShown) Host.ShowYearlyRecapCall();
            }
            else if (data.HasYearlyRecapFlag) data.ResetYearlyRecapShown();
            Host.AfterEntry();
        }

        /// <summary>Mapping progression → UI cues against the persisted last-seen markers.</summary>
        public void RunProgressionChecks()
        {
            data.LoadProgress(p =>
            {
                if (disposed || !p.HasValue) return;
                var prog = p.Value;
                // A gained level defers SyncLevel until the level-up toast finishes; otherwise the
                // marker is synced at once.
                if (prog.OldLevel < prog.Level) LevelUp(prog.Level);
                else data.SyncLevel();

                if (prog.Urbanniversary) { Host.ToastUrbanniversary(); data.ClearUrbanniversary(); }
                // SyncGrade runs as the toast's done callback, so the stored grade advances only
                // after the player has seen the change.
                if (prog.GradeChanged) Host.ToastGradeUp(prog.Grade, data.SyncGrade);
            });
        }

        void LevelUp(int reached) => data.LoadReachLevelPrizes(reached, prizes =>
            Host.ToastLevelUp(reached, data.SyncLevel, prizes == null ? (Action)null : () => Host.ShowRewards(prizes)));

        /// <summary>The tab strip: the loaded rankings, with the presets ranking last; the first is selected.</summary>
        public void LoadRankings()
        {
            data.LoadRankings(names =>
            {
                if (disposed) return;
                rankings.Clear();
                if (names != null) rankings.AddRange(names);
                // Added even when names is null, so rankings is never empty and rankings[0] is
                // valid.
                rankings.Add(PRESETS_RANKING);
                Raise(HomeChange.RankingTabs);
                SelectRanking(rankings[0]);
            });
        }

        /// <summary>Select a ranking tab and load its panel — the top presets for the presets
        /// tab, the ranking's own board otherwise.</summary>
        public void SelectRanking(string ranking)
        {
            CurrentRanking = ranking;
            Raise(HomeChange.RankingSelected);
            if (ranking == PRESETS_RANKING)
                data.LoadTopPresets(presets =>
                {
                    // A reply for a tab the player has already left is dropped, so fast tab
                    // switching cannot show another tab's panel.
                    if (disposed || CurrentRanking != ranking) return;
                    TopPresets = presets;
                    Raise(HomeChange.PresetRanking);
                });
            else data.LoadRankingData(ranking, board =>
            {
                // A null board is ignored and the previous board stays.
                if (disposed || CurrentRanking != ranking || board == null) return;
                RankingBoard = board;
                Raise(HomeChange.RankingBoard);
            });
        }

        /// <summary>Steps through the strip, wrapping around.</summary>
        public void StepRanking(int dir)
        {
            if (rankings.Count == 0) return;
            var i = rankings.IndexOf(CurrentRanking);
            // An unknown current ranking counts as index 0 before stepping.
            i = (i < 0 ? 0 : i) + dir;
            // Adding Count keeps the modulo non-negative: with 4 tabs, index 0 stepped by -1 gives
            // (−1 + 4) % 4 = 3.
            i = (i + rankings.Count) % rankings.Count;
            SelectRanking(rankings[i]);
        }

        /// <summary>Contract badge: the cached contract if there is one, otherwise refreshed.</summary>
        public void LoadContract()
        {
            var last = data.LastContract;
            // The cached contract is shown without a refresh; only a missing one triggers a fetch.
            if (last != null) { Contract = last; Raise(HomeChange.Contract); }
            else data.RefreshContract(ContractChanged);
        }

        public void ContractChanged() { if (!disposed) { Contract = data.LastContract; Raise(HomeChange.Contract); } }

        /// <summary>The presenter's own toast memory: an id is toasted once,
        /// ever — across refreshes and screen rebuilds (<see cref="PickArrivalToasts(IList{int}, HashSet{int})"/>).</summary>
        static readonly HashSet<int> ToastedArrivals = new HashSet<int>();

        /// <summary>How many arrivals get a toast of their own per refresh.</summary>
        public const int ArrivalToastsPerRefresh = 3;

        /// <summary>Which of the backlog get a toast of their own: the first few not yet seen,
        /// in the list's own order, returned as indices.</summary>
        public static List<int> PickArrivalToasts(IList<int> pendingIds) => PickArrivalToasts(pendingIds, ToastedArrivals);
        public static List<int> PickArrivalToasts(IList<int> pendingIds, HashSet<int> toasted)
        {
            var indexes = new List<int>();
            for (var ind = 0; ind < pendingIds.Count; ind++)
            {
                // Checked before Add, so ids beyond the cap are not marked and stay eligible next
                // refresh.
                if (indexes.Count >= ArrivalToastsPerRefresh) break;
                // HashSet.Add returns false for a repeated id, so duplicates in the list and
                // already toasted ids are skipped.
                if (toasted.Add(pendingIds[ind])) indexes.Add(ind);
            }
            return indexes;
        }

        /// <summary>Counts the Seasonal missions only: each one is available, and done when
        /// <c>PlayerMission.IsDone</c> is set.</summary>
        public static void CountSeasonalMissions(Dictionary<int, List<PlayerMission>> missions, out int available, out int done)
        {
            available = done = 0;
            if (missions == null) return;
            foreach (var kv in missions)
            {
                // Every other mission group is skipped.
                if (kv.Key != MissionsConfig.SEASONAL_SHORT && kv.Key != MissionsConfig.SEASONAL_AVERAGE && kv.Key != MissionsConfig.SEASONAL_LONG) continue;
                foreach (var pm in kv.Value) { available++; if (pm.IsDone) done++; }
            }
        }

        public void OpenShop() { if (Host.ShopUnlocked) Host.ShowShop(); }

        /// <summary>The state LINE: rankings, current, board, presets, contract.</summary>
        public string Snapshot()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("rankings=").Append(string.Join(",", rankings));
            sb.Append(" current=").Append(CurrentRanking ?? "-");
            sb.Append(" board=").Append(RankingBoard != null ? 1 : 0);
            // -1 means not loaded yet, unlike an empty loaded list (0).
            sb.Append(" presets=").Append(TopPresets != null ? TopPresets.Count : -1);
            sb.Append(" contract=").Append(Contract != null ? 1 : 0);
            return sb.ToString();
        }
        public void Dispose() { disposed = true; Changed = null; }
    }
}
