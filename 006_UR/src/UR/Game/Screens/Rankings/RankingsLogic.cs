using System;
using System.Collections.Generic;

namespace UR.Game.Screens.Rankings
{
    public interface IRankingsData
    {
        /// <summary>
        /// These names are the keys passed to Board and to LoadRankingData.
        /// </summary>
        List<string> Rankings { get; }
        /// <summary>
        /// Read this only after LoadRankingData for that name has finished.
        /// </summary>
        RankingData Board(string ranking);
        void LoadRankings(Action done);
        void LoadRankingData(string ranking, Action done);
        bool TourneyRunning { get; }
        Player Me { get; }
    }

    public interface IRankingsNav
    {
        // The HomeRankingTabDialog choose — runs ShowSelectPopup and reports via SelectBoard.
        void ChooseBoard(List<string> boards, int current);
        void ShowProfile(RankedPlayer rp);
    }

    // What changed — the host renders only the slice matching the signal.
    [Flags]
    public enum RankingsChange
    {
        /// <summary>
        /// The bits combine; Selected marks a change of board, while Board marks a change of the
        /// data in it.
        /// </summary>
        None     = 0,
        Loading  = 1 << 0,
        Tabs     = 1 << 1,
        Board    = 1 << 2,
        Selected = 1 << 3,
    }
}
