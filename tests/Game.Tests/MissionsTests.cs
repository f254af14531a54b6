/*
 * Tests the missions screen, the in-game mission progress toast, the season level tree and the
 * grades ladder. Each test builds a presenter over small fakes that record what the presenter asks
 * for and hold on to callbacks, so the test chooses when and with what an asynchronous answer
 * arrives. Results are read back through the presenter's Snapshot strings, the change events it
 * raises and the calls the fakes recorded. The mission builder M is shared with
 * ProgressedMissionsTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.Grades;
using UR.Game.Screens.MissionsScreen;
using UR.Game.Screens.ProgressedMissions;
using UR.Game.Screens.SeasonLevel;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 14, Missions and seasons: the missions lists and claims, the progress toast, season levels, grades.</summary>
    public class MissionsTests
    {
        /// <summary>
        /// Builds a player mission from nested dictionaries: the inner "mission" entry carries id,
        /// name, description, target quantity, end date, the preceding mission's id and the icon;
        /// the outer level carries progress, the done flag and prize lines. Numbers are stored as
        /// long. Name and description default to "m"+id and "d"+id, which is why expected texts
        /// such as "m6" or "d5" appear below.
        /// </summary>
        internal static PlayerMission M(int id, int qty = 0, int target = 10, bool done = false, int end = 0, int before = 0,
            string name = null, string desc = null, string icon = "", params string[] prizes)
            => new PlayerMission(PlayTests.D(
                ("mission", new Dictionary<string, object> { { "id", (long)id }, { "name", name ?? "m" + id }, { "description", desc ?? "d" + id },
                    { "quantity", (long)target }, { "dateEnd", (long)end }, { "missionBeforeID", (long)before }, { "iconName", icon } }),
                ("quantity", (long)qty), ("isDone", done), ("prizesDescription", prizes.Cast<object>().ToList())));

        /// <summary>
        /// Missions data fake that answers nothing on its own: every load request is queued for the
        /// test to complete by hand.
        /// </summary>
        sealed class MData : IMissionsData
        {
            public bool SeasonsUnlocked { get; set; } = true;
            /// <summary>
            /// Each LoadMissions call appends its callback here, so Loads[0] is the first request
            /// and Loads.Count is the number of requests made so far.
            /// </summary>
            public readonly List<Action<Dictionary<int, List<PlayerMission>>>> Loads = new List<Action<Dictionary<int, List<PlayerMission>>>>();
            public void LoadMissions(bool priority, Action<Dictionary<int, List<PlayerMission>>> done) => Loads.Add(done);
            public int SeasonLoads;
            /// <summary>
            /// Season loads are only counted and never answered.
            /// </summary>
            public void LoadSeasonInfos(Action<MissionSeason, SeasonPlayer> done) => SeasonLoads++;
            public HashSet<int> Tasks = new HashSet<int>();
            /// <summary>
            /// Missions whose ids are in Tasks count as contract tasks; the click test puts mission
            /// 12 here.
            /// </summary>
            public bool IsContractTask(int missionId) => Tasks.Contains(missionId);
            /// <summary>
            /// Returns the key itself, or the key formatted with the argument, so the presenter's
            /// English keys appear verbatim in the expected strings.
            /// </summary>
            public string Text(string key, string arg = null) => arg == null ? key : string.Format(key, arg);
            public void ClaimContract() { }
            public void AcceptDare(Dare d, Action done) { }
            public void DeclineDare(Dare d, Action done) { }
        }

        sealed class Nav : IMissionsNavigation
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Records an alert as "title =&gt; text" so title and body can be checked in one
            /// string.
            /// </summary>
            public void Alert(string title, string text) => Calls.Add(title + " => " + text);
            /// <summary>
            /// Records only the subtitle and the number of prize lines passed.
            /// </summary>
            public void PreviewPrizes(string title, string sub, List<string> lines) => Calls.Add("preview:" + sub + ":" + lines.Count);
            public void ShowSeasonLevel(MissionSeason season, SeasonPlayer player) { }
            public void Home() { }
            public void OpenRules() { }
            public void StartDare(Player target) { }
            public void ShowProfile(Player p) { }
        }

        /// <summary>
        /// Daily holds 1 (9/10, ends 30), 2 (1/10, ends 10), 3 (done, ends 20) and black-market 4;
        /// permanent holds done 5, 6 chained after 5, 7 after 6 and 8 after 99, which is not
        /// loaded; seasonal short holds done 9, done black-market 10 and open 11.
        /// </summary>
        static Dictionary<int, List<PlayerMission>> Lists() => new Dictionary<int, List<PlayerMission>>
        {
            { MissionsConfig.CLASSIC_DAILY, new List<PlayerMission> { M(1, 9, end: 30), M(2, 1, end: 10), M(3, done: true, end: 20), M(4, icon: "blackmarket") } },
            { MissionsConfig.CLASSIC_PERMANENT, new List<PlayerMission> { M(5, done: true), M(6, before: 5, desc: "secret"), M(7, before: 6), M(8, before: 99) } },
            { MissionsConfig.SEASONAL_SHORT, new List<PlayerMission> { M(9, done: true), M(10, icon: "blackmarket", done: true), M(11) } },
        };

        /// <summary>
        /// With seasons unlocked the screen opens on the seasonal scope (category 3); without them,
        /// or when permanent is forced, on category 2 in the classic scope. ForceUnfinished also
        /// sets status 1. Track is only raised when seasons are unlocked.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, "loaded=True;cat=3;scope=1;sub=0,0;search=;status=0;sort=0;season=False", "Loaded,Track,Tabs|List|Contract|Dares")]
        [InlineData(false, false, true, "loaded=True;cat=2;scope=0;sub=2,0;search=;status=1;sort=0;season=False", "Loaded,Tabs|List|Contract|Dares")]
        [InlineData(true, true, false, "loaded=True;cat=2;scope=0;sub=2,0;search=;status=0;sort=0;season=False", "Loaded,Track,Tabs|List|Contract|Dares")]
        public void LoadOpensOnTheFirstSeasonalOrThePermanentCategoryAndForcesOnce(bool seasons, bool forcePermanent, bool forceUnfinished, string snapshot, string changes)
        {
            var data = new MData { SeasonsUnlocked = seasons };
            var p = new MissionsPresenter(data, new Nav()) { ForcePermanent = forcePermanent, ForceUnfinished = forceUnfinished };
            var seen = new List<MissionsChange>();
            p.Changed += seen.Add;
            p.Load();
            // Answering the first queued load is what fills the presenter; before this it has no
            // missions.
            data.Loads[0](Lists());
            Assert.Equal(snapshot, p.Snapshot());
            // Changes are joined with "," and any ", " inside one change's text becomes "|", so
            // "Tabs|List|Contract|Dares" is one change carrying several parts.
            Assert.Equal(changes, string.Join(",", seen).Replace(", ", "|"));
            Assert.Equal(seasons ? 1 : 0, data.SeasonLoads);
            // Both force flags are cleared by the load, so they apply only once.
            Assert.False(p.ForcePermanent || p.ForceUnfinished);
        }

        [Fact]
        public void ScopesRememberTheirSubCategoryAndListsFilterSortAndCount()
        {
            var data = new MData();
            var p = new MissionsPresenter(data, new Nav());
            p.Load();
            data.Loads[0](Lists());
            // Picking daily (sub 0) in the classic scope is remembered across the scope switch:
            // back in classic, CurCat is 0 again rather than 2.
            p.SelectSub(MissionsPresenter.SCOPE_CLASSIC, 0, false);   // Daily
            p.SelectScope(MissionsPresenter.SCOPE_SEASONAL);
            Assert.Equal(3, p.CurCat);
            p.SelectScope(MissionsPresenter.SCOPE_CLASSIC);
            Assert.Equal(0, p.CurCat);

            // Default order follows end date: 2 (10), 3 (20), 1 (30). Mission 4 never shows here
            // because of its black-market icon.
            Assert.Equal(new[] { 2, 3, 1 }, p.ScopeMissions(0).Select(m => m.Mission.ID));
            p.SetSort(1);
            Assert.Equal(new[] { 1, 2, 3 }, p.ScopeMissions(0).Select(m => m.Mission.ID));
            // Filters keep the sort chosen above: status 1 leaves the unfinished 1 and 2, status 2
            // the done 3.
            p.SetStatus(1);
            Assert.Equal(new[] { 1, 2 }, p.ScopeMissions(0).Select(m => m.Mission.ID));
            p.SetStatus(2);
            Assert.Equal(new[] { 3 }, p.ScopeMissions(0).Select(m => m.Mission.ID));

            // Two daily missions are left (1 and 2); a category with no list gives 0 instead of
            // failing.
            Assert.Equal(2, p.LeftIn(0));
            Assert.Equal(0, p.LeftIn(1));
            // Done classic missions are 3 and 5; the seasonal count is done 9 and 10 out of 3, the
            // black-market 10 included.
            Assert.Equal(2, p.DoneClassic());
            p.SeasonCounts(out int done, out int available);
            Assert.Equal((2, 3), (done, available));
            // Black-market missions come from both the classic and seasonal lists.
            Assert.Equal(new[] { 4, 10 }, p.BlackMarket().Select(m => m.Mission.ID));
        }

        [Fact]
        public void ChainedMissionsHideTheirTextAndSearchReadsWhatIsShown()
        {
            var data = new MData();
            var p = new MissionsPresenter(data, new Nav());
            p.Load();
            data.Loads[0](Lists());
            // Mission 6 follows 5, which is done, so its own description shows; 7 follows the
            // unfinished 6 and names it; 8 follows 99, which is not loaded, so the text is
            // generic.
            Assert.Equal("secret", p.DescriptionText(p.MissionByID(6)));
            Assert.Equal("Complete the mission m6 to unlock this mission", p.DescriptionText(p.MissionByID(7)));
            Assert.Equal("Complete a mission to unlock this mission", p.DescriptionText(p.MissionByID(8)));

            // Search ignores case and reads the shown text: "M6" finds 6 by name and 7 through its
            // lock text. OrderBy is used because result order is not part of the rule.
            p.SetSearch("M6");
            Assert.Equal(new[] { 6, 7 }, p.SearchResults().Select(m => m.Mission.ID).OrderBy(i => i));
            p.SetSearch("SECRET");
            // The hidden description "secret" of 7 is not searched, only 6's shown one.
            Assert.Equal(new[] { 6 }, p.SearchResults().Select(m => m.Mission.ID));
        }

        [Fact]
        public void AClickAlertsALockedMissionOrListsItsPrizes()
        {
            var data = new MData { Tasks = { 12 } };
            var nav = new Nav();
            var p = new MissionsPresenter(data, nav);
            p.Load();
            var lists = Lists();
            // Mission 12 is a done contract task with prizes that include an empty line; 13 has
            // neither prizes nor done state.
            lists[MissionsConfig.CLASSIC_WEEKLY] = new List<PlayerMission> { M(12, name: "Task", desc: "Win", done: true, prizes: new[] { "10 gold", "", "a pack" }), M(13) };
            data.Loads[0](lists);

            p.MissionClicked(p.MissionByID(7));
            p.MissionClicked(p.MissionByID(8));
            p.MissionClicked(p.MissionByID(12));
            // Expected calls: locked 7 and 8 alert with their lock text. 12 alerts its name,
            // styled description and prizes with the empty line dropped (two bullets). 5 says
            // completed. 13 adds nothing.
            p.MissionClicked(p.MissionByID(13));                      // no prizes, not done: nothing
            p.MissionClicked(p.MissionByID(5));                       // no prizes, done
            // Without the prize alert, 12 opens the preview with all three lines counted, the
            // empty one included, while 13 records nothing.
            p.MissionClicked(p.MissionByID(12), showPrizes: false);
            p.MissionClicked(p.MissionByID(13), showPrizes: false);
            Assert.Equal(new[]
            {
                "This mission is locked => Complete the mission m6 to unlock this mission",
                "This mission is locked => Complete a mission to unlock this mission",
                "Task\n<font=\"KOMIKAX_\"><size=32>Win</size></font> => Reward in Kate's box\n· 10 gold\n· a pack",
                "m5\n<font=\"KOMIKAX_\"><size=32>d5</size></font> => Mission completed",
                "preview:Reward in Kate's box:3",
            }, nav.Calls);
        }

        [Fact]
        public void ARefreshRunsOneAtATimeAndAnInactiveScreenDropsItsAnswer()
        {
            var data = new MData();
            var p = new MissionsPresenter(data, new Nav());
            bool active = true;
            p.Refresh(() => active);
            // A refresh before the first load requests nothing.
            Assert.Empty(data.Loads);                                 // nothing before the first load
            p.Load();
            data.Loads[0](Lists());
            p.Refresh(() => active);
            // The second refresh is ignored while the first is still pending: one initial load
            // plus one refresh makes 2.
            p.Refresh(() => active);
            Assert.Equal(2, data.Loads.Count);
            active = false;
            // Answering while the screen reports inactive leaves the loaded missions untouched,
            // yet it frees the next refresh to run.
            data.Loads[1](new Dictionary<int, List<PlayerMission>>());
            Assert.NotEmpty(p.Missions);
            active = true;
            p.Refresh(() => active);
            data.Loads[2](new Dictionary<int, List<PlayerMission>>());
            // An active answer replaces the lists, here with empty ones. Season loads total 2 over
            // the test: one more than the first load brought.
            Assert.Empty(p.Missions);
            Assert.Equal(2, data.SeasonLoads);
        }
    }

    public class ProgressedMissionsTests
    {
        /// <summary>
        /// Context fake: only mission 1 counts as a task, and the flags choose where the toast
        /// goes.
        /// </summary>
        sealed class Data : IProgressedMissionsData
        {
            public bool InFight { get; set; }
            public bool InRift { get; set; }
            public bool OnFightResult { get; set; }
            public bool Landscape { get; set; }
            public bool IsTask(int missionId) => missionId == 1;
            public List<PlayerMission> Objectives => null;
            public void ShowNextProgressedMission() { }
        }

        sealed class Nav : IProgressedMissionsNav
        {
            public readonly List<int> Rewards = new List<int>();
            public void ShowRewards(PlayerMission m) => Rewards.Add(m.Mission.ID);
            public void ShowPrizes(PlayerMission m) { }
        }

        /// <summary>
        /// Rift wins over every other flag and ignores landscape (context 15). The fight result
        /// needs both fight and result (14), and only that case follows landscape. Fight alone
        /// gives 2. Result without fight falls back to Home (0).
        /// </summary>
        [Theory]
        [InlineData(true, true, true, true, "Rift", 15, false)]
        [InlineData(false, true, true, true, "Result", 14, true)]
        [InlineData(false, true, false, false, "Fight", 2, false)]
        [InlineData(false, false, true, false, "Home", 0, false)]
        public void TheToastIsPlacedByContextRiftFirst(bool rift, bool fight, bool result, bool landscape, string placement, int context, bool land)
        {
            var p = new ProgressedMissionsPresenter(new Data { InRift = rift, InFight = fight, OnFightResult = result, Landscape = landscape }, new Nav());
            Assert.Equal(placement, p.Placement.ToString());
            Assert.Equal(context, p.PlacementContext);
            Assert.Equal(land, p.Land);
        }

        [Fact]
        public void AFinishedMissionWaitsForAClickAndATaskGoesToKatesBox()
        {
            var nav = new Nav();
            var p = new ProgressedMissionsPresenter(new Data(), nav);
            var task = MissionsTests.M(1, done: true);
            var done = MissionsTests.M(2, 10, done: true);
            // A mission still running: 12 of 20 with 3 gained since the last update.
            var running = new PlayerMission(PlayTests.D(("mission", new Dictionary<string, object> { { "id", 3L }, { "quantity", 20L } }), ("quantity", 12L), ("progressSinceLastUpdate", 3L)));
            // A done task goes to the box, any other done mission to rewards, and a running one
            // has no action; a done mission does not hide on its own.
            Assert.Equal(MissionDoneAction.KateBox, p.DoneAction(task));
            Assert.Equal(MissionDoneAction.Rewards, p.DoneAction(done));
            Assert.Equal(MissionDoneAction.None, p.DoneAction(running));
            Assert.False(ProgressedMissionsPresenter.AutoHides(done));
            // The gain since the last update is appended only when asked; the ratio is 12 / 20 =
            // 0.6, and a zero target gives 0.
            Assert.Equal("12 / 20  (+3)", ProgressedMissionsPresenter.ProgressText(running, true));
            Assert.Equal("12 / 20", ProgressedMissionsPresenter.ProgressText(running, false));
            Assert.Equal(0.6f, ProgressedMissionsPresenter.Ratio(running));
            Assert.Equal(0f, ProgressedMissionsPresenter.Ratio(MissionsTests.M(4, 5, target: 0)));

            var changes = new List<ProgressedMissionsChange>();
            p.Changed += changes.Add;
            // Only the done mission (2) reaches the reward screen, and five calls yield two
            // toast/dismiss pairs.
            p.Show(running);
            p.ShowRewards();
            p.Show(done);
            p.ShowRewards();
            p.Dismiss();
            Assert.Equal(new[] { 2 }, nav.Rewards);
            Assert.Equal(new[] { ProgressedMissionsChange.Toast, ProgressedMissionsChange.Dismissed, ProgressedMissionsChange.Toast, ProgressedMissionsChange.Dismissed }, changes);
        }
    }

    public class SeasonLevelTests
    {
        /// <summary>
        /// Builds a season level from id, available and claimed flags.
        /// </summary>
        static global::SeasonLevel L(int id, bool available, bool claimed = false) => new global::SeasonLevel(PlayTests.D(("id", (long)id), ("available", available), ("claimed", claimed)));

        /// <summary>
        /// Host fake: levels are returned at once, while the claim callback and the after-rewards
        /// continuation are kept for the test to fire.
        /// </summary>
        sealed class Host : ISeasonLevelHost
        {
            public readonly List<string> Calls = new List<string>();
            public List<global::SeasonLevel> Levels;
            public Action<List<Reward>> Claimed; public Action Then;
            public void GetLevels(Action<List<global::SeasonLevel>> done) { Calls.Add("levels"); done(Levels); }
            public void ClaimReward(global::SeasonLevel level, Action<List<Reward>> done) { Calls.Add("claim:" + level.ID); Claimed = done; }
            /// <summary>
            /// Reward lines include an empty one, which the locked info later drops.
            /// </summary>
            public void GetReward(global::SeasonLevel level, Action<List<Reward>, List<string>> done) => done(new List<Reward>(), new List<string> { "a", "", "b" });
            public void ShowLightRewards(List<Reward> rewards) => Calls.Add("light");
            public void ShowRewards(List<Reward> rewards, Action then) { Calls.Add("rewards"); Then = then; }
            public void ShowLockedInfo(int levelId, string description) => Calls.Add("locked:" + levelId + ":" + description.Replace("\n", "/"));
            public void PromptRating() => Calls.Add("rate");
            public void RefreshHomeIcons() => Calls.Add("icons");
            public void ScreenView() { }
        }

        [Theory]
        [InlineData("1c,2a,3l,4l", 2)]
        [InlineData("1a,2a,3c", 2)]
        [InlineData("1c,2c,3l,4l", 3)]
        [InlineData("1c", 0)]
        public void TheTreePointsAtTheLastClaimElseTheFirstLockedLevel(string levels, int target)
        {
            // Each token is a digit id plus a state: 'l' locked, 'a' available, 'c' claimed and
            // available.
            var list = levels.Split(',').Select(s => L(s[0] - '0', s[1] != 'l', s[1] == 'c')).ToList();
            Assert.Equal(target, SeasonLevelPresenter.Target(list));
        }

        [Fact]
        public void AClaimMarksTheLevelThenReloadsAfterTheRewardsClose()
        {
            // Levels arrive out of order; the snapshot lists them by id: 1c, 2a, 3l.
            var host = new Host { Levels = new List<global::SeasonLevel> { L(3, false), L(1, true, true), L(2, true) } };
            var p = new SeasonLevelPresenter(host);
            var changes = new List<SeasonLevelChange>();
            p.Changed += changes.Add;
            p.Show(null, null);
            Assert.Equal(new[] { SeasonLevelChange.Card, SeasonLevelChange.LevelsLoading, SeasonLevelChange.Levels, SeasonLevelChange.Opened }, changes);
            Assert.Equal("season=-;levels=1c,2a,3l,;scroll=Intro:2", p.Snapshot());

            // A claimed level shows its rewards lightly, a locked one its info as "a\nb" with the
            // empty line dropped, and an available one asks for a claim.
            p.Click(p.Levels[0]);
            p.Click(p.Levels[2]);
            p.Click(p.Levels[1]);
            host.Claimed(new List<Reward>());
            // Once the claim answers, level 2 reads claimed before any reload.
            Assert.Equal("season=-;levels=1c,2c,3l,;scroll=Intro:2", p.Snapshot());
            // With no levels to return, the reload after the rewards close empties the tree and
            // the scroll falls back to NextClaim:0.
            host.Levels = null;
            host.Then();
            Assert.Equal(new[] { "levels", "light", "locked:3:a/b", "claim:2", "rewards", "rate", "levels", "icons" }, host.Calls);
            Assert.Equal("season=-;levels=;scroll=NextClaim:0", p.Snapshot());
        }
    }

    public class GradesTests
    {
        sealed class Services : IGradesServices
        {
            public bool HasCollection { get; set; }
            public int OwnedDistinct { get; set; }
            public int TotalCards { get; set; }
        }

        /// <summary>
        /// Grade names match regardless of case. Progress is owned / total (150 / 600 = 0.25), or
        /// 0.00 when the total is 0. Grades below get "+", the current one "*", and framed grades
        /// "#" only for the player's own ladder; without a collection progress is "-".
        /// </summary>
        [Theory]
        [InlineData("Hero", true, true, 150, 600, "progress=0.25 novice+ senior+ veteran+ hero* divinity# eternal#")]
        [InlineData("eternal", true, true, 1, 0, "progress=0.00 novice+ senior+ veteran+ hero+ master+ guru+ imperator+ titan+ colossus+ legend+ divinity+# eternal*#")]
        [InlineData("hero", false, false, 0, 0, "progress=-")]
        public void TheLadderMarksTheGradesBelowAndFramesTheTopOnes(string grade, bool player, bool collection, int owned, int total, string expected)
        {
            var p = new GradesPresenter(new Services { HasCollection = collection, OwnedDistinct = owned, TotalCards = total });
            p.Show(grade, player);
            var line = p.Snapshot();
            Assert.StartsWith(expected, line);
            // The number of "#" marks equals the framed grades from FirstFramedGrade to the end;
            // the first case's expected line carries two.
            Assert.Equal(player ? GradesPresenter.Codes.Length - GradesPresenter.FirstFramedGrade : 0, line.Count(c => c == '#'));
            // Requirement arguments do not depend on the shown grade: 10 for tile 3, -1 for tile
            // 9.
            Assert.Equal(10, p.Tiles[3].RequirementArg);
            Assert.Equal(-1, p.Tiles[9].RequirementArg);
        }
    }
}
