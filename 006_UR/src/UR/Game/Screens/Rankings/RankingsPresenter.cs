using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Rankings
{
    /// <summary>
    /// Holds the selected board and its data; loads are asynchronous, and only the answer for the
    /// latest selection is kept.
    /// </summary>
    public sealed class RankingsPresenter : IDisposable
    {
        // The Club Wars board is left out of the boards the picker offers.
        public const string ClubWars = "clubwars";

        public int Current { get; private set; }
        public string CurrentRanking { get; private set; }
        public RankingData Board { get; private set; }

        public event Action<RankingsChange> Changed;

        private readonly IRankingsData data;
        private readonly IRankingsNav nav;
        private List<string> pickerBoards;

        public RankingsPresenter(IRankingsData data, IRankingsNav nav)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (nav == null)
            {
                throw new ArgumentNullException(nameof(nav));
            }

            this.data = data;
            this.nav = nav;
        }

        public bool TourneyRunning => data.TourneyRunning;

        public Player Me => data.Me;

        /// <summary>The boards the site serves, Club Wars removed.</summary>
        public List<string> SiteRankings()
        {
            var list = new List<string>(data.Rankings);
            list.Remove(ClubWars);
            return list;
        }

        /// <summary>Ranking name -> GetRankingData mode, -1 when none is served.</summary>
        public static int RankingMode(string ranking)
        {
            switch (ranking)
            {
                case "elo":
                    return ModesConfig.EFC;
                case "survivor":
                    return ModesConfig.SURVIVOR;
                case "tourney":
                    return ModesConfig.TOURNEY;
                case "teamdraft":
                    return ModesConfig.TEAM_DRAFT;
                default:
                    return -1;
            }
        }

        /// <summary>Open: fetch the boards, land on the one asked for (or the first), load it.</summary>
        /// <param name="forceMode">A ranking name, or empty.</param>
        public void Show(string forceMode)
        {
            Changed?.Invoke(RankingsChange.Loading);
            data.LoadRankings(() =>
            {
                Changed?.Invoke(RankingsChange.Tabs);
                // forceMode is compared case-insensitively; no match falls back to the first
                // board.
                Current = 0;
                var list = data.Rankings;
                if (!string.IsNullOrEmpty(forceMode))
                {
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (list[i].ToLowerInvariant() == forceMode.ToLowerInvariant())
                        {
                            Current = i;
                            break;
                        }
                    }
                }

                // Select indexes data.Rankings, so an empty list from the server throws here.
                Select(Current);
            });
        }

        /// <summary>Another screen asked for a particular board; jump there if the site serves it.</summary>
        public void SelectBoard(string ranking)
        {
            var index = data.Rankings.IndexOf(ranking);
            if (index < 0)
            {
                return;
            }

            Select(index);
        }

        /// <summary>Select the board and load its data; a stale answer (another tab picked since) is dropped.</summary>
        public void Select(int selected)
        {
            Current = selected;
            var ranking = data.Rankings[Current];
            CurrentRanking = ranking;
            Changed?.Invoke(RankingsChange.Selected);
            data.LoadRankingData(ranking, () =>
            {
                // A later Select changed Current, so this older answer is discarded.
                if (Current != selected)
                {
                    return;
                }

                Board = data.Board(ranking);
                Changed?.Invoke(RankingsChange.Board);
            });
        }

        /// <summary>Ask the view for the board picker, over the handled boards.</summary>
        public void OpenPicker()
        {
            // The picker list lacks Club Wars, so its indices can differ from data.Rankings; it is
            // kept for PickedBoard.
            pickerBoards = SiteRankings();
            // The index is clamped into the picker's range, and to 0 when the list is empty.
            nav.ChooseBoard(pickerBoards, Math.Max(0, Math.Min(Current, pickerBoards.Count - 1)));
        }

        /// <summary>A picker answer: the handled-boards index, mapped back through the site list.</summary>
        public void PickedBoard(int i)
        {
            // The pick is mapped back by name; if the name is gone, the picker index is used as it
            // is.
            var index = data.Rankings.IndexOf(pickerBoards[i]);
            Select(index < 0 ? i : index);
        }

        /// <summary>Forward the tapped line to the public profile.</summary>
        public void OpenProfile(RankedPlayer rp)
        {
            nav.ShowProfile(rp);
        }

        /// <summary>The lines the board lists, never null.</summary>
        public static List<RankedPlayer> Lines(RankingData d)
        {
            if (d == null || d.RankedPlayers == null)
            {
                return new List<RankedPlayer>();
            }

            return d.RankedPlayers;
        }

        /// <summary>Me marker data: the standing line, the rank above (when known) and the climbing bar.</summary>
        public static RankingsMeLine MeLine(RankingData d)
        {
            var lines = Lines(d);
            // A rank of 0 or below counts as not ranked.
            var mine = d != null && d.PlayerRankingData != null && d.PlayerRankingData.Rank > 0 ? d.PlayerRankingData : null;
            var meLine = new RankingsMeLine {Mine = mine};
            if (mine != null && mine.Rank > 1)
            {
                meLine.Above = lines.Find(l => l.Rank == mine.Rank - 1);
            }

            if (meLine.Above != null)
            {
                // Points needed to pass the player above, at least 1: 500 above against 480 mine
                // gives 21.
                meLine.Gap = Math.Max(1, meLine.Above.Score - mine.Score + 1);
                // Percent of the score above, clamped to 0–100: 480 of 500 gives 96; an above
                // score of 0 or less gives 0.
                meLine.Fill = meLine.Above.Score > 0 ? Math.Max(0f, Math.Min(1f, (float)mine.Score / meLine.Above.Score)) * 100f : 0f;
            }

            return meLine;
        }

        public string Snapshot()
        {
            var s = new System.Text.StringBuilder();
            s.Append("current=").Append(Current).Append(";ranking=").Append(CurrentRanking ?? "-");
            s.Append(";lines=").Append(Board == null ? "-" : Lines(Board).Count.ToString());
            return s.ToString();
        }

        public void Dispose()
        {
            Changed = null;
        }
    }

    public sealed class RankingsMeLine
    {
        public PlayerRankingData Mine;
        public RankedPlayer Above;
        public int Gap;
        public float Fill;
    }
}
