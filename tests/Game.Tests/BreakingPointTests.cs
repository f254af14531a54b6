/*
 * xUnit tests that drive the Breaking Point widget presenter and the AI bot presenter through
 * hand-written fakes of their host, data and navigation interfaces. The fakes record each request
 * as a short string, and the tests compare those strings, or the presenters' snapshot strings,
 * with the expected text. Bp builds BreakingPoint models from plain dictionaries, with numbers
 * boxed as long. BotData keeps the ranking callback and the join delegate, so a test can answer
 * them late, refuse them or fail them. Fight routes are table-driven: each row swaps one input and
 * expects one "|"-joined call sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.AIBot;
using UR.Game.Screens.BreakingPointWidget;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 13, Breaking Point / AI bot: the widget's gates and lines, the event window and its Fight route.</summary>
    public class BreakingPointTests
    {
        /// <summary>
        /// Unlocked ignores its visa argument and returns Open. TryClanName succeeds, as "Clan"
        /// plus the id, only for ids below 100, so clan 300 has no name and the presenter must fall
        /// back (the "?" row below).
        /// </summary>
        sealed class WidgetHost : IBreakingPointHost
        {
            public readonly List<string> Calls = new List<string>();
            public bool Open;
            public string EncounterLock { get; set; }
            public bool Unlocked(bool visa) => Open;
            public bool TryClanName(int id, out string name) { name = "Clan" + id; return id < 100; }
            public string FreeFightName => "Free";
            public void RequireUnlocked(bool visa) => Calls.Add("require:" + visa);
            public void OpenBot() => Calls.Add("bot");
        }

        /// <summary>
        /// Starts from an empty dictionary and sets State afterwards. Invaders are attached only
        /// for a non-zero clan, so clan 0 means no invaders at all. Ids go in as long and the
        /// archetype may be null.
        /// </summary>
        internal static BreakingPoint Bp(string state, Dictionary<string, object> invasion = null, int clan = 0, int ally = 0, string archetype = null)
        {
            var bp = new BreakingPoint(new Dictionary<string, object>()) { State = state };
            if (invasion != null) bp.Invasion = new BPInvasion(invasion);
            if (clan != 0) bp.Invaders = new BPInvaders(new Dictionary<string, object> { { "clanId", (long)clan }, { "allyClanId", (long)ally }, { "archetype", archetype } });
            return bp;
        }

        /// <summary>
        /// Each row gives the encounter lock name, whether the host reports the mode as unlocked,
        /// the expected three flags, and the single host call a tap must make. Example: lock "visa"
        /// with the mode closed gives shown and locked, and the tap asks for the visa
        /// ("require:True"). The "" row with the mode closed is not shown, yet a tap still opens
        /// the bot. Of the rows with the mode open, the "visa" and null rows set encounter=True and
        /// the "automationBan" row does not.
        /// </summary>
        [Theory]
        [InlineData("visa", false, "shown=True;locked=True;encounter=False", "require:True")]
        [InlineData("visa", true, "shown=True;locked=False;encounter=True", "bot")]
        [InlineData("automationBan", true, "shown=True;locked=False;encounter=False", "bot")]
        [InlineData("", false, "shown=False;locked=False;encounter=False", "bot")]
        [InlineData(null, true, "shown=True;locked=False;encounter=True", "bot")]
        public void TheWidgetShowsWhenUnlockedOrVisaLockedAndATapAsksForTheVisa(string lockName, bool open, string state, string tap)
        {
            var host = new WidgetHost { EncounterLock = lockName, Open = open };
            var w = new BreakingPointWidgetPresenter(host);
            // The trailing ";" makes the three flags match exactly, while the lines after them are
            // left unchecked here. The "hidden" state and a null model must never show, whatever
            // the host says.
            Assert.StartsWith(state + ";", w.Snapshot(Bp("gauge")));
            Assert.False(w.Shown(Bp("hidden")));
            Assert.False(w.Shown(null));
            w.Tap();
            // Single fails if the tap makes no host call or more than one.
            Assert.Equal(tap, host.Calls.Single());
        }

        [Theory]
        [InlineData("countdown", false, 3, 5, "oculus", "title=Oculus strikes back;sub={0} and {1}(Clan3,Clan5);ends=-")]
        [InlineData("countdown", true, 3, 0, "riot", "title=Breaking point!;sub=Invasion in {0}@100;ends=-")]
        [InlineData("invasion", true, 3, 0, null, "title={0} invades {1};sub={0} / {1} rewarded wins(2,5);ends=Ends in {0}@200")]
        [InlineData("retreat", false, 3, 0, null, "title=The bot is retreating.;sub=lit:Clan3;ends=-")]
        [InlineData("retreat", false, 300, 0, null, "title=The bot is retreating.;sub=lit:?;ends=-")]
        [InlineData("other", false, 0, 0, null, "title=Breaking point;sub=lit:;ends=-")]
        public void EachStateHasItsTitleAndLines(string state, bool invading, int clan, int ally, string archetype, string lines)
        {
            // Times and win counts are boxed as long, the type the model is fed from.
            var inv = invading ? new Dictionary<string, object> { { "startsAt", 100L }, { "endsAt", 200L }, { "myWins", 2L }, { "winsPerPlayer", 5L } } : null;
            var w = new BreakingPointWidgetPresenter(new WidgetHost { Open = true });
            // EncounterLock stays null with the mode open, so the expected prefix is the same as
            // the null row of the previous theory.
            Assert.Equal("shown=True;locked=False;encounter=True;" + lines, w.Snapshot(Bp(state, inv, clan, ally, archetype)));
        }

        [Fact]
        public void GaugeLinesAndTheBotsNameFallBackWhenMissing()
        {
            // Clan 3 is set but no gauge yet, so the sub line must still render, as an empty
            // literal.
            var w = new BreakingPointWidgetPresenter(new WidgetHost { Open = true, EncounterLock = "visa" });
            var bp = Bp("gauge", clan: 3);
            Assert.Equal("lit:", BreakingPointWidgetPresenter.Describe(w.Sub(bp)));
            // With percent 40 and escalation text "Hot", the sub is "Hot · 40%". Emptying the text
            // then drops the separator as well, leaving "40%".
            bp.Gauge = new BPGauge(new Dictionary<string, object> { { "percent", 40L }, { "escalationText", "Hot" } });
            Assert.Equal("lit:Hot · 40%", BreakingPointWidgetPresenter.Describe(w.Sub(bp)));
            bp.Gauge.EscalationText = "";
            Assert.Equal("lit:40%", BreakingPointWidgetPresenter.Describe(w.Sub(bp)));

            // With no bot in the invasion, the name falls back to the invader clan's name, Clan3.
            // Once the invasion carries a bot named "Rusty", that name is used instead.
            Assert.Equal("lit:Clan3", BreakingPointWidgetPresenter.Describe(w.BotName(bp)));
            bp.Invasion = new BPInvasion(new Dictionary<string, object> { { "bot", new Dictionary<string, object> { { "name", "Rusty" } } } });
            Assert.Equal("lit:Rusty", BreakingPointWidgetPresenter.Describe(w.BotName(bp)));
            bp.State = "invasion";
            // Even in the invasion state, EndsIn gives null when locked.
            Assert.Null(w.EndsIn(bp, locked: true));
        }

        /// <summary>
        /// Fire raises Changed by hand, and HasListener lets a test check that the presenter
        /// unsubscribed. LoadRanking only stores its callback, so the ranking reply arrives
        /// whenever the test calls RankingDone. Join defaults to immediate success, and routes
        /// replace it to refuse or fail. MyLevel is 10, which the level route's room minimum of 20
        /// exceeds.
        /// </summary>
        sealed class BotData : IAIBotData
        {
            public BreakingPoint Current { get; set; }
            public event Action Changed;
            public void Fire() => Changed?.Invoke();
            public bool HasListener => Changed != null;
            public bool VisaLocked { get; set; }
            public bool AutomationBanned { get; set; }
            public int MyPlayerId => 1;
            public int MyLevel { get; set; } = 10;
            public Action<BreakingPointRanking> RankingDone;
            public void LoadRanking(Action<BreakingPointRanking> done) => RankingDone = done;
            public BattleRule Rule;
            public BattleRule FreeFightRule() => Rule;
            public Room Room;
            public Room JoinableRoom(BattleRule br) => Room;
            public Action<Action, Action<bool, string>> Join = (ok, failed) => ok();
            public void JoinRoom(Room room, Action joined, Action<bool, string> failed) => Join(joined, failed);
        }

        /// <summary>
        /// Records each navigation step as a string in call order. RequireModeUnlocked answers with
        /// the Unlocked field, and ShowPrizes keeps only each extra's NoteArg, so a test can see
        /// which chests were passed on.
        /// </summary>
        sealed class BotNav : IAIBotNav
        {
            public readonly List<string> Calls = new List<string>();
            public bool SheetOpen { get; set; } = true;
            public bool Unlocked = true;
            public void Hide() => Calls.Add("hide");
            public void RequireVisa() => Calls.Add("visa");
            public bool RequireModeUnlocked(long battleRuleId) { Calls.Add("require"); return Unlocked; }
            public void OpenPlay() => Calls.Add("play");
            public void OpenRoom(Room room) => Calls.Add("room");
            public void StartMatchmaking(long battleRuleId) => Calls.Add("mm:" + battleRuleId);
            public void Alert(string titleKey, string text, bool textIsKey) => Calls.Add("alert:" + text + ":" + textIsKey);
            public void ShowPrizes(List<string> lines, AIBotPrizeExtra[] extras) => Calls.Add("prizes:" + string.Join(",", extras.Select(e => e.NoteArg)));
        }

        /// <summary>
        /// Builds a free-fight room from a dictionary. startIn &gt; 0 gives a start time that many
        /// units after AcuteUtils.Timestamp, while 0 leaves startTime at 0. With the defaults, the
        /// room has no level minimum and deck format 0.
        /// </summary>
        static Room Room(int min = 0, long format = 0, long startIn = 0) => new Room(PlayTests.D(("idBattleRule", (long)ModesConfig.FREE_FIGHT),
            ("minLevel", (long)min), ("idDeckFormat", format), ("startTime", startIn > 0 ? AcuteUtils.Timestamp + startIn : 0L)));

        /// <summary>
        /// Each row pairs a route name with the expected "|"-joined BotNav calls. A banned player
        /// gets no call at all, not even hide. A missing rule opens Play without the mode check. A
        /// locked mode stops after the check. A missing room falls back to Play. A room that starts
        /// in 600, needs deck format 2 or needs level 20 is opened rather than joined. A successful
        /// join starts matchmaking for rule id 3. A refusal (first argument true) shows the
        /// server's text "Room full" as plain text, while a failure (false) replaces "down" with a
        /// text flagged as a key.
        /// </summary>
        public static IEnumerable<object[]> FightRoutes() => new[]
        {
            new object[] { "banned", "" },
            new object[] { "no rule", "hide|play" },
            new object[] { "mode locked", "hide|require" },
            new object[] { "no room", "hide|require|play" },
            new object[] { "upcoming", "hide|require|room" },
            new object[] { "deck format", "hide|require|room" },
            new object[] { "level", "hide|require|room" },
            new object[] { "joined", "hide|require|mm:3" },
            new object[] { "refused", "hide|require|alert:Room full:False" },
            new object[] { "failed", "hide|require|alert:Matchmaking is not available, please try again later:True" },
        };

        [Theory]
        [MemberData(nameof(FightRoutes))]
        public void FightJoinsAFreeFightRoomOrFallsBackToPlayOrTheRoom(string route, string calls)
        {
            // The default is a free-fight rule and a joinable default room, and only the "banned"
            // route sets AutomationBanned.
            var data = new BotData { Rule = new BattleRule(ModesConfig.FREE_FIGHT), Room = Room(), AutomationBanned = route == "banned" };
            // Only "mode locked" makes RequireModeUnlocked return false.
            var nav = new BotNav { Unlocked = route != "mode locked" };
            if (route == "no rule") data.Rule = null;
            if (route == "no room") data.Room = null;
            if (route == "upcoming") data.Room = Room(startIn: 600);
            if (route == "deck format") data.Room = Room(format: 2);
            if (route == "level") data.Room = Room(min: 20);
            if (route == "refused") data.Join = (ok, failed) => failed(true, "Room full");
            if (route == "failed") data.Join = (ok, failed) => failed(false, "down");
            new AIBotPresenter(data, nav).Fight();
            Assert.Equal(calls, string.Join("|", nav.Calls));
        }

        [Fact]
        public void StateChangesRepaintTheOpenWindowOrCloseItAndLeaveTheRankingAlone()
        {
            var data = new BotData { Current = Bp("invasion") };
            var nav = new BotNav();
            var p = new AIBotPresenter(data, nav);
            var changes = new List<AIBotChange>();
            p.Changed += changes.Add;
            // Attaching twice and then firing once must give exactly one Body change, so a second
            // Attach does not subscribe twice.
            p.Attach(); p.Attach();
            data.Fire();
            Assert.Equal(new[] { AIBotChange.Body }, changes);

            // With the ranking open, the switch to "hidden" must not hide the window.
            p.OpenRanking();
            data.Current = Bp("hidden");
            data.Fire();                              // the ranking is up: ignored
            Assert.Empty(nav.Calls);
            // Switching back to the event view makes the pending ranking reply stale.
            p.ShowEvent();
            data.RankingDone(new BreakingPointRanking(new Dictionary<string, object>())); // late: dropped
            Assert.Null(p.Ranking);
            // A hidden state cannot be shown, and the next change then hides the open window.
            Assert.False(p.Show());
            data.Fire();
            Assert.Equal(new[] { "hide" }, nav.Calls);

            // A visa-locked invasion cannot be shown either. The two changes that follow, first
            // with the sheet open and then with it closed, must add "visa" and then "hide" to the
            // calls.
            data.Current = Bp("invasion");
            data.VisaLocked = true;
            Assert.False(p.Show());
            data.Fire();
            nav.SheetOpen = false;
            data.Fire();
            Assert.Equal(new[] { "hide", "visa", "hide" }, nav.Calls);
            // Dispose must remove the presenter's handler from data.Changed.
            p.Dispose();
            Assert.False(data.HasListener);
        }

        [Fact]
        public void ThePrizesListOnlyTheChestsThatHoldRewards()
        {
            var nav = new BotNav();
            // Builds a chest entry with its one-in odds and a reward list, the odds boxed as long.
            var chest = new Func<long, List<object>, Dictionary<string, object>>((oneIn, rewards) => new Dictionary<string, object> { { "oneIn", oneIn }, { "rewardsDescription", rewards } });
            var data = new BotData
            {
                Current = Bp("invasion", new Dictionary<string, object>
                {
                    { "rewardsDescription", new List<object> { "100 clintz" } },
                    { "bonus", chest(20, new List<object>()) },
                    { "jackpot", chest(500, new List<object> { "a card" }) },
                })
            };
            // The bonus chest (one in 20) has an empty reward list, and the jackpot (one in 500)
            // has one reward. Only the jackpot must reach ShowPrizes, so the single call is
            // "prizes:500".
            new AIBotPresenter(data, nav).ShowRewards();
            Assert.Equal("prizes:500", nav.Calls.Single());
        }
    }
}
