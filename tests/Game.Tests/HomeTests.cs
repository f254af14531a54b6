/*
 * Drives the home, news, flash-toast and rankings-widget presenters through their public calls.
 * Small recording implementations of each data and host interface answer some loads at once and
 * park others' callbacks, so a test can answer a load late, out of order, with null, or after the
 * view is gone. Board builds the RankingData reply shared by the home ranking tabs and the
 * rankings widget. Each test then checks recorded call lists, presenter properties or the
 * presenter's Snapshot string, which fixes several fields in one comparison.
 */
using System;
using System.Collections.Generic;
using UR.Game.Screens.HomeScreen;
using UR.Game.Screens.HomeToast;
using UR.Game.Screens.News;
using UR.Game.Screens.Rankings;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 2, the home screen: its ranking tabs, progression toasts, news paging, flash toasts and rankings widget.</summary>
    public class HomeTests
    {
        /// <summary>
        /// Builds a ranking reply from a plain dictionary. Each (rank, score) pair becomes a
        /// rankedPlayers entry, kept in the order given. A playerRankingData entry is added only
        /// when myRank is non-zero, so myRank 0 models a player who is not ranked.
        /// </summary>
        static RankingData Board(int players, int myRank = 0, int myScore = 0, params (int rank, int score)[] lines)
        {
            var ranked = new List<object>();
            foreach (var l in lines) ranked.Add(new Dictionary<string, object> { { "rank", l.rank }, { "score", l.score } });
            var d = new Dictionary<string, object> { { "rankedPlayers", ranked } };
            if (myRank != 0) d["playerRankingData"] = new Dictionary<string, object> { { "rank", myRank }, { "score", myScore } };
            return new RankingData(new Data(d));
        }

        /// <summary>
        /// Answers progress, ranking names and the cached contract straight from its public fields.
        /// Sync, clear, reset and refresh requests go into Calls in the order made. Ranking-board
        /// and preset callbacks are parked, so the test chooses when, and with what, each of those
        /// loads answers.
        /// </summary>
        sealed class HomeData : IHomeData
        {
            public readonly List<string> Calls = new List<string>();
            public HomeProgress? Progress;
            public List<string> Names;
            /// <summary>
            /// Keyed by ranking name. A second request for the same name overwrites the earlier
            /// callback, so a test can only answer the latest request per name.
            /// </summary>
            public readonly Dictionary<string, Action<RankingData>> Boards = new Dictionary<string, Action<RankingData>>();
            public Action<List<Preset>> Presets;
            public bool RecapTime, RecapFlag, RecapShown;
            public Contract Last;
            /// <summary>
            /// Answers synchronously with whatever Progress holds, including null.
            /// </summary>
            public void LoadProgress(Action<HomeProgress?> done) => done(Progress);
            public void SyncLevel() => Calls.Add("syncLevel");
            public void SyncGrade() => Calls.Add("syncGrade");
            public void ClearUrbanniversary() => Calls.Add("clearUrb");
            /// <summary>
            /// Logs the level as "prizes" plus the number and answers at once with an empty list.
            /// The progression theory filters these entries out before comparing data calls.
            /// </summary>
            public void LoadReachLevelPrizes(int level, Action<List<Reward>> done) { Calls.Add("prizes" + level); done(new List<Reward>()); }
            public bool IsYearlyRecapTime => RecapTime;
            public bool HasYearlyRecapFlag => RecapFlag;
            public bool YearlyRecapShown => RecapShown;
            public void ResetYearlyRecapShown() => Calls.Add("resetRecap");
            /// <summary>
            /// Hands Names through as is. The fallback check further down leaves it null.
            /// </summary>
            public void LoadRankings(Action<List<string>> done) => done(Names);
            public void LoadRankingData(string ranking, Action<RankingData> done) => Boards[ranking] = done;
            public void LoadTopPresets(Action<List<Preset>> done) => Presets = done;
            public Contract LastContract => Last;
            /// <summary>
            /// Logs and completes synchronously without setting Last. A first LoadContract
            /// therefore still finds no contract afterwards.
            /// </summary>
            public void RefreshContract(Action done) { Calls.Add("refreshContract"); done(); }
        }

        /// <summary>
        /// Records screen-entry and toast calls in order. The level-up and grade-up toasts keep
        /// their sync callbacks, so a test can fire them later, the way dismissing the toast would.
        /// Every navigation call does nothing.
        /// </summary>
        sealed class HomeHost : IHomeHost
        {
            public readonly List<string> Calls = new List<string>();
            public Action LevelSync, GradeSync;
            public void EnterHome() => Calls.Add("enter");
            public void ShowYearlyRecapCall() => Calls.Add("recap");
            public void AfterEntry() => Calls.Add("after");
            /// <summary>
            /// Only the sync callback is kept. The claim callback is not stored.
            /// </summary>
            public void ToastLevelUp(int reached, Action sync, Action claim) { Calls.Add("levelUp" + reached); LevelSync = sync; }
            public void ToastUrbanniversary() => Calls.Add("urb");
            public void ToastGradeUp(string grade, Action sync) { Calls.Add("grade:" + grade); GradeSync = sync; }
            public void ShowRewards(List<Reward> rewards) { }
            public void ShowClintCityPass() { }
            public void ShowMissions() { }
            public void ShowPlay() { }
            public void ShowSpot() { }
            public void ShowNews() { }
            public void ShowSpecificNews(global::News news) { }
            public void ShowAdventCalendar() { }
            public void ShowPoll() { }
            public void ShowCollection() { }
            public void ShowMarket() { }
            public void ShowCommunity() { }
            public bool ShopUnlocked => false;
            public void ShowShop() { }
            public void ToggleProfile() { }
            public void ShowSlotMachine() { }
            public void OpenDiscord() { }
            public void WelcomeToDiscord() { }
        }

        /// <summary>
        /// Covers three ranking-tab rules: the tab list, ignoring boards that answer for a tab
        /// already left, and wrapping when stepping past the first tab.
        /// </summary>
        [Fact]
        public void RankingTabsEndWithPresetsWrapWhenSteppedAndDropAStaleBoard()
        {
            // Two server rankings come back. The presenter appends its PRESETS_RANKING tab after
            // them, and the first server ranking becomes current.
            var data = new HomeData { Names = new List<string> { "elo", "survivor" } };
            var home = new HomePresenter(data, new HomeHost());
            home.LoadRankings();
            Assert.Equal(new[] { "elo", "survivor", HomePresenter.PRESETS_RANKING }, home.Rankings);
            Assert.Equal("elo", home.CurrentRanking);

            home.SelectRanking("survivor");
            data.Boards["elo"](Board(1));                 // the answer for a tab already left
            Assert.Null(home.RankingBoard);
            data.Boards["survivor"](null);                // a null board keeps the previous one
            Assert.Null(home.RankingBoard);
            // Only the answer for the tab now current, given a real board, sets RankingBoard.
            data.Boards["survivor"](Board(1));
            Assert.NotNull(home.RankingBoard);

            // Stepping back twice from survivor (index 1) goes to elo (index 0), then wraps to the
            // last tab, presets (index 2).
            home.StepRanking(-1);
            home.StepRanking(-1);
            Assert.Equal("presets", home.CurrentRanking);
            // The preset load is answered with an empty list after the tab moved. The snapshot
            // then pins the tab list, the current tab and its counters in one string.
            data.Presets(new List<Preset>());
            Assert.Equal("rankings=elo,survivor,presets current=presets board=1 presets=0 contract=0", home.Snapshot());

            // A HomeData whose Names stays null. The presenter still ends with the presets tab as
            // current.
            var none = new HomePresenter(new HomeData(), new HomeHost());
            none.LoadRankings();
            Assert.Equal("presets", none.CurrentRanking);
        }

        /// <summary>
        /// Row one: old level 4, level 6, so a level-up toast for 6 shows and no data call happens
        /// yet. Row two: no level change, so the level marker is synced directly. Row three adds
        /// the anniversary toast, with its clear logged after the sync. Row four: the grade
        /// changed, so a grade toast shows and syncGrade waits for that toast's callback.
        /// </summary>
        [Theory]
        [InlineData(4, 6, false, false, "levelUp6", "")]
        [InlineData(6, 6, false, false, "", "syncLevel")]
        [InlineData(6, 6, true, false, "urb", "syncLevel,clearUrb")]
        [InlineData(5, 5, false, true, "grade:Gold", "syncLevel")]
        public void ProgressionTogglesToastsAndSyncsMarkersOnlyAfterTheToast(int oldLevel, int level, bool urb, bool grade, string hostCalls, string dataCalls)
        {
            var data = new HomeData { Progress = new HomeProgress { OldLevel = oldLevel, Level = level, Urbanniversary = urb, GradeChanged = grade, Grade = "Gold" } };
            var host = new HomeHost();
            new HomePresenter(data, host).RunProgressionChecks();
            Assert.Equal(hostCalls, string.Join(",", host.Calls));
            // Prize loads are left out, so only sync, clear and reset calls are compared, in
            // order.
            Assert.Equal(dataCalls, string.Join(",", data.Calls.FindAll(c => !c.StartsWith("prizes"))));
            // Fires the stored toast callbacks as a dismissal would. In rows that raised no toast
            // they are null and nothing runs.
            host.LevelSync?.Invoke();
            host.GradeSync?.Invoke();
            // True only when the level rose and the sync came through the toast. In the no-rise
            // rows syncLevel is already logged but LevelSync is null, so both sides are false.
            Assert.Equal(level > oldLevel, data.Calls.Contains("syncLevel") && host.LevelSync != null);
            Assert.Equal(grade, data.Calls.Contains("syncGrade"));
        }

        /// <summary>
        /// Inside its period, with the flag set and not yet shown, the recap call falls between
        /// enter and after. Once shown, it is skipped. Outside the period, with the flag set and
        /// the recap shown, the shown marker is reset. With no flag and no period, nothing is
        /// reset.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, "enter,recap,after", false)]
        [InlineData(true, true, true, "enter,after", false)]
        [InlineData(false, true, true, "enter,after", true)]
        [InlineData(false, false, false, "enter,after", false)]
        public void TheYearlyRecapShowsOnceInItsPeriodAndItsFlagIsClearedOutside(bool time, bool flag, bool shown, string hostCalls, bool reset)
        {
            var data = new HomeData { RecapTime = time, RecapFlag = flag, RecapShown = shown };
            var host = new HomeHost();
            new HomePresenter(data, host).RunEntry();
            Assert.Equal(hostCalls, string.Join(",", host.Calls));
            Assert.Equal(reset, data.Calls.Contains("resetRecap"));
        }

        [Fact]
        public void ArrivalToastsTakeTheFirstThreeUnseenAndLeaveTheRestForLater()
        {
            // Values 5, 7, 8, 7, 9, 10 with 5 already toasted give indexes 1, 2 and 4. Index 0 was
            // seen before, index 3 repeats 7, and the cap of three stops before index 5. The
            // second call returns only index 0, for 10, because the picked 7 was added to the set
            // by the first call.
            var toasted = new HashSet<int> { 5 };
            Assert.Equal(new[] { 1, 2, 4 }, HomePresenter.PickArrivalToasts(new[] { 5, 7, 8, 7, 9, 10 }, toasted));
            Assert.Equal(new[] { 0 }, HomePresenter.PickArrivalToasts(new[] { 10, 7 }, toasted));
        }

        /// <summary>
        /// The first LoadContract with nothing cached asks for a refresh. Once LastContract holds a
        /// contract, the next call takes that same instance and logs nothing more.
        /// </summary>
        [Fact]
        public void TheContractIsFetchedOnlyWhenNoneIsCached()
        {
            var data = new HomeData();
            var home = new HomePresenter(data, new HomeHost());
            home.LoadContract();
            Assert.Contains("refreshContract", data.Calls);
            Assert.Null(home.Contract);
            data.Last = new Contract(new Data());
            home.LoadContract();
            Assert.Same(data.Last, home.Contract);
            Assert.Single(data.Calls);
        }

        // ---- News ----

        sealed class NewsData : INewsData
        {
            /// <summary>
            /// The number of items loaded so far. A test sets it before answering a parked load.
            /// </summary>
            public int Count { get; set; }
            /// <summary>
            /// Lets a test end the view before a parked reply lands.
            /// </summary>
            public bool ViewAlive { get; set; } = true;
            public readonly List<int> Asked = new List<int>();
            public Action<bool> Pending;
            public string Opened;
            /// <summary>
            /// Records the running total asked for and keeps only the latest callback.
            /// </summary>
            public void LoadMore(int nb, Action<bool> more) { Asked.Add(nb); Pending = more; }
            public void OpenSitePage(string path) => Opened = path;
        }

        [Fact]
        public void NewsLoadsRunningTotalsNearTheEndOneAtATimeAndHandsEachItemOnce()
        {
            var data = new NewsData();
            var news = new NewsPresenter(data);
            news.ShowList();
            news.Scrolled(1000, 1000);                     // a load is running
            // The first answer brings 10 items and more to come. TakeAppend then hands items 0 up
            // to 10 to be appended.
            data.Count = 10; data.Pending(true);
            news.TakeAppend(out int from, out int to);
            Assert.Equal((0, 10), (from, to));

            news.Scrolled(700, 1000);                      // farther than the prefetch distance
            // At 850 of 1000 the list is within the prefetch distance, so the next running total,
            // 20, is requested.
            news.Scrolled(850, 1000);
            Assert.Equal(new[] { 10, 20 }, data.Asked);
            // Only 14 came back and no more are available, so the next append covers 10 up to 14.
            // Scrolling to the end afterwards requests nothing.
            data.Count = 14; data.Pending(false);
            news.TakeAppend(out from, out to);
            Assert.Equal((10, 14), (from, to));
            news.Scrolled(1000, 1000);                     // nothing more
            Assert.Equal(2, data.Asked.Count);

            // Reopening asks for the first 10 again. The reply then lands after the view is gone,
            // and the snapshot shows it was not applied: still loading, nothing shown.
            news.ShowList();
            data.ViewAlive = false;
            data.Pending(true);
            Assert.Equal("list=True;loading=True;more=False;requested=10;shown=0;title=News", news.Snapshot());
        }

        // ---- Flash toasts ----

        sealed class ToastHost : IHomeToastHost
        {
            public int Profile;
            public void LevelUpScreenView() { }
            /// <summary>
            /// Records the profile id that a wave flash's action opens.
            /// </summary>
            public void ShowProfileById(int playerId) => Profile = playerId;
        }

        [Fact]
        public void ToastsWaitForReadyShowOneAtATimeAndWavesFoldIntoOneFlash()
        {
            var host = new ToastHost();
            var toasts = new HomeToastPresenter(host);
            var changes = new List<HomeToastChange>();
            toasts.Changed += changes.Add;
            // A toast pushed before Ready waits. Only Ready lets the first one show.
            toasts.Toast("hello");
            Assert.False(toasts.Showing);
            toasts.Ready();
            Assert.Equal("hello", toasts.Current.TextLiteral);

            toasts.Wave("Ana", 3);                          // a plain toast shows: the wave queues
            toasts.Wave("Bo", 4);                           // folds into the queued wave flash
            Assert.Equal(1, toasts.Queued);
            // Neither Dismiss brings the next toast up. The queued wave flash appears only when
            // Hidden reports that the fade has ended.
            toasts.Dismiss();
            toasts.Dismiss();
            toasts.Hidden(null);
            Assert.Equal(2, toasts.Current.Waves);
            toasts.Wave("Cy", 5);                           // folds into the showing one
            // The folded flash keeps its first sender and counts the rest: three waves read as the
            // first name plus 2 others.
            Assert.Equal("showing=True;current={0} and {1} others wave at you|Ana,2;queued=0", toasts.Snapshot());
            Assert.Equal(HomeToastChange.Folded, changes[changes.Count - 1]);

            // Acting on the wave flash opens profile 3, the first of senders 3, 4 and 5, and
            // closes the flash.
            toasts.Act();
            Assert.Equal(3, host.Profile);                  // the first sender's profile
            Assert.False(toasts.Showing);
        }

        [Fact]
        public void AnActionRunsAfterTheDismissalAndTheDoneCallbackIsTakenOnce()
        {
            var toasts = new HomeToastPresenter(new ToastHost());
            toasts.Ready();
            int done = 0;
            // The grade toast's done callback is not run by Act. TakeDismissedDone hands it out
            // once and then leaves the slot empty, so done runs exactly once.
            toasts.GradeUp("Gold", () => done++);
            toasts.ActionToast("later", "ok", null);
            // Acting dismisses the grade toast. The action toast pushed while it showed stays
            // queued until Hidden.
            toasts.Act();
            Assert.Equal(1, toasts.Queued);
            toasts.TakeDismissedDone()?.Invoke();
            Assert.Null(toasts.TakeDismissedDone());
            Assert.Equal(1, done);
            toasts.Hidden(null);
            Assert.Equal("later", toasts.Current.TextLiteral);
        }

        [Fact]
        public void ToastsPushedDuringTheFadeWaitForHiddenAndShowInTurn()
        {
            var toasts = new HomeToastPresenter(new ToastHost());
            toasts.Ready();
            toasts.ActionToast("Nadia", "Wave", null);
            toasts.Act();                                   // the fade starts
            // Both of these pushes land during the fade. Nothing shows until Hidden, then they
            // show one at a time in the order pushed.
            toasts.ActionToast("Quinn", "Wave", null);
            toasts.Toast("You waved at Nadia!");
            Assert.False(toasts.Showing);
            toasts.Hidden(null);
            Assert.Equal("Quinn", toasts.Current.TextLiteral);
            toasts.Dismiss();
            toasts.Hidden(null);
            Assert.Equal("You waved at Nadia!", toasts.Current.TextLiteral);
        }

        // ---- Rankings widget ----

        sealed class RankingsData : IRankingsData
        {
            public List<string> Rankings { get; set; } = new List<string>();
            /// <summary>
            /// Board reads this map by exact name, while the parked loads are answered through
            /// Pending.
            /// </summary>
            public readonly Dictionary<string, RankingData> Boards = new Dictionary<string, RankingData>();
            public readonly List<(string, Action)> Pending = new List<(string, Action)>();
            public RankingData Board(string ranking) => Boards[ranking];
            public void LoadRankings(Action done) => done();
            /// <summary>
            /// Parks each board request with its name, so a test can answer requests in any order.
            /// </summary>
            public void LoadRankingData(string ranking, Action done) => Pending.Add((ranking, done));
            public bool TourneyRunning => false;
            public Player Me => null;
        }

        sealed class RankingsNav : IRankingsNav
        {
            public List<string> Boards; public int Current;
            /// <summary>
            /// Records the board list and index the picker was opened with.
            /// </summary>
            public void ChooseBoard(List<string> boards, int current) { Boards = boards; Current = current; }
            public void ShowProfile(RankedPlayer rp) { }
        }

        [Fact]
        public void RankingsLandOnTheAskedBoardKeepTheLatestAnswerAndPickWithoutClubWars()
        {
            var data = new RankingsData { Rankings = new List<string> { "elo", "clubwars", "Survivor" } };
            data.Boards["elo"] = Board(1, 0, 0, (1, 10));
            data.Boards["Survivor"] = Board(2, 0, 0, (1, 10), (2, 5));
            var nav = new RankingsNav();
            var rankings = new RankingsPresenter(data, nav);
            // The requested name is matched without regard to case: "SURVIVOR" lands on index 2.
            rankings.Show("SURVIVOR");
            Assert.Equal(2, rankings.Current);
            rankings.Select(0);
            data.Pending[0].Item2();                       // Survivor's answer, now stale
            Assert.Null(rankings.Board);
            // The answer for the board now current is kept. Its one ranked line gives lines=1.
            data.Pending[1].Item2();
            Assert.Equal("current=0;ranking=elo;lines=1", rankings.Snapshot());

            rankings.SelectBoard("Survivor");
            // The picker's list leaves out clubwars, so it holds only two boards.
            rankings.OpenPicker();
            Assert.Equal(new[] { "elo", "Survivor" }, nav.Boards);
            Assert.Equal(1, nav.Current);                  // index 2 clamped into the picker's range
            // Index 1 of the picker's shorter list maps back to Survivor.
            rankings.PickedBoard(1);
            Assert.Equal("Survivor", rankings.CurrentRanking);
        }

        /// <summary>
        /// Gap and Fill come from the line one rank above. Score 480 under 500 gives gap 500 − 480
        /// + 1 = 21 and fill 480 / 500 = 96%. A score above the next line still gives gap 1 and
        /// fill capped at 100. A line above with score 0 gives gap 1 and fill 0.
        /// </summary>
        [Theory]
        [InlineData(3, 480, 500, 21, 96f)]
        [InlineData(3, 600, 500, 1, 100f)]
        [InlineData(3, 10, 0, 1, 0f)]
        public void TheMeLineShowsTheGapAndTheFillTowardsTheRankAbove(int rank, int mine, int above, int gap, float fill)
        {
            // The board holds the lines one rank above and one rank below the player, so MeLine
            // must pick the one directly above.
            var line = RankingsPresenter.MeLine(Board(2, rank, mine, (rank - 1, above), (rank + 1, 1)));
            Assert.Equal(gap, line.Gap);
            Assert.Equal(fill, line.Fill, 3);
        }

        [Fact]
        public void AnUnrankedOrFirstPlayerHasNoRankAbove()
        {
            // Without playerRankingData there is no own line. At rank 1 there is no line above.
            Assert.Null(RankingsPresenter.MeLine(Board(1, 0, 0, (1, 100))).Mine);
            Assert.Null(RankingsPresenter.MeLine(Board(1, 1, 100, (1, 100))).Above);
        }
    }
}
