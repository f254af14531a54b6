/*
 * Exercises the play screen's mode list, the room sheet, the matchmaking clock and the deck list
 * shown while queued, each presenter driven through small fakes. Rules, rooms, decks and players
 * are built from Data dictionaries through D, with room start times set relative to
 * AcuteUtils.Timestamp so upcoming rooms stay upcoming whenever the tests run. Fakes log
 * navigation and host calls as short tags and keep each async callback (joins, deck loads, queue
 * decks), so tests can answer late, twice or out of order and then read the presenter's state or
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UR.Game.Screens.DeckInMatchmaking;
using UR.Game.Screens.Matchmaking;
using UR.Game.Screens.PlayScreen;
using UR.Game.Screens.RoomSheet;
using Xunit;

namespace Game.Tests
{
    /// <summary>Job 9, Play: the modes list, the room sheet, the matchmaking clock and the deck shown while queued.</summary>
    public class PlayTests
    {
        /// <summary>
        /// Turns key/value tuples into a Data; a key given twice makes ToDictionary throw.
        /// </summary>
        internal static Data D(params (string k, object v)[] kv) => new Data(kv.ToDictionary(p => p.k, p => p.v));
        /// <summary>
        /// Builds a rule with its level bounds and appends the given rooms; a bound of 0 is passed
        /// through as is.
        /// </summary>
        static BattleRule Rule(int id, int min = 0, int max = 0, params Room[] rooms)
        {
            var r = new BattleRule(D(("id", (long)id), ("minLevel", (long)min), ("maxLevel", (long)max)));
            r.Rooms.AddRange(rooms);
            return r;
        }
        /// <summary>
        /// A startIn above 0 sets startTime that many seconds after now, making the room upcoming;
        /// otherwise startTime is 0. The rule id defaults to FREE_FIGHT.
        /// </summary>
        static Room MakeRoom(long id, int rule = ModesConfig.FREE_FIGHT, int min = 0, int max = 0, long startIn = 0, long format = 0)
            => new Room(D(("id", id), ("idBattleRule", (long)rule), ("minLevel", (long)min), ("maxLevel", (long)max),
                ("startTime", startIn > 0 ? AcuteUtils.Timestamp + startIn : 0L), ("idDeckFormat", format)));

        /// <summary>
        /// Unlike the navigation fakes, a feature here stays locked until added to Open. Text
        /// returns its key, formatted with the argument when one is given, so the expected texts in
        /// these tests are the keys themselves; Timer renders seconds as Ns.
        /// </summary>
        sealed class PlayData : IPlayData
        {
            public List<BattleRule> Rules = new List<BattleRule>();
            public HashSet<PassFeature> Open = new HashSet<PassFeature>();
            public HashSet<long> Pins = new HashSet<long>();
            public HashSet<int> Backgrounds = new HashSet<int>();
            public int Level { get; set; } = 10;
            public IEnumerable<BattleRule> BattleRules => Rules;
            public BattleRule GetBattleRule(int id) => Rules.FirstOrDefault(r => r.ID == id);
            public bool HasBackground(int id) => Backgrounds.Contains(id);
            public bool Unlocked(PassFeature f) => Open.Contains(f);
            public string LockReason(PassFeature f) => "locked:" + f;
            public int PlayerLevel => Level;
            public int PlayerLevelOrZero => Level;
            public IEnumerable<long> PinnedModes => Pins;
            public bool IsPinned(long id) => Pins.Contains(id);
            public void TogglePin(long id) { if (!Pins.Remove(id)) Pins.Add(id); }
            public void ClearLastBattleRule() { }
            public string Text(string key, object arg = null) => arg == null ? key : string.Format(key, arg);
            public string Timer(long seconds) => seconds + "s";
        }

        sealed class PlayNav : IPlayNavigation
        {
            /// <summary>
            /// RequireUnlocked logs require and remembers the feature asked before answering with
            /// Allow, so tests can tell whether the pass gate ran and for what.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public bool Allow = true;
            public PassFeature? Asked;
            public bool RequireUnlocked(PassFeature f) { Calls.Add("require"); Asked = f; return Allow; }
            public void Alert(string title, string text) => Calls.Add("alert:" + text);
            public void Slot() => Calls.Add("slot");
            public void Events() => Calls.Add("events");
            public void Room(Room room) => Calls.Add("room:" + (room == null ? "-" : room.ID.ToString()));
            public void Home() => Calls.Add("home");
            public void Rift() => Calls.Add("rift");
            public void Rankings() => Calls.Add("rankings");
            public void OpenSitePage(string path) => Calls.Add("site:" + path);
        }

        /// <summary>
        /// Favourites are the two pinned ids, which appear in no other bucket; opening Livres adds
        /// one mode each to pve, pvp and events. COLISEUM is among the favourites in both cases,
        /// though it has no rule.
        /// </summary>
        [Theory]
        [InlineData(false, "fav=3,10;pve=1,2;pvp=4;events=;other=;")]
        [InlineData(true, "fav=3,10;pve=12,1,2;pvp=4,7;events=9;other=;")]
        public void ModesAreBucketedGatedByLivresOrderedAndPinnedOut(bool livres, string expected)
        {
            var data = new PlayData();
            data.Rules.AddRange(new[] { ModesConfig.FREE_FIGHT, ModesConfig.TRAINING, ModesConfig.RIFT, ModesConfig.EVENTS,
                ModesConfig.EFC, ModesConfig.TUTORIAL, ModesConfig.SLOT }.Select(id => Rule(id)));
            if (livres) data.Open.Add(PassFeature.Livres);
            data.Backgrounds.Add(ModesConfig.COLISEUM); // no rule, but a background: listed as an event
            data.Pins.Add(ModesConfig.FREE_FIGHT);
            data.Pins.Add(ModesConfig.COLISEUM);
            var presenter = new PlayPresenter(data, new PlayNav());

            var buckets = presenter.CollectModes();
            presenter.ExtractFavourites(buckets);

            Assert.Equal(expected, presenter.Snapshot(buckets));
        }

        [Theory]
        [InlineData(10, 3)]  // room 1 is too high, room 2 allowed but upcoming, room 3 allowed and open
        [InlineData(30, 4)]  // only room 4 (upcoming) allows level 30
        [InlineData(60, 1)]  // nothing fits: the first room
        public void TheJoinableRoomIsTheFirstOpenAllowedOne(int level, long expectedRoom)
        {
            var data = new PlayData { Level = level };
            // Room 1 allows levels 20 to 25, rooms 2 and 3 up to 15 with room 2 opening in an
            // hour, and room 4 allows 26 to 50 and opens in a minute. The choice goes: an open
            // allowed room, else an upcoming allowed one, else the first room.
            var rule = Rule(ModesConfig.FREE_FIGHT, 0, 0,
                MakeRoom(1, min: 20, max: 25), MakeRoom(2, max: 15, startIn: 3600), MakeRoom(3, max: 15), MakeRoom(4, min: 26, max: 50, startIn: 60));
            Assert.Equal(expectedRoom, new PlayPresenter(data, new PlayNav()).JoinableRoom(rule).ID);
        }

        /// <summary>
        /// The pass check comes first and a refusal stops there; SLOT goes to its screen despite a
        /// minimum of 50, FREE_FIGHT at level 10 gets the minimum or maximum alert, EVENTS opens
        /// its screen, and TUTORIAL opens its room without asking the pass at all.
        /// </summary>
        [Theory]
        [InlineData(ModesConfig.SLOT, 50, 0, true, "require|slot")]
        [InlineData(ModesConfig.FREE_FIGHT, 50, 0, true, "require|alert:This mode is locked until you reach level 50!")]
        [InlineData(ModesConfig.FREE_FIGHT, 0, 5, true, "require|alert:This mode is reserved for players up to level 5")]
        [InlineData(ModesConfig.EVENTS, 0, 0, true, "require|events")]
        [InlineData(ModesConfig.FREE_FIGHT, 0, 0, false, "require")]
        [InlineData(ModesConfig.TUTORIAL, 0, 0, false, "room:1")]
        public void LaunchingAModeGoesThroughThePassThenTheLevelGate(int id, int min, int max, bool allow, string calls)
        {
            var nav = new PlayNav { Allow = allow };
            var data = new PlayData { Level = 10 };
            // An allowed mode also has its feature opened in the data, so only the navigation's
            // answer differs between cases.
            if (allow) data.Open.Add(PlayPresenter.ModeFeature(id));
            new PlayPresenter(data, nav).LaunchMode(Rule(id, min, max, MakeRoom(1, id)));
            Assert.Equal(calls, string.Join("|", nav.Calls));
            // Where the pass was asked, it must have been asked for the mode's own feature.
            if (calls.StartsWith("require")) Assert.Equal(PlayPresenter.ModeFeature(id), nav.Asked);
        }

        [Fact]
        public void ClosedModesAndLockLabelsFollowTheirPriority()
        {
            var data = new PlayData { Level = 10 };
            var p = new PlayPresenter(data, new PlayNav());
            // An events rule with no rooms gets the no-event text; a closed events mode stays
            // enterable while a closed COLISEUM does not.
            Assert.Equal("No event running right now.", p.ModeClosedReason(new BattleRule(ModesConfig.EVENTS)));
            Assert.True(PlayPresenter.ModeEnterable(new BattleRule(ModesConfig.EVENTS), "closed"));
            Assert.False(PlayPresenter.ModeEnterable(new BattleRule(ModesConfig.COLISEUM), "closed"));
            var coliseum = Rule(ModesConfig.COLISEUM, 0, 0, MakeRoom(1, ModesConfig.COLISEUM, startIn: 90));
            data.Rules.Add(coliseum);
            // The room opens 90 seconds after the stamp taken when it was built, so the text may
            // read 89 if a second passes in between.
            Assert.Matches("^Opens in (89|90)s$", p.ModeClosedReason(coliseum));

            // A locked Livres outranks the level bounds: its lock reason shows first, and only
            // once it is open does the label give the level limits.
            Assert.Equal("locked:" + PassFeature.Livres, p.ModeLockLabel(Rule(ModesConfig.FREE_FIGHT, 20)));
            data.Open.Add(PassFeature.Livres);
            Assert.Equal("Level 20+", p.ModeLockLabel(Rule(ModesConfig.FREE_FIGHT, 20)));
            Assert.Equal("Up to level 5", p.ModeLockLabel(Rule(ModesConfig.FREE_FIGHT, 0, 5)));
            // At level 10 a minimum of 5 does not lock, while a maximum of 9 does.
            Assert.False(p.IsLocked(Rule(ModesConfig.FREE_FIGHT, 5)));
            Assert.True(p.IsLocked(Rule(ModesConfig.FREE_FIGHT, 0, 9)));
        }
    }

    public class RoomSheetTests
    {
        /// <summary>
        /// Keeps the join callbacks and each deck request's callbacks keyed by format id, a later
        /// request for the same id replacing the earlier one; formats, card data and deck selection
        /// answer at once. Key -1 holds the full deck list request and a room's format id the
        /// filtered one.
        /// </summary>
        sealed class SheetData : IRoomSheetData
        {
            public readonly List<string> Calls = new List<string>();
            public Action Joined; public Action<bool, string> JoinFailed;
            public readonly Dictionary<long, (Action<List<Deck>> ok, Action none)> DeckAsks = new Dictionary<long, (Action<List<Deck>>, Action)>();
            public bool Dojo; public int Required;
            public void JoinRoom(Room room, Action joined, Action<bool, string> failed) { Calls.Add("join"); Joined = joined; JoinFailed = failed; }
            public void LeaveRoom() => Calls.Add("leave");
            public void GetDecks(long formatId, Action<List<Deck>> loaded, Action none) => DeckAsks[formatId] = (loaded, none);
            public void LoadDeckFormats(Action<List<DeckFormat>> done) => done(null);
            public void LoadCardData(CardInDeck card, Action done) => done();
            public void SelectDeck(Deck d, Action done) => done();
            public void GetPlayersInRoom(Action<List<Player>> loaded, Action failed) => Calls.Add("players");
            public bool DojoFullUnlocked => Dojo;
            public int RequiredTutorials => Required;
            public bool ModeUnlocked(long battleRule) => true;
            public long MyPlayerId => 1;
            public void GetRiftRanking(Action<List<RoomRankLine>> done) => done(new List<RoomRankLine>());
            public void GetModeRanking(string code, Action<List<RankedPlayer>> done) { Calls.Add("ranking:" + code); done(null); }
            public string SecondsText(long seconds) => "soon";
        }

        sealed class SheetHost : IRoomSheetHost
        {
            /// <summary>
            /// Logs alerts by text key or literal text, hidden popups, sheet closes, rift launches
            /// and matchmaking starts with the rule id; the other host hooks do nothing.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public void Alert(string titleKey, string textKey, string arg) => Calls.Add("alert:" + textKey);
            public void AlertLiteral(string titleKey, string text) => Calls.Add("alert:" + text);
            public void HidePopup() => Calls.Add("hide");
            public void CloseSheet() => Calls.Add("close");
            public void PlayRift() => Calls.Add("rift");
            public void StartMatchmaking(long battleRule) => Calls.Add("mm:" + battleRule);
            public void PlaySfx(string name) { }
            public void ChallengeNpc(Player p) { }
            public void ChallengePlayer(Player p) { }
            public void ShowProfile(Player p) { }
            public void OpenEfcVote() { }
            public void PlayRoomMusic(bool efc) { }
            public void StopMusic() { }
        }

        /// <summary>
        /// Every sheet room has id 5; start time is relative to now, as in MakeRoom.
        /// </summary>
        static Room Room(int rule, long format = 0, long startIn = 0) => new Room(PlayTests.D(("id", 5L), ("idBattleRule", (long)rule),
            ("idDeckFormat", format), ("startTime", startIn > 0 ? AcuteUtils.Timestamp + startIn : 0L)));
        static Deck Deck(long id, bool current = false) => new Deck(PlayTests.D(("id", id), ("isCurrent", current)));

        [Fact]
        public void TheRosterWaitsForTheJoinAndAFinalJoinFailureClosesTheSheet()
        {
            var data = new SheetData(); var host = new SheetHost();
            var p = new RoomSheetPresenter(data, host);
            p.Open(Room(ModesConfig.FREE_FIGHT), null, null);
            int fails = 0;
            // A roster request made before the join finishes is held until the join succeeds.
            p.LoadPlayers(_ => { }, () => fails++);
            p.Back();                                    // not joined yet: no leave
            Assert.Equal(new[] { "join" }, data.Calls);
            data.Joined();
            Assert.Equal(new[] { "join", "players" }, data.Calls);
            // Once joined, Back leaves the room and clears Joined.
            p.Back();
            Assert.Equal("leave", data.Calls.Last());
            Assert.False(p.Joined);

            // Reopening asks for the Decks section and starts a new join and roster request.
            p.Open(Room(ModesConfig.FREE_FIGHT), RoomSection.Decks, null);
            p.LoadPlayers(_ => { }, () => fails++);
            // A non-final failure (false) only hides popups; the final one (true) alerts with its
            // message and closes the sheet.
            data.JoinFailed(false, "busy");
            Assert.Equal(new[] { "hide", "hide" }, host.Calls);
            data.JoinFailed(true, "full");
            data.Joined();                               // the dropped fetch does not run
            // The roster's failure callback has run twice by the end, and players was fetched only
            // once, for the first join.
            Assert.Equal(2, fails);
            Assert.Equal(new[] { "hide", "hide", "alert:full", "close" }, host.Calls);
            Assert.Equal(1, data.Calls.Count(c => c == "players"));
        }

        [Fact]
        public void DeckVerdictsWaitForBothAnswersAndTheServerSetWins()
        {
            var data = new SheetData(); var host = new SheetHost();
            var p = new RoomSheetPresenter(data, host);
            p.Open(Room(ModesConfig.FREE_FIGHT, format: 4), null, null);
            data.Joined();
            // A reload asks for the full list under key -1 and the room's format list under 4; the
            // first reload's full-list callback is kept to answer late.
            p.ReloadDecks();
            var stale = data.DeckAsks[-1];
            p.ReloadDecks();                             // a second reload: answers of the first are dropped
            stale.ok(new List<Deck> { Deck(9, true) });
            // The answer to the superseded reload is dropped, so no decks are set.
            Assert.Null(p.Decks);

            data.DeckAsks[4].ok(new List<Deck> { Deck(2) });   // the filtered answer first
            // With only the filtered answer in, the verdict stays incompatible and Fight alerts
            // instead of starting matchmaking.
            Assert.False(p.IsDeckCompatible);
            p.Fight();
            Assert.Equal("alert:Your deck is not compatible with this room's format", host.Calls.Last());

            data.DeckAsks[-1].ok(new List<Deck> { Deck(1, true), Deck(2), Deck(3) });
            Assert.False(p.IsDeckCompatible);            // the current deck 1 is not in the server's set
            // With the compatible-only filter on at first, the list keeps the current deck 1 and
            // the compatible deck 2; turning the filter off adds deck 3.
            Assert.Equal(new long[] { 1, 2 }, p.ShownDecks().Select(d => d.ID));
            p.ToggleCompatOnly();
            Assert.Equal(new long[] { 1, 2, 3 }, p.ShownDecks().Select(d => d.ID));

            // Deck 2 is in the server's set, so selecting it makes it current and compatible, and
            // Fight starts matchmaking for the room's rule.
            p.SelectDeck(p.Decks[1]);
            Assert.True(p.IsDeckCompatible);
            Assert.Equal(2, p.CurrentDeck.ID);
            p.Fight();
            Assert.Equal("mm:" + ModesConfig.FREE_FIGHT, host.Calls.Last());
            Assert.Equal("rule=3;joined=True;section=Players;light=-;decks=3;server=1;compatible=True;expanded=-1;compatOnly=False", p.Snapshot());
        }

        [Fact]
        public void PickingADeckThatFailsTheFormatKeepsTheTutorialRoomOpenToFight()
        {
            var data = new SheetData(); var host = new SheetHost();
            var p = new RoomSheetPresenter(data, host);
            // The format requires at least one character; the decks below carry no cards, so
            // neither passes it.
            var format = new Dictionary<string, object> { { "criterias", new List<object> { new Dictionary<string, object> { { "name", "min_characters" }, { "value", 1L } } } } };
            p.Open(new Room(PlayTests.D(("id", 5L), ("idBattleRule", (long)ModesConfig.TUTORIAL), ("deckFormat", format))), null, null);
            p.ReloadDecks();
            data.DeckAsks[-1].ok(new List<Deck> { Deck(1, true), Deck(2) });   // no cards: both fail the format
            p.SelectDeck(p.Decks[1]);
            // The tutorial room still treats the picked deck as compatible.
            Assert.True(p.IsDeckCompatible);
        }

        [Fact]
        public void AnUpcomingRoomAlertsBeforeTheDeckAndTheRiftNeedsNoJoinNorDeck()
        {
            var data = new SheetData(); var host = new SheetHost();
            var p = new RoomSheetPresenter(data, host);
            p.Open(Room(ModesConfig.FREE_FIGHT, startIn: 500), null, null);
            // The upcoming room's alert comes before any deck check; the host logs the text key,
            // so its placeholder stays unfilled.
            p.Fight();
            Assert.Equal("alert:This mode opens in {0}", host.Calls.Single());

            host.Calls.Clear(); data.Calls.Clear();
            // A rift room counts as joined at once and asks for no decks; Fight launches the rift
            // and hides the popup without calling the data side.
            p.Open(Room(ModesConfig.RIFT), null, null);
            p.ReloadDecks();
            Assert.True(p.Joined);
            Assert.Empty(data.DeckAsks);
            p.Fight();
            // The rift's ranking answers null, and no mode ranking is asked of the data side.
            p.LoadRanking(lines => Assert.Null(lines));
            Assert.Empty(data.Calls);
            Assert.Equal(new[] { "rift", "hide" }, host.Calls);
        }

        /// <summary>
        /// Opened asking for Decks, the sheet keeps Decks where the mode offers it and otherwise
        /// falls back to the first section offered.
        /// </summary>
        [Theory]
        [InlineData(ModesConfig.RIFT, "Rankings")]
        [InlineData(ModesConfig.TEAM_DRAFT, "Players,Rankings")]
        [InlineData(ModesConfig.TRAINING, "Players,Decks")]
        [InlineData(ModesConfig.EFC, "Players,Decks,Rankings")]
        public void EachModeOffersItsSections(int rule, string sections)
        {
            var p = new RoomSheetPresenter(new SheetData(), new SheetHost());
            p.Open(Room(rule), RoomSection.Decks, null);
            var list = p.Sections();
            p.NormalizeSection(list);
            Assert.Equal(sections, string.Join(",", list));
            Assert.Equal(list.Contains(RoomSection.Decks) ? RoomSection.Decks : list[0], p.Section);
        }

        /// <summary>
        /// Names sort by their number, so Dojo 10 comes after Dojo 2. Without the full dojo, no
        /// required tutorials leaves Dojo 10 out while three required shows all three; with the
        /// full dojo, the player whose tutorial is done moves to the end.
        /// </summary>
        [Theory]
        [InlineData(false, 0, "Dojo 1,Dojo 2")]
        [InlineData(false, 3, "Dojo 1,Dojo 2,Dojo 10")]
        [InlineData(true, 0, "Dojo 2,Dojo 10,Dojo 1")]
        public void TheTutorialRoomSortsByNumberAndGatesItsRoster(bool dojo, int required, string expected)
        {
            var p = new RoomSheetPresenter(new SheetData { Dojo = dojo, Required = required }, new SheetHost());
            p.Open(Room(ModesConfig.TUTORIAL), null, null);
            var players = new List<Player>
            {
                new Player(PlayTests.D(("id", 3L), ("name", "Dojo 10"))),
                new Player(PlayTests.D(("id", 1L), ("name", "Dojo 1"), ("isTutorialDone", true))),
                new Player(PlayTests.D(("id", 2L), ("name", "Dojo 2"))),
            };
            Assert.Equal(expected, string.Join(",", p.GateDojoList(players).Select(x => x.Name)));
        }

        [Fact]
        public void WithNoRoomAnNpcCanBeChallenged()
        {
            var p = new RoomSheetPresenter(new SheetData(), new SheetHost());
            // With no room opened, an NPC can still be challenged.
            Assert.True(p.CanChallenge(new Player(PlayTests.D(("id", 3L), ("isNPC", true)))));
        }

        /// <summary>
        /// Zone 0 covers scores under 800, negatives included, and zone 6 everything from 2000;
        /// 1250 falls in zone 3, labelled with an en dash.
        /// </summary>
        [Theory]
        [InlineData(-5, 0, "< 800")]
        [InlineData(1250, 3, "1200 – 1400")]
        [InlineData(2500, 6, "2000+")]
        public void EfcScoresFallInTheirZones(int score, int zone, string label)
        {
            Assert.Equal(zone, RoomSheetPresenter.EfcZone(score));
            Assert.Equal(label, RoomSheetPresenter.EfcZoneLabel(zone));
        }
    }

    public class MatchmakingTests
    {
        sealed class Host : IMatchmakingHost
        {
            /// <summary>
            /// Now is the clock the presenter reads, in seconds; SetInQueue writes InQueue, and
            /// stopping, the no-challenger notice and status refreshes are logged.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public bool InQueue { get; set; }
            public long Now { get; set; }
            public bool OutOfBattle { get; set; } = true;
            public void SetInQueue(bool inQueue) => InQueue = inQueue;
            public void StopMatchmaking() => Calls.Add("stop");
            public string ModeName(int gamemodeID) => "mode" + gamemodeID;
            public bool IsTeamDraft(int gamemodeID) => gamemodeID == ModesConfig.TEAM_DRAFT;
            public void ShowNoChallenger() => Calls.Add("nochallenger");
            public void RefreshStatus() => Calls.Add("refresh");
        }

        /// <summary>
        /// SetMatchmaking takes mode_stamp_estimate and runs the clock from stamp minus 2. Example:
        /// 8_1000_75 at now 1010 shows 1010 - 998 = 12 as 00:12, at 1598 shows exactly 600 as
        /// 10:00, and the 75-second estimate as 01:15. Team draft shows no deck chip.
        /// </summary>
        [Theory]
        [InlineData(1010, "00:12")]
        [InlineData(990, "00:00")]        // clock skew: pinned at zero
        [InlineData(1598, "10:00")]       // exactly the give-up limit still shows
        public void TheClockCountsFromTwoSecondsBeforeTheServerStamp(long now, string timer)
        {
            var host = new Host { Now = now };
            var p = new MatchmakingPresenter(host, new MatchmakingCapabilities { ShowsEstimate = true });
            p.SetMatchmaking(ModesConfig.TEAM_DRAFT + "_1000_75");
            Assert.Equal($"mode=8;modeText=mode8;timer={timer};estimate=01:15;running=True;shown=False;deck=False", p.Snapshot());
            // Starting the search calls nothing on the host.
            Assert.Empty(host.Calls);
        }

        [Fact]
        public void PastTenMinutesOrOutOfQueueTheClockStopsAndCancelShowsStopping()
        {
            var host = new Host { Now = 1000 };
            var p = new MatchmakingPresenter(host, new MatchmakingCapabilities());
            var changes = new List<MatchmakingChange>();
            p.Changed += changes.Add;
            // A mode other than team draft raises the deck chip change and enables the deck.
            p.SetMatchmaking("3_1000_0");
            Assert.Contains(MatchmakingChange.DeckChip, changes);
            Assert.True(p.DeckEnabled);
            // At 1599 the clock is at 601 seconds, one past ten minutes: the presenter reports no
            // challenger, stops matchmaking and stops the clock, leaving the 00:02 set when the
            // search began.
            host.Now = 1599;
            p.Tick();
            Assert.Equal(new[] { "nochallenger", "stop" }, host.Calls);
            Assert.False(p.TimerRunning);
            Assert.Equal("00:02", p.TimerText);

            host.Now = 1000;
            p.SetMatchmaking("3_1000_0");
            // Leaving the queue also stops the clock at the next tick without updating its text.
            host.InQueue = false;
            host.Now = 1030;
            p.Tick();
            Assert.False(p.TimerRunning);
            Assert.Equal("00:02", p.TimerText);

            // Cancel shows the Stopping... key in place of the mode, blanks the timer and asks the
            // host to stop.
            p.Cancel();
            Assert.Equal("Stopping...", p.ModeText);
            Assert.True(p.ModeIsKey);
            Assert.Equal("--:--", p.TimerText);
            Assert.Equal("stop", host.Calls.Last());
            // 3725 seconds is 62 minutes and 5 seconds; the minutes wrap at the hour, giving
            // 02:05.
            Assert.Equal("02:05", MatchmakingPresenter.Clock(3725));

            // Hiding a view that was shown asks the host to refresh the status.
            p.SetShown(true);
            p.HideView();
            Assert.Equal("refresh", host.Calls.Last());
        }
    }

    public class DeckInMatchmakingTests
    {
        sealed class Host : IDeckInMatchmakingHost
        {
            /// <summary>
            /// Keeps the latest load callbacks; ListAttached says whether the shown list still
            /// exists, and errors are logged as title:message.
            /// </summary>
            public Action<List<DeckCard>> Done; public Action<string> Failed;
            public bool ListAttached { get; set; } = true;
            public readonly List<string> Errors = new List<string>();
            public void LoadQuickBattleDeck(Action<List<DeckCard>> done, Action<string> failed) { Done = done; Failed = failed; }
            public void ShowError(string titleKey, string literalMessage) => Errors.Add(titleKey + ":" + literalMessage);
            public void ShowCardInfo(DeckCard card) { }
        }

        [Fact]
        public void TheDeckLoadsIntoCardsOrEmptyAndADetachedListIgnoresAnswers()
        {
            var host = new Host();
            var p = new DeckInMatchmakingPresenter(host);
            // Show starts a load and stays on Loading with no cards until the host answers.
            p.Show();
            Assert.Equal("visible=True|state=Loading|cards=0", p.Snapshot());
            host.Done(new List<DeckCard> { new DeckCard(), new DeckCard() });
            Assert.Equal("visible=True|state=Cards|cards=2", p.Snapshot());

            // Hiding and showing again starts over from Loading.
            p.Hide();
            p.Show();
            Assert.Equal("visible=True|state=Loading|cards=0", p.Snapshot());
            // A failure shows an error titled Error; a later null list leaves the state Empty.
            host.Failed("no deck");
            Assert.Equal(new[] { "Error:no deck" }, host.Errors);
            host.Done(null);
            Assert.Equal(DeckListState.Empty, p.State);

            p.Show();
            // Once the list is detached, both a late success and a late failure are ignored: the
            // state stays Loading and no second error shows.
            host.ListAttached = false;
            host.Done(new List<DeckCard> { new DeckCard() });
            host.Failed("late");
            Assert.Equal("visible=True|state=Loading|cards=0", p.Snapshot());
            Assert.Single(host.Errors);
        }
    }
}
